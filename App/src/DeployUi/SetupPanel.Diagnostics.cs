/*
 * Builds and rearranges the setup panel's main table, and produces text snapshots of its layout
 * and state for inspection. RebuildMainTable takes the controls already placed in _ctTable, keeps
 * the ones it recognises, and re-adds them in a fixed order under a new header band. RefreshLayout
 * and RefreshErrorRow then toggle row visibility and relayout the page only once a handle and
 * _page exist. Each Describe/Report/Summarize method walks the shared fields (_widgets,
 * _platformGroups, _page, _ctTable, _log) and joins Messages strings into one line. Most of them
 * catch any exception and return the Unavailable text plus the exception type name.
 * BuildDeployRows and CreatePresetHeader fill grids with themed labels and buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;
using LayoutChecker = Licensing.LayoutChecker;
using Messages = global::Resources.Messages;

namespace DeployUi
{
    internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
    {
        private void RebuildMainTable()
        {
            // Does nothing before _ctTable exists, because every later step reads or rebuilds that
            // table.
            if (_ctTable == null) return;
            Control preset = null;
            Control fundsPanel = null;
            Control parameters = null;
            Control detected = null;
            // Sorts the existing children by role. The row-0 check runs first, so the control in
            // row 0 is taken as the preset header even if its name matches a panel name. Any other
            // TableLayoutPanel that no name matches becomes fundsPanel, and the last one found
            // wins.
            foreach (Control c in _ctTable.Controls)
            {
                if (_ctTable.GetRow(c) == 0) { preset = c; continue; }
                if (c.Name == Messages.FieldsPanelName()) { _ctFieldsPanel = c; continue; }
                if (c.Name == Messages.PresetsPanelName()) { parameters = c; continue; }
                if (c.Name == Messages.DetectedPanelName()) { detected = c; continue; }
                if (c is TableLayoutPanel) fundsPanel = c;
            }

            {
                // Looks inside the funds panel for the first Label in row 1 and treats it as the
                // parameter help text.
                TableLayoutPanel st = fundsPanel as TableLayoutPanel;
                if (st != null)
                {
                    foreach (Control c in st.Controls)
                    {
                        if (st.GetRow(c) == 1 && c is Label) { _ctParameterHelp = c; break; }
                    }
                    if (_ctParameterHelp != null)
                    {
                        // Detaches the help label before fundsPanel is disposed below. Disposing a
                        // container also disposes its children, so without this the label would be
                        // destroyed before it is re-added as its own row.
                        st.Controls.Remove(_ctParameterHelp);
                        _ctParameterHelp.Text = _ctParameterHelp.Text.Replace(Messages.HelpSeparator(), Messages.None());
                        _ctParameterHelp.Name = Messages.ParameterHelpName();
                    }
                }
            }

            // Layout is suspended across the clear-and-refill so the table does not recompute its
            // layout once per added row. It is resumed at the end of the method.
            _ctTable.SuspendLayout();
            LayoutFields();
            // ControlCollection.Clear removes the children without disposing them. That lets
            // preset, parameters, detected, _ctFieldsPanel and the error and funds controls be
            // re-added below.
            _ctTable.Controls.Clear();
            _ctTable.RowStyles.Clear();
            _ctTable.RowCount = 0;
            // Only the old funds container is thrown away, since its useful content, the help
            // label, was moved out above.
            if (fundsPanel != null) fundsPanel.Dispose();
            if (preset != null) preset.Text = Messages.ControlPanelTitle();

            // Builds the clickable parameters link. Clicking it raises OnShowParametersRequested.
            _ctParametersToggle = new Label
            {
                Text = Messages.ParametersToggleText(),
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = Theme.Accent2(),
                Cursor = Cursors.Hand,
                Margin = new Padding(0),
                Name = Messages.ParametersToggleName(),
                TabStop = false
            };
            _ctParametersToggle.Click += OnShowParametersRequested;
            _ctParametersToggle.Name = Messages.ParametersToggleName();

            // The header band has three columns: auto-sized left, a stretching middle that takes
            // 100 percent, and auto-sized right. It has a single row.
            TableLayoutPanel headerBand = Theme.CreateDockedGrid(3, 1);
            headerBand.Name = Messages.HeaderBandName();
            headerBand.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerBand.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerBand.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // The header row must fit its tallest item plus some slack. For example, with content
            // 24 px tall at a scale factor of 1, the height is max(34, 24 + 6) = 34. With content
            // 40 px tall it is max(34, 46) = 46.
            int headerContentHeight = 0;
            if (preset != null)         headerContentHeight = Math.Max(headerContentHeight, preset.PreferredSize.Height);
            if (_ctParametersToggle != null) headerContentHeight = Math.Max(headerContentHeight, _ctParametersToggle.PreferredSize.Height);
            if (_ctPill != null)        headerContentHeight = Math.Max(headerContentHeight, _ctPill.PreferredSize.Height);
            headerBand.RowStyles.Add(new RowStyle(SizeType.Absolute,
                Math.Max(Theme.ScaleForDpi(34),
                         headerContentHeight + Theme.ScaleForDpi(6))));

            // A non-wrapping, self-sizing flow panel keeps the preset title and the pill side by
            // side on the left. Each gets a scaled right margin of 8 so they do not touch.
            FlowLayoutPanel leftClusterPanel = new FlowLayoutPanel();
            leftClusterPanel.FlowDirection = FlowDirection.LeftToRight;
            leftClusterPanel.WrapContents = false;
            leftClusterPanel.AutoSize = true;
            leftClusterPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            leftClusterPanel.Margin = new Padding(0);
            leftClusterPanel.Padding = new Padding(0);
            if (preset != null) { preset.Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0); preset.Anchor = AnchorStyles.Left; leftClusterPanel.Controls.Add(preset); }
            if (_ctPill != null) { _ctPill.Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0); _ctPill.Anchor = AnchorStyles.Left; leftClusterPanel.Controls.Add(_ctPill); }
            headerBand.Controls.Add(leftClusterPanel, 0, 0);
            headerBand.SetColumnSpan(leftClusterPanel, 3);

            // The row style was just given an absolute height, so this reads the computed header
            // height back for sizing the toggle.
            int titleRowHeight = (int)headerBand.RowStyles[0].Height;

            // Turns autosize off so the toggle can be given an explicit size. Its width is its
            // preferred text width plus 4 scaled pixels, and its height is the full title row
            // height. With Anchor set to Right, it hugs the right edge of column 2.
            _ctParametersToggle.AutoSize = false;
            _ctParametersToggle.Dock = DockStyle.None;
            _ctParametersToggle.Anchor = AnchorStyles.Right;
            _ctParametersToggle.TextAlign = ContentAlignment.MiddleLeft;
            int ctParamWidth = _ctParametersToggle.GetPreferredSize(Size.Empty).Width + Theme.ScaleForDpi(4);
            _ctParametersToggle.Size = new Size(ctParamWidth, titleRowHeight);
            _ctParametersToggle.Margin = new Padding(0);
            headerBand.Controls.Add(_ctParametersToggle, 2, 0);
            // Narrows the left cluster's span from three columns to two, so that column 2 belongs
            // to the parameters toggle.
            headerBand.SetColumnSpan(leftClusterPanel, 2);

            // The footer buttons are handed to the owner only when one is set; with no owner this
            // call is skipped.
            _ctx.Owner?.AddFooterButtons(3, new Control[] { _connectionSettingsBtn, _installAllBtn });
            // The order of these AddRow calls sets the vertical order of the rebuilt table:
            // header, parameters, platforms caption, detected list, fields, optional help, funds,
            // error.
            AddRow(_ctTable, headerBand);
            AddRow(_ctTable, parameters);
            Label platformsCaption = Theme.CreateWrappedProse(Messages.PlatformsCaption(), Theme.MutedText());
            AddRow(_ctTable, platformsCaption);
            AddRow(_ctTable, detected);
            AddRow(_ctTable, _ctFieldsPanel);
            if (_ctParameterHelp != null) AddRow(_ctTable, _ctParameterHelp);
            AddRow(_ctTable, _ctFunds);
            AddRow(_ctTable, _ctError);
            _ctTable.Padding = new Padding(0, Theme.ScaleForDpi(12), 0, Theme.ScaleForDpi(12));
            _ctTable.Paint += PaintDivider;
            // If the start control is a FlatButton, it is demoted from primary styling and
            // restyled so the new look takes effect.
            Theme.FlatButton ctStartPrimary = _ctStart as Theme.FlatButton;
            if (ctStartPrimary != null)
            {
                ctStartPrimary.IsPrimary = false;
                Theme.RestyleButton(ctStartPrimary);
            }
            // Applies row visibility while layout is still suspended. Passing false hides the
            // fields and funds rows until a later refresh shows them.
            RefreshLayout(false);
            _ctTable.ResumeLayout(true);

            // From here on, status text changes and error text changes trigger layout handlers, so
            // the error row can appear or disappear as its text changes.
            _ctStatus.TextChanged += OnStatusTextChanged;
            _ctError.TextChanged += OnLayoutRequested;
        }

        private void RefreshLayout(bool layout)
        {
            // While the parameters dialog is open, no visibility changes are applied.
            if (_ctParametersDialog != null) return;
            SetRowVisibility(_ctTable, _ctFieldsPanel, layout);
            SetRowVisibility(_ctTable, _ctFunds, layout);
            RefreshErrorRow();

            // Row visibility is recorded even before the control has a handle, but the costly
            // relayout and settings refresh wait until a handle and the page exist.
            if (!IsHandleCreated || _page == null) return;
            Relayout();
            RequestSettingsRefresh();
        }

        private void RefreshErrorRow()
        {
            // Skipped while the parameters dialog is open, and also when the error label or table
            // has not been built yet.
            if (_ctParametersDialog != null) return;
            if (_ctError == null || _ctTable == null) return;
            // The error row is shown only for non-blank error text that differs from the text
            // SettingsStore gives for a null error.
            bool visible = _ctParametersDialog != null
                ||
                !string.IsNullOrWhiteSpace(_ctError.Text) &&
                _ctError.Text != SettingsStore.DescribeError(null);
            // Relayout runs only when visibility actually flips, so repeated error text updates
            // with the same visibility cost nothing.
            bool changed = _ctErrorShown != visible;
            _ctErrorShown = visible;
            SetRowVisibility(_ctTable, _ctError, visible);
            if (changed && IsHandleCreated && _page != null)
            {
                Relayout();
                RequestSettingsRefresh();
            }
        }

        /// <summary>
        /// Produces one segment per non-null platform group: its key, expanded flag, body
        /// visibility and height, the height of the root's second row style, and the root height.
        /// After these comes a bracketed list of each row's visible or hidden mark plus its height.
        /// A value of -1 means that part is missing.
        /// </summary>
        internal string DescribePlatformGroups()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (PlatformGroup g in _platformGroups)
                {
                    if (g == null) continue;
                    if (sb.Length > 0) sb.Append(Messages.ItemSeparator());
                    sb.Append(g.Key).Append(Messages.ExpandedKey()).Append(g.Expanded)
                        .Append(Messages.BodyVisibleKey()).Append(g.Items == null ? Messages.Unknown() : g.Items.Visible.ToString())
                        .Append(Messages.BodyHeightKey()).Append(g.Items == null ? -1 : g.Items.Height)
                        .Append(Messages.BodyRowStyleKey()).Append(g.Root == null || g.Root.RowStyles.Count < 2 ? -1f : g.Root.RowStyles[1].Height)
                        .Append(Messages.RootHeightKey()).Append(g.Root == null ? -1 : g.Root.Height)
                        .Append(Messages.RowsOpen());
                    for (int r = 0; r < g.Rows.Count; r++)
                    {
                        AdapterRow rw = g.Rows[r];
                        if (r > 0) sb.Append(Messages.ListSeparator());
                        sb.Append(rw == null || rw.Row == null ? Messages.Unknown() : (rw.Row.Visible ? Messages.VisibleMark() : Messages.HiddenMark()) + rw.Row.Height.ToString());
                    }
                    sb.Append(Messages.Close());
                }
                // With no groups at all, this returns the NoGroupRows text instead of an empty
                // string.
                return sb.Length == 0 ? Messages.NoGroupRows() : sb.ToString();
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Reports the widget count, the details toggle state, whether the parameters dialog is
        /// open, and the number of refresh/details buttons found under both the details panel and
        /// the main table.
        /// </summary>
        internal string DescribeSummaryState()
        {
            bool detailsOn = _detailsToggle != null && _detailsToggle.Checked;
            return Messages.WidgetsLabel() + _widgets.Count.ToString()
                + Messages.DetailsLabel()
                + (detailsOn ? Messages.On() : Messages.Off())
                + Messages.DetailsPanelLabel()
                + (detailsOn ? Messages.On() : Messages.Off())
                + Messages.ParametersDialogLabel()
                + (_ctParametersDialog != null ? Messages.On() : Messages.Off())
                + Messages.ButtonCountLabel()
                + (CountButtonsRecursive(_detailsPanel) + CountButtonsRecursive(_ctTable)).ToString();
        }

        /// <summary>
        /// Returns one id per deploy target, in target order, substituting the None text for a null
        /// Id. It returns an empty array when there are no targets.
        /// </summary>
        internal string[] GetDeployTargetIds()
        {
            List<string> ids = new List<string>();
            if (_ctx.DeployTargets != null)
            {
                foreach (InstallTarget t in _ctx.DeployTargets)
                    ids.Add(t.Id ?? Messages.None());
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Collects every widget row height, then finds the worst horizontal text overflow among
        /// visible name labels and state pills. The overflow is the natural single-line text width
        /// minus the usable width.
        /// </summary>
        internal string ReportLayoutMetrics()
        {
            try
            {
                List<int> heights = new List<int>();
                int worstCellOverflow = 0;
                int measured = 0;
                string widestText = Messages.None();
                foreach (AdapterRow w in _widgets)
                {
                    // Rows without a Row control are skipped entirely. Rows whose name label is
                    // hidden still add their height but are not measured.
                    if (w.Row == null) continue;
                    heights.Add(w.Row.Height);
                    if (w.Name == null || w.Target == null || !w.Name.Visible) continue;
                    measured++;
                    int natPx = TextRenderer.MeasureText(
                        GetDisplayLabel(w.Target), w.Name.Font, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    // Usable width is the client width minus horizontal padding. For example, text
                    // 150 px wide in a 130 px client with 6 px padding gives a cell of 124 and an
                    // overflow of 26.
                    int cellPx = w.Name.ClientSize.Width - w.Name.Padding.Horizontal;
                    int over = natPx - cellPx;
                    // Only a positive overflow beyond the current worst is recorded, so the result
                    // stays 0 when everything fits.
                    if (over > worstCellOverflow)
                    {
                        worstCellOverflow = over;
                        widestText = TruncateText(GetDisplayLabel(w.Target));
                    }
                }
                foreach (PlatformGroup g in _platformGroups)
                {
                    // Pills are found among a group header's descendants by an ordinal prefix
                    // match on the label name. Hidden pills are ignored.
                    foreach (Label l in LayoutChecker.GetDescendants(g.Header).OfType<Label>())
                    {
                        if (!l.Visible || !l.Name.StartsWith(Messages.StatePillPrefix(), StringComparison.Ordinal))
                            continue;
                        measured++;
                        int natPx = Theme.MeasureTextWidth(l.Text, l.Font);
                        if (natPx - l.ClientSize.Width > worstCellOverflow)
                        {
                            worstCellOverflow = natPx - l.ClientSize.Width;
                            widestText = TruncateText(l.Text);
                        }
                    }
                }
                string summaryLine;
                if (_summary != null)
                    summaryLine = _summary.Text ?? Messages.None();
                else
                    summaryLine = Messages.None();
                // The summary line count is capped at two: any line feed counts as two lines,
                // otherwise one.
                int summaryLines = summaryLine.IndexOf('\n') >= 0 ? 2 : 1;
                return Messages.RowsLabel() + string.Join(Messages.ListSeparator(), heights.ConvertAll(delegate (int n) { return n.ToString(); }).ToArray()) +
                    Messages.OverflowLabel() + worstCellOverflow.ToString() +
                    Messages.MeasuredLabel() + measured.ToString() +
                    Messages.WidestTextLabel() + widestText +
                    Messages.SummaryLinesLabel() + summaryLines.ToString() +
                    Messages.SummaryTextLabel() + summaryLine.Replace(Messages.CarriageReturn(), Messages.None()).Replace(Messages.LineFeed(), Messages.ItemSeparator()) +
                    Messages.Close();
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Cuts text longer than 24 characters to its first 24 plus an ellipsis. A 30-character
        /// label becomes 24 characters and then the ellipsis. Null becomes the None text.
        /// </summary>
        private static string TruncateText(string text)
        {
            text = text ?? Messages.None();
            if (text.Length <= 24) return text;
            return text.Substring(0, 24) + Messages.Ellipsis();
        }

        /// <summary>
        /// For each widget with a state label and a row, recomputes the expected state text and
        /// colour from ArtifactInstaller. It marks the widget Match only when both the displayed
        /// text and the colour agree.
        /// </summary>
        internal string DescribeWidgetStates()
        {
            try
            {
                if (_widgets.Count == 0) return Messages.NoWidgets();
                StringBuilder sb = new StringBuilder();
                int matching = 0;
                sb.Append(Messages.WidgetCountLabel()).Append(_widgets.Count);
                foreach (AdapterRow w in _widgets)
                {
                    if (w.State == null || w.Row == null) continue;
                    string shown = w.State.Text ?? Messages.None();
                    string detail;
                    InstallState state = ArtifactInstaller.GetPackageState(w.Target, out detail);
                    // An unavailable target is expected to show the NotAvailable text in the bad
                    // status colour, whatever its package state.
                    string expectedText = w.Target.Available ? ArtifactInstaller.GetStateLabel(state) : Messages.NotAvailable();
                    Color expectedColor = w.Target.Available ? ArtifactInstaller.GetStateColor(state) : Theme.StatusBad();
                    // The expected text is the StatePrefix text followed by the state label.
                    // Colours are compared by ARGB value, so a named colour and an equal raw
                    // colour still match.
                    bool matches = shown == Messages.StatePrefix() + expectedText
                        && w.State.ForeColor.ToArgb() == expectedColor.ToArgb();
                    if (matches) matching++;
                    sb.Append(Messages.ItemOpen()).Append(shown).Append(Messages.ItemStateSeparator())
                        .Append(matches ? Messages.Match() : Messages.Mismatch()).Append(Messages.Close());
                }
                sb.Append(Messages.MatchCountLabel()).Append(matching);
                return sb.ToString();
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// True when the colour equals, by ARGB value, one of the four soft status colours.
        /// </summary>
        private static bool IsKnownColor(System.Drawing.Color c)
        {
            return ColorsEqual(c, Theme.StatusOkSoft()) || ColorsEqual(c, Theme.StatusWarnSoft())
                || ColorsEqual(c, Theme.StatusIdleSoft()) || ColorsEqual(c, Theme.StatusBadSoft());
        }
        private static bool ColorsEqual(System.Drawing.Color a, System.Drawing.Color b)
        {
            // Compares only the ARGB value, ignoring whether a Color is named, which Color
            // equality would otherwise take into account. Any exception counts as not equal.
            try { return a.ToArgb() == b.ToArgb(); } catch { return false; }
        }

        /// <summary>
        /// Replaces the log with numbered sample lines from 1 to count, then fits the log height
        /// and relayouts the page. A negative count just clears the log. Any failure is swallowed.
        /// </summary>
        internal void SetLogLineCount(int count)
        {
            try
            {
                if (_log == null) return;
                _log.Clear();
                int n = Math.Max(0, count);
                for (int i = 0; i < n; i++)
                    AppendLog(Messages.SampleLogLine() + (i + 1).ToString());

                FitLogHeight();
                _page.PerformLayout();
            }
            catch { }
        }

        internal string DescribeLogState()
        {
            try
            {
                int lines = 0;
                try
                {
                    // Counts lines from the line index of the last character. An empty log counts
                    // as one line.
                    lines = _log.TextLength == 0 ? 1 : _log.GetLineFromCharIndex(_log.TextLength - 1) + 1;
                }
                catch { lines = 0; }
                // The count stays at 0 or below only if the line-index lookup threw. In that case
                // the count falls back to the number of non-blank entries in Lines.
                if (lines <= 0)
                {
                    try
                    {
                        foreach (string line in _log.Lines)
                            if (!string.IsNullOrWhiteSpace(line)) lines++;
                    }
                    catch { }
                }
                int rowHeight = -1;
                // The row height is the ceiling of the log box's row style height. It stays -1
                // when there is no page or log box, or when the row index falls outside the row
                // styles.
                if (_page != null && _logBox != null)
                {
                    int row = _page.GetRow(_logBox);
                    if (row >= 0 && row < _page.RowStyles.Count)
                        rowHeight = (int)Math.Ceiling((double)_page.RowStyles[row].Height);
                }
                int boxHeight = _logBox == null ? -1 : _logBox.Height;
                int boxMargin = _logBox == null ? -1 : _logBox.Margin.Vertical;
                int lineHeight = Theme.MeasureLineHeight(_log == null ? Theme.BodyFont() : _log.Font);
                return string.Concat(new string[]
                {
                    Messages.LogLinesLabel(), lines.ToString(),
                    Messages.LogRowHeightLabel(), rowHeight.ToString(),
                    Messages.LogBoxHeightLabel(), boxHeight.ToString(),
                    Messages.LogMarginLabel(), boxMargin.ToString(),
                    Messages.LogLineHeightLabel(), lineHeight.ToString(),
                    Messages.LogMinimumLabel(), Theme.ScaleForDpi(22).ToString()
                });
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Counts which of the four footer controls are Buttons, and among them how many are
        /// FlatButtons flagged as primary.
        /// </summary>
        internal string DescribeButtonState()
        {
            try
            {
                int total = 0; int primary = 0;
                Control[] pool = new Control[] { _refreshBtn, _installAllBtn, _uninstallAllBtn, _connectionSettingsBtn };
                foreach (Control c in pool)
                {
                    Button b = c as Button; if (b == null) continue; total++;
                    Theme.FlatButton sp = b as Theme.FlatButton;
                    if (sp != null && sp.IsPrimary) primary++;
                }
                return Messages.ButtonsLabel() + total.ToString() + Messages.PrimaryButtonsLabel() + primary.ToString();
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Lists the main table's children ordered by their grid row. Unnamed children use their
        /// type name, and a child whose row lookup throws is placed at -1, which sorts first.
        /// </summary>
        internal string DescribeMainTableControls()
        {
            try
            {
                if (_ctTable == null) return Messages.NoTable();
                List<string> names = new List<string>();
                List<int> placed = new List<int>();
                foreach (Control c in _ctTable.Controls)
                {
                    string n = (c == null) ? Messages.Unnamed() : c.Name;
                    if (string.IsNullOrEmpty(n)) n = (c == null) ? Messages.Unnamed() : c.GetType().Name;
                    int r = -1;
                    try { r = _ctTable.GetRow(c); } catch { }
                    placed.Add(r);
                    names.Add(n);
                }
                // An in-place swap sort keeps names paired with rows. For example, rows [2, 0, 1]
                // become [0, 1, 2] with their names moved along. Children sharing a row may not
                // keep their original order.
                for (int i = 0; i < placed.Count; i++)
                    for (int j = i + 1; j < placed.Count; j++)
                        if (placed[j] < placed[i])
                        {
                            int tr = placed[i]; placed[i] = placed[j]; placed[j] = tr;
                            string tn = names[i]; names[i] = names[j]; names[j] = tn;
                        }
                return string.Join(Messages.ListSeparator(), names.ToArray());
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Lists the page's direct children in collection order, using the type name for unnamed
        /// ones.
        /// </summary>
        internal string DescribePageControls()
        {
            try
            {
                if (_page == null) return Messages.NoPage();
                List<string> names = new List<string>();
                foreach (Control c in _page.Controls)
                {
                    string n = (c == null) ? Messages.Unnamed() : c.Name;
                    if (string.IsNullOrEmpty(n)) n = (c == null) ? Messages.Unnamed() : c.GetType().Name;
                    names.Add(n);
                }
                return string.Join(Messages.ListSeparator(), names.ToArray());
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Groups the page's children by name and sums the refresh/details buttons found under
        /// each. Only groups with a non-zero count are reported.
        /// </summary>
        internal string SummarizePageControls()
        {
            try
            {
                if (_page == null) return Messages.NoPage();
                List<string> names = new List<string>();
                List<int> drows = new List<int>();
                string prev = Messages.None();
                int n = 0;
                foreach (Control c in _page.Controls)
                {
                    n++;
                    if (c == null) continue;
                    string cn = c.Name;
                    // An unnamed child inherits the name of the last named child before it, so its
                    // buttons merge into that group. If no named child has appeared yet, it is
                    // labelled with its type name, a mark and its 1-based position.
                    if (string.IsNullOrEmpty(cn)) cn = (prev == Messages.None()) ? c.GetType().Name + Messages.NameIndexMark() + n.ToString() : prev;
                    int rows = CountButtonsRecursive(c);
                    int idx = names.IndexOf(cn);
                    if (idx < 0) { names.Add(cn); drows.Add(rows); }
                    else { drows[idx] = drows[idx] + rows; }
                    if (!string.IsNullOrEmpty(c.Name)) prev = c.Name;
                }
                List<string> parts = new List<string>();
                for (int i = 0; i < names.Count; i++)
                    if (drows[i] > 0) parts.Add(names[i] + Messages.RowsSuffix() + drows[i].ToString());
                return (parts.Count == 0) ? Messages.NoneDocked() : string.Join(Messages.ListSeparator(), parts.ToArray());
            }
            catch (Exception ex) { return Messages.Unavailable() + ex.GetType().Name; }
        }

        /// <summary>
        /// Recursively counts buttons in the subtree whose text equals the refresh or details
        /// button text exactly. A null control counts as zero.
        /// </summary>
        private static int CountButtonsRecursive(Control c)
        {
            if (c == null) return 0;
            int rows = 0;
            Button b = c as Button;
            if (b != null)
            {
                string t = b.Text ?? Messages.None();
                if (t == Messages.RefreshButtonText() || t == Messages.DetailsButtonText())
                    rows++;
            }
            foreach (Control gc in c.Controls) rows += CountButtonsRecursive(gc);
            return rows;
        }

        /// <summary>
        /// Builds a three-column preset grid: a 72 px scaled column, a stretching column and a 130
        /// px scaled column, with one row whose height of 36 px is not scaled. It holds a
        /// placeholder label across all columns, is stored in _presetTable, and is added under a
        /// labeled row of the parent. That row is what gets returned.
        /// </summary>
        private Control CreatePresetHeader(TableLayoutPanel parent)
        {
            TableLayoutPanel table = Theme.CreateGrid(3, 1);
            table.AutoSize = false;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(72)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(130)));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            table.Height = PresetRowHeight;
            _presetTable = table;
            table.Name = Messages.PresetTableName();
            Label placeholder = Theme.CreateWrappedProse(Messages.PresetPlaceholder(), Theme.MutedText());
            placeholder.Dock = DockStyle.Fill;
            table.Controls.Add(placeholder, 0, 0);
            table.SetColumnSpan(placeholder, 3);
            return Theme.AddLabeledRow(parent, Messages.PresetSectionTitle(), table);
        }

        /// <summary>
        /// Rebuilds the grid with one row per expert artifact of MT4/MT5 targets. Each row holds a
        /// caption, the destination path and a copy button. The path labels are also appended to
        /// valueLabels when a list is given.
        /// </summary>
        private void BuildDeployRows(TableLayoutPanel table, List<Label> valueLabels)
        {
            if (table == null) return;
            table.SuspendLayout();
            try
            {
                // The grid is emptied and its row count reset first, so calling this again
                // replaces the previous rows instead of adding to them.
                ClearChildren(table);
                table.RowStyles.Clear();
                table.RowCount = 0;
                List<string> entries = new List<string>();
                foreach (InstallTarget target in _ctx.DeployTargets)
                {
                    if (target == null) continue;
                    if (target.Kind != TargetKind.MT5 && target.Kind != TargetKind.MT4) continue;
                    foreach (ArtifactFile artifact in target.Artifacts)
                    {
                        // An artifact qualifies only if it has a generator and its file name
                        // equals the expert file name, ignoring case.
                        if (artifact != null && artifact.HasGenerator()
                            && artifact.FileName.Equals(Messages.ExpertFileName(), StringComparison.OrdinalIgnoreCase))
                            entries.Add(target.GetKindLabel() + Messages.FieldSeparator() + artifact.Destination);
                    }
                }
                // With no qualifying artifacts, one muted explanation row spanning all three
                // columns is shown. The finally block still resumes layout after this early
                // return.
                if (entries.Count == 0)
                {
                    table.RowCount = 1;
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
                    Label empty = Theme.CreateWrappedProse(Messages.NoDeployRows(), Theme.MutedText());
                    empty.Dock = DockStyle.Fill;
                    table.Controls.Add(empty, 0, 0);
                    table.SetColumnSpan(empty, 3);
                    return;
                }
                int row = 0;
                foreach (string entry in entries)
                {
                    // Each row gets its own closure object, so each copy button's click handler
                    // sees the path captured for that row.
                    ArtifactClosure closure = new ArtifactClosure();
                    closure.Panel = this;
                    int sep = entry.IndexOf('\u0001');
                    string kind = sep > 0 ? entry.Substring(0, sep) : Messages.DefaultKindLabel();
                    string path = sep > 0 ? entry.Substring(sep + 1) : entry;
                    closure.CapturedPath = path;
                    // The row index is taken before incrementing, so rows fill 0, 1, 2 and so on,
                    // matching the appended 36 px row styles.
                    int current = row++;
                    table.RowCount = table.RowCount + 1;
                    table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));

                    Label caption = Theme.CreateInlineLabel(kind + Messages.LabelSuffix(), false);
                    caption.Dock = DockStyle.Fill;
                    caption.TextAlign = ContentAlignment.MiddleRight;
                    // If a theme colour or font lookup fails, the label keeps its default instead
                    // of aborting the build.
                    try { caption.ForeColor = Theme.TextMuted2(); } catch { }

                    // Mnemonics are off so an ampersand in a path is shown literally. Ellipsis is
                    // off, so long paths are clipped instead of shortened.
                    Label value = new Label
                    {
                        Text = closure.CapturedPath,
                        AutoSize = false,
                        AutoEllipsis = false,
                        UseMnemonic = false,
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Margin = new Padding(4, 2, 8, 2),
                        ForeColor = Theme.MutedText()
                    };
                    try { value.Font = Theme.MonoFont(); } catch { }
                    Theme.MarkExplainBox(value);
                    if (valueLabels != null) valueLabels.Add(value);

                    Button copy = Theme.CreateButton(Messages.CopyButtonText(), 120, new EventHandler(closure.OnCopyClicked));
                    copy.Dock = DockStyle.Fill;
                    copy.Margin = new Padding(0, 2, 0, 2);

                    table.Controls.Add(caption, 0, current);
                    table.Controls.Add(value, 1, current);
                    table.Controls.Add(copy, 2, current);
                }
            }
            finally
            {
                // Layout resumes in finally so the grid is never left suspended, even if building
                // a row throws.
                table.ResumeLayout(true);
            }
        }
    }
}
