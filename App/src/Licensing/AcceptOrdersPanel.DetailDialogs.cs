/*
 * Builds and shows this panel's modal dialogs: a list of AccountSnapshot rows, a detail view for
 * one row, and a runtime dialog that borrows the panel's runtime-details control. It also holds
 * the layout fitting these dialogs need and the panel's small button, checkbox and relay handlers.
 * The list dialog opens a row's detail view through ShowSessionDetails, which reloads snapshots
 * and looks the row up by id. The detail view's back button reopens the list from freshly loaded
 * snapshots. Every dialog comes from CreateDialogForm and is shrunk to its content once shown.
 * ShowRuntimeDialog and CloseRuntimeDialog share _runtimeDialog and _runtimeDiagnosticsRequested,
 * so a request to open the logs page is carried out only after the runtime dialog has closed.
 */
using System.Linq;
using App;
using LayoutAudit;
using Messages = Resources.Messages;

namespace Licensing
{
    // Control panel for the bridge: start/stop the relay and link this ATAS instance to paired web accounts.
    internal sealed partial class AcceptOrdersPanel : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Shows one modal dialog with a row per snapshot and blocks until it closes. A null list
        /// is treated as empty, so the dialog then shows only its intro text. Each row's controls
        /// are named with a prefix plus row.A(), which makes them findable per row.
        /// </summary>
        private void DescribeSessions(System.Collections.Generic.List<AccountSnapshot> rows)
        {
            using var form = CreateDialogForm(Messages.vt());
            var host = new ScrollBarHidingPanel { Dock = System.Windows.Forms.DockStyle.Fill };
            form.Controls.Add(host);
            var page = Theme.CreateScrollGrid(host, 1);
            Theme.AddRow(page, Theme.CreateWrappedProse(Messages.aTv(), Theme.TextMuted2()));

            // The null check only guards the list itself; each snapshot in it is dereferenced
            // directly.
            foreach (var row in rows ?? new System.Collections.Generic.List<AccountSnapshot>())
            {
                var id = row.A();
                var watchOnly = row.E();
                var accountName = string.IsNullOrEmpty(row.B()) ? Messages.aTw() : row.B() + Messages.aTW();
                var roleLabel = row.a() == Messages.bc() ? Messages.aTx() : Messages.aTX();
                // Rows where row.E() is true get a text built from the account name and role.
                // Other rows show row.a() followed by the formatted channel id, or a fallback
                // message when row.F() has no value.
                var mainText = watchOnly
                    ? accountName + Messages.aTy() + roleLabel + Messages.aTZ()
                    : row.a() + Messages.vv() + (row.F().HasValue ? ChannelListPanel.FormatChannelId(row.F()!.Value) : Messages.aTY());
                // Only the non-empty parts of G, f and g are joined, so no separator is left
                // dangling. If all three are empty, a fallback chosen by row.E() and by whether
                // row.a() equals Messages.bc() is used instead.
                var detail = string.Join(Messages.IA(), new[] { row.G(), row.f(), row.g() }.Where(s => s.Length > 0));
                if (detail.Length == 0) detail = watchOnly ? Messages.aTz() : row.a() == Messages.bc() ? Messages.vY() : Messages.vx();
                var runtimeStatus = row.C() ? Messages.ata() : Messages.atA();
                // Text for the permission line under the runtime status. Rows where row.E() is
                // true choose only by row.b(). Other rows also choose by whether row.a() equals
                // Messages.bc() when row.b() is true.
                var permissionText = watchOnly
                    ? row.b() ? Messages.atD() : Messages.atc()
                    : row.b()
                        ? row.a() == Messages.bc() ? Messages.atC() : Messages.atb()
                        : Messages.atB();

                // Two columns: the percent column takes the remaining width for the button and
                // detail text, and the auto-size column fits the status block on the right.
                var rowPanel = Theme.CreateDockedGrid(2, 1);
                rowPanel.Name = Messages.atd() + id; rowPanel.Dock = System.Windows.Forms.DockStyle.Top; rowPanel.AutoSize = true;
                rowPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink; rowPanel.Margin = System.Windows.Forms.Padding.Empty;
                rowPanel.Padding = new System.Windows.Forms.Padding(0, Theme.ScaleForDpi(4), 0, Theme.ScaleForDpi(4));
                rowPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
                rowPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
                rowPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

                // Only rows where row.E() is false get a click handler. The handler captures id,
                // not the row, so ShowSessionDetails looks the row up again from newly loaded
                // snapshots.
                var select = watchOnly
                    ? Theme.CreateButton(mainText, 0, null)
                    : Theme.CreateButton(mainText, 0, (_, _) => ShowSessionDetails(id));
                select.Name = Messages.atE() + id;
                // AutoSize is off so the top, left and right anchors stretch the button across its
                // column instead of sizing it to its text.
                select.AutoSize = false;
                select.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                select.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                select.Margin = System.Windows.Forms.Padding.Empty;
                // Screen readers get the main text plus runtime status as the name, and the
                // detail, status and last-seen text as the description, because the status and
                // detail labels are separate controls.
                select.AccessibleName = mainText + Messages.aBr() + runtimeStatus;
                select.AccessibleDescription = detail + Messages.IL() + runtimeStatus + Messages.IL() + ChannelListPanel.FormatLastSeen(row);

                var detailLabel = Theme.CreateWrappedProse(detail + Messages.IA() + ChannelListPanel.FormatLastSeen(row), Theme.TextMuted2());
                // The left margin indents the detail text under the button's label.
                detailLabel.Margin = new System.Windows.Forms.Padding(Theme.ScaleForDpi(40), Theme.ScaleForDpi(4), 0, 0);
                detailLabel.Name = Messages.ate() + id;

                var statusText = Theme.CreateDockedGrid(1, 2);
                statusText.Dock = System.Windows.Forms.DockStyle.Fill; statusText.AutoSize = true; statusText.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                statusText.Margin = new System.Windows.Forms.Padding(0, 0, Theme.ScaleForDpi(12), 0);
                statusText.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
                statusText.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                statusText.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                var runtime = Theme.CreateLabel(runtimeStatus, false);
                runtime.Name = Messages.atF() + id;
                runtime.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
                // The green status colour needs both row.b() and row.C(); a row with only one of
                // them true stays muted.
                runtime.ForeColor = row.b() && row.C() ? Theme.StatusOk() : Theme.TextMuted2();
                runtime.Dock = System.Windows.Forms.DockStyle.Top;
                statusText.Controls.Add(runtime, 0, 0);
                statusText.Controls.Add(Theme.CreateWrappedProse(permissionText, Theme.TextFaint2()), 0, 1);

                var text = Theme.CreateDockedGrid(1, 2);
                text.Dock = System.Windows.Forms.DockStyle.Fill; text.AutoSize = true; text.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                text.Margin = System.Windows.Forms.Padding.Empty; text.Padding = System.Windows.Forms.Padding.Empty;
                text.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
                text.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                text.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
                // The left cell stacks the button over its detail label, and the right cell stacks
                // runtime status over permission text.
                text.Controls.Add(select, 0, 0);
                text.Controls.Add(detailLabel, 0, 1);
                rowPanel.Controls.Add(text, 0, 0);
                rowPanel.Controls.Add(statusText, 1, 0);
                Theme.AddRow(page, rowPanel);
            }

            // Theming runs after every row is added, so the row controls are themed too.
            Theme.ApplyThemeRecursive(form);
            // Fitting waits for Shown because preferred sizes and the form's screen are only
            // reliable once the window exists.
            form.Shown += (_, _) => FitDialogHeight(form, host, page);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Returns a new modal-style form: sizable, with no minimize or maximize box, left out of
        /// the taskbar and centred on its parent. Its client size is 600×510 and its minimum
        /// 400×300, both scaled for DPI. Callers own the form and wrap it in using.
        /// </summary>
        private static System.Windows.Forms.Form CreateDialogForm(string title)
        {
            return new System.Windows.Forms.Form
            {
                Text = title,
                Font = Theme.BodyFont(),
                BackColor = Theme.Background(), ForeColor = Theme.Text2(),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = false,
                ClientSize = new System.Drawing.Size(Theme.ScaleForDpi(600), Theme.ScaleForDpi(510)),
                MinimumSize = new System.Drawing.Size(Theme.ScaleForDpi(400), Theme.ScaleForDpi(300)),
            };
        }

        /// <summary>
        /// Shrinks a shown dialog to fit its content, but never grows it beyond its current client
        /// height. The needed height is the table's preferred height plus its vertical margin and
        /// the host's vertical padding. To that it adds the chrome around the host, form client
        /// height minus host client height. The result is clamped between a DPI-scaled 300 and the
        /// screen's working height minus a scaled 80. Example with unit scaling: table 350, no
        /// margin or padding, form and host both 510, gives 350. That is below 510, so the form
        /// shrinks to 350. Any exception is swallowed and the dialog keeps its size.
        /// </summary>
        private static void FitDialogHeight(System.Windows.Forms.Form form, ScrollBarHidingPanel host, System.Windows.Forms.TableLayoutPanel table)
        {
            if (form == null || host == null || table == null) return;
            try
            {
                // The table is laid out first so PreferredSize reflects the controls added just
                // before the form was shown.
                Theme.RelayoutSection(table);
                var desired = table.PreferredSize.Height + table.Margin.Vertical + host.Padding.Vertical
                    + form.ClientSize.Height - host.ClientSize.Height;
                var minimumHeight = Theme.ScaleForDpi(300);
                desired = System.Math.Max(minimumHeight, desired);
                var screen = System.Windows.Forms.Screen.FromControl(form);
                // The outer Max keeps the ceiling from falling below the floor on a very short
                // screen, so the later Min cannot undo the minimum.
                var maximumHeight = System.Math.Max(minimumHeight, screen.WorkingArea.Height - Theme.ScaleForDpi(80));
                desired = System.Math.Min(desired, maximumHeight);
                if (desired < form.ClientSize.Height) form.ClientSize = new System.Drawing.Size(form.ClientSize.Width, desired);
            }
            catch { }
        }

        /// <summary>
        /// Reloads snapshots and finds the one whose A() equals sessionId by ordinal,
        /// case-sensitive comparison. If none matches, it sets the owner's status text and opens no
        /// dialog.
        /// </summary>
        private void ShowSessionDetails(string sessionId)
        {
            var row = LoadAccountSnapshots().FirstOrDefault(item => string.Equals(item.A(), sessionId, System.StringComparison.Ordinal));
            if (row == null) { _ctx.Owner.SetStatusText(Messages.atf()); return; }
            ShowRowDetails(row, false);
        }

        /// <summary>
        /// Shows a modal detail view of one snapshot. showLinkedHeader only switches the caption
        /// text at the top. The dialog is laid out once before theming, and again on every client
        /// size change, so wrapped prose follows the width.
        /// </summary>
        private void ShowRowDetails(AccountSnapshot row, bool showLinkedHeader = false)
        {
            using var form = CreateDialogForm(row.a() + Messages.atG());
            var host = new ScrollBarHidingPanel { Dock = System.Windows.Forms.DockStyle.Fill };
            form.Controls.Add(host);
            var page = Theme.CreateScrollGrid(host, 1);
            Theme.AddRow(page, new System.Windows.Forms.Label
            {
                Name = Messages.atg(),
                Text = showLinkedHeader ? Messages.ath() : Messages.atH(),
                AutoSize = true,
                Font = Theme.CaptionFont(),
                ForeColor = Theme.TextFaint2(),
                Margin = new System.Windows.Forms.Padding(0),
                UseMnemonic = false,
            });

            // Three columns: a fixed 56-pixel (scaled) slot for the badge, a stretching identity
            // column, and an auto-size slot for the reveal button, which is only added when a
            // channel id exists.
            var header = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                ColumnCount = 3, RowCount = 1, Margin = new System.Windows.Forms.Padding(0), Padding = new System.Windows.Forms.Padding(0) };
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, Theme.ScaleForDpi(56)));
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            header.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            header.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            var identity = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, RowCount = 2, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
            identity.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
            identity.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            identity.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            header.Controls.Add(identity, 1, 0);
            header.RowStyles[0] = new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize);
            identity.RowCount = 2;

            var badge = new System.Windows.Forms.Label
            {
                Name = Messages.atI(),
                Text = row.a() == Messages.bc() ? Messages.ati() : row.a(),
                AutoSize = false,
                Size = new System.Drawing.Size(Theme.ScaleForDpi(43), Theme.ScaleForDpi(45)),
                Anchor = System.Windows.Forms.AnchorStyles.Left,
                BackColor = Theme.SurfaceAlt2(),
                ForeColor = Theme.TextMuted2(),
                Font = Theme.CaptionFont(),
                Margin = new System.Windows.Forms.Padding(0),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                AccessibleName = row.a() + Messages.atJ(),
            };
            header.Controls.Add(badge, 0, 0);

            // The name label starts with the formatted channel id; the reveal button below swaps
            // it with the raw number.
            var name = Theme.CreateWrappedProse(row.F().HasValue ? ChannelListPanel.FormatChannelId(row.F().Value) : Messages.atj(), Theme.Text2());
            name.Name = Messages.atK();
            name.Font = Theme.GetScaledFont(11f, System.Drawing.FontStyle.Regular);
            name.Margin = new System.Windows.Forms.Padding(0);
            identity.Controls.Add(name, 0, 0);

            var role = new System.Windows.Forms.Label
            {
                Text = row.a() + Messages.atk(),
                AutoSize = true,
                Font = Theme.CaptionFont(),
                ForeColor = Theme.TextMuted2(),
                Margin = new System.Windows.Forms.Padding(0, Theme.ScaleForDpi(4), 0, 0),
                UseMnemonic = false,
            };
            identity.Controls.Add(role, 0, 1);

            if (row.F().HasValue)
            {
                // Each click flips this captured flag and rewrites the name label. Odd clicks show
                // the id as an invariant-culture integer string, and even clicks return to
                // ChannelListPanel.FormatChannelId.
                var revealed = false;
                var reveal = Theme.CreateGhostButton(Messages.atL(), (_, _) =>
                {
                    revealed = !revealed;
                    name.Text = revealed
                        ? row.F().Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : ChannelListPanel.FormatChannelId(row.F().Value);
                });
                header.Controls.Add(reveal, 2, 0);
            }
            Theme.AddRow(page, header);

            var pills = new System.Windows.Forms.FlowLayoutPanel
            {
                Name = Messages.atl(),
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new System.Windows.Forms.Padding(0, Theme.ScaleForDpi(12), 0, Theme.ScaleForDpi(8)),
                Padding = new System.Windows.Forms.Padding(0),
            };
            // Pill text and colours follow row.b(). When row.b() is true, the text also depends on
            // whether row.a() equals Messages.bc(), and the soft and strong "ok" colours are used.
            // Otherwise the "idle" colours are used.
            var permission = Theme.CreatePillLabel(
                row.b() ? row.a() == Messages.bc() ? Messages.atm() : Messages.atM() : Messages.se(),
                row.b() ? Theme.StatusOkSoft() : Theme.StatusIdleSoft(),
                row.b() ? Theme.StatusOk() : Theme.StatusIdle());
            permission.Name = Messages.atN();
            pills.Controls.Add(permission);
            pills.Controls.Add(new System.Windows.Forms.Label
            {
                Name = Messages.atn(),
                Text = ChannelListPanel.FormatLastSeen(row),
                AutoSize = true,
                Font = Theme.CaptionFont(),
                ForeColor = row.D() ? Theme.StatusWarn() : Theme.TextMuted2(),
                Margin = new System.Windows.Forms.Padding(Theme.ScaleForDpi(12), Theme.ScaleForDpi(6), 0, 0),
                UseMnemonic = false,
            });
            Theme.AddRow(page, pills);

            // Label and value pairs for the first two-column DetailTable. row.J() and row.K() are
            // nullable, and GetValueOrDefault treats null as false.
            var facts = new (string, string)[]
            {
                (Messages.atO(), row.G()),
                (Messages.ato(), row.f()),
                (Messages.atP(), row.g()),
                (Messages.atp(), row.J().GetValueOrDefault() ? Messages.atq() + row.j() : Messages.atQ()),
                (Messages.atR(), row.K().GetValueOrDefault() ? Messages.atr() : Messages.atQ()),
                (Messages.atS(), row.C() ? Messages.atT() : Messages.ats()),
            };
            Theme.AddRow(page, new DetailTable(2, facts, false));
            // These three values go through FormatOptionalValue, so each shows a placeholder when
            // row.H() is false or the value is null.
            Theme.AddRow(page, new DetailTable(3, new (string, string)[]
            {
                (Messages.att(), FormatOptionalValue(row.h(), row)),
                (Messages.atU(), FormatOptionalValue(row.I(), row)),
                (Messages.atu(), FormatOptionalValue(row.i(), row)),
            }, true) { Name = Messages.atV() });
            // Footer text: one message when row.E() is true, another when row.D() is true or
            // row.b() is false, and a third otherwise.
            Theme.AddRow(page, Theme.CreateWrappedProse(row.E() ? Messages.atw() : row.D() || !row.b() ? Messages.atW() : Messages.atv(), Theme.TextMuted2()));

            var actions = Theme.CreateWrapRow();
            // The back button closes this dialog and opens the list dialog from freshly loaded
            // snapshots, not from the rows the list was first opened with.
            actions.Controls.Add(Theme.CreateGhostButton(Messages.atX(), (_, _) =>
            {
                form.Close();
                DescribeSessions(LoadAccountSnapshots().ToList());
            }));
            actions.Controls.Add(Theme.CreateGhostButton(Messages.atx(), (_, _) => form.Close()));
            Theme.AddRow(page, actions);

            form.ClientSizeChanged += (_, _) => Theme.RelayoutSection(page);
            Theme.RelayoutSection(page);
            Theme.ApplyThemeRecursive(form);
            form.Shown += (_, _) => FitDialogHeight(form, host, page);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Formats a nullable number for the detail table. When row.H() is false, it returns one of
        /// two messages, chosen by whether row.a() equals Messages.bc(). A null value gives another
        /// message. Otherwise the number is formatted with the Messages.rA() format string in the
        /// invariant culture. The text in row.g() is appended after a separator when it is
        /// non-empty. A further suffix is added when row.D() is true or row.b() is false.
        /// </summary>
        private static string FormatOptionalValue(double? value, AccountSnapshot row)
        {
            if (!row.H()) return row.a() == Messages.bc() ? Messages.aty() : Messages.atY();
            if (!value.HasValue) return Messages.atZ();
            return value.Value.ToString(Messages.rA(), System.Globalization.CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(row.g()) ? Messages.c() : Messages.CK() + row.g())
                + (row.D() || !row.b() ? Messages.atz() : Messages.c());
        }

        /// <summary>
        /// Each Inspect method runs one dialog-showing action through RunOnUiThread and hands the
        /// callback the active form. Any exception the callback throws is rethrown after the action
        /// returns.
        /// </summary>
        internal void InspectRuntimeDetails(System.Action<System.Windows.Forms.Form> inspect)
        { RunOnUiThread(new System.Action(this.ShowRuntimeDialog), inspect); }

        internal void InspectSessions(System.Action<System.Windows.Forms.Form> inspect)
        { RunOnUiThread(new System.Action(this.ApplyAccountSnapshots), inspect); }

        internal void InspectRows(System.Collections.Generic.List<AccountSnapshot> rows, System.Action<System.Windows.Forms.Form> inspect)
        { RunOnUiThread(() => DescribeSessions(rows), inspect); }

        internal void InspectSession(string session, System.Action<System.Windows.Forms.Form> inspect)
        { RunOnUiThread(() => ShowSessionDetails(session), inspect); }

        internal void InspectRow(AccountSnapshot row, System.Action<System.Windows.Forms.Form> inspect)
        { RunOnUiThread(() => ShowRowDetails(row), inspect); }

        /// <summary>
        /// Posts inspect to this control's message queue before running action on the calling
        /// thread. When action shows a modal dialog, that dialog's message loop runs the posted
        /// callback with the dialog as Form.ActiveForm. An exception from inspect is kept and
        /// wrapped in an InvalidOperationException once action returns. Only a callback that has
        /// already run by then can be reported this way.
        /// </summary>
        private void RunOnUiThread(System.Action action, System.Action<System.Windows.Forms.Form> inspect)
        {
            System.Exception inspectError = null;
            BeginInvoke(new System.Action(() =>
            {
                try { inspect(System.Windows.Forms.Form.ActiveForm); }
                catch (System.Exception e) { inspectError = e; }
            }));
            action();
            if (inspectError != null) throw new System.InvalidOperationException(Messages.aUA(), inspectError);
        }

        /// <summary>
        /// Moves the panel's _runtimeDetails control into a modal dialog and shows it. The finally
        /// block returns the control to its previous parent, if it had one, even when showing
        /// fails. The diagnostics flag is cleared before showing, so only a request made while this
        /// dialog was open causes the logs page to refresh afterwards.
        /// </summary>
        private void ShowRuntimeDialog()
        {
            if (_runtimeDetails == null) return;
            _runtimeDiagnosticsRequested = false;
            var originalParent = _runtimeDetails.Parent;
            using (var form = CreateDialogForm(Messages.aUa()))
            {
                // While set, this field tells CloseRuntimeDialog and FitRuntimeDetails that the
                // dialog is open. It is cleared in the finally block.
                _runtimeDialog = form;
                form.ClientSize = new System.Drawing.Size(Theme.ScaleForDpi(830), Theme.ScaleForDpi(620));
                form.AutoScroll = true;
                form.Controls.Add(_runtimeDetails);
                form.Shown += (_, _) => FitRuntimeDetails();
                form.ClientSizeChanged += (_, _) => FitRuntimeDetails();
                try
                {
                    Theme.ApplyThemeRecursive(form);
                    form.ShowDialog(this);
                }
                finally
                {
                    // Removing the control before the using block disposes the form keeps
                    // _runtimeDetails from being disposed with it.
                    form.Controls.Remove(_runtimeDetails);
                    originalParent?.Controls.Add(_runtimeDetails);
                    _runtimeDialog = null;
                }
            }
            // The flag is read into a local and cleared before acting on it, so the next dialog
            // starts without a stale request.
            var openLogsRequested = _runtimeDiagnosticsRequested;
            _runtimeDiagnosticsRequested = false;
            if (openLogsRequested) _ctx.Owner.RefreshLogsPage(true);
        }

        /// <summary>
        /// When the runtime dialog is open, this marks the logs request and closes the dialog;
        /// ShowRuntimeDialog then refreshes the logs page once ShowDialog returns. With no dialog
        /// open, the logs page is refreshed at once.
        /// </summary>
        private void CloseRuntimeDialog()
        {
            if (_runtimeDialog != null)
            {
                _runtimeDiagnosticsRequested = true;
                _runtimeDialog.Close();
            }
            else _ctx.Owner.RefreshLogsPage(true);
        }

        /// <summary>
        /// Lays out the runtime details inside the open dialog, and does nothing while the dialog
        /// is absent or hidden. The _fittingRuntimeDetails guard stops re-entry from layout events
        /// raised during this work, such as OnStatusLayoutChanged calling back here.
        /// _runtimeDetails must be a TableLayoutPanel or the cast throws. The first layout gives
        /// FitStatusColumns real widths to measure, and the second applies the row heights it sets.
        /// </summary>
        private void FitRuntimeDetails()
        {
            if (_runtimeDialog == null || !_runtimeDialog.Visible || _fittingRuntimeDetails) return;
            _fittingRuntimeDetails = true;
            try
            {
                Theme.RelayoutSection((System.Windows.Forms.TableLayoutPanel)_runtimeDetails);
                FitStatusColumns();
                Theme.RelayoutSection((System.Windows.Forms.TableLayoutPanel)_runtimeDetails);
                if (_logBar != null) Theme.FitFlowHeight(_logBar);
            }
            finally { _fittingRuntimeDetails = false; }
        }

        /// <summary>
        /// Finds the status table among the grandchildren of _statusBlock: the first
        /// TableLayoutPanel holding a label whose text is one of the two runtime-status messages
        /// used in DescribeSessions. If there is none, nothing changes. Column 0 is set to the
        /// widest status label. Then each row is given a fixed height equal to its tallest
        /// word-wrapped label measured at its column width. This requires at least RowCount row
        /// styles and one column style.
        /// </summary>
        private void FitStatusColumns()
        {
            var status = _statusBlock == null
                ? null
                : _statusBlock.Controls.Cast<System.Windows.Forms.Control>()
                    .SelectMany(control => control.Controls.Cast<System.Windows.Forms.Control>())
                    .OfType<System.Windows.Forms.TableLayoutPanel>()
                    .FirstOrDefault(panel => panel.Controls.OfType<System.Windows.Forms.Label>()
                        .Any(label => label.Text == Messages.ata() || label.Text == Messages.atA()));
            var table = status;
            if (table == null) return;
            var statuses = table.Controls.OfType<System.Windows.Forms.Label>()
                .Where(label => label.Text == Messages.ata() || label.Text == Messages.atA())
                .ToArray();
            foreach (var label in table.Controls.OfType<System.Windows.Forms.Label>())
            {
                // Turning AutoSize off and filling the cell lets the fixed row heights set below
                // decide each label's height.
                label.AutoSize = false;
                label.Dock = System.Windows.Forms.DockStyle.Fill;
            }
            // DefaultIfEmpty supplies 0 when no status label exists, so Max does not throw on an
            // empty sequence.
            var requiredStatusWidth = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(statuses, label => label.Width), 0));
            table.ColumnStyles[0].Width = requiredStatusWidth;
            // Laying out after the column change makes GetColumnWidths return the new widths for
            // the measuring that follows.
            table.PerformLayout();
            var columnWidths = table.GetColumnWidths();
            for (var row = 0; row < table.RowCount; row++)
            {
                var height = 0;
                foreach (var label in table.Controls.OfType<System.Windows.Forms.Label>()
                    .Where(label => table.GetRow(label) == row))
                {
                    // Width available for wrapping is the column width minus the label's
                    // horizontal margin, kept at least 1 for the measuring size. A row with no
                    // labels keeps height 0.
                    var available = System.Math.Max(1, columnWidths[table.GetColumn(label)] - label.Margin.Horizontal);
                    height = System.Math.Max(height, System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font,
                        new System.Drawing.Size(available, int.MaxValue),
                        System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.TextBoxControl | System.Windows.Forms.TextFormatFlags.NoPadding).Height + label.Margin.Vertical);
                }
                table.RowStyles[row].SizeType = System.Windows.Forms.SizeType.Absolute;
                table.RowStyles[row].Height = height;
            }
        }

        /// <summary>
        /// Fixed pair of message strings shared by every instance of the panel.
        /// </summary>
        private static readonly string[] AcceptModes = { Messages.dz(), Messages.ED() };

        private void OnRefreshRequested(object s, System.EventArgs e)
        { RefreshStatus(); }

        private void OnPublishRequested(object sender, System.EventArgs e) {
            // Exceptions from the owner's refresh are swallowed, so a failed refresh leaves the
            // panel as it was.
            try { _ctx.Owner.RefreshNow(); } catch { }
        }

        private void OnRestartRequested(object sender, System.EventArgs e) {
            try { StartRelay(false); } catch { }
        }

        private void OnSuspendRequested(object sender, System.EventArgs e) {
            // Asks the owner to show section 3; any exception is swallowed, as in the neighbouring
            // handlers.
            try { _ctx.Owner.ShowSection(3); } catch { }
        }

        private void OnResumeRequested(object sender, System.EventArgs e) {
            try { _ctx.Owner.ShowSection(4); } catch { }
        }

        /// <summary>
        /// Extra fill height for the trade card. It is forced to 0 when there is no trade table or
        /// it displays no rows, and otherwise clamped to 0..TradeTableFillMaxExtra. With rows
        /// shown, an extra of -5 becomes 0, and any value above the maximum becomes the maximum. An
        /// unchanged target returns early, so the card is not resized again.
        /// </summary>
        private void SetTradeFillExtra(int extra) {
            var target = _tradeTable == null || _tradeTable.DisplayCount() <= 0
                ? 0
                : System.Math.Min(TradeTableFillMaxExtra, System.Math.Max(0, extra));
            if (target == _tradeFillExtra) return;
            _tradeFillExtra = target;
            ResizeTradeCard(_tradeTable != null && _tradeTable.DisplayCount() > 0);
        }

        /// <summary>
        /// Clamps the risk card's extra height to 0..220, so 300 gives 220 and -10 gives 0. The
        /// risk status is refreshed only when the value actually changes.
        /// </summary>
        private void SetRiskFillExtra(int extra) {
            var target = System.Math.Min(220, System.Math.Max(0, extra));
            if (target == _riskFillExtra) return;
            _riskFillExtra = target;
            RefreshRiskStatus();
        }

        private void OnStatusLayoutChanged(object s, System.Windows.Forms.LayoutEventArgs e) {
            FitRuntimeDetails();
        }

        /// <summary>
        /// Appends two rows at the table's current RowCount: a fixed 48-pixel row holding the
        /// runtime buttons, and an auto-size row holding the new warning label. The new label is
        /// assigned to the _roleWarn field. RowCount is raised before each Controls.Add, so the
        /// target row already exists.
        /// </summary>
        private void AddRoleWarning(System.Windows.Forms.TableLayoutPanel table) {
            var r = table.RowCount;
            table.RowCount = r + 1;
            table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48f));
            table.Controls.Add(BuildRuntimeButtons(), 0, r);
            _roleWarn = Theme.CreateWrappedProse(Messages.c(), Theme.MutedText());
            _roleWarn.Font = Theme.BodyStrongFont();
            table.RowCount = r + 2;
            table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            table.Controls.Add(_roleWarn, 0, r + 1);
        }

        private void OnRefreshRowsRequested(object s, System.EventArgs e) {
            // Stops the relay, passing false.
            StopRelay(false);
        }

        private void OnCloseRuntimeRequested(object s, System.EventArgs e) {
            CloseRuntimeDialog();
        }

        private void OnClearLogRequested(object s, System.EventArgs e) {
            // The line counter is reset together with the log text so the two stay in step.
            _log.Clear();
            _logLineCount = 0;
        }

        private void OnExportRequested(object s, System.EventArgs e) {
            _ctx.Owner.OpenFolder(AppLogger.GetLogDirectory());
        }

        private void OnFlushRequested(object s, System.EventArgs e) { RunTestOrder(); }

        private void OnTrafficChanged(object s, System.EventArgs e)
        {
            // Copies the checkbox state straight into the static relay log setting.
            AtasBridgeRelay.Log.IncludeTraffic = _traffic.Checked;
        }

        /// <summary>
        /// Runs the relay. If it throws, the error is written to the relay log and to AppLogger. A
        /// failure is reported only when _stopping is not set, so an exception during a stop is
        /// logged but not reported.
        /// </summary>
        private void RunRelay() {
            try { _relay.Run(); }
            catch (System.Exception e) {
                AtasBridgeRelay.Log.Error(Messages.aUB() + e.GetType().Name + Messages.ad() + e.Message);
                AppLogger.LogException(Messages.aUb(), e);
                if (!_stopping) ReportFailure(e);
            }
        }
    }
}
