/*
 * Shows setup and connection results in the panel's status, error and funds labels, and enables or
 * disables the Save, Test, Start and Stop buttons from three inputs: whether the settings file
 * exists, whether the supervised process runs, and whether a test is in progress. Supervisor
 * callbacks can arrive on any thread, so they pass through TryInvokeOnUi before they touch
 * controls. A pinned message in _ctSticky/_ctStickyColor stays in the status label while the
 * process is stopped, until a later status clears it. The self-test methods put temporary values
 * into the fields, click Start, read the status label, and then restore the fields.
 * ShowParametersDialog moves the fields panel into a modal dialog and puts it back when the dialog
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace DeployUi
{
    internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
    {
        /// <summary>
        /// Clears _ctTesting first so that RefreshControls can enable Save and Test again. The
        /// finally block runs RefreshControls on every path, including the success path, which
        /// returns without calling it inside the try.
        /// </summary>
        private void ShowTestOutcome(TestResult result, string detail)
        {
            _ctTesting = false;
            try
            {
                if (result == null)
                {
                    // A null result means the test never produced an outcome. When detail is null,
                    // fallback texts are used in both the shown and the pinned message.
                    StickStatus(Messages.BYa() + (detail ?? Messages.BYB()), Theme.StatusWarn(), Messages.BYb() + (detail ?? Messages.BYC()));
                    AppLogger.LogTagged(Messages.BYc() + detail);
                    RefreshControls();
                    return;
                }
                if (result.Ok)
                {
                    string summary = SettingsStore.DescribeAccount(result);
                    StickStatus(summary, Theme.StatusOk(), Messages.LX() + summary);
                    if (result.Missing.Count == 0)
                        AppendLog(Messages.BYG());
                    else
                    {
                        string missing = string.Join(Messages.IL(), result.Missing.ToArray());
                        AppendLog(Messages.BYg() + missing);
                        // Replaces the status set just above with the warning colour and a count.
                        // For example, two missing entries give the summary, the count "2" and
                        // both names joined by the separator.
                        StickStatus(summary + Messages.BYH() + result.Missing.Count.ToString() + Messages.BYh() + missing, Theme.StatusWarn(), null);
                    }
                    AppLogger.LogWarning(Messages.Bxm() + summary);
                    return;
                }
                // Maps three known stage values to their own labels, and any other stage, null
                // included, to a default label.
                string stage = result.Stage == Messages.BEe() ? Messages.BYe() : (result.Stage == Messages.k() ? Messages.BYE() : (result.Stage == Messages.G() ? Messages.BYd() : Messages.BYD()));
                string failure = Messages.BYF() + stage + Messages.BYf() + result.Error;
                StickStatus(failure, Theme.StatusWarn(), Messages.LY() + failure);
                AppLogger.LogTagged(Messages.Bxm() + failure);
                RefreshControls();
            }
            catch (Exception ex) { AppLogger.LogTagged(Messages.BYI() + ex.Message); }
            finally { try { RefreshControls(); } catch { } }
        }

        /// <summary>
        /// Clears the pinned message before stopping, so that the refresh that follows shows the
        /// live stopped status and not an old exit reason.
        /// </summary>
        private void ShowConfigPath()
        {
            _ctSticky = null;
            string stopResult = ProcessSupervisor.Stop();
            AppendLog(Messages.BYi() + stopResult);
            AppLogger.LogWarning(Messages.Bxm() + stopResult);
            RefreshControls();
        }

        private void OpenConfigFile()
        {
            try
            {
                // If the log file does not exist yet but its folder does, the folder is opened. In
                // every other case, including a missing folder, the file path itself is launched
                // and any failure goes to the catch.
                string path = SettingsStore.LogFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!File.Exists(path) && Directory.Exists(dir))
                {
                    AppendLog(Messages.BYJ() + dir + Messages.bl());
                    Process.Start(new ProcessStartInfo(Messages.SD(), Messages.Io() + dir + Messages.Io()) { UseShellExecute = true });
                    return;
                }
                Process.Start(new ProcessStartInfo(Messages.SD(), Messages.Btl() + path + Messages.Io()) { UseShellExecute = true });
                AppendLog(Messages.BYj() + path);
            }
            catch (Exception ex)
            {
                // Shell-launch failures are reported in both the status label and the log, and are
                // not rethrown.
                SetConnStatus(Messages.BYK() + ex.Message, Theme.StatusWarn());
                AppendLog(Messages.BYk() + ex.Message);
            }
        }

        private void FocusInvalidField(ConnectionSettings settings)
        {
            // The first invalid field wins and is focused.
            try
            {
                if (string.IsNullOrWhiteSpace(settings.Host)) { _ctHost.Focus(); return; }
                // Ports outside 1–65535, such as 0 or 70000, send focus to the port box. The
                // password box gets focus only when every earlier check passes, and its content is
                // not checked.
                if (settings.Port <= 0 || settings.Port > 65535) { _ctPort.Focus(); return; }
                if (string.IsNullOrWhiteSpace(settings.SenderCompId)) { _ctSender.Focus(); return; }
                if (string.IsNullOrWhiteSpace(settings.Username)) { _ctUser.Focus(); return; }
                _ctPass.Focus();
            }
            catch { }
        }

        private int GetDownstreamPort()
        {
            // Falls back to 8890 when no context or connection is present, or when reading the
            // port throws.
            try { return _ctx != null && _ctx.Conn != null ? _ctx.Conn.DownstreamPort : 8890; }
            catch { return 8890; }
        }

        private void RefreshControls()
        {
            try
            {
                // A null status label means the controls have not been built yet, so there is
                // nothing to refresh.
                if (_ctStatus == null) return;
                bool present = SettingsStore.SettingsFileExists(), running = ProcessSupervisor.IsRunning();
                int processId = ProcessSupervisor.GetProcessId(); StatusResult last = ProcessSupervisor.GetLastStatus();
                // Status order: a missing settings file wins, then a pinned message while the
                // process is stopped, then the described live status, green while running and
                // muted otherwise.
                if (!present) SetConnStatus(Messages.BYL(), Theme.StatusWarn());
                else if (!running && _ctSticky != null) SetConnStatus(_ctSticky, _ctStickyColor);
                else SetConnStatus(SettingsStore.DescribeStatus(running, processId, last), running ? Theme.StatusOk() : Theme.TextMuted2());
                _ctFunds.Text = Messages.ahh(); _ctError.Text = SettingsStore.DescribeError(last);
                // The error label is shown in the warning colour only when the last status has a
                // non-blank error.
                _ctError.ForeColor = (last != null && !string.IsNullOrEmpty((last.Error ?? Messages.c()).Trim())) ? Theme.StatusWarn() : Theme.MutedText();
                if (_ctSave != null) _ctSave.Enabled = present && !_ctTesting;
                if (_ctTest != null) _ctTest.Enabled = present && !_ctTesting;
                // Start needs the file, no test running, and a stopped process. Stop needs a
                // running process. Because their Visible flags are opposite, only one of the two
                // is on screen at a time.
                if (_ctStart != null) _ctStart.Enabled = present && !_ctTesting && !running;
                if (_ctStop != null) _ctStop.Enabled = present && running && !_ctTesting;
                if (_ctStart != null) _ctStart.Visible = !running;
                if (_ctStop != null) _ctStop.Visible = running;
            }
            catch { }
        }

        /// <summary>
        /// Status callback from the supervisor. When called off the UI thread, only ResetView is
        /// queued and the log line is not written for that call.
        /// </summary>
        private void ShowLastResult(StatusResult status)
        {
            _ctSticky = null;
            if (!TryInvokeOnUi(ResetView)) return;
            AppendLog(Messages.LX() + SettingsStore.DescribeStatus(true, ProcessSupervisor.GetProcessId(), status));
        }

        private void AppendLine(string line)
        {
            TryInvokeOnUi(() => AppendLog(line));
        }

        /// <summary>
        /// Pins the exit reason so that RefreshControls keeps showing it while the process stays
        /// stopped.
        /// </summary>
        private void AppendReason(string why)
        {
            TryInvokeOnUi(() => { _ctSticky = why; _ctStickyColor = Theme.StatusWarn(); _ctStatus.ForeColor = Theme.StatusWarn(); _ctStatus.Text = why; });
        }

        /// <summary>
        /// Returns true only when the action ran right away. It returns false when the handle is
        /// missing or disposed (the action is dropped), when the action was queued with BeginInvoke
        /// to run later, or when the action threw.
        /// </summary>
        private bool TryInvokeOnUi(Action action)
        {
            try
            {
                if (!IsHandleCreated || IsDisposed) return false;
                if (InvokeRequired) { BeginInvoke(action); return false; }
                action(); return true;
            }
            catch { return false; }
        }

        private void Unsubscribe()
        {
            // .NET delegates with the same target and method compare equal, so new instances
            // remove the earlier subscriptions. Each removal has its own try, so one failure does
            // not skip the others.
            try { ProcessSupervisor.UnsubscribeLog(new Action<StatusResult>(ShowLastResult)); } catch { }
            try { ProcessSupervisor.UnsubscribeLog(new Action<string>(AppendLine)); } catch { }
            try { ProcessSupervisor.UnsubscribeExited(new Action<string>(AppendReason)); } catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches from the supervisor only on managed disposal, so that its callbacks stop
            // reaching a disposed control.
            if (disposing) Unsubscribe();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a diagnostic snapshot of the current UI. If anything throws, the fields filled so
        /// far are still returned.
        /// </summary>
        public PanelSnapshot CapturePanelState()
        {
            PanelSnapshot snapshot = new PanelSnapshot();
            try
            {
                snapshot.StatusText = (_ctStatus == null ? Messages.c() : _ctStatus.Text);
                snapshot.FundsText = (_ctFunds == null ? Messages.c() : _ctFunds.Text);
                snapshot.ErrorText = (_ctError == null ? Messages.c() : _ctError.Text);
                // FieldCount counts up to five text boxes. InputCount below also counts the
                // password box, so it can reach six.
                foreach (TextBox el in new[] { _ctHost, _ctPort, _ctUser, _ctSender, _ctTargetId })
                    if (el != null) { snapshot.FieldCount++; }
                foreach (TextBox el in new[] { _ctHost, _ctPort, _ctUser, _ctSender, _ctTargetId, _ctPass })
                    if (el != null) { snapshot.InputCount++; }
                snapshot.PasswordMasked = _ctPass != null && _ctPass.UseSystemPasswordChar;
                snapshot.PasswordText = (_ctPass == null ? Messages.c() : _ctPass.Text);
                snapshot.SubIdItems = (_ctSub == null ? 0 : _ctSub.GetItems().Count);
                foreach (Button bt in new[] { _ctTest, _ctOpenLog })
                    if (bt != null) { snapshot.ButtonCount++; }
                snapshot.ButtonTexts = string.Join(Messages.an(), new string[] { _ctTest == null ? Messages.c() : _ctTest.Text, _ctOpenLog == null ? Messages.c() : _ctOpenLog.Text });
                snapshot.StartEnabled = _ctStart != null && _ctStart.Enabled;
                snapshot.StopEnabled = _ctStop != null && _ctStop.Enabled;
                snapshot.TestEnabled = _ctTest != null && _ctTest.Enabled;
                snapshot.AdapterPath = SettingsStore.FindSettingsFile();
                snapshot.AdapterPresent = SettingsStore.SettingsFileExists();
                snapshot.ConfPath = SettingsStore.SettingsFilePath();
                snapshot.Running = ProcessSupervisor.IsRunning();
                snapshot.PillText = _ctPill == null ? Messages.c() : (_ctPill.Text ?? Messages.c());
                snapshot.PillSoft = _ctPill != null && Theme.IsSoftTint(_ctPill.BackColor);
                Theme.PillLabel pill = _ctPill as Theme.PillLabel;
                if (pill != null) { snapshot.PillPainted = pill.EffectiveFillColor(); snapshot.PillBack = _ctPill.BackColor; }
            }
            catch { }
            return snapshot;
        }

        /// <summary>
        /// Blanks the host, forces Start on, clicks it and pumps messages with DoEvents so that the
        /// click handlers run and update the status. It then reports whether the status contains
        /// both markers. The finally block restores Start's enabled state and the host text, and it
        /// refreshes only when the host text was captured.
        /// </summary>
        public bool RunConnectionTest()
        {
            string host = null; bool startEnabled = false; try
            {
                if (_ctHost == null || _ctStart == null || _ctStatus == null) return false;
                host = _ctHost.Text; startEnabled = _ctStart.Enabled;
                _ctHost.Text = Messages.c(); _ctStart.Enabled = true;
                try { _ctStart.PerformClick(); } catch { }
                System.Windows.Forms.Application.DoEvents();
                string status = _ctStatus.Text ?? Messages.c();
                return status.IndexOf(Messages.BYl(), StringComparison.Ordinal) >= 0 && status.IndexOf(Messages.ato(), StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
            finally { try { _ctStart.Enabled = startEnabled; if (host != null) { _ctHost.Text = host; RefreshControls(); } } catch { } }
        }

        /// <summary>
        /// Returns null on success and a describing message otherwise. Setting ConfPathOverride to
        /// a fresh temp file sends the save caused by clicking Start to that file and not to the
        /// real settings.
        /// </summary>
        public string RunSelfTest()
        {
            if (IsOwnerReady) return Messages.BYM();
            string host = null, port = null, user = null, sender = null, targetId = null, pass = null;
            bool startEnabled = false; string tempPath = null;
            try
            {
                if (_ctHost == null || _ctStart == null || _ctStatus == null) return Messages.BYm();
                host = _ctHost.Text; port = _ctPort.Text; user = _ctUser.Text;
                sender = _ctSender.Text; targetId = _ctTargetId.Text;
                pass = _ctPass.Text; startEnabled = _ctStart.Enabled;
                // A new Guid in the file name makes each run's temp file distinct.
                tempPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Messages.BYN() + Guid.NewGuid().ToString(Messages.gT()) + Messages.BYn());
                SettingsStore.ConfPathOverride = tempPath;
                _ctHost.Text = Messages.kK();
                _ctPort.Text = 5212.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _ctUser.Text = Messages.BYO();
                _ctSender.Text = Messages.BYo();
                _ctTargetId.Text = Messages.kk();
                _ctPass.Text = Messages.BYO();
                _ctStart.Enabled = true;
                try { _ctStart.PerformClick(); } catch { }
                System.Windows.Forms.Application.DoEvents();
                string status = _ctStatus.Text ?? Messages.c();
                // Success needs four things in order: the expected status marker, no running
                // process, the temp file written, and its parsed user, port 5212 and host matching
                // the values entered above.
                if (status.IndexOf(Messages.BYP(), StringComparison.Ordinal) < 0) return Messages.BYp() + status;
                if (ProcessSupervisor.IsRunning()) return Messages.BYQ();
                if (!File.Exists(tempPath)) return Messages.BYq();
                ConnectionSettings saved = SettingsStore.ParseSettings(File.ReadAllText(tempPath, Encoding.UTF8), null);
                if (saved.Username != Messages.BYO() || saved.Port != 5212 || saved.Host != Messages.kK()) return Messages.BYR() + saved.Username + Messages.BdK() + saved.Port.ToString() + Messages.aEz() + saved.Host;
                return null;
            }
            catch (Exception ex) { return ex.GetType().Name + Messages.ad() + ex.Message; }
            finally
            {
                try
                {
                    // The override is cleared before the fields are restored, so that a refresh
                    // triggered by the restore reads the real settings path.
                    SettingsStore.ConfPathOverride = null;
                    if (tempPath != null) { try { File.Delete(tempPath); } catch { } }
                    _ctHost.Text = host ?? Messages.c(); _ctPort.Text = port ?? Messages.c(); _ctUser.Text = user ?? Messages.c();
                    _ctSender.Text = sender ?? Messages.c(); _ctTargetId.Text = targetId ?? Messages.c(); _ctPass.Text = pass ?? Messages.c();
                    _ctStart.Enabled = startEnabled; RefreshControls();
                }
                catch { }
            }
        }

        /// <summary>
        /// Rebuilds the fields grid as caption/control pairs. rows and cells are paired by index,
        /// so both arrays must keep the same length and order.
        /// </summary>
        private void LayoutFields()
        {
            TableLayoutPanel fields = _ctFieldsPanel as TableLayoutPanel;
            if (fields == null) return;
            string[] rows = new[] { Messages.BYr(), Messages.BYS(), Messages.BYs(), Messages.Bdr(), Messages.BYT(), Messages.aPp(), Messages.BYt() };
            Control[] cells = new Control[] { _ctHost, _ctPort, _ctUser, _ctSender, _ctTargetId, _ctPass, _ctSub };
            // UseMnemonic is off so that an ampersand in a caption shows literally.
            Label[] captions = rows.Select(r => new Label { Text = r, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false, Font = fields.Font }).ToArray();
            fields.SuspendLayout();
            try
            {
                fields.Controls.Clear();
                fields.ColumnStyles.Clear();
                fields.RowStyles.Clear();
                fields.ColumnCount = 2;
                fields.RowCount = rows.Length;
                // Caption column has a fixed scaled width, and the value column takes the rest.
                // Each row below gets a fixed scaled height of 50.
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(144)));
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                for (int i = 0; i < rows.Length; i++)
                {
                    fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(50)));
                    captions[i].Margin = new Padding(0);
                    cells[i].Margin = new Padding(0, Theme.ScaleForDpi(4), 0, Theme.ScaleForDpi(10));
                    fields.Controls.Add(captions[i], 0, i);
                    fields.Controls.Add(cells[i], 1, i);
                }
                if (_ctParameterHelp != null)
                    _ctParameterHelp.Text = Messages.BYU();
            }
            finally { fields.ResumeLayout(true); }
        }

        /// <summary>
        /// Only one dialog at a time: a second call brings the open one to the front.
        /// </summary>
        internal void ShowParametersDialog(IWin32Window owner)
        {
            if (_ctParametersDialog != null) { _ctParametersDialog.Activate(); return; }
            if (_ctTable == null || _ctFieldsPanel == null) return;
            Control hostCtl = null, passCtl = null;
            // After the null filter this list holds only the fields panel. For each control, its
            // parent, child index, dock, margin, row and column are recorded so that the finally
            // block can put it back.
            Control[] trio = new Control[] { _ctFieldsPanel }.Where(c => c != null).Distinct().ToArray();
            var restore = trio.Select(c =>
            {
                TableLayoutPanel parentTable = c.Parent as TableLayoutPanel;
                TableLayoutPanelCellPosition cell = parentTable != null ? parentTable.GetCellPosition(c) : new TableLayoutPanelCellPosition(0, 0);
                return (c, c.Parent, c.Parent != null ? c.Parent.Controls.GetChildIndex(c) : 0, c.Dock, c.Margin, cell.Row, cell.Column);
            }).ToArray();
            // Captured before _ctParametersDialog is set, so it reflects the state before this
            // dialog opened.
            bool wasOpen = IsParametersDialogOpen();
            Form dialog = new Form
            {
                Name = Messages.BQr(), Text = Messages.BYu(),
                StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                MinimizeBox = false, MaximizeBox = false,
                AutoScaleMode = AutoScaleMode.None, Font = Theme.BodyFont(),
                MinimumSize = new Size(Theme.ScaleForDpi(580), Theme.ScaleForDpi(420))
            };
            try
            {
                TableLayoutPanel table = Theme.CreateDockedGrid(1, 1);
                table.Dock = DockStyle.Fill;
                table.Padding = new Padding(Theme.ScaleForDpi(20));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                FlowLayoutPanel header = Theme.CreateWrapRow();
                Button close = Theme.CreatePrimaryButton(Messages.BEB(), delegate { dialog.Close(); });
                close.Name = Messages.BYV();
                header.Controls.Add(close);
                Label heading = Theme.CreateWrappedProse(Messages.BYv(), Theme.MutedText());
                heading.Name = Messages.BYW();
                header.Controls.Add(heading);
                ScrollBarHidingPanel scroller = new ScrollBarHidingPanel();
                TableLayoutPanel content = Theme.CreateScrollGrid(scroller, 1);
                content.Padding = new Padding(0);
                table.Controls.Add(scroller, 0, 0);
                // Hidden zero-size button set as CancelButton, so that Escape closes the dialog.
                Button dialogCancel = new Button { Visible = false, TabStop = false, Width = 0, Height = 0 };
                dialog.Controls.Add(dialogCancel);
                dialog.CancelButton = dialogCancel;
                dialog.Controls.Add(table);

                bool fitting = false;
                // The fitting flag stops re-entry when a layout pass raises another
                // ClientSizeChanged or TextChanged event.
                EventHandler wash = delegate
                {
                    if (fitting) return;
                    fitting = true;
                    try { content.PerformLayout(); }
                    finally { fitting = false; }
                };
                _ctTable.SuspendLayout();
                // Set before ShowDialog so that reentrant calls while the dialog is up only
                // activate it.
                _ctParametersDialog = dialog;
                try
                {
                    foreach (Control el in trio)
                    {
                        el.Dock = DockStyle.Top;
                        el.Visible = true;
                        Theme.AddRow(content, el);
                    }
                    try { Theme.AddRow(content, header); } catch { }
                    Rectangle workArea = Screen.FromControl(_ctx.Owner).WorkingArea;
                    // Dialog width is the smaller of scaled 620 and the work area minus scaled 48.
                    // With already-scaled values and a 600-wide work area, that is 552.
                    int width = Math.Min(Theme.ScaleForDpi(620), workArea.Width - Theme.ScaleForDpi(48));
                    Label help = _ctParameterHelp as Label;
                    if (help != null)
                    {
                        // Wrap width is the content width, or the dialog width before layout,
                        // minus 8, but never below 200.
                        int maxWidth = Math.Max(Theme.ScaleForDpi(200), (content.ClientSize.Width > 0 ? content.ClientSize.Width : width) - Theme.ScaleForDpi(8));
                        help.AutoSize = true;
                        help.MaximumSize = new Size(maxWidth, 0);
                        help.PerformLayout();
                        Size measured = TextRenderer.MeasureText(help.Text ?? Messages.c(), help.Font, new Size(maxWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                        int textHeight = measured.Height; int helpHeight = Math.Max(Theme.MeasureLineHeight(help.Font), textHeight);
                        if (help.Height < helpHeight) help.Height = helpHeight;
                        help.MinimumSize = new Size(0, helpHeight);
                        TableLayoutPanel helpParent = help.Parent as TableLayoutPanel;
                        if (helpParent != null)
                        {
                            int row = helpParent.GetRow(help);
                            if (row >= 0 && row < helpParent.RowStyles.Count)
                            {
                                helpParent.RowStyles[row].SizeType = SizeType.Absolute;
                                // Fixes the help row to the measured wrapped height plus margins,
                                // at least one line, so that the grid does not clip the wrapped
                                // text.
                                helpParent.RowStyles[row].Height = helpHeight + help.Margin.Vertical;
                            }
                            helpParent.PerformLayout();
                        }
                    }
                    // Status text changes relayout the dialog while it is open. The finally block
                    // removes these handlers.
                    foreach (Label el in new[] { _ctStatus, _ctFunds, _ctError })
                        if (el != null) el.TextChanged += wash;
                    content.PerformLayout();
                    Size fit = content.GetPreferredSize(new Size(Math.Max(1, width - Theme.ScaleForDpi(40)), 0));
                    int want = fit.Height + Theme.ScaleForDpi(40);
                    // Height is the preferred content height plus 40, kept at least 420 and capped
                    // at the work area height minus 80. For example, a fit of 300 gives 420, and a
                    // fit of 900 on an 800 work area gives 720.
                    dialog.ClientSize = new Size(width, Math.Min(Math.Max(Theme.ScaleForDpi(420), want), workArea.Height - Theme.ScaleForDpi(80)));
                    Theme.ApplyThemeRecursive(dialog);
                    scroller.ClientSizeChanged += wash;
                    dialog.Shown += wash;
                    // Blocks until the dialog closes. The return still runs both finally blocks.
                    dialog.ShowDialog(owner ?? _ctx.Owner);
                    return;
                }
                finally
                {
                    foreach (Label el in new[] { _ctStatus, _ctFunds, _ctError })
                        if (el != null) el.TextChanged -= wash;
                    foreach (var entry in restore)
                    {
                        entry.Item2.Controls.Add(entry.Item1);
                        TableLayoutPanel tlp = entry.Item2 as TableLayoutPanel;
                        // SetCellPosition takes column then row, so Item7 (column) comes before
                        // Item6 (row).
                        if (tlp != null) tlp.SetCellPosition(entry.Item1, new TableLayoutPanelCellPosition(entry.Item7, entry.Item6));
                        // The index is clamped to the last position, because the parent may have
                        // fewer children now.
                        entry.Item2.Controls.SetChildIndex(entry.Item1, Math.Min(entry.Item3, entry.Item2.Controls.Count - 1));
                        entry.Item1.Dock = entry.Item4;
                        entry.Item1.Margin = entry.Item5;
                        // A control is visible only if it is hostCtl or passCtl. Both stay null in
                        // this method, so restored controls end up hidden.
                        entry.Item1.Visible = entry.Item1 == hostCtl || entry.Item1 == passCtl;
                    }
                    _ctParametersDialog = null;
                    _ctTable.ResumeLayout(true);
                    // Layout hold and refresh use the open state captured before this dialog was
                    // shown.
                    SetLayoutHold(wasOpen);
                    RefreshLayout(wasOpen);
                }
            }
            finally { if (dialog != null) ((IDisposable)dialog).Dispose(); }
        }

        /// <summary>
        /// Ignores its panel argument and reads the static auto-start setting.
        /// </summary>
        internal static readonly Func<SetupPanel, bool> CtAutoStartEntryForDiagnostics = g => SetupPanel.IsAutoStartEntryEnabled();

        /// <summary>
        /// Read once when the type is initialised and compared ordinally, so later changes to the
        /// environment variable are not seen.
        /// </summary>
        private static readonly bool DiagLayoutReason = string.Equals(Environment.GetEnvironmentVariable(Messages.BYw()), Messages.EX(), StringComparison.Ordinal);

        /// <summary>
        /// Static, so it is shared by every panel instance.
        /// </summary>
        internal static readonly List<string> DiagEvents = new List<string>();

        /// <summary>
        /// Starts when the type is initialised, so its readings are times since the class was first
        /// used.
        /// </summary>
        private static readonly Stopwatch DiagClock = Stopwatch.StartNew();

        /// <summary>
        /// Gives the relayout count, the current client width and the last laid-out width in one
        /// string.
        /// </summary>
        private string DescribeLayout()
        {
            return Messages.BYX() + _relayoutCount.ToString()
                 + Messages.BYx() + ClientSize.Width.ToString()
                 + Messages.BYY() + _laidOutWidth.ToString() + Messages.cg();
        }

        private void OnLayoutChanged(object sender, System.EventArgs e)
        {
            QueueNameColumnWidth();
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            QueueNameColumnWidth();
        }

        private void OnOpenSettings(object s, EventArgs e) => _ctx.Owner.SymbolsPage().ShowConnectionDialog(_ctx.Owner);
        /// <summary>
        /// The toggle passes its Checked state straight through, while the inverted handler passes
        /// the negated state.
        /// </summary>
        private void OnDetailsToggled(object sender, EventArgs e) => ApplyBusyState(_detailsToggle.Checked);
        private void OnDetailsInverted(object s, EventArgs e) => OnDetailsVisibilityChanged(!_detailsToggle.Checked);
        private void OnRefreshRequested(object s, EventArgs e) => ShowPlatformDialog();
        private void OnOpenAppFolder(object s, EventArgs e) => _ctx.Owner.OpenFolder(AppContext.BaseDirectory);
        private void OnShowParametersRequested(object sender, EventArgs e) => ShowParametersDialog(_ctx.Owner);
        /// <summary>
        /// Draws along the top edge across _ctTable's width, whatever the sender's width is. The
        /// pen is disposed after each paint.
        /// </summary>
        private void PaintDivider(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            using (Pen p = new Pen(Theme.Border2()))
                e.Graphics.DrawLine(p, 0, 0, _ctTable.Width, 0);
        }

        private void OnStatusTextChanged(object sender, EventArgs e)
        {
            // Sets the attention flag when the status contains the same marker RunConnectionTest
            // checks for. Nothing here clears it.
            if (_ctStatus.Text.IndexOf(Messages.BYl(), StringComparison.Ordinal) >= 0) _ctParametersNeedAttention = true;
        }

        private void OnLayoutRequested(object sender, System.EventArgs e)
        {
            RefreshErrorRow();
        }
        private void OnShowDetails(object s, EventArgs e) { RefreshTargets(true); }

        /// <summary>
        /// The true/false flag separates test from stop. A null target list is passed in both
        /// handlers.
        /// </summary>
        private void OnTestRequested(object s, EventArgs e) => RunSelected(true, (List<InstallTarget>)null);

        private void OnStopTestRequested(object s, EventArgs e) => RunSelected(false, (List<InstallTarget>)null);
    }
}
