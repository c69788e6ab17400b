/*
 * Rebuilds the deploy-target panel and builds its fixed sections. RefreshTargets discovers targets
 * and carries the operator's checks across the rebuild. When the ids come back in the same order,
 * it keeps the existing target objects. It then rebuilds the platform-group rows, calls
 * RebuildPresetTable (which ends in FitPresetRowHeights) and chooses a light or full layout from a
 * memo of the last laid-out shape. That memo is _laidOutTargets, _laidOutRows and _lastRowKeys.
 * The Build* methods create the note, button, status and URL sections and store their controls in
 * fields. The Describe* methods report layout and busy-indicator consistency as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
{
    /// <summary>
    /// Clears every row, then adds one row per artifact that belongs to an MT5 or MT4 target, has a
    /// generator and has a file name equal to Resources.Messages.Km() ignoring case. Exceptions are
    /// logged rather than thrown.
    /// </summary>
    private void RebuildPresetTable()
    {
        try
        {
            // A null table means the section has not been built yet, so there is nothing to
            // rebuild.
            TableLayoutPanel table = _presetTable;
            if (table == null) return;

            table.SuspendLayout();
            ClearChildren(table);
            table.RowStyles.Clear();
            table.RowCount = 0;
            // Cleared together with the table because FitPresetRowHeights pairs the n-th label in
            // this list with the n-th row style.
            _presetPathLabels.Clear();

            // Entries are collected before any row is added so the empty case can be handled on
            // its own.
            var entries = new List<string>();
            foreach (InstallTarget target in _ctx.DeployTargets)
            {
                if (target == null) continue;
                // Targets of any other kind contribute no rows.
                if (target.Kind != TargetKind.MT5 && target.Kind != TargetKind.MT4) continue;
                foreach (ArtifactFile artifact in target.Artifacts)
                {
                    if (artifact == null || !artifact.HasGenerator()) continue;
                    if (!artifact.FileName.Equals(Resources.Messages.Km(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    entries.Add(target.GetKindLabel() + Resources.Messages.BXG() + artifact.Destination); // ^A sentinel splits label / path in the row build
                }
            }

            // With no matching artifact, one notice row spanning all three columns takes the
            // table's place. FitPresetRowHeights is not called on this path, so the table keeps a
            // single PresetRowHeight.
            if (entries.Count == 0)
            {
                table.RowCount = 1;
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, PresetRowHeight));
                Label notice = Theme.CreateWrappedProse(Resources.Messages.BXg(), Theme.MutedText());
                notice.Dock = DockStyle.Fill;
                table.Controls.Add(notice, 0, 0);
                table.SetColumnSpan(notice, 3);
                table.Height = PresetRowHeight;
                table.ResumeLayout(true);
                return;
            }

            var rowIndex = 0;
            foreach (string entry in entries)
            {
                int split = entry.IndexOf('\u0001');
                string label = split > 0 ? entry.Substring(0, split) : Resources.Messages.MO();
                string path = split > 0 ? entry.Substring(split + 1) : entry; // captured for the click closure

                // RowCount was reset to 0, so row always matches the index of the RowStyle added
                // just below.
                int row = rowIndex++;
                table.RowCount = table.RowCount + 1;
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, PresetRowHeight));

                Label sourceLabel = Theme.CreateInlineLabel(label + Resources.Messages.IJ(), false);
                sourceLabel.Dock = DockStyle.Fill;
                sourceLabel.TextAlign = ContentAlignment.MiddleRight;
                // A failing colour lookup is ignored so the row is still built.
                try { sourceLabel.ForeColor = Theme.TextMuted2(); } catch { }

                // UseMnemonic = false: paths must never lose a character to '&'.
                Label pathLabel = new()
                {
                    Text = path,
                    AutoSize = false,
                    AutoEllipsis = false,
                    UseMnemonic = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(4, 2, 8, 2),
                    ForeColor = Theme.MutedText()
                };
                // A font failure leaves the label's default font and the row is kept.
                try { pathLabel.Font = Theme.MonoFont(); } catch { }
                Theme.MarkExplainBox(pathLabel);
                // Labels are stored in row order so FitPresetRowHeights can measure them once
                // layout has given them widths.
                _presetPathLabels.Add(pathLabel);

                // The lambda captures this iteration's path local, so each Copy button copies the
                // path of its own row.
                Button copyButton = Theme.CreateButton(Resources.Messages.BXH(), 120, (_, _) => Theme.CopyWithNotice(path, this, null));
                copyButton.Dock = DockStyle.Fill;
                copyButton.Margin = new Padding(0, 2, 0, 2);

                // Column 0 holds the source label, column 1 the path and column 2 the Copy button.
                table.Controls.Add(sourceLabel, 0, row);
                table.Controls.Add(pathLabel, 1, row);
                table.Controls.Add(copyButton, 2, row);
            }

            // Layout is resumed before fitting so the path labels have real client widths to wrap
            // against.
            table.ResumeLayout(true);
            FitPresetRowHeights(); // set each row's height to its path's actual wrapped height
        }
        catch (Exception ex)
        {
            // The exception message is logged and nothing propagates to the caller.
            AppLogger.LogTagged(Resources.Messages.BXh() + ex.Message);
        }
    }

    /// <summary>
    /// Sizes each preset-table row to the height its wrapped path cell needs, measured with
    /// TextRenderer against the cell width, then sizes the table to the sum of its rows.
    /// </summary>
    private void FitPresetRowHeights()
    {
        // Any exception is swallowed, leaving the row heights as they were.
        try
        {
            TableLayoutPanel table = _presetTable;
            if (table == null) return;

            // The usable width excludes the table's own horizontal padding.
            int innerWidth = table.ClientSize.Width - table.Padding.Horizontal;
            if (innerWidth <= 40) return; // not laid out / collapsed yet — nothing to fit against

            // One line of the mono font is both the smallest text height allowed and, times eight,
            // the largest.
            int lineHeight = Theme.MeasureLineHeight(Theme.MonoFont());
            int minHeight = PresetRowHeight;

            table.SuspendLayout();
            int dataRow = 0;
            foreach (Label pathLabel in _presetPathLabels)
            {
                if (pathLabel == null) continue;

                // Labels are matched to row styles by position, and dataRow counts only the
                // non-null labels.
                int rowIndex = dataRow;
                // Wrap against the cell width: the rendered cell when known, else the column estimate.
                int wrapWidth = pathLabel.ClientSize.Width > 40 ? pathLabel.ClientSize.Width : Math.Max(60, innerWidth - pathLabel.Margin.Horizontal);

                // Stays 0 if measuring throws; the floor below then turns it into one line.
                int textHeight = 0;
                try
                {
                    // NoPrefix matches UseMnemonic = false so '&' is measured as drawn. WordBreak
                    // with an unbounded height yields the fully wrapped height.
                    textHeight = TextRenderer.MeasureText(pathLabel.Text ?? Resources.Messages.c(),
                            pathLabel.Font, new Size(wrapWidth, int.MaxValue),
                            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding)
                        .Height;
                }
                catch { }

                if (textHeight < lineHeight) textHeight = lineHeight; // floor: a path shorter than one line still needs the full-line height
                if (textHeight > lineHeight * 8) textHeight = lineHeight * 8; // cap unbroken tokens that measure absurdly tall
                // Example: with lineHeight 16 and a measured 40, the height is 40 + 4 (the label's
                // 2+2 margin) + 4 = 48, unless PresetRowHeight is larger. With lineHeight 10, a
                // measured 100 is first capped to 80.
                int rowHeight = Math.Max(PresetRowHeight, textHeight + pathLabel.Margin.Vertical + 4);

                if (rowIndex < table.RowStyles.Count)
                {
                    RowStyle style = table.RowStyles[rowIndex];
                    // A style is only rewritten when it differs by more than half a pixel, so
                    // unchanged rows do not alter layout.
                    if (Math.Abs(style.Height - rowHeight) > 0.5f)
                    {
                        style.SizeType = SizeType.Absolute;
                        style.Height = rowHeight;
                    }
                }
                dataRow++;
            }

            // The table's height becomes the sum of every row style, each rounded up. With no rows
            // it falls back to PresetRowHeight.
            int totalHeight = 0;
            for (int i = 0; i < table.RowStyles.Count; i++) totalHeight += (int)Math.Ceiling(table.RowStyles[i].Height);
            if (totalHeight <= 0) totalHeight = minHeight;
            if (table.Height != totalHeight) table.Height = totalHeight;
            table.PerformLayout();
            table.ResumeLayout(true);
        }
        catch { }
    }

    // ─────────────────────────────────────────────────────────────────────
    // UI construction
    // ─────────────────────────────────────────────────────────────────────

    private Control BuildNoteSection()
    {
        // A one-cell, auto-sizing grid docked to the top holding one muted wrapped note, so its
        // height follows the wrapped text.
        TableLayoutPanel tbl = Theme.CreateDockedGrid(1, 1);
        tbl.AutoSize = true;
        tbl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbl.Dock = DockStyle.Top;
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tbl.Controls.Add(Theme.CreateWrappedProse(Resources.Messages.BXI(), Theme.MutedText()), 0, 0);
        return tbl;
    }

    private Control BuildButtonBar()
    {
        // The left percent column takes the spare width for a wrapping row of buttons. The right
        // auto-size column holds the checkbox anchored to the right edge.
        TableLayoutPanel tbl = Theme.CreateDockedGrid(2, 1);
        tbl.Dock = DockStyle.Top;
        tbl.AutoSize = true;
        tbl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tbl.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // The buttons and checkbox are stored in fields so other members can reach them after the
        // bar is built.
        _refreshBtn = Theme.CreateButton(Resources.Messages.BXi(), 0, OnShowDetails);
        _installAllBtn = Theme.CreatePrimaryButton(Resources.Messages.BXJ(), 0, OnTestRequested);
        _uninstallAllBtn = Theme.CreateLinkButton(Resources.Messages.BXj(), OnStopTestRequested);
        _overwriteConfig = Theme.CreateCheckBox(Resources.Messages.BRw(), false, null);

        FlowLayoutPanel ft = Theme.CreateWrapRow();
        ft.Controls.Add(_refreshBtn);
        ft.Controls.Add(_uninstallAllBtn);
        tbl.Controls.Add(ft, 0, 0);

        _overwriteConfig.Anchor = AnchorStyles.Right;
        _overwriteConfig.Margin = new Padding(0);
        tbl.Controls.Add(_overwriteConfig, 1, 0);

        return tbl;
    }

    // ── Status bar ──────────────────────────────────────────────
    // Status-bar row. The summary fills the row; the progress indicator lives to its right.
    private Control BuildSummaryBar()
    {
        // The summary fills the percent column and the busy area gets a fixed 220 px column. Both
        // _summaryBox and _sumRow refer to this grid.
        TableLayoutPanel grd = Theme.CreateDockedGrid(2, 1);
        grd.Dock = DockStyle.Top;
        grd.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grd.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f)); // width of the busy indicator
        grd.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        _summary = Theme.CreateEllipsisLabel(Resources.Messages.BXK());
        _summary.Dock = DockStyle.Fill;
        _summaryBox = grd;

        // Hidden with a marquee speed of 0. DescribeBusyState counts speed 0 as stopped, so this
        // is the idle state it expects.
        _busy = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 0,     // stopped while idle
            Visible = false,
            Margin = new Padding(3, 6, 3, 6)
        };
        _busyHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        _busyHost.Controls.Add(_busy);
        // "Working…" label: hidden when idle.
        _busyText = Theme.CreateLabel(Resources.Messages.c(), false);
        _busyText.Visible = false;
        _busyText.AutoSize = true;
        _busyText.Dock = DockStyle.Left;
        _busyText.Padding = new Padding(0, 6, 8, 0);
        // This row holds the bar and the busy text and starts hidden, so the busy area is blank
        // while idle.
        _busyRow = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Height = 22
        };
        // The Fill bar is added before the Left-docked text, so the text claims its strip first
        // and the bar fills what remains.
        _busyRow.Controls.Add(_busy);
        _busyRow.Controls.Add(_busyText);
        _busyRow.Visible = false;
        _busyHost.Controls.Add(_busyRow);

        grd.Controls.Add(_summary, 0, 0);
        grd.Controls.Add(_busyHost, 1, 0);
        _sumRow = grd;
        // HandleLayoutChanged runs on every layout pass of this grid.
        grd.Layout += HandleLayoutChanged;
        return grd;
    }

    /// <summary>
    /// Builds a group with a read-only monospace box showing Resources.Messages.BQd(), a Copy
    /// button and a wrapped helper line. It appends two AutoSize rows to dst, puts a heading in the
    /// first and the group in the second, and returns the heading.
    /// </summary>
    private Control BuildUrlSection(TableLayoutPanel dst)
    {
        TableLayoutPanel grp = new()
        {
            ColumnCount = 1,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        grp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // ── Source row: read-only field + Copy ───────
        {
            TableLayoutPanel cb = new()
            {
                ColumnCount = 2,
                RowCount = 1,
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Copy column tracks its button's own size (AutoSize).
            cb.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            cb.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            cb.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TextBox urlBox = new TextBox
            {
                Text = Resources.Messages.BQd(),
                ReadOnly = true,
                Dock = DockStyle.Fill,
                Font = Theme.MonoFont(),
                Margin = new Padding(3, 0, 3, 0),
                BackColor = Theme.SurfaceAlt2()
            };

            Theme.ApplyTextBoxInset(urlBox);
            urlBox.TabStop = false;
            // Selecting (0, 0) once the handle exists puts the caret at the start with nothing
            // highlighted.
            urlBox.HandleCreated += (_, _) => urlBox.Select(0, 0);

            // Copies the same resource string the box shows, not the box's text at click time.
            Button copyBtm = Theme.CreateButton(Resources.Messages.rz(), 80, (_, _) =>
                    Theme.CopyWithNotice(Resources.Messages.BQd(), this, null));
            // Example: at 100% scaling with a 15 px line, max(34, 15 + 12) = 34. A taller font
            // raises the row so the text is not clipped.
            int rh = Math.Max(Theme.ScaleForDpi(34), Theme.MeasureLineHeight(Theme.MonoFont()) + Theme.ScaleForDpi(12));
            // Replaces the AutoSize style added above with the fixed height.
            cb.RowStyles[0] = new RowStyle(SizeType.Absolute, rh); // fixed row height
            Theme.InputFrame pl = new Theme.InputFrame(urlBox, 10);
            pl.Dock = DockStyle.Fill;
            pl.Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0);
            copyBtm.AutoSize = false;              // fixed-size button
            copyBtm.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            // Minimum and actual size are both the scaled 88 by rh, so the auto-size column gets a
            // steady width and the button matches the row height.
            copyBtm.MinimumSize = new Size(Theme.ScaleForDpi(88), rh);
            copyBtm.Size = new Size(Theme.ScaleForDpi(88), rh);
            copyBtm.Margin = new Padding(0);
            cb.Controls.Add(pl, 0, 0);
            cb.Controls.Add(copyBtm, 1, 0);

            grp.Controls.Add(cb, 0, 0);

            // helper line under it
            Label hp = Theme.CreateWrappedProse(Resources.Messages.BXk(), Theme.MutedText());
            hp.Dock = DockStyle.Fill;
            grp.Controls.Add(hp, 0, 1);

            grp.RowCount = 2;
            grp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grp.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        // The heading goes at dst's current RowCount and the group at the next row. RowCount and
        // RowStyles grow together so the indices stay aligned.
        int next = dst.RowCount;
        dst.RowCount = next + 2;
        dst.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        dst.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label sampleLbl = new()
        {
            Text = Resources.Messages.BXL(),
            AutoSize = true,
            Font = Theme.SectionTitleFont(),
            ForeColor = Theme.Text2(),
            Margin = new Padding(7, 6, 3, 2),
            UseMnemonic = false
        };
        grp.Dock = DockStyle.Fill;
        // Vertical margins are scaled for DPI; horizontal ones are fixed at 4.
        grp.Margin = new Padding(4, Theme.ScaleForDpi(6), 4, Theme.ScaleForDpi(6));
        dst.Controls.Add(sampleLbl, 0, next);        // heading row
        dst.Controls.Add(grp, 0, next + 1);          // group below it
        return sampleLbl;
    }

    private Control BuildSettingsSection()
    {
        // All construction is delegated to Theme.CreateSection, with ApplyPanelStyle passed to it.
        return Theme.CreateSection(Resources.Messages.BXl(), ApplyPanelStyle);
    }

    /// <summary>Adds one full-width help-block row to a table.</summary>
    private static void AddTextRow(TableLayoutPanel tbl, string s, string t)
    {
        // The old RowCount is the index of the new row. This works when RowCount and RowStyles are
        // kept in step, as these helpers do.
        int next = tbl.RowCount;
        tbl.RowCount = next + 1;
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Control row = Theme.CreateHelpBlock(s, t);
        row.Dock = DockStyle.Fill;
        tbl.Controls.Add(row, 0, next);
    }

    /// <summary>Adds one full-width coloured label row to a table.</summary>
    private static void AddColoredLabelRow(TableLayoutPanel tbl, string s, Color t)
    {
        // Same row-append pattern as AddTextRow, with a coloured wrapped label as the cell.
        int next = tbl.RowCount;
        tbl.RowCount = next + 1;
        tbl.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label lbl = Theme.CreateWrappedProse(s, t);
        lbl.Dock = DockStyle.Fill;
        tbl.Controls.Add(lbl, 0, next);
    }

    /// <summary>
    /// Readable by anyone and set only here. RefreshTargets writes it in its finally block with
    /// timing details.
    /// </summary>
    public string StatusText
    {
        get { return statusNote; }
        private set { statusNote = value; }
    }

    /// <summary>
    /// Returns an empty string when the rows look consistent. Otherwise it reports how many rows
    /// are shorter than their measured height, with the 1-based index of the first, and a mismatch
    /// between _rows' height and the expected total. Exceptions are returned as text.
    /// </summary>
    public string DescribeRows()
    {
        try
        {
            if (_rows == null)
                return Resources.Messages.BXM();

            if (_widgets.Count == 0)
                return Resources.Messages.BXm();

            // Expected height starts at _rows' vertical padding and adds each row's height plus
            // its vertical margin. Example: padding 8 and two 30 px rows with 6 px margins give 8
            // + 36 + 36 = 80.
            int expected = _rows.Padding.Vertical;
            var squeezed = 0;
            var firstSqueezed = -1;
            for (var i = 0; i < _widgets.Count; i++)
            {
                TableLayoutPanel row = _widgets[i].Row;
                if (row == null)
                    continue;
                expected += row.Height + row.Margin.Vertical;
                if (row.Height < MeasureWidgetHeight(_widgets[i]) - 2) // >2px off natural = squeezed
                {
                    squeezed++;
                    if (firstSqueezed < 0) firstSqueezed = i + 1;
                }
            }

            // Expected height is floored at 40.
            if (expected < 40)
                expected = 40;

            var sb = new StringBuilder();
            if (squeezed > 0)
                sb.Append(Resources.Messages.Qv()).Append(squeezed).Append(Resources.Messages.BXN()).Append(firstSqueezed).Append(Resources.Messages.BXn());

            // The height mismatch uses the same 2 px tolerance. A separator is added first when
            // squeezed rows were already reported.
            if (Math.Abs(_rows.Height - expected) > 2)
            {
                if (sb.Length > 0)
                    sb.Append(Resources.Messages.IL());
                sb.Append(Resources.Messages.BXO()).Append(_rows.Height).Append(Resources.Messages.BXo()).Append(expected);
            }

            return sb.ToString();
        }
        catch (Exception exc)
        {
            return Resources.Messages.BXP() + exc.GetType().Name + Resources.Messages.ad() + exc.Message;
        }
    }

    public string DescribeBusyState()
    {
        try
        {
            // Idle only when all four checks pass: _busyOn is false, the row is hidden or missing,
            // the marquee is stopped or missing, and the summary lacks Resources.Messages.BXp().
            bool notBusy = !_busyOn;
            bool rowHidden = _busyRow == null || !_busyRow.Visible;
            bool marqueeStopped = _busy == null || _busy.MarqueeAnimationSpeed == 0;
            // A null summary control or null text is treated as Resources.Messages.c().
            string summaryText = _summary != null ? _summary.Text ?? Resources.Messages.c() : Resources.Messages.c();
            bool noBusyText = summaryText.IndexOf(Resources.Messages.BXp(), StringComparison.Ordinal) < 0;
            bool idle = notBusy && rowHidden && marqueeStopped && noBusyText;
            return (idle ? Resources.Messages.bi() : Resources.Messages.bI()) + Resources.Messages.BXQ() + _busyOn.ToString() + Resources.Messages.BXq() + rowHidden.ToString() + Resources.Messages.BXR() + marqueeStopped.ToString()
                + Resources.Messages.BXr() + noBusyText.ToString() + Resources.Messages.BXS() + summaryText + Resources.Messages.cd();
        }
        catch (Exception exc)
        {
            return Resources.Messages.BXs() + exc.GetType().Name + Resources.Messages.ad() + exc.Message;
        }
    }

    /// <summary>
    /// Rediscovers the deploy targets and rebuilds the platform groups, the preset table and the summary.
    /// </summary>
    /// <param name="announceCount">When true, logs the number of discovered targets.</param>
    public void RefreshTargets(bool announceCount)
    {
        // The stopwatches split the total into discovery, row building and layout. Phases that
        // were never reached stay 0.
        var total = Stopwatch.StartNew();
        long discoverMs = 0, rowsMs = 0, layoutMs = 0;
        try
        {
            // Paired with SetBusy(false) in the finally block, so the busy state is cleared even
            // when a step throws.
            SetBusy(true, Resources.Messages.BXT());

            // Carry the operator's checked targets across the rebuild, matched by target id.
            var hadRows = _widgets.Count > 0;
            // Ids are matched ignoring case when checks are carried over.
            var checkedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AdapterRow row in _widgets)
            {
                if (row.Select != null && row.Select.Checked && row.Target != null)
                    checkedIds.Add(row.Target.Id);
            }

            var phase = Stopwatch.StartNew();
            // The discovery delegate's result replaces the whole target list.
            _ctx.DeployTargets = _discoverTargets();
            discoverMs = phase.ElapsedMilliseconds;
            phase.Restart();

            // Reuse needs earlier rows, the same count and the same ids in the same order.
            // Example: old [a, b] and new [a, b] reuse; new [b, a] does not.
            var sameTargets = hadRows && _widgets.Count == _ctx.DeployTargets.Count && _widgets.Count > 0;
            if (sameTargets)
            {
                for (var i = 0; i < _widgets.Count; i++)
                {
                    string oldId = _widgets[i].Target == null ? Resources.Messages.c() : _widgets[i].Target.Id;
                    // This comparison is ordinal and case-sensitive, unlike the check carry-over
                    // set.
                    if (oldId != _ctx.DeployTargets[i].Id)
                    {
                        sameTargets = false;
                        break;
                    }
                }
            }

            // The old objects take the fresh ones' place in _ctx.DeployTargets. Fields not copied
            // here keep their old values. Artifacts are replaced only when the fresh list is
            // non-empty, so an empty fresh list keeps the old artifacts.
            if (sameTargets)
            {
                for (var i = 0; i < _widgets.Count; i++)
                {
                    InstallTarget existing = _widgets[i].Target;
                    InstallTarget fresh = _ctx.DeployTargets[i];

                    if (existing == null || fresh == null)
                        continue;

                    // Refresh runtime state for the existing target.
                    existing.Available = fresh.Available;
                    existing.Root = fresh.Root;
                    existing.TargetDir = fresh.TargetDir;
                    existing.Detail = fresh.Detail;
                    if (fresh.Artifacts != null && fresh.Artifacts.Count > 0)
                        existing.Artifacts = fresh.Artifacts;
                    _ctx.DeployTargets[i] = existing;
                }
            }

            // All rows are rebuilt even when the target objects were reused.
            _rows.SuspendLayout();
            ClearChildren(_rows);
            _widgets.Clear();
            _platformGroups.Clear();

            // The three groups are created in a fixed order. FindGroup places each target, and a
            // target with no group gets no row.
            CreatePlatformGroup(Resources.Messages.DE(), Resources.Messages.Js());
            CreatePlatformGroup(Resources.Messages.De(), Resources.Messages.aBl());
            CreatePlatformGroup(Resources.Messages.DF(), Resources.Messages.aBN());
            foreach (InstallTarget entry in _ctx.DeployTargets)
            {
                // Only done when rows existed before. On the first build, each target keeps the
                // Selected value discovery gave it.
                if (hadRows) entry.Selected = checkedIds.Contains(entry.Id); // carry operator checks forward
                PlatformGroup group = FindGroup(entry);
                if (group == null) continue;

                AdapterRow widget = CreateRow(entry, group);
                // Rows, paths and open links are hidden unless the details toggle exists and is
                // checked.
                var showDetails = _detailsToggle != null && _detailsToggle.Checked;
                widget.Row.Visible = showDetails;
                widget.ShowPath = showDetails;
                widget.Path.Visible = showDetails;
                widget.Open.Visible = showDetails;
                group.Items.Controls.Add(widget.Row);
                group.Rows.Add(widget);
            }

            foreach (PlatformGroup group in _platformGroups)
                RefreshGroup(group);

            ApplyNameColumnWidth();

            // An empty target list shows a single notice label instead of groups' rows.
            if (_ctx.DeployTargets.Count == 0)
            {
                _rows.Controls.Add(new Label
                {
                    Text = Resources.Messages.BXt(),
                    AutoSize = true,
                    Margin = new Padding(8)
                });
            }

            _rows.ResumeLayout(true);
            rowsMs = phase.ElapsedMilliseconds;
            phase.Restart();

            // Runs after the target list is replaced, because the preset table reads
            // _ctx.DeployTargets.
            RebuildPresetTable();

            // Shape memo: an identical target list reuses the current layout instead of a full relayout.
            var keys = new List<string>();
            // Null ids become Resources.Messages.c() so the key list always has one key per
            // target.
            foreach (InstallTarget target in _ctx.DeployTargets)
                keys.Add(target.Id ?? Resources.Messages.c());
            // Compares against the shape recorded by the last full Relayout: the target count, the
            // row count and ordinal id keys. Example: last [a, b] with 2 rows, now [a, b] with 2
            // rows takes the RunLayoutGuarded path.
            var sameShape = _laidOutTargets == _ctx.DeployTargets.Count && _laidOutRows == _widgets.Count
                     && _lastRowKeys.Count == keys.Count;
            if (sameShape)
            {
                for (var i = 0; i < keys.Count; i++)
                {
                    if (!string.Equals(_lastRowKeys[i], keys[i], StringComparison.Ordinal))
                    {
                        sameShape = false;
                        break;
                    }
                }
            }

            if (sameShape)
            {
                RunLayoutGuarded();
                _lastShapeReused = true;
            }
            else
            {
                // The memo is updated only after a full Relayout, so reused layouts keep comparing
                // against that shape.
                Relayout();
                _laidOutTargets = _ctx.DeployTargets.Count;
                _laidOutRows = _widgets.Count;
                _lastRowKeys.Clear();
                _lastRowKeys.AddRange(keys);
                _lastShapeReused = false;
            }

            layoutMs = phase.ElapsedMilliseconds;
            // The summary is updated after layout, from the rebuilt rows.
            UpdateSummary();

            if (announceCount)
                AppendLog(Resources.Messages.BXU() + _ctx.DeployTargets.Count + Resources.Messages.BXu());
        }
        catch (Exception ex)
        {
            // Failures go to both the application log and the panel log, and the exception does
            // not reach the caller.
            AppLogger.LogException(Resources.Messages.BXV(), ex);
            AppendLog(Resources.Messages.BXv() + ex.Message);
        }
        finally
        {
            SetBusy(false, null);

            // The remainder is total minus the three phases, floored at 0. The target count reads
            // -1 when the list is null. The text is logged only when the refresh took 500 ms or
            // more.
            long elapsed = total.ElapsedMilliseconds;
            StatusText =
                Resources.Messages.BXW() + elapsed + Resources.Messages.BXw() + discoverMs + Resources.Messages.BXX() + rowsMs + Resources.Messages.BXx() + layoutMs + Resources.Messages.BXY()
                + Math.Max(0L, elapsed - discoverMs - rowsMs - layoutMs) + Resources.Messages.BXy() + (_ctx.DeployTargets == null ? -1 : _ctx.DeployTargets.Count) + Resources.Messages.aGl()
                + _widgets.Count + Resources.Messages.BXZ() + (_lastShapeReused ? Resources.Messages.UB() : Resources.Messages.BXz()) + Resources.Messages.BxA() + _laidOutTargets + Resources.Messages.an()
                + _laidOutRows + Resources.Messages.bl();
            if (elapsed >= 500)
                AppLogger.LogTagged(Resources.Messages.Bxa() + StatusText);
        }
    }

    /// <summary>
    /// Deployment-row label for a target: its display name, prefixed with its kind label
    /// unless the name already starts with it.
    /// </summary>
    private static string GetDisplayLabel(InstallTarget entry)
    {
        // A null entry or display name becomes Resources.Messages.c(). The prefix is the kind
        // label plus Resources.Messages.IA(), matched ordinally, so a name that already begins
        // with it is not prefixed twice.
        var result = entry == null || entry.DisplayName == null ? Resources.Messages.c() : entry.DisplayName;
        var required = (entry == null ? Resources.Messages.c() : entry.GetKindLabel()) + Resources.Messages.IA();
        return result.StartsWith(required, StringComparison.Ordinal) ? result : required + result;
    }

    /// <summary>
    /// Gives every row's name column the same absolute width, measured from the widest display label.
    /// </summary>
    private void ApplyNameColumnWidth()
    {
        try
        {
            // Widths are measured single-line with NoPrefix in each row's name font. Rows lacking
            // a target, row or name control are skipped.
            if (_widgets.Count == 0) return;

            var maxW = 0;
            foreach (AdapterRow t in _widgets)
            {
                if (t.Target == null || t.Row == null || t.Name == null) continue;
                var w = TextRenderer.MeasureText(GetDisplayLabel(t.Target), t.Name.Font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine)
                    .Width;
                if (w > maxW) maxW = w;
            }

            if (maxW <= 0) return;

            // Example: a widest label of 120 px at 100% scaling gives a 134 px column.
            var colWidth = maxW + Theme.ScaleForDpi(14); // pad inside the cell

            foreach (AdapterRow widget in _widgets)
            {
                if (widget.Row == null) continue;
                // Only column index 1 is changed. Rows with fewer than two columns, or already
                // within half a pixel of the width, are left alone.
                if (widget.Row.ColumnStyles.Count < 2) continue;
                if (Math.Abs(widget.Row.ColumnStyles[1].Width - colWidth) < 0.5f) continue; // unchanged
                widget.Row.ColumnStyles[1] = new ColumnStyle(SizeType.Absolute, colWidth);
            }
        }
        catch { }
    }

    /// <summary>
    /// Queues a name re-measure with BeginInvoke so it runs after the current layout pass.
    /// Coalesced via _nameColumnQueued.
    /// </summary>
    private void QueueNameColumnWidth()
    {
        // While _nameColumnQueued is set, further calls return at once, so many requests collapse
        // into one queued call. Calls also return when _rows is missing, has no handle or is
        // disposed.
        if (_nameColumnQueued || _rows == null || !_rows.IsHandleCreated || _rows.IsDisposed)
            return;
        _nameColumnQueued = true;
        // If BeginInvoke throws, the flag is reset so a later call can queue again.
        try { _rows.BeginInvoke(new Action(ProcessQueuedLayout)); }
        catch { _nameColumnQueued = false; }
    }
}
