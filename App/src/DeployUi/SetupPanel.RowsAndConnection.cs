/*
 * Builds and drives the setup panel's per-platform install rows and its connection settings form.
 * CreateRow lays out one two-line grid per install target, and RefreshRow keeps its state label,
 * path and Install caption in step with ArtifactInstaller. Install and uninstall go through
 * RunSelected or UpdateTarget into ApplyTargets, which wraps the work in SetBusy and then
 * refreshes every row and the summary in one layout pass. The _batchingBusy flag is shared across
 * these paths so that FitSummaryHeight holds back its own layout while a batch owns it. The
 * connection side reads the text fields into a ConnectionSettings, validates and saves it through
 * SettingsStore, and only then starts ProcessSupervisor or runs the CLI test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;
using L = Resources.Messages;

namespace DeployUi;

internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
{
    /// <summary>
    /// Creates the widgets for one target, registers them in _widgets and fills them once through
    /// RefreshRow. The event handlers live on a separate AdapterRowHandlers object that holds the
    /// target, group, panel, grid and row view, so each row's events reach its own data.
    /// </summary>
    private AdapterRow CreateRow(InstallTarget target, PlatformGroup group)
    {
        // One row per platform: 5 cols [select][name / path][age][State cell][Install+Open] × 2 rows.
        var handlers = new AdapterRowHandlers();
        handlers.target = target;
        handlers.Panel = this;
        handlers.group = group;
        var row = new TableLayoutPanel
        {
            Name = L.dj() + target.Id, ColumnCount = 5, RowCount = 2, Height = FallbackHeight, AutoSize = false,
            Margin = new Padding(0, 3, 0, 3), Padding = new Padding(Theme.ScaleForDpi(4)),
            BackColor = Theme.Background(), CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
        };
        handlers.row = row;
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(40)));    // checkbox
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(200)));   // name / path
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));                      // elastic
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(130)));   // State cell
        // This fixed width is only a starting value: it is replaced below by the button row's
        // measured preferred width.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 215));                     // Install + Open buttons
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.MeasureLineHeight(Theme.BodyFont())));   // row 0: checkbox / name / state / buttons
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));                                          // row 1: path (under the name, spans cols 1..4)

        // Path and Open button visibility follow the Details toggle at creation time, and a
        // missing toggle counts as unchecked.
        bool showPath = _detailsToggle != null && _detailsToggle.Checked;
        var w = new AdapterRow
        {
            Target = target, Group = group, Row = row, ShowPath = showPath                 // path hidden by default (Details toggle)
        };
        handlers.RowView = w;
        w.Select = new CheckBox
        {
            Checked = target.Selected, Text = L.c(), Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0),
            Enabled = target.Available,                                // not installed → can't be selected
        };
        w.Select.CheckedChanged += handlers.SyncSelection;
        w.Name = new Label
        {
            Text = GetDisplayLabel(target), Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true,
            Font = Theme.BodyStrongFont(), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(2, 0, 2, 0),
            UseMnemonic = false,
        };
        w.Name.FontChanged += handlers.RefreshPanel;
        w.Path = new Label
        {
            Name = L.aeB(),
            Text = target.TargetDir, Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = false,
            Visible = showPath, ForeColor = Theme.MutedText(), TextAlign = ContentAlignment.TopLeft,
            Margin = new Padding(2, 0, 2, 0), UseMnemonic = false,
        };
        // If the scaled font cannot be created, the path label keeps the font it was given and row
        // creation carries on.
        try { w.Path.Font = Theme.GetSystemScaledFont(-0.5f, FontStyle.Regular); } catch { }
        w.State = Theme.CreateInlineLabel(L.c(), false);
        w.State.Anchor = AnchorStyles.Left;
        w.State.Margin = new Padding(Theme.ScaleForDpi(2), 0, 0, 0);
        var btnRow = Theme.CreateWrapRow();                     // [Install][Open]
        btnRow.Dock = DockStyle.Fill; w.ButtonRow = btnRow;
        btnRow.WrapContents = false;
        w.Install = Theme.CreateButton(L.BwM(), 100, handlers.ToggleTarget);
        w.Install.Enabled = target.Available;
        w.Open = Theme.CreateGhostButton(L.rZ(), handlers.OpenTargetDir);
        w.Open.Visible = showPath;                              // hidden with the Details toggle
        btnRow.Controls.Add(w.Install); btnRow.Controls.Add(w.Open);
        // The buttons' column follows their PreferredSize, so they never cross into the State column.
        try { row.ColumnStyles[4] = new ColumnStyle(SizeType.Absolute, btnRow.PreferredSize.Width + Theme.ScaleForDpi(8)); } catch { }
        row.Paint += handlers.PaintSeparator;

        row.Controls.Add(w.Select, 0, 0); row.SetRowSpan(w.Select, 1);
        row.Controls.Add(w.Name, 1, 0);
        // The path sits in row 1 from column 1 and spans 4 columns, which reaches the last column
        // of the 5-column grid.
        row.Controls.Add(w.Path, 1, 1); row.SetColumnSpan(w.Path, 4);   // path under the name, spans the rest
        row.Controls.Add(w.State, 3, 0);
        row.Controls.Add(btnRow, 4, 0);
        _widgets.Add(w);
        RefreshRow(w);
        return w;
    }

    /// <summary>
    /// Recomputes one row's status from the installer and always finishes by refreshing the row's
    /// group. Any exception is swallowed, so one broken target cannot stop a loop that refreshes
    /// every row.
    /// </summary>
    private void RefreshRow(AdapterRow w)
    {
        try
        {
            if (w.Target == null) return;
            // An unavailable target gets no package lookup. It shows the bad-status text, and its
            // path line shows the group note when there is one, otherwise the target directory.
            if (!w.Target.Available)                            // platform not installed → no version to compare / offer
            {
                w.State.Text = L.BxB();
                w.State.ForeColor = Theme.StatusBad();
                // Invalidate repaints the row so its painted separator matches the new status.
                if (w.Row != null) w.Row.Invalidate();
                w.Path.Text = string.IsNullOrEmpty(w.Target.GroupNote) ? w.Target.TargetDir : w.Target.GroupNote;
                RefreshGroup(w.Group);
                return;
            }
            // The path is reassigned only when it differs, which avoids a needless text change and
            // relayout on each refresh.
            if (w.Path != null && !string.Equals(w.Path.Text, w.Target.TargetDir, StringComparison.Ordinal))
                w.Path.Text = w.Target.TargetDir;
            string installed;
            var s = ArtifactInstaller.GetPackageState(w.Target, out installed);
            w.State.Text = L.Bwq() + ArtifactInstaller.GetStateLabel(s);
            w.State.ForeColor = ArtifactInstaller.GetStateColor(s);
            if (w.Row != null) w.Row.Invalidate();
            // An up-to-date package gets the alternate caption on its Install button; every other
            // state keeps the install caption.
            w.Install.Text = (s == InstallState.UpToDate) ? L.Bxb() : L.BwM();
            RefreshGroup(w.Group);
        }
        catch { }
    }

    // Grow/shrink the summary box to the actual wrapped text height. Called after UpdateSummary's text changes and on resize.
    private void FitSummaryHeight()
    {
        // Any failure while measuring is swallowed and the row keeps its previous height.
        try
        {
            if (_summary == null || _summaryBox == null || _page == null) return;
            var pos = _page.GetRow(_summaryBox);
            if (pos < 0 || pos >= _page.RowStyles.Count) return;
            // The width used for wrapping never drops below 80 px, so a very narrow or not yet
            // laid-out box still gives a usable text height.
            int cw = Math.Max(80, _summary.ClientSize.Width - _summary.Padding.Horizontal);
            int needed = System.Windows.Forms.TextRenderer.MeasureText(
                _summary.Text ?? L.c(), _summary.Font, new System.Drawing.Size(cw, int.MaxValue),
                System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding).Height
                + _summary.Margin.Vertical + 6;
            // The height has a floor of 34 px while visible. With the Details toggle off, it
            // becomes 0 so the page row collapses.
            if (needed < 34) needed = 34;
            bool showSummary = _detailsToggle != null && _detailsToggle.Checked;
            if (_summaryBox.Visible != showSummary) _summaryBox.Visible = showSummary;
            if (!showSummary) needed = 0;                                      // hidden by default → collapse the row
            var rs = _page.RowStyles[pos];
            // The row style is rewritten only when the height changes by more than half a pixel,
            // which keeps repeated calls from triggering layout loops.
            if (Math.Abs(rs.Height - needed) > 0.5)
            {
                rs.SizeType = SizeType.Absolute; rs.Height = needed;
                // Inside SetBusy or the refresh block of ApplyTargets, _batchingBusy is set, so
                // the layout is left to the single pass those callers run once they resume.
                if (!_batchingBusy && _page.Visible) _page.PerformLayout();   // during a batch one layout is owned by the caller
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks every row and then rewrites the summary text: it is blank unless the Details toggle is
    /// on, in which case it shows the installed channel. FitSummaryHeight then resizes the box to
    /// the new text.
    /// </summary>
    private void UpdateSummary()
    {
        int found = 0, picked = 0, installedN = 0;
        foreach (var w in _widgets)
        {
            if (w.Target == null) continue;
            if (w.Target.Available) found++;
            if (w.Select != null && w.Select.Checked) picked++;
            string ins; if (ArtifactInstaller.GetPackageState(w.Target, out ins) == InstallState.UpToDate) installedN++;
        }
        _summary.Text = L.c();
        if (_detailsToggle != null && _detailsToggle.Checked)
            _summary.Text = BridgeEnvironment.GetInstalledChannel();
        FitSummaryHeight();
    }

    /// <summary>
    /// Turns busy mode on or off: the progress bar, busy row and text, bulk-action buttons, group
    /// refreshes and the cursor. All of it runs while the page and every row have layout suspended.
    /// </summary>
    private void SetBusy(bool on, string status)
    {
        // Suspend layout on the page + every platform row while we flip visibility, so the re-layout happens in ONE pass.
        var page = _page;
        // The flag is set before suspending, so the FitSummaryHeight call inside this method
        // changes only the row style and skips its own PerformLayout.
        _batchingBusy = true;
        if (page != null) page.SuspendLayout();
        foreach (var w in _widgets) if (w.Row != null) w.Row.SuspendLayout();
        try
        {
            _busy.Visible = on;
            _busy.MarqueeAnimationSpeed = on ? 30 : 0;   // 0 = stop the animation while idle
            _busyOn = on;
            FitSummaryHeight();
            if (_busyRow != null) _busyRow.Visible = on;
            if (_busyText != null)
            {
                // The status text is shown only when busy and given a non-empty status. A null
                // status leaves the previous text in the label but hides it.
                _busyText.Visible = on && !string.IsNullOrEmpty(status);
                if (!string.IsNullOrEmpty(status)) _busyText.Text = status;
            }
            _refreshBtn.Enabled = !on; _installAllBtn.Enabled = !on; _uninstallAllBtn.Enabled = !on;
            foreach (var pg in _platformGroups) RefreshGroup(pg);
            Cursor = on ? Cursors.WaitCursor : Cursors.Default;
            // When busy mode ends, the busy host and its children are invalidated and repainted at
            // once, so no leftover progress visuals remain.
            if (!on && _busyHost != null) { _busyHost.Invalidate(true); _busyHost.Update(); }
        }
        catch { }
        finally
        {
            // Rows resume without layout and the flag is cleared. The final FitSummaryHeight then
            // works out the correct height before the page runs its one layout pass.
            foreach (var w in _widgets) if (w.Row != null) w.Row.ResumeLayout(false);
            _batchingBusy = false;
            // ONE layout pass now that both the rows and the page are resumed.
            if (page != null) { FitSummaryHeight(); page.ResumeLayout(false); page.PerformLayout(); }
        }
    }

    /// <summary>
    /// Each log line gets a timestamp prefix and goes to the on-screen log, capped by LogCap, and
    /// also to the application logger. After that the log box height is refitted.
    /// </summary>
    private void AppendLog(string line) { Theme.AppendLogLine(_log, DateTime.Now.ToString(L.LG()) + L.he() + line, Color.Empty, LogCap); AppLogger.LogWarning(L.BxC() + line); FitLogHeight(); }

    // The operations log shrinks to its content up to LogBoxMaxHeight; beyond that it scrolls.
    private void FitLogHeight()
    {
        // Sizes the log box from an estimate of its visible lines. With the Details toggle off,
        // the log row is hidden and no size is computed.
        try
        {
            if (_log == null || _logBox == null || _page == null) return;
            int pos = _page.GetRow(_logBox);
            if (pos < 0 || pos >= _page.RowStyles.Count) return;
            if (_detailsToggle != null && !_detailsToggle.Checked) { SetRowVisibility(_page, _logBox, false); return; }
            int lineH = Theme.MeasureLineHeight(_log.Font);
            int shownLines;
            int total = _log.TextLength;
            // An empty log still reserves one line.
            if (total <= 0) shownLines = 1;
            else
            {
                string text = _log.Text;
                int hard = 0; for (int i = 0; i < text.Length; i++) if (text[i] == '\n') hard++;
                int logical = hard + 1;
                // Long lines are assumed to wrap. If the average logical line is 90 or more
                // characters, up to 6 extra lines are added at one per 90 characters. Example: 2
                // newlines and 300 characters give 3 logical lines averaging 100, so extra is
                // min(6, 3) = 3 and 6 lines are shown.
                int extra = (logical == 0 ? 0 : total / logical) >= 90 ? Math.Min(6, total / 90) : 0;
                shownLines = logical + extra;
            }
            if (shownLines < 1) shownLines = 1;
            // The DPI-scaled 22 px covers the box chrome, and the result is then clamped between
            // LogBoxMinHeight and LogBoxMaxHeight. Past the maximum the log scrolls instead of
            // growing.
            int req = shownLines * lineH + Theme.ScaleForDpi(22);
            if (req < LogBoxMinHeight) req = LogBoxMinHeight;
            if (req > LogBoxMaxHeight) req = LogBoxMaxHeight;
            if (Math.Abs(_logBox.Height - req) > 0.5) _logBox.Height = req;
            var rs = _page.RowStyles[pos];
            if (Math.Abs(rs.Height - req) > 0.5)
            {
                rs.SizeType = SizeType.Absolute; rs.Height = req;
                // Unlike FitSummaryHeight, this ignores _batchingBusy and lays out the page right
                // away whenever the height changes.
                _page.PerformLayout();
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the targets whose rows are checked and available, in row order. The list is empty
    /// when nothing qualifies.
    /// </summary>
    private List<InstallTarget> CollectSelected()
    {
        var sel = new List<InstallTarget>();
        foreach (var w in _widgets) if (w.Select != null && w.Select.Checked && w.Target != null && w.Target.Available) sel.Add(w.Target);
        return sel;
    }

    /// <summary>
    /// Acts on a single target as an install. It goes straight to ApplyTargets, so it skips the
    /// empty-selection message and the running-platform confirmation in RunSelected.
    /// </summary>
    private void UpdateTarget(InstallTarget t) => ApplyTargets(new List<InstallTarget> { t }, true);

    /// <summary>
    /// Uses the given targets, or the current checkbox selection when none are passed. An empty
    /// list only shows an information box.
    /// </summary>
    private void RunSelected(bool install, List<InstallTarget> targets = null)
    {
        var selected = targets ?? CollectSelected();
        if (selected.Count == 0) { MessageBox.Show(_ctx.Owner, L.Bxc(), L.HX(), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (install && BridgeEnvironment.IsPlatformRunning())
        {
            // The warning appears only when installing while the platform is running and at least
            // one target is of a kind ConverterCache supports. Any answer other than Yes cancels
            // the whole run.
            if (selected.Exists(ConverterCache.Instance.IsSupportedKind) && MessageBox.Show(_ctx.Owner, L.BxD(), L.HX(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        }
        ApplyTargets(selected, install);
    }

    /// <summary>
    /// Runs install or uninstall for each target, merges the per-target reports into one
    /// SyncReport, logs the messages, refreshes all rows and shows the summary. Busy mode is always
    /// switched off in the finally block, even after an exception.
    /// </summary>
    private void ApplyTargets(List<InstallTarget> selected, bool install)
    {
        // The overwrite choice is read once up front, so every target in this run uses the same
        // setting.
        bool overwriteConfig = _overwriteConfig.Checked;
        // An uninstall proceeds only after the conflict review dialog confirms the artifact
        // records of the selected targets. Install skips this dialog.
        if (!install && !ConflictReviewDialog.Show(_ctx.Owner, ArtifactInstaller.ListArtifactRecords(selected), BridgeEnvironment.IsPlatformRunning())) return;
        SetBusy(true, install ? L.aNi() : L.Bxd());
        AppendLog(L.BxE());
        var tot = new SyncReport();
        try
        {
            foreach (var t in selected)
            {
                var r = install ? ArtifactInstaller.InstallPackage(t, overwriteConfig) : ArtifactInstaller.UninstallPackage(t);
                ArtifactInstaller.MergeResults(tot, r);
            }
            foreach (string message in tot.Messages) AppendLog(message);
            // Refreshing every row would otherwise relayout the page once per row. Suspending the
            // page and setting the flag turns that into one pass in the finally below.
            _batchingBusy = true;
            if (_page != null) _page.SuspendLayout();
            try
            {
                foreach (var w in _widgets) RefreshRow(w);
                UpdateSummary();
            }
            finally { _batchingBusy = false; if (_page != null) { FitSummaryHeight(); _page.ResumeLayout(false); _page.PerformLayout(); } }
            string done = install ? L.Bxf() + tot.Written + L.BxG() + tot.Skipped + L.lv() : L.Bxe() + tot.Written + L.BxF();
            AppendLog(ArtifactInstaller.FormatResultSummary(tot) + L.CK() + done);
            _ctx.Owner.NotifyInfo(done);
            if (install && tot.Written > 0)
            {
                // When there is no connection object, 8890 is used as the port in the follow-up
                // log line.
                int vPort = _ctx.Conn == null ? 8890 : _ctx.Conn.DownstreamPort;
                AppendLog(L.Bxg() + vPort + L.BxH());
                AppendLog(L.Bxh());
            }
            // If any target reported a failure, a warning box points the user to the current log
            // file path.
            if (tot.Failed) MessageBox.Show(_ctx.Owner, L.BxI() + AppLogger.GetCurrentLogPath(), L.HX(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(L.Bxi(), ex);
            AppendLog(L.BxJ() + ex.Message);
            MessageBox.Show(_ctx.Owner, L.Bxj() + ex.Message, L.HX(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBusy(false, null); }
    }

    /// <summary>
    /// Builds the section, subscribes this panel to ProcessSupervisor's log and exit events, then
    /// fills the connection fields and control states. A missing settings file is noted in the log
    /// first.
    /// </summary>
    private Control BuildContent()
    {
        Control box = Theme.CreateSection(L.BxK(), BuildLayout);
        ProcessSupervisor.SubscribeLog(ShowLastResult);
        ProcessSupervisor.SubscribeLog(AppendLine);
        ProcessSupervisor.SubscribeExited(AppendReason);
        box.Padding = new Padding(0, 0, 0, 14);
        if (!SettingsStore.SettingsFileExists()) AppendLog(L.Bxk() + SettingsStore.FindSettingsFile() + L.BxL());
        LoadConnectionFields();
        RefreshControls();
        return box;
    }

    /// <summary>
    /// The label's font, handle-creation, layout and DPI-change events all feed its LabelSizer, and
    /// the minimum height is computed once before the label is returned.
    /// </summary>
    private static Label MakeHeaderLabel(string name)
    {
        var sizer = new LabelSizer();
        sizer.label = Theme.CreateWrappedProse(L.c(), Theme.MutedText());
        sizer.label.Name = name;
        sizer.label.FontChanged += sizer.OnFontChanged;
        sizer.label.HandleCreated += sizer.OnPaddingChanged;
        sizer.label.Layout += sizer.OnLayoutChanged;
        Compat.AddDpiChangedAfterParent(sizer.label, sizer.OnVisibleChanged2);
        sizer.UpdateMinimumHeight();
        return sizer.label;
    }

    private static Label MakeNameLabel(string name)
    {
        var l = Theme.CreateInlineLabel(L.c(), false);
        l.Name = name;
        l.AutoSize = false;
        l.Height = 22;
        l.AutoEllipsis = true;
        l.UseMnemonic = false;
        l.Dock = DockStyle.Fill;
        return l;
    }

    /// <summary>
    /// Updates the inline status text and, when present, the pill. The pill's word and colors are
    /// chosen by matching the given color against the bad, warning and OK status colors, and any
    /// other color gives the idle look.
    /// </summary>
    private void SetConnStatus(string text, Color color)
    {
        if (_ctStatus != null) { _ctStatus.Text = text; _ctStatus.ForeColor = color; }
        if (_ctPill == null) return;
        Color bg, fg; string word;
        if (color == Theme.StatusBad()) { bg = Theme.StatusBadSoft(); fg = Theme.StatusBad(); word = L.Bxl(); }
        else if (color == Theme.StatusWarn()) { bg = Theme.StatusWarnSoft(); fg = Theme.StatusWarn(); word = L.xF(); }
        else if (color == Theme.StatusOk()) { bg = Theme.StatusOkSoft(); fg = Theme.StatusOk(); word = L.sE(); }
        else { bg = Theme.StatusIdleSoft(); fg = Theme.StatusIdle(); word = L.xE(); }
        Theme.UpdatePillLabel(_ctPill, word, bg, fg);
    }

    /// <summary>
    /// Appends one auto-sized row to a single-column table. Controls that contain children fill
    /// their cell and auto-size, and a nested TableLayoutPanel also grows and shrinks; leaf
    /// controls dock to the top.
    /// </summary>
    private static void AddRow(TableLayoutPanel table, Control control)
    {
        int row = table.RowCount;
        table.RowCount = row + 1;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (control.Controls.Count > 0)
        {
            control.Dock = DockStyle.Fill;
            control.AutoSize = true;
            if (control is TableLayoutPanel panel)
            {
                panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                panel.Dock = DockStyle.Fill;
            }
        }
        else control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 0, Theme.ScaleForDpi(3), 4);
        table.Controls.Add(control, 0, row);
    }

    /// <summary>
    /// Puts a caption in the given column and a text box in the next column of the same row, then
    /// returns the text box so the caller can keep it.
    /// </summary>
    private static TextBox AddFieldRow(TableLayoutPanel table, int row, int column, string caption)
    {
        table.Controls.Add(MakeFieldLabel(caption), column, row);
        var t = Theme.CreateTextBox(L.c(), 120);
        t.Dock = DockStyle.Fill; t.Margin = new Padding(4, 2, 4, 2);
        table.Controls.Add(t, column + 1, row);
        return t;
    }

    private static Label MakeFieldLabel(string name)
    {
        var l = Theme.CreateBodyLabel(name);
        l.AutoSize = false; l.Dock = DockStyle.Fill;
        return l;
    }

    /// <summary>
    /// Copies saved settings into the form. The stored password is never put into the box; a
    /// different placeholder only signals that one is saved.
    /// </summary>
    private void LoadConnectionFields()
    {
        string statusLine;
        var cfg = SettingsStore.LoadSettings(out statusLine);
        _ctHost.Text = cfg.Host;
        _ctPort.Text = cfg.Port.ToString(CultureInfo.InvariantCulture);
        _ctUser.Text = cfg.Username;
        _ctSender.Text = cfg.SenderCompId;
        _ctTargetId.Text = cfg.TargetCompId;
        int sub = Array.IndexOf(ProtocolMessages.SubIds, cfg.SubId);
        // An unknown SubId falls back to the first entry in ProtocolMessages.SubIds.
        _ctSub.SelectedIndex = sub >= 0 ? sub : 0;
        _ctPass.Text = L.c();
        _ctPass.PlaceholderText = string.IsNullOrEmpty(cfg.Password) ? L.c() : L.BxM();
        if (statusLine.Length > 0) AppendLog(L.Bxm() + statusLine);
    }

    /// <summary>
    /// Builds settings from the trimmed form fields and reloads the saved settings only to recover
    /// the stored password. A port that does not parse as an invariant-culture integer becomes 0,
    /// which leaves rejection to validation.
    /// </summary>
    private ConnectionSettings ReadConnectionFields()
    {
        string statusLine;
        var saved = SettingsStore.LoadSettings(out statusLine);
        int port;
        if (!int.TryParse(_ctPort.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port)) port = 0;
        var cfg = new ConnectionSettings
        {
            Host = _ctHost.Text.Trim(), Port = port, Username = _ctUser.Text.Trim(), SenderCompId = _ctSender.Text.Trim()
        };
        // A blank target ID and a missing SubId selection each get a fixed default, so those two
        // fields are never empty strings from the form.
        cfg.TargetCompId = string.IsNullOrWhiteSpace(_ctTargetId.Text) ? L.kk() : _ctTargetId.Text.Trim();
        cfg.SubId = _ctSub.SelectedItem == null ? L.D() : _ctSub.SelectedItem.ToString();
        cfg.Password = _ctPass.Text.Length <= 0 ? (saved.Password ?? L.c()) : _ctPass.Text;   // empty field keeps the stored password
        return cfg;
    }

    private bool IsOwnerReady
    {
        get
        {
            // A null context, a null owner or an exception from IsReady all count as not ready.
            try { return _ctx != null && _ctx.Owner != null && _ctx.Owner.IsReady(); }
            catch { return false; }
        }
    }

    // Inline status line and, optionally, the same text in the log.
    private void SetConnStatusWithLog(string text, Color color, string logLine)
    {
        SetConnStatus(text, color);
        if (!string.IsNullOrEmpty(logLine)) AppendLog(logLine);
    }

    /// <summary>
    /// Stores the message as the sticky status, then shows and logs it. ConnectSession clears the
    /// sticky value when it starts a session.
    /// </summary>
    private void StickStatus(string text, Color color, string logLine)
    {
        _ctSticky = text; _ctStickyColor = color;
        SetConnStatusWithLog(text, color, logLine);
    }

    /// <summary>
    /// Entry point that quietly gives up when the process is already running, when no settings file
    /// exists, or when the fields fail validation. Each case only writes a log line, and exceptions
    /// are logged and swallowed.
    /// </summary>
    internal void ConnectAndCheck()
    {
        try
        {
            if (ProcessSupervisor.IsRunning()) { AppendLog(L.BxN()); return; }
            if (!SettingsStore.SettingsFileExists()) { AppLogger.LogTagged(L.Bxn()); return; }
            string err;
            if (!SettingsStore.ValidateSettings(ReadConnectionFields(), out err)) { AppendLog(L.BxO() + err + L.Bxo()); return; }
            AppendLog(L.BxP());
            ConnectSession();
        }
        catch (Exception ex)
        {
            try { AppLogger.LogException(L.aUD(), ex); } catch { }
        }
    }

    /// <summary>
    /// Runs the checks in order: field validation, a default SubId, saving, and owner readiness.
    /// Only then does it start the process. Each failure shows a warning status and returns, so
    /// nothing starts on partly valid settings.
    /// </summary>
    private void ConnectSession()
    {
        var cfg = ReadConnectionFields();
        string err;
        if (!SettingsStore.ValidateSettings(cfg, out err))
        {
            SetConnStatusWithLog(L.Bxp() + err, Theme.StatusWarn(), L.BxQ() + err);
            // After a validation failure, focus moves to the field the settings point to.
            FocusInvalidField(cfg);
            return;
        }
        if (!ProtocolMessages.IsDefaultTarget(cfg.SubId))
        {
            string message = L.Bxq() + cfg.SubId + L.BxR();
            SetConnStatusWithLog(L.Le() + message, Theme.StatusWarn(), L.Bxr() + message);
            AppLogger.LogTagged(L.BxS() + cfg.SubId + L.Bxs());
            return;
        }
        string saveError = ValidateAndSave();
        if (saveError != null)
        {
            SetConnStatusWithLog(L.Le() + saveError, Theme.StatusWarn(), L.Bxr() + saveError);
            AppLogger.LogTagged(L.Bxm() + saveError);
            return;
        }
        if (!IsOwnerReady)
        {
            string message = L.BxT() + GetDownstreamPort() + L.bl();
            SetConnStatusWithLog(L.Le() + message, Theme.StatusWarn(), L.Bxr() + message);
            return;
        }
        _ctSticky = null;
        SetConnStatusWithLog(L.Bxt(), Theme.TextMuted2(), null);
        // Pending messages are processed so the starting status is painted before the Start call
        // runs.
        Application.DoEvents();
        string startError = ProcessSupervisor.Start(cfg, GetDownstreamPort());
        if (startError != null)
        {
            SetConnStatusWithLog(L.BxU() + startError, Theme.StatusWarn(), L.Bxu() + startError);
            AppLogger.LogTagged(L.BxV() + startError);
            RefreshControls();
            return;
        }
        // After a successful start, the typed password is cleared and the placeholder shows that
        // one is stored.
        _ctPass.Text = L.c();
        _ctPass.PlaceholderText = L.BxM();
        AppendLog(L.Bxv() + GetDownstreamPort() + L.BxW() + SettingsStore.SettingsFilePath() + L.bl());
        AppLogger.LogWarning(L.Bxw() + SettingsStore.SettingsFilePath() + L.bl());
        RefreshControls();
    }

    // Validates the on-screen fields and saves them; returns an error text or null.
    private string ValidateAndSave()
    {
        // Reads the fields again, so the saved values are exactly what is on screen at this
        // moment.
        var cfg = ReadConnectionFields();
        string err;
        if (!SettingsStore.ValidateSettings(cfg, out err)) return L.BxX() + err;
        try
        {
            SettingsStore.SaveSettings(cfg);
            // The password box is cleared only after a successful save. If SaveSettings throws,
            // the typed text stays in the box and the error message includes the settings file
            // path.
            _ctPass.Text = L.c();
            _ctPass.PlaceholderText = L.BxM();
            return null;
        }
        catch (Exception ex)
        {
            return L.Bxx() + ex.Message + L.If() + SettingsStore.SettingsFilePath() + L.bl();
        }
    }

    /// <summary>
    /// Saves the form and, on success, sets a sticky OK status naming the settings file. On failure
    /// it shows and logs a warning.
    /// </summary>
    private void SaveConnection()
    {
        string err = ValidateAndSave();
        if (err != null)
        {
            SetConnStatusWithLog(L.Le() + err, Theme.StatusWarn(), L.Bxr() + err);
            AppLogger.LogTagged(L.Bxm() + err);
            return;
        }
        StickStatus(L.BxY() + SettingsStore.SettingsFilePath(), Theme.StatusOk(), L.Bxy() + SettingsStore.SettingsFilePath());
        AppLogger.LogWarning(L.BxZ() + SettingsStore.SettingsFilePath() + L.bl());
        RefreshControls();
    }

    private void TestConnection()
    {
        // _ctTesting stops a second test from starting while one is running. It is set only after
        // the fields validate and save.
        if (_ctTesting) return;
        string err = ValidateAndSave();
        if (err != null)
        {
            SetConnStatusWithLog(L.Le() + err, Theme.StatusWarn(), L.Bxr() + err);
            return;
        }
        _ctTesting = true;
        SetConnStatusWithLog(L.Bxz(), Theme.TextMuted2(), L.BYA());
        RefreshControls();
        var symbols = new List<string>();
        try
        {
            if (_ctx != null && _ctx.Symbols != null)
            {
                foreach (VolumeRule rule in _ctx.Symbols)
                {
                    // Collects each rule's trimmed Atas symbol once, skipping null rules and blank
                    // symbols. Errors while reading the symbol list are swallowed, so the test
                    // runs with whatever was gathered.
                    if (rule != null && !string.IsNullOrWhiteSpace(rule.Atas) && !symbols.Contains(rule.Atas.Trim()))
                        symbols.Add(rule.Atas.Trim());
                }
            }
        }
        catch { }
        // The CLI command gets the collected symbols and calls StartConnectionTest as its
        // callback.
        SettingsStore.RunCliCommand(symbols.ToArray(), StartConnectionTest);
    }
}
