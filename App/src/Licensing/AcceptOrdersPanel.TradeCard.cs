/*
 * Builds the Trades tab and the Reconcile card as nested TableLayoutPanels, and keeps the Trades
 * card current from TradeJournal's summary for today. BuildTradeCard stores the labels, the grid
 * and its host table in fields. RefreshTrades reads those fields, updates the text on every call,
 * and reloads the grid only when the record count changes or three seconds have passed; it then
 * calls ResizeTradeCard to set the grid row's height. The diagnostics methods read the same fields
 * and fall back to placeholder values when a field is null. Layout handlers move cells under one
 * another once a strip's width is at or below the compact breakpoint.
 */
using App;
using AtasBridgeRelay;
using DeployUi;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Licensing;

/// <summary>
/// <c>Trades</c> workspace tab: metric strip with Acks/Rejected/Native Close chips, the
/// outbound order grid with a row inspector, an action strip and a help box, plus a
/// separate Reconcile card.
/// </summary>
internal sealed partial class AcceptOrdersPanel : UserControl
{
    /// <summary>
    /// Takes the cell at column 0, row 0 of the help block as its header table, which must hold
    /// exactly one Button (and exactly one Label when a title is given), because Single throws
    /// otherwise. The button moves into the action strip. A null title hides the header row. There
    /// is no try here, so a help block with a different structure throws into the card builder.
    /// </summary>
    private static void MoveHelpButton(Control helpBox, FlowLayoutPanel actions, string? title = null, bool markButton = false)
    {
        var header = (TableLayoutPanel)((TableLayoutPanel)helpBox).GetControlFromPosition(0, 0);
        var button = header.Controls.OfType<Button>().Single();
        header.Controls.Remove(button);
        // Both callers pass a null title, so the help block shows only its body and is opened from
        // the button in the action strip.
        header.Visible = title != null;
        if (title != null)
            header.Controls.OfType<Label>().Single().Text = title;
        if (markButton)
            button.Name = "HelpButton";
        actions.Controls.Add(button);
    }

    /// <summary>Trades workspace tab body: outbound grid card.</summary>
    private Control BuildTradeCard()
    {
        // Outer top-docked, auto-sized wrapper returned to the caller. The five-row content grid
        // sits inside it.
        var scroll = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        // The rows, in order, are the head strip, the last-order line, the grid workspace, the
        // actions and the help block. ResizeTradeCard and the diagnostics address the grid row as
        // RowStyles[2], so the rows must keep this order.
        var content = Theme.CreateDockedGrid(1, 5);
        content.Dock = DockStyle.Top;
        content.AutoSize = true;
        content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _tradeCardTable = content;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Starting height of the grid row; ResizeTradeCard uses the same 220 when the grid has no
        // rows.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _tradeMetric = new MetricPanel("Visible Grid Rows", false)
        {
            Margin = new Padding(0)
        };
        // Placeholder count; RefreshTrades overwrites it with today's order count.
        _tradeMetric.SetValue("0", Theme.Text2());
        // The trailing spaces are only in the initial text. RefreshTrades replaces each whole
        // label text with the prefix plus a number.
        _tradeAcks = CreateHeaderLabel("Acks ", Theme.StatusOk());
        _tradeRejected = CreateHeaderLabel("Rejected ", Theme.StatusBad());
        _tradeCloses = CreateHeaderLabel("Native Close ", Theme.MutedText());
        var chips = Theme.CreateWrapRow();
        chips.AutoSize = true;
        chips.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        chips.Controls.Add(_tradeAcks);
        chips.Controls.Add(_tradeRejected);
        chips.Controls.Add(_tradeCloses);
        // Kept so BuildDiagnosticsReport can count the chips.
        _tradeChips = chips;
        _tradeLast = Theme.CreateWrappedProse("Last Outbound Order: None", Theme.MutedText());
        _tradeTable = new OrderBlotter { EventCards = true };
        var tradeInspector = new OrderDetailPanel();
        // Each selection change in the grid is passed to the inspector's SetSelection.
        _tradeTable.AddSelectionChanged(tradeInspector.SetSelection);
        // Two-column grid: order rows on the left, the row inspector on the right.
        // At narrow widths the inspector moves under the grid via the layout event.
        var tradeWorkspace = Theme.CreateDockedGrid(2, 1);
        tradeWorkspace.Name = "TradeWorkspace";
        tradeWorkspace.Dock = DockStyle.Fill;
        tradeWorkspace.Margin = new Padding(0);
        tradeWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The inspector column has a fixed DPI-scaled width, and the grid column takes the rest.
        tradeWorkspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(259)));
        tradeWorkspace.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tradeWorkspace.Controls.Add(_tradeTable, 0, 0);
        tradeWorkspace.Controls.Add(tradeInspector, 1, 0);
        // On each layout pass the inspector's column is checked before it is moved, so a control
        // that is already in place is not removed and re-added. Remove and Add would start yet
        // another layout pass.
        tradeWorkspace.Layout += (_, _) =>
        {
            try
            {
                // Skips the pass before the columns exist or while the panel has no width, for
                // example before its first real layout.
                if (tradeWorkspace.ColumnCount < 2 || tradeWorkspace.ClientSize.Width <= 0) return;
                bool stack = tradeWorkspace.ClientSize.Width <= DesignTokens.CompactBreakpointPx;
                var inspectorCell = tradeWorkspace.GetCellPosition(tradeInspector);
                // Narrow layout: the inspector goes to column 0, row 2 under the grid, with
                // RowCount 3. An auto-size row style is added only while there are fewer than
                // three.
                if (stack)
                {
                    if (inspectorCell.Column != 0)
                    {
                        tradeWorkspace.Controls.Remove(tradeInspector);
                        tradeWorkspace.Controls.Add(tradeInspector, 0, 2);
                        tradeWorkspace.RowCount = 3;
                        if (tradeWorkspace.RowStyles.Count < 3) tradeWorkspace.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    }
                }
                else if (inspectorCell.Column != 1)
                {
                    tradeWorkspace.Controls.Remove(tradeInspector);
                    tradeWorkspace.Controls.Add(tradeInspector, 1, 0);
                    tradeWorkspace.RowCount = 1;
                }
            }
            catch (Exception ex) { Program.LogBestEffortFailure("page tablelayoutpanel rebind on tradeworkspace resize", ex); }
        };

        // Chip rail next to the metric.
        var tradeHead = Theme.CreateDockedGrid(2, 1);
        tradeHead.Name = "TradeHeadStrip";
        tradeHead.Dock = DockStyle.Top;
        tradeHead.AutoSize = true;
        tradeHead.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The metric column is the scaled 132 plus 24 unscaled pixels; the chip rail fills what
        // remains.
        tradeHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(132) + 24));
        tradeHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tradeHead.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _tradeMetric.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        chips.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        tradeHead.Controls.Add(_tradeMetric, 0, 0);
        tradeHead.Controls.Add(chips, 1, 0);
        // Same breakpoint rule as the workspace, but the chips are moved with SetCellPosition
        // (column 0, row 1 when narrow). This handler also waits until the window handle exists.
        tradeHead.Layout += (_, _) =>
        {
            try
            {
                if (tradeHead.ColumnCount < 2 || !tradeHead.IsHandleCreated || tradeHead.ClientSize.Width <= 0) return;
                bool stack = tradeHead.ClientSize.Width <= DesignTokens.CompactBreakpointPx;
                var pos = tradeHead.GetCellPosition(chips);
                if (stack)
                {
                    if (pos.Column != 0) tradeHead.SetCellPosition(chips, new TableLayoutPanelCellPosition(0, 1));
                }
                else if (pos.Column != 1)
                {
                    tradeHead.SetCellPosition(chips, new TableLayoutPanelCellPosition(1, 0));
                }
            }
            catch (Exception ex) { Program.LogBestEffortFailure("page tablelayoutpanel rebind on tradeworkspace resize", ex); }
        };

        content.Controls.Add(tradeHead, 0, 0);
        content.Controls.Add(_tradeLast, 0, 1);
        content.Controls.Add(tradeWorkspace, 0, 2);

        // Refresh calls RefreshNow, Export runs ExportCsv, and Reset Panel passes this panel to
        // RequestLayoutReset.
        var tradeActions = CreateWrappingPanel();
        tradeActions.Controls.Add(Theme.CreatePrimaryButton("Refresh", 90, (_, __) => this.RefreshNow()));
        tradeActions.Controls.Add(Theme.CreateButton("Export", 52, (_, __) => this.ExportCsv()));
        tradeActions.Controls.Add(Theme.CreateGhostButton("Reset Panel", (_, __) => RequestLayoutReset(this)));
        content.Controls.Add(tradeActions, 0, 3);

        _tradeHelpBox = Theme.CreateHelpBlock(
            "Trade grid help",
            "Trade grid=0: outbound CTAtas orders, child TP/SL/Lmt/Mkt markers, AtasFillActions close rows, and native SL close titles will revive this table. Numbers from an invalid snapshot stay faint; re-attaching the EA dims in place.");
        content.Controls.Add(_tradeHelpBox, 0, 4);
        // Runs after the help block has been added to the content grid. markButton gives the moved
        // button the name "HelpButton"; the Reconcile card leaves its button unnamed.
        MoveHelpButton(_tradeHelpBox, tradeActions, null, true);

        scroll.Controls.Add(content);
        // The help block in cell (0,4). BuildDiagnosticsReport searches it for the label whose
        // text contains "Trade grid=".
        _tradeHelpRow = content.GetControlFromPosition(0, 4);
        return scroll;
    }

    /// <summary>
    /// Chip label on the Surface2 background with scaled right and bottom padding. UseMnemonic
    /// false shows an '&amp;' in the text as a literal character.
    /// </summary>
    private static Label CreateHeaderLabel(string text, Color color)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Font = Theme.BodyFont(),
            ForeColor = color,
            BackColor = Theme.Surface2(),
            Padding = new Padding(0, 0, Theme.ScaleForDpi(16), Theme.ScaleForDpi(5)),
            Margin = new Padding(0, 0, 4, 0),
            UseMnemonic = false
        };
    }

    /// <summary>
    /// When a trade event is a blocked AtasCTrader deal, raises the blocked-order alert
    /// and writes a status-line message.
    /// </summary>
    private void NotifyBlockedTrade(TradeEvent evt)
    {
        // Every exception is swallowed. The alert and the status-line message happen only when
        // TryGetBlockedOrder returns true.
        try
        {
            if (!TryGetBlockedOrder(evt, out string verdict, out string detail)) return;
            AlertDispatcher.RaiseAlert(AlertKind.NewOrderBlocked);
            _ctx.Owner.Log(verdict + " — " + detail);
        }
        catch { }
    }

    /// <summary>Returns <c>true</c> only when the trade event is a non-EA AtasCTrader
    /// rejected <c>openDeal</c> carrying the <c>AtasCTraderMaxEquityLossPercent</c> code.</summary>
    internal static bool TryGetBlockedOrder(TradeEvent? evt, out string verdict, out string detail)
    {
        // Both outputs are set to blank first, so a caller gets defined strings even when the
        // result is false.
        verdict = UiText.Blank;
        detail = UiText.Blank;
        try
        {
            // Every test must pass, in order: a non-null event not from the EA, Event equal to
            // "openDeal" ignoring case, and Status exactly the string "6", so "06" fails. For
            // example, Event "OPENDEAL", Status "6" and Code "X_AtasCTraderMaxEquityLossPercent"
            // give true with detail "AtasCTrader deal conversion blocked:
            // X_AtasCTraderMaxEquityLossPercent.".
            if (evt == null || evt.FromEa) return false;
            if (!string.Equals(evt.Event, "openDeal", StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(evt.Status, "6", StringComparison.OrdinalIgnoreCase)) return false;
            // A null Code becomes blank, which never contains the marker, so the method returns
            // false without IndexOf throwing.
            var code = evt.Code ?? UiText.Blank;
            if (code.IndexOf("AtasCTraderMaxEquityLossPercent", StringComparison.OrdinalIgnoreCase) < 0) return false;
            verdict = "ORDER BLOCKED";
            detail  = "AtasCTrader deal conversion blocked: " + code + ".";
            return true;
        }
        catch { return false; }
    }

    private void RefreshTrades()
    {
        try
        {
            // Nothing happens until both _tradeCard and the grid exist. _tradeCard is not assigned
            // in this file.
            if (_tradeCard == null || _tradeTable == null) return;
            _tradeTable.SetRunning(IsRelayRunning());

            // The summary is read on every call, so the metric and chips update every time; only
            // the grid reload below is throttled.
            var s = TradeJournal.GetTodaySummary();
            if (_tradeMetric != null)
            {
                _tradeMetric.SetValue(s.Orders.ToString(CultureInfo.InvariantCulture), Theme.Text2());
                // A positive Blocked count changes the caption; for example, Blocked 2 gives
                // "Degraded: 2 Blocked".
                _tradeMetric.SetCaption(s.Blocked > 0 ? "Degraded: " + s.Blocked + " Blocked" : "Visible Grid Rows");
            }
            // For example, Acks 5 with Ok 3 gives "Acks 5 (3 OK)", and Ok 0 gives "Acks 5". A
            // non-empty carrier note is then appended after " - ". These labels are not
            // null-checked; a null one throws into the catch below.
            _tradeAcks.Text     = "Acks " + s.Acks + (s.Ok > 0 ? " (" + s.Ok + " OK)" : UiText.Blank);
            var carrierNote = TradeJournal.FormatAckSummary(s);
            if (carrierNote.Length > 0) _tradeAcks.Text += " - " + carrierNote;
            _tradeRejected.Text = "Rejected " + s.Rejected;
            _tradeCloses.Text   = "Native Close " + s.Closes;
            // An empty LastText blanks the label instead of restoring the initial "None" text.
            _tradeLast.Text     = s.LastText.Length == 0 ? UiText.Blank : "Last Outbound Order: " + s.LastText;

            var shownCount = TradeJournal.GetTodayCount();
            // True once three or more seconds have passed since the last reload. If the count
            // stays at 10 and the last reload was one second ago, the grid is left alone; at three
            // seconds it reloads anyway.
            bool throttled = (DateTime.UtcNow - _tradeShownAt).TotalSeconds >= 3;
            if (shownCount != _tradeShownCount || throttled)
            {
                _tradeShownCount = shownCount;
                _tradeShownAt = DateTime.UtcNow;
                _tradeTable.SetLines(TradeJournal.GetTodayRecords());
                // Runs after SetLines, so the row check sees the newly loaded records.
                ResizeTradeCard(_tradeTable.DisplayCount() > 0);
            }
        }
        catch (Exception ex)
        {
            // Logged with the method tag and not rethrown, so a failed refresh leaves the previous
            // display in place.
            AppLogger.LogTagged("RefreshTradeTable: " + ex.Message);
        }
    }

    /// <summary>
    /// Sets the height of grid row 2: TradeTableHeight plus _tradeFillExtra when there are rows,
    /// otherwise 220. A change under half a pixel is ignored to avoid layout churn. After a real
    /// change the table lays out again and the trades page is asked to relayout, because the card's
    /// total height has changed.
    /// </summary>
    private void ResizeTradeCard(bool hasRows)
    {
        try
        {
            if (_tradeCardTable == null || _tradeCardTable.RowStyles.Count < 3) return;
            float newH = hasRows ? TradeTableHeight + _tradeFillExtra : 220;
            var rowStyle = _tradeCardTable.RowStyles[2];
            if (Math.Abs(rowStyle.Height - newH) < 0.5f) return;
            rowStyle.SizeType = SizeType.Absolute;
            rowStyle.Height = newH;
            _tradeCardTable.PerformLayout();
            _tradesView?.RequestRelayout();
        }
        catch { }
    }

    private void ExportCsv()
    {
        try
        {
            // The default file name embeds today's date as yyyyMMdd, formatted with the invariant
            // culture.
            using var dlg = new SaveFileDialog
            {
                Title = "Export Trade Event Table",
                Filter = "CSV (*.csv)|*.csv",
                FileName = "atas-mt-bridge-outbound-orders-" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv"
            };
            // Cancelling the dialog ends the export silently. Only DialogResult.OK goes on to
            // write the file.
            if (dlg.ShowDialog(_ctx.Owner) != DialogResult.OK) return;
            // Exports today's records. On success the path the user chose is logged and shown; on
            // failure the savedPath output is shown after "Export failed: ".
            if (TradeJournal.ExportDay(DateTime.Today, dlg.FileName, out string savedPath))
            {
                _ctx.Owner.Log("Exported trade event table to " + dlg.FileName);
                MessageBox.Show(_ctx.Owner, "Trade event table exported to:\n" + dlg.FileName + ".", "AtasMtBridge Tool",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(_ctx.Owner, "Export failed: " + savedPath, "AtasMtBridge Tool",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex) { AppLogger.LogTagged("ExportTradeTable: " + ex.Message); }
    }

    /// <summary>Trades page roll-up: metric, chips, help, grid and table state.</summary>
    public string BuildDiagnosticsReport()
    {
        try
        {
            // Builds one line of text. A null field shows Unknown, or -1 for counts. Chips counts
            // the chip labels plus one when the metric exists, so three chips and a metric report
            // 4. GridHelpRow is the height of row 2 in whole pixels. The OrderBlotter values are
            // static and are read whether or not a grid exists.
            return "Trades page: " + (_tradeMetric == null ? UiText.Unknown : _tradeMetric.Describe()) +
                   " Acks=" + (_tradeAcks == null ? UiText.Unknown : _tradeAcks.Text) +
                   " Rejected=" + (_tradeRejected == null ? UiText.Unknown : _tradeRejected.Text) +
                   " Native=" + (_tradeCloses == null ? UiText.Unknown : _tradeCloses.Text) +
                   " Chips=" + (_tradeChips == null ? -1 : _tradeChips.Controls.Count + (_tradeMetric != null ? 1 : 0)) +
                   " Help=" + FindLabelText(_tradeHelpRow, "Trade grid=") +
                   " Last=" + (_tradeLast == null ? UiText.Unknown : _tradeLast.Text) +
                   " Rows=" + (_tradeTable == null ? -1 : _tradeTable.DisplayCount()) +
                   " Viewport=" + (_tradeTable == null ? -1 : _tradeTable.TotalCount) +
                   " EmptyText=" + (OrderBlotter.LastEmptyTextForDiagnostics ?? UiText.NoData) +
                   " EmptyBaseline=" + OrderBlotter.EmptyBaselineForDiagnostics +
                   " GridHelpRow=" + (_tradeCardTable != null && _tradeCardTable.RowStyles.Count > 2 ? _tradeCardTable.RowStyles[2].Height.ToString("0", CultureInfo.InvariantCulture) : "?") +
                   " Columns=" + (OrderBlotter.LastHeaderShownForDiagnostics ? "shown" : "none") +
                   " LinesPainted=" + OrderBlotter.LastPaintedLinesForDiagnostics +
                   " headers=" + (_tradeTable == null ? 0 : _tradeTable.VisibleRowCount());
        }
        catch (Exception ex)
        {
            // Any exception while building the report returns OpaqueError followed by the message
            // instead of throwing.
            return UiText.OpaqueError + ex.Message;
        }
    }

    /// <summary>
    /// Depth-first search that returns the text of the first Label containing the needle (ordinal
    /// and case-sensitive). It returns blank for a null root, when nothing matches, or when an
    /// exception occurs.
    /// </summary>
    private static string FindLabelText(Control row, string expectedNeedle)
    {
        try
        {
            if (row == null) return UiText.Blank;
            if (row is Label lbl && !string.IsNullOrEmpty(lbl.Text) && lbl.Text.IndexOf(expectedNeedle, StringComparison.Ordinal) >= 0)
                return lbl.Text;
            foreach (Control child in row.Controls)
            {
                var d = FindLabelText(child, expectedNeedle);
                if (d.Length > 0) return d;
            }
        }
        catch { }
        return UiText.Blank;
    }

    /// <summary>
    /// Counts the lines that hold any non-whitespace character; "a\n \nb" gives 2. Returns -1 for a
    /// null box or an exception.
    /// </summary>
    private static int CountNonBlankLines(TextBox tb)
    {
        try
        {
            if (tb == null) return -1;
            int n = 0;
            foreach (var line in tb.Lines)
                if (!string.IsNullOrWhiteSpace(line)) n++;
            return n;
        }
        catch { return -1; }
    }

    /// <summary>Grid state string for deep diagnostics.</summary>
    public string BuildTableDiagnostics()
    {
        try
        {
            if (_tradeTable == null) return "Trade grid: not built";
            // Reports the grid's row count for each of the All, Accepted and Rejected filters,
            // plus the filter currently applied.
            return "Trade grid: LinesPainted=" + OrderBlotter.LastPaintedLinesForDiagnostics +
                   " headers=" + _tradeTable.VisibleRowCount() +
                   " Rows=" + _tradeTable.DisplayCount() +
                   " FillRows=" + _tradeTable.CountFor(OrderFilter.All) +
                   " OpenRows=" + _tradeTable.CountFor(OrderFilter.Accepted) +
                   " RejectedRows=" + _tradeTable.CountFor(OrderFilter.Rejected) +
                   " Opaque=" + _tradeTable.CurrentFilter;
        }
        catch (Exception ex)
        {
            return UiText.OpaqueError + ex.Message;
        }
    }

    public bool MatchesTradeFilter(OrderFilter filter)
    {
        // Returns false when the grid has not been built or ClickFilter throws; otherwise returns
        // ClickFilter's result.
        try { return _tradeTable != null && _tradeTable.ClickFilter(filter); }
        catch { return false; }
    }

    /// <summary>
    /// Resets the shown-count cadence and forces an immediate refresh of the trades grid.
    /// </summary>
    public void ForceRefresh()
    {
        // Setting -1 makes the next count comparison in RefreshTrades differ from any non-negative
        // count, so the grid reloads at once even inside the three-second window.
        _tradeShownCount = -1;
        RefreshTrades();
    }

    /// <summary>
    /// Reconcile card: metric and status pill, focal body, action strip and help box.
    /// </summary>
    private Control BuildReconCard()
    {
        var scroll = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };

        // Same five-row shape as the Trades card, but the focal row 2 has a fixed height of 112.
        var content = Theme.CreateDockedGrid(1, 5);
        content.Dock = DockStyle.Top;
        content.AutoSize = true;
        content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // This is the one fixed-height row, and it holds the focal host added below.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _reconStatus = Theme.CreateWrappedProse("missing", Theme.MutedText());
        _reconStatus.Font = Theme.BodyStrongFont();
        _reconSnapshot = Theme.CreateWrappedProse(UiText.Blank, Theme.MutedText());
        // Read-only monospaced list with vertical scrolling and no word wrap. It starts with two
        // zero counters and is hidden further down.
        _reconList = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Font = Theme.MonoFont(),
            BackColor = Theme.Surface2(),
            BorderStyle = BorderStyle.FixedSingle,
            Text = "gapped (preSeedGap)=0\nabsent (absentMarks)=0"
        };

        var reconActions = CreateWrappingPanel();
        reconActions.Controls.Add(Theme.CreateButton("Refresh", 52, (_, __) => this.RefreshNow()));
        reconActions.Controls.Add(Theme.CreateGhostButton("Export", (_, __) => this.SaveReconcileDiagnostics()));
        reconActions.Controls.Add(Theme.CreateGhostButton("Reset Panel", (_, __) => RequestLayoutReset(this)));

        var pillCluster = Theme.CreateDockedGrid(2, 1);
        pillCluster.Name = "ReconPillStrip";
        pillCluster.Dock = DockStyle.Top;
        pillCluster.AutoSize = true;
        pillCluster.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The pill takes only the width it needs, and the status text fills the remaining width.
        pillCluster.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pillCluster.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _reconMetric = new MetricPanel("Dropped Fill Handoff", false);
        _reconPill = Theme.CreatePillLabel(UiText.UpperOk, Theme.StatusIdleSoft(), Theme.StatusIdle());
        // The pill starts hidden and idle-coloured; nothing in this file shows it.
        _reconPill.Visible = false;
        _reconPill.Anchor = AnchorStyles.Left;
        _reconPill.Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0);
        pillCluster.Controls.Add(_reconPill, 0, 0);
        pillCluster.Controls.Add(_reconStatus, 1, 0);

        var reconHead = Theme.CreateDockedGrid(2, 1);
        reconHead.Name = "ReconHeadStrip";
        reconHead.Dock = DockStyle.Top;
        reconHead.AutoSize = true;
        reconHead.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        reconHead.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(132) + 24));
        reconHead.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        reconHead.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _reconMetric.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        pillCluster.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        reconHead.Controls.Add(_reconMetric, 0, 0);
        reconHead.Controls.Add(pillCluster, 1, 0);
        // Same narrow-width stacking as the Trades head strip, here moving the pill cluster under
        // the metric.
        reconHead.Layout += (_, _) =>
        {
            try
            {
                if (reconHead.ColumnCount < 2 || !reconHead.IsHandleCreated || reconHead.ClientSize.Width <= 0) return;
                bool stack = reconHead.ClientSize.Width <= DesignTokens.CompactBreakpointPx;
                var pos = reconHead.GetCellPosition(pillCluster);
                if (stack)
                {
                    if (pos.Column != 0) reconHead.SetCellPosition(pillCluster, new TableLayoutPanelCellPosition(0, 1));
                }
                else if (pos.Column != 1)
                {
                    reconHead.SetCellPosition(pillCluster, new TableLayoutPanelCellPosition(1, 0));
                }
            }
            catch (Exception ex) { Program.LogBestEffortFailure("hiding a row for a control", ex); }
        };

        content.Controls.Add(reconHead, 0, 0);
        content.Controls.Add(_reconSnapshot, 0, 1);

        // The list, the risk rows and the empty state are all docked Fill in one host. Which one
        // shows depends on their Visible flags and z-order. Here only the list is hidden, and the
        // snapshot line is hidden too.
        var reconFocalHost = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0)
        };
        _reconRows = new RiskLimitPanel("reconcile") { Dock = DockStyle.Fill };

        _reconEmpty = new FlowLayoutPanel
        {
            Name = "ReconEmptyState",
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0, Theme.ScaleForDpi(28), 0, Theme.ScaleForDpi(28))
        };
        _reconEmpty.Controls.Add(new Label
        {
            Name = "ReconEmptyTitle",
            Text = "ATAS leg not filling",
            AutoSize = true,
            Font = Theme.GetScaledFont(5.25f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(11))
        });
        _reconEmpty.Controls.Add(new Label
        {
            Text = "config.json dropped this fill, so there is nothing on screen from ATAS to mirror onto MT.",
            AutoSize = true,
            Font = Theme.BodySmallFont(),
            ForeColor = Theme.TextMuted2(),
            Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(11))
        });
        // Queues a workspace switch to the receiver page instead of navigating immediately.
        _reconEmpty.Controls.Add(Theme.CreateGhostButton(
            "Open receiver",
            (_, __) => _ctx.Workspace.QueuePageSwitch(DeployPlanner.PageReceiver)));

        _reconList.Visible = false;
        reconFocalHost.Controls.Add(_reconList);
        reconFocalHost.Controls.Add(_reconRows);
        reconFocalHost.Controls.Add(_reconEmpty);
        _reconSnapshot.Visible = false;
        content.Controls.Add(reconFocalHost, 0, 2);
        content.Controls.Add(reconActions, 0, 3);
        content.Controls.Add(Theme.CreateHelpBlock(
            "Reconcile help",
            "Begin a workspace editing run via the sidebar, then attach AtasMtBridgeTool.cs to an ATAS chart. Reconcile cannot evaluate activated= handoffs, parseable persisted stop/close markers, SL/C3TP state, or executions.jsonl seed errors until those signals are present."), 0, 4);
        // The content grid and its help cell are kept in fields. The help button is moved
        // afterwards, with markButton false, so it keeps its default name.
        _reconTable = content;
        _reconHelpRow = content.GetControlFromPosition(0, 4);
        MoveHelpButton(_reconHelpRow, reconActions, null, false);

        scroll.Controls.Add(content);
        return scroll;
    }

    /// <summary>
    /// Sets the TextBox border and vertical scrollbar for the visible state, then sets the
    /// given row of the table to an absolute height (the supplied height when visible,
    /// otherwise the preferred bucket or one mono line). Returns true when the height changed.
    /// </summary>
    private static bool ApplyRowHeight(TextBox control, TableLayoutPanel row, int controlRowIndex, int rowHeightAbsolute, bool visible, int? preferredBucket = null)
    {
        // A null control or table returns false with no change. After that the border, scrollbars
        // and background are set before the row index is checked, so an invalid index still
        // restyles the box and then returns false.
        if (control == null || row == null) return false;
        try
        {
            control.BorderStyle = visible ? BorderStyle.FixedSingle : BorderStyle.None;
            control.ScrollBars = visible ? ScrollBars.Vertical : ScrollBars.None;
            control.BackColor = Theme.Surface2();
            if (controlRowIndex < 0 || controlRowIndex >= row.RowStyles.Count)
                return false;
            // The hidden height is the given bucket if there is one; otherwise it is the larger of
            // a scaled 24 and the mono line height plus a scaled 6. If scaling leaves values
            // unchanged, a 15-pixel line gives 21, so the row gets 24.
            float newH = visible
                ? rowHeightAbsolute
                : (preferredBucket ?? Math.Max(Theme.ScaleForDpi(24), Theme.MeasureLineHeight(Theme.MonoFont()) + Theme.ScaleForDpi(6)));
            var style = row.RowStyles[controlRowIndex];
            // Only a change larger than half a pixel is written and laid out, and the return value
            // reports whether that happened.
            bool needsCommit = Math.Abs(style.Height - newH) > 0.5f;
            if (needsCommit)
            {
                style.SizeType = SizeType.Absolute;
                style.Height = newH;
                row.PerformLayout();
            }
            return needsCommit;
        }
        catch { return false; }
    }

    private void RefreshTradesView(LayoutPage? tradesView)
    {
        try
        {
            // A null view is skipped, and errors from the relayout request are swallowed.
            tradesView?.RequestRelayout();
        }
        catch { }
    }

    /// <summary>
    /// Returns "BorderStyle/ScrollBars/height", for example "FixedSingle/Vertical/112", with "?"
    /// for an out-of-range row and Unknown for a null box.
    /// </summary>
    private static string DescribeRowState(TextBox control, TableLayoutPanel row, int controlRowIndex)
    {
        try
        {
            string bucket = "?";
            if (row != null && controlRowIndex >= 0 && controlRowIndex < row.RowStyles.Count)
                bucket = row.RowStyles[controlRowIndex].Height.ToString(CultureInfo.InvariantCulture);
            string textState = control != null ? control.BorderStyle + "/" + control.ScrollBars : UiText.Unknown;
            return textState + "/" + bucket;
        }
        catch (Exception ex) { return UiText.OpaqueError + ex.GetType().Name; }
    }

    private static void ApplyStatusStyle(Label label, string text, Color color)
    {
        if (label == null) return;
        // Maps the bad, warn and ok foreground colours to their soft fills; any other colour gets
        // the idle fill. Color == also compares the name and known-colour state, so an equal ARGB
        // value built another way falls through to idle.
        Color fill = color == Theme.StatusBad()
            ? Theme.StatusBadSoft()
            : color == Theme.StatusWarn()
                ? Theme.StatusWarnSoft()
                : color == Theme.StatusOk()
                    ? Theme.StatusOkSoft()
                    : Theme.StatusIdleSoft();
        Theme.UpdatePillLabel(label, text, fill, color);
    }
}
