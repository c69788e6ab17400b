/*
 * Drives a live MainForm through a scripted layout audit and prints one PASS or FAIL line per
 * check to the console, counting failures in an int passed by ref through every method.
 * RunSizeSweep resizes the form to three fixed sizes and, at each size, switches sections and
 * calls the section-specific checks. Those checks read control bounds, fonts, visibility, names
 * and rendered pixels, and compare them with thresholds scaled through Theme.ScaleForDpi. Each
 * inspection is preceded by ShowSection, SyncSectionLayout and Application.DoEvents so that
 * measurements come from the settled layout, and checks that click buttons, toggle modes or change
 * check states put them back afterwards, mostly in finally blocks. Report is the single sink for
 * results, Descendants and LayoutChecker.GetDescendants walk the control tree, and FitsInside is
 * the shared bounds test.
 */
using App;
using DeployUi;
using Licensing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Messages = Resources.Messages;

namespace LayoutAudit
{
    /// <summary>
    /// The class has no fields, so all state travels through parameters, the form itself and the
    /// ref failures counter that every check adds to through Report.
    /// </summary>
    internal static class LayoutVerifier
    {
        /// <summary>
        /// Top-level sweep: it remembers the window bounds and the grid's advanced mode, runs the
        /// section checks once per size, then runs the size-independent channel list check once.
        /// The counter is only ever incremented, never reset, so callers can chain several sweeps
        /// into one total.
        /// </summary>
        internal static void RunSizeSweep(MainForm form, ref int failures)
        {
            // Logs the scaled value of 96 next to the form's device DPI, so every threshold passed
            // through ScaleForDpi in the lines that follow can be read against the DPI this run
            // actually used.
            Console.WriteLine("有效 DPI=" + Theme.ScaleForDpi(96).ToString() + " UI=" + Compat.DeviceDpi(form).ToString());
            Rectangle bounds = form.Bounds;
            // This lookup sits outside the try, so a symbols page with no EntryGrid, or with more
            // than one, throws out of the method instead of being reported as a failure.
            EntryGrid grid = Enumerable.Single(Enumerable.OfType<EntryGrid>(Descendants(form.SymbolsPage())));
            // Saved so the finally block can return the grid to the mode it started in, whatever
            // the checks toggled in between.
            bool wasAdvanced = grid.AdvancedMode;
            try
            {
                // Each size repeats every section check below, so one layout fault that shows at
                // all three sizes adds three to the failure count.
                Size[] sizes = new Size[3]
                {
                    new Size(1024, 620),
                    new Size(1150, 772),
                    new Size(1440, 900)
                };
                foreach (Size size in sizes)
                {
                    // The size is set before the section is shown, so the section lays out
                    // directly at the new size.
                    form.Size = size;
                    form.ShowSection(2);
                    // CheckEntryGrid expects to start in collapsed (non-advanced) mode. It toggles
                    // advanced mode on and back off itself, so forcing that starting state here
                    // keeps its first pass and its baseline comparison consistent.
                    if (grid.AdvancedMode)
                    {
                        form.SymbolsPage().ToggleAdvanced();
                    }
                    // SyncSectionLayout followed by DoEvents lets queued layout and paint messages
                    // run, so the bounds and pixels read by the checks belong to the current size
                    // and section rather than the previous one.
                    form.SyncSectionLayout();
                    Application.DoEvents();
                    CheckHeaderFonts(form, ref failures);
                    CheckPrimaryButtonCorners(form, ref failures);
                    CheckEntryGrid(form, grid, size, ref failures);
                    // Section 3 is the deploy page. Both the deploy checks and the text auto-size
                    // check read it in this same settled state.
                    form.ShowSection(3);
                    form.SyncSectionLayout();
                    Application.DoEvents();
                    CheckDeployPage(form, size, ref failures);
                    LayoutChecks.VerifyTextAutoSize(form, ref failures);
                    form.ShowSection(1);
                    form.SyncSectionLayout();
                    Application.DoEvents();
                    // Section 1 hosts the follow segment, which is expected to hold exactly three
                    // entry buttons at every size.
                    CheckSegmentButtons(form.FollowSegment(), 3, size, ref failures);
                }
                // The channel list is built in its own host form with a fixed client size, so it
                // does not depend on the sweep size and runs only once.
                CheckChannelList(form, ref failures);
            }
            catch (Exception ex)
            {
                // Any exception from any check counts as a single failure and abandons the rest of
                // the sweep, including the sizes not yet visited.
                Report(false, "无界面渲染异常", ex.ToString(), ref failures);
            }
            finally
            {
                // Restoration order is: show the symbols section, undo any leftover advanced
                // toggle, restore the bounds, then settle the layout so the form is left as it was
                // found.
                form.ShowSection(2);
                if (grid.AdvancedMode != wasAdvanced)
                {
                    form.SymbolsPage().ToggleAdvanced();
                }
                form.Bounds = bounds;
                form.SyncSectionLayout();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Produces four reports for one size. A.3.1 covers the first line of each entry row in
        /// collapsed mode, A.3.2 the per-row sidebar buttons, and A.3.3 the second line after
        /// switching to advanced mode. A.3.4 switches back and checks that the two toggles left the
        /// entry data unchanged.
        /// </summary>
        private static void CheckEntryGrid(MainForm form, EntryGrid grid, Size size, ref int failures)
        {
            // The grid must have exactly one TableLayoutPanel as a direct child, otherwise Single
            // throws and the sweep's catch records it.
            TableLayoutPanel table = Enumerable.Single(Enumerable.OfType<TableLayoutPanel>(grid.Controls));
            // Entry rows are the distinct row indexes of all text boxes, in ascending order. For
            // example, boxes in rows 2, 0 and 2 give {0, 2}. With no text boxes the array is
            // empty, and A.3.1 through A.3.3 then fail through their rows.Length checks.
            int[] rows = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Distinct(Enumerable.Select(Enumerable.OfType<TextBox>(table.Controls), (TextBox textBox) => table.GetRow(textBox))), (int row) => row));
            // Taken before any toggling so A.3.4 can detect entry data changed by switching modes.
            string baseline = DescribeEntries(grid);
            List<string> problems = new List<string>();
            foreach (int row in rows)
            {
                // Columns 1, 3 and 4 hold the first-order, close-order and ratio boxes checked
                // below. A missing box yields null, which CheckCaptionedField records as a
                // problem.
                TextBox txtFirst = FindTextBox(table, row, 1);
                TextBox txtClose = FindTextBox(table, row, 3);
                TextBox txtRatio = FindTextBox(table, row, 4);
                // The widths given here are logical minimums. CheckCaptionedField scales them
                // through ScaleForDpi before comparing them with the box width.
                CheckCaptionedField(table, row, txtFirst, "首仓订单标题(XAUUSD)", 140, problems);
                CheckCaptionedField(table, row, txtClose, "平仓订单标题(XAUUSD)", 180, problems);
                CheckCaptionedField(table, row, txtRatio, "分拆比例(XAUUSD)", 96, problems);
                if (txtFirst != null && txtClose != null && txtRatio != null)
                {
                    // Both order-title boxes need bold fonts of at least 13.25 points, and the
                    // ratio box needs at least 10.25 points. A 13-point first-order box therefore
                    // fails even if it is bold.
                    if (txtFirst.Font.SizeInPoints < 13.25f || txtClose.Font.SizeInPoints < 13.25f || !txtFirst.Font.Bold || !txtClose.Font.Bold || txtRatio.Font.SizeInPoints < 10.25f)
                    {
                        problems.Add("拆仓输入字号偏小(" + txtFirst.Font.SizeInPoints + "/" + txtClose.Font.SizeInPoints + "/" + txtRatio.Font.SizeInPoints);
                    }
                    // Tops within 2 pixels of each other count as one visual line. A box 3 pixels
                    // lower than its neighbour is flagged.
                    if (Math.Abs(txtFirst.Top - txtClose.Top) > 2 || Math.Abs(txtClose.Top - txtRatio.Top) > 2)
                    {
                        problems.Add("拆仓输入框总输入区里程碑特征字段不同步");
                    }
                }
            }
            Report(rows.Length != 0 && problems.Count == 0, "A.3.1 拆仓输入与里程碑 " + FormatSize(size), string.Join(" | ", problems), ref failures);
            // Only visible buttons inside the table whose AccessibleName is exactly "sidebar"
            // count as per-row entry buttons.
            Button[] buttons = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<Button>(table.Controls), (Button button) => button.Visible && button.AccessibleName == "sidebar"));
            problems.Clear();
            foreach (Button button in buttons)
            {
                // The room for text is the client width minus horizontal padding, measured against
                // single-line text with NoPrefix so an ampersand is counted as a literal
                // character. For example, width 120 with padding 8+8 leaves 104, so text measuring
                // 110 is reported.
                int available = button.ClientSize.Width - button.Padding.Horizontal;
                int width = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width;
                if (available < width)
                {
                    problems.Add("第" + table.GetRow(button) + "行入口按钮文本超出可用宽度(" + available + "<" + width + ",padding=" + button.Padding.Horizontal);
                }
            }
            // A.3.2 also requires exactly one visible sidebar button per entry row.
            bool success = rows.Length != 0 && buttons.Length == rows.Length && problems.Count == 0;
            Report(success, "A.3.2 行布局与入口 " + FormatSize(size), "逐行拆仓按钮数=" + buttons.Length + "/" + rows.Length + " " + string.Join(" | ", problems), ref failures);
            // The first toggle switches to advanced mode so the second-line fields in columns 5
            // and 6 become visible for A.3.3.
            form.SymbolsPage().ToggleAdvanced();
            form.SyncSectionLayout();
            Application.DoEvents();
            problems.Clear();
            // The row list from the collapsed pass is reused, so rows that only appear in advanced
            // mode are not examined.
            foreach (int row in rows)
            {
                TextBox txtFirst = FindTextBox(table, row, 1);
                TextBox txtClose = FindTextBox(table, row, 3);
                TextBox txtRatio = FindTextBox(table, row, 4);
                TextBox txtMt4Ticket = FindTextBox(table, row, 5);
                TextBox txtStopLoss = FindTextBox(table, row, 6);
                CheckCaptionedField(table, row, txtFirst, "首仓订单标题(XAUUSD)", 140, problems);
                CheckCaptionedField(table, row, txtClose, "平仓订单标题(XAUUSD)", 180, problems);
                CheckCaptionedField(table, row, txtRatio, "分拆比例(XAUUSD)", 96, problems);
                CheckCaptionedField(table, row, txtMt4Ticket, "MT4工单(XAUUSD)", 160, problems);
                CheckCaptionedField(table, row, txtStopLoss, "拆分止损", 240, problems);
                if (txtFirst != null && txtClose != null && txtRatio != null && txtMt4Ticket != null && txtStopLoss != null)
                {
                    // The second line must start at least 16 scaled pixels below the lowest
                    // first-line box. For example, bottoms of 30, 32 and 31 give 32, so if
                    // ScaleForDpi(16) returns 16 both second-line tops must be at least 48.
                    int firstLineBottom = Math.Max(txtFirst.Bottom, Math.Max(txtClose.Bottom, txtRatio.Bottom));
                    if (txtMt4Ticket.Top < firstLineBottom + Theme.ScaleForDpi(16) || txtStopLoss.Top < firstLineBottom + Theme.ScaleForDpi(16))
                    {
                        problems.Add("拆仓二行输入与三行标签重叠");
                    }
                    // The two second-line boxes must share a top, and the ticket box must line up
                    // with the first-order box's left edge, each within 2 pixels.
                    if (Math.Abs(txtMt4Ticket.Top - txtStopLoss.Top) > 2 || Math.Abs(txtMt4Ticket.Left - txtFirst.Left) > 2)
                    {
                        problems.Add("拆仓二行三列字段不同步");
                    }
                }
            }
            Report(rows.Length != 0 && problems.Count == 0, "A.3.3 二行输入 " + FormatSize(size), string.Join(" | ", problems), ref failures);
            // The second toggle returns to collapsed mode, which is the state RunSizeSweep expects
            // when it moves on to the next size.
            form.SymbolsPage().ToggleAdvanced();
            form.SyncSectionLayout();
            Application.DoEvents();
            // Passes only when the described entries after the two toggles match the baseline
            // string exactly, field by field.
            Report(DescribeEntries(grid) == baseline, "A.3.4 拆仓折叠 " + FormatSize(size), string.Empty, ref failures);
        }

        /// <summary>
        /// Checks caption placement, the first-column offset and the entry button position on the
        /// symbols section, reported as one result. It does not restore the section, and it has no
        /// try, so lookup exceptions reach the caller.
        /// </summary>
        internal static void CheckTextFieldPlacement(MainForm form, ref int failures)
        {
            form.ShowSection(2);
            form.SyncSectionLayout();
            Application.DoEvents();
            EntryGrid grid = Enumerable.Single(Enumerable.OfType<EntryGrid>(Descendants(form.SymbolsPage())));
            TableLayoutPanel table = Enumerable.Single(Enumerable.OfType<TableLayoutPanel>(grid.Controls));
            // The entry button is the only button on the symbols page whose text contains the
            // Messages.Bps() value. Zero or several matches throw.
            Button entryButton = Enumerable.Single(Enumerable.OfType<Button>(Descendants(form.SymbolsPage())), (Button button) => button.Text.IndexOf(Messages.Bps(), StringComparison.Ordinal) >= 0);
            int gridX = grid.PointToScreen(Point.Empty).X;
            Control parent = grid.Parent;
            // Climbs to the nearest GroupBox ancestor, or stops at the top-level control when
            // there is none, so parent is never null after the loop as long as the grid has a
            // parent.
            while (parent.Parent != null && !(parent is GroupBox))
            {
                parent = parent.Parent;
            }
            // Screen X coordinates put the grid, the group and the button, which sit in different
            // containers, in one coordinate space for the offset test below.
            int groupX = parent.PointToScreen(Point.Empty).X;
            int buttonX = entryButton.PointToScreen(Point.Empty).X;
            List<string> problems = new List<string>();
            // Rows here are unsorted, which only affects the order of the problem messages.
            foreach (int row in Enumerable.Distinct(Enumerable.Select(Enumerable.OfType<TextBox>(table.Controls), (TextBox textBox) => table.GetRow(textBox))))
            {
                Tuple<int, string>[] pairs = new Tuple<int, string>[2]
                {
                    new Tuple<int, string>(1, "首仓订单标题(XAUUSD)"),
                    new Tuple<int, string>(3, "平仓订单标题(XAUUSD)")
                };
                foreach (Tuple<int, string> pair in pairs)
                {
                    TextBox textBox = FindTextBox(table, row, pair.Item1);
                    // The caption must be in the same row with exactly this text. Two matching
                    // labels in one row make SingleOrDefault throw.
                    Label label = Enumerable.SingleOrDefault(Enumerable.OfType<Label>(table.Controls), (Label candidate) => table.GetRow(candidate) == row && candidate.Text == pair.Item2);
                    // A field pair fails when either control is missing or hidden, when the left
                    // edges differ by more than 2 pixels, when the label ends less than 4 scaled
                    // pixels above the box, or when either control leaves the table's client area.
                    if (textBox == null || label == null || !textBox.Visible || !label.Visible || Math.Abs(textBox.Left - label.Left) > 2 || label.Bottom > textBox.Top - Theme.ScaleForDpi(4) || !FitsInside(table, textBox) || !FitsInside(table, label))
                    {
                        problems.Add("第" + row + Messages.Cn() + pair.Item2);
                    }
                }
                TextBox firstBox = FindTextBox(table, row, 1);
                // The first-order box must start between 24 and 64 scaled pixels from the table's
                // left edge. A box at 20 at unit scale is reported as misplaced.
                if (firstBox == null || firstBox.Left < Theme.ScaleForDpi(24) || firstBox.Left > Theme.ScaleForDpi(64))
                {
                    problems.Add("第" + row + "行输入框左列错置");
                }
            }
            // The entry button must sit at or right of the group's left edge, by no more than 8
            // scaled pixels. For example, group at 100 and button at 106 pass when ScaleForDpi(8)
            // is at least 6.
            Report(problems.Count == 0 && grid.Visible && entryButton.Visible && buttonX >= groupX && buttonX - groupX <= Theme.ScaleForDpi(8), "A.3.5-3.7 布局与按钮", "table=" + groupX + " table=" + gridX + " sidebar=" + buttonX + " " + string.Join(" | ", problems), ref failures);
        }

        /// <summary>
        /// Appends problems to the caller's list instead of reporting, so one Report covers all
        /// rows and fields. A missing box, a hidden box or a missing caption returns early, which
        /// keeps the later checks from touching null.
        /// </summary>
        private static void CheckCaptionedField(TableLayoutPanel table, int row, TextBox txt, string caption, int txtWidth, List<string> spots)
        {
            // Hidden labels are skipped, so a caption that exists but is not visible counts as
            // missing.
            Label label = Enumerable.FirstOrDefault(Enumerable.OfType<Label>(table.Controls), (Label candidate) => table.GetRow(candidate) == row && candidate.Visible && candidate.Text == caption);
            if (txt == null || !txt.Visible || label == null)
            {
                spots.Add(Messages.Cq() + caption + Messages.CR() + row);
                return;
            }
            int lineHeight = Theme.MeasureLineHeight(txt.Font);
            // The box must reach the scaled minimum width and be at least one text line plus 4
            // scaled pixels tall.
            if (txt.Width < Theme.ScaleForDpi(txtWidth) || txt.Height < lineHeight + Theme.ScaleForDpi(4))
            {
                spots.Add(caption + Messages.Cn() + txt.Bounds);
            }
            // The label must be at least one line tall, end at least 4 scaled pixels above the box
            // and share its left edge within 2 pixels.
            if (label.Height < Theme.MeasureLineHeight(label.Font) || label.Bottom > txt.Top - Theme.ScaleForDpi(4) || Math.Abs(label.Left - txt.Left) > 2)
            {
                spots.Add(caption + "标签与输入框垂直关系异常 " + label.Bounds + Messages.Cn() + txt.Bounds);
            }
            if (!FitsInside(table, txt) || !FitsInside(table, label))
            {
                spots.Add(caption + "控件跨出行面板");
            }
        }

        /// <summary>
        /// Runs the deploy-page sub-checks, then snapshots user-visible state and cycles the
        /// details area closed, open and closed again, checking each stage. It ends by confirming
        /// that the collapsed layout and every saved value came back. The finally block restores
        /// the details checkbox and the layout hold.
        /// </summary>
        private static void CheckDeployPage(MainForm form, Size size, ref int failures)
        {
            SetupPanel page = form.DeployPage();
            // Materialized once, so later lookups in controls see the tree as it stood at this
            // point. Controls added afterwards are only found through fresh Descendants or
            // GetDescendants calls.
            Control[] controls = Enumerable.ToArray(Descendants(page));
            // This and the other Single lookups here sit outside the try, so a missing header or
            // table throws to RunSizeSweep's catch.
            FlowLayoutPanel panelHeader = Enumerable.Single(Enumerable.OfType<FlowLayoutPanel>(controls), (FlowLayoutPanel p) => p.Name == "pnlHeader");
            TableLayoutPanel[] rowPanels = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<TableLayoutPanel>(Descendants(panelHeader)), (TableLayoutPanel p) => p.Name.StartsWith(Messages.dj(), StringComparison.Ordinal)));
            Label[] rowLabels = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<Label>(controls), (Label l) => l.Name == Messages.aeB()));
            Control details = Enumerable.SingleOrDefault(controls, (Control c) => c.Name == "lblMt4Details");
            CheckBox show = Enumerable.SingleOrDefault(Enumerable.OfType<CheckBox>(controls), (CheckBox c) => c.Name == "chkMt4Details");
            // The placeholder is searched across the whole form, not only the deploy page.
            Control placeholder = Enumerable.SingleOrDefault(LayoutChecker.GetDescendants(form), (Control c) => c.Name == "txtMt4DetailPlaceholder");
            Control followTable = Enumerable.Single(controls, (Control c) => c.Name == "table");
            TableLayoutPanel[] headerTables = Enumerable.ToArray(Enumerable.OfType<TableLayoutPanel>(panelHeader.Controls));
            // The sub-checks run before the snapshot below. Any layout or state they change and
            // leave behind becomes the baseline that A.4.10 compares against.
            CheckSelfTest(form, ref failures);
            CheckNavigation(form, ref failures);
            CheckCommandButtons(form, ref failures);
            CheckRefreshTiming(form, ref failures);
            CheckEntryButtonsAndGroups(controls, size, ref failures);
            CheckPlatformRows(page, controls, page.GetDeployTargetIds(), size, ref failures);
            CheckGroupPanels(controls, size, ref failures);
            bool showOriginal = show != null && show.Checked;
            // The value read here is what the finally block passes back to SetLayoutHold.
            bool originalOpen = page.IsParametersDialogOpen();
            // Maps every checkbox inside the row panels to its current Checked value, so A.4.10
            // can confirm the open-and-close cycle changed none of them.
            Dictionary<CheckBox, bool> checkStates = Enumerable.ToDictionary(Enumerable.SelectMany(rowPanels, (TableLayoutPanel p) => Enumerable.OfType<CheckBox>(p.Controls)), (CheckBox c) => c, (CheckBox c) => c.Checked);
            // A ComboPanel is recorded by its selected item's string, or empty when nothing is
            // selected. Text boxes and combo boxes are recorded by Text. The same rule is applied
            // again when comparing.
            Dictionary<Control, string> inputValues = Enumerable.ToDictionary(Enumerable.Where(Descendants(followTable), (Control c) => c is TextBox || c is ComboBox || c is ComboPanel), (Control c) => c, (Control c) => c is ComboPanel combo ? combo.SelectedItem?.ToString() ?? string.Empty : c.Text);
            int targetCount = page.GetDeployTargetIds().Length;
            string[] labelTexts = Enumerable.ToArray(Enumerable.Select(rowLabels, (Label label) => label.Text));
            // Stays 0 unless the collapsed measurement below runs, and is reused as the target
            // height for A.4.10.
            int collapsedHeight = 0;
            try
            {
                // First stage: details unchecked and hold released, then the layout is settled
                // before anything is measured.
                if (show != null)
                {
                    show.Checked = false;
                }
                page.SetLayoutHold(false);
                form.SyncSectionLayout();
                Application.DoEvents();
                collapsedHeight = panelHeader.Height;
                Control detailsHost = Enumerable.Single(controls, (Control c) => c.Name == "pnlMt4DetailsHost");
                Report(!detailsHost.Visible, "A.4.2 闭合 " + FormatSize(size), "明细宿主可见性判断有效", ref failures);
                int visibleRows = Enumerable.Count(rowPanels, (TableLayoutPanel p) => p.Visible);
                // The collapsed state requires no visible row panels or row labels, exactly three
                // header tables, a hidden follow table, hidden details, a hidden details checkbox
                // and an existing placeholder. It also requires every row panel to be at least one
                // line plus 16 scaled pixels tall.
                bool success = visibleRows == 0 && Enumerable.All(rowLabels, (Label l) => !l.Visible) && headerTables.Length == 3 && !followTable.Visible && details != null && !details.Visible && show != null && !show.Visible && placeholder != null && Enumerable.All(rowPanels, (TableLayoutPanel p) => p.Height >= Theme.MeasureLineHeight(p.Font) + Theme.ScaleForDpi(16));
                Report(success, "A.4.3 旧表隐藏 " + FormatSize(size), "行表=" + rowPanels.Length + "/" + targetCount + "，可见行=" + visibleRows + "，标题=" + Enumerable.Count(rowLabels, (Label l) => l.Visible) + "，target隐藏=" + followTable.Visible, ref failures);
                // -1 stands for missing details, so it cannot be mistaken for the required count
                // of zero.
                int detailButtons = (details != null) ? Enumerable.Count(Enumerable.OfType<Button>(Descendants(details)), (Button b) => b.Text == Messages.aeR() || b.Text == Messages.mb()) : (-1);
                Report(show != null && Enumerable.Count(Enumerable.OfType<CheckBox>(controls), (CheckBox c) => c.Name == "chkMt4Details") == 1 && detailButtons == 0, "A.4.4 闭合契约复选框隐藏 " + FormatSize(size), "可见明细按钮=" + detailButtons, ref failures);
                Control buttonHost = Enumerable.SingleOrDefault(controls, (Control c) => c.Name == Messages.BQB());
                // A missing host gives an empty array, which fails the exact-three test instead of
                // throwing.
                Button[] hostButtons = (buttonHost == null) ? new Button[0] : Enumerable.ToArray(Enumerable.OfType<Button>(Descendants(buttonHost)));
                Report(hostButtons.Length == 3 && Enumerable.All(hostButtons, (Button b) => b.Visible && b.Enabled) && Enumerable.Any(hostButtons, (Button b) => b.Name == Messages.BQb()) && Enumerable.Any(hostButtons, (Button b) => b.Name == Messages.BQC()) && Enumerable.Any(hostButtons, (Button b) => b.Name == Messages.BQc()) && !show.Visible, "A.4.5 闭合契约明细按钮 " + FormatSize(size), Messages.Cx(), ref failures);
                Control forfeit = Enumerable.Single(controls, (Control c) => c.Name == "pnlMt4Forfeit");
                string[] forfeitTexts = Enumerable.ToArray(Enumerable.Select(Enumerable.Where(Enumerable.OfType<Button>(forfeit.Controls), (Button b) => b.Visible), (Button b) => b.Text));
                // The forfeit area must show exactly two visible buttons carrying both expected
                // texts, and its list must be visible.
                Report(forfeit.Visible && forfeitTexts.Length == 2 && Enumerable.Contains(forfeitTexts, "放弃产品全平") && Enumerable.Contains(forfeitTexts, "展开订单明细") && Enumerable.Single(controls, (Control c) => c.Name == "listMt4Forfeit").Visible, "A.4.6 闭合放弃产品全平区 " + FormatSize(size), string.Empty, ref failures);
                // Second stage: details checked and hold set, so the expanded content can be
                // checked.
                if (show != null)
                {
                    show.Checked = true;
                }
                page.SetLayoutHold(true);
                form.SyncSectionLayout();
                Application.DoEvents();
                // Labels come from a fresh walk of the page, so labels created on expansion are
                // included.
                CheckWrappedLabels(Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<Label>(Descendants(page)), (Label l) => l.Name == Messages.aeB() && l.Visible)), size, ref failures);
                Control[] detailControls = (details != null) ? Enumerable.ToArray(Descendants(details)) : Array.Empty<Control>();
                Report(detailsHost.Visible, "A.4.7 展开明细输入集合 " + FormatSize(size), Messages.cA(), ref failures);
                bool hasPlaceholderText = Enumerable.Any(Enumerable.OfType<TextBox>(detailControls), (TextBox t) => t.Visible && t.Text == Messages.BQd());
                // Each visible detail control except the details container itself must fit inside
                // its parent. Offenders are described by type, name, bounds and parent size for
                // the log.
                string[] overflowing = Enumerable.ToArray(Enumerable.Select(Enumerable.Where(detailControls, (Control c) => c.Visible && c != details && !FitsInside(c.Parent, c)), (Control c) => c.GetType().Name + " / " + c.Name + Messages.cJ() + c.Bounds + "，父=" + c.Parent.GetType().Name + Messages.cJ() + c.Parent.ClientSize));
                bool hasNamedInput = Enumerable.Any(detailControls, (Control c) => c.Name == Messages.BQE());
                // contentOk needs visible details, a visible text box holding the Messages.BQd()
                // text, a control named Messages.BQE() and no overflowing controls.
                bool contentOk = (details != null && details.Visible) & hasPlaceholderText & hasNamedInput && overflowing.Length == 0;
                // Details must be taller than two body-font lines, so a single-line height fails
                // A.4.8.
                bool tallEnough = details != null && details.Visible && details.Height > Theme.MeasureLineHeight(Theme.BodyFont()) * 2;
                Report(contentOk & tallEnough, "A.4.8 展开明细字段与高度 " + FormatSize(size), "高度=" + ((details != null) ? details.Height : (-1)) + "，多行=" + tallEnough + "，多行文本=" + hasPlaceholderText + "，可见输入=" + hasNamedInput + "，错误=" + string.Join(" | ", overflowing) + Messages.cd(), ref failures);
                List<string> inputProblems = new List<string>();
                foreach (KeyValuePair<Control, string> item in inputValues)
                {
                    Control control = item.Key;
                    List<string> issues = new List<string>();
                    if (!control.Visible)
                    {
                        issues.Add("不可见");
                    }
                    int lineHeight = Theme.MeasureLineHeight(control.Font);
                    // The GDI height of one glyph is only logged next to a height failure. It does
                    // not affect the result.
                    int gdiHeight = TextRenderer.MeasureText("高", control.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height;
                    if (control.Height < lineHeight)
                    {
                        issues.Add("高度不足 " + control.Height + "<" + lineHeight + "，GDI高度=" + gdiHeight + Messages.cg());
                    }
                    if (!FitsInside(control.Parent, control))
                    {
                        issues.Add("坐标越界 控件" + control.Bounds + "，目标容器" + control.Parent.ClientSize + "，父=" + control.Parent.GetType().Name + " / " + control.Parent.Name);
                    }
                    if (issues.Count > 0)
                    {
                        // Unnamed controls are labelled by type name, so the message still
                        // identifies them.
                        inputProblems.Add((control.Name.Length == 0 ? control.GetType().Name : control.Name) + Messages.cJ() + string.Join("/", issues));
                    }
                }
                // Exactly seven inputs must have been captured. Hidden inputs pass the per-control
                // condition here, and only visible ones must meet the line height and fit their
                // parent.
                Report(inputValues.Count == 7 && Enumerable.All(inputValues.Keys, (Control c) => !c.Visible || (c.Height >= Theme.MeasureLineHeight(c.Font) && FitsInside(c.Parent, c))), "A.4.9 输入框字号 " + FormatSize(size), "控件数=" + inputValues.Count + "，非TextBox=" + Enumerable.Count(inputValues.Keys, (Control c) => c.Visible) + "，异常=" + string.Join(" | ", inputProblems), ref failures);
                // Third stage: collapse again, then click every entry-prefixed button whose text
                // is "转为盘面止损" before settling the layout.
                if (show != null)
                {
                    show.Checked = false;
                }
                page.SetLayoutHold(false);
                foreach (Button button in Enumerable.Where(Enumerable.OfType<Button>(controls), (Button b) => b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal)))
                {
                    if (button.Text == "转为盘面止损")
                    {
                        button.PerformClick();
                    }
                }
                form.SyncSectionLayout();
                Application.DoEvents();
                // Restoration means the same header height as the first collapse, hidden labels
                // and follow table, the same header tables in the same order, and identical
                // checkbox states, label texts and input values.
                bool restored = panelHeader.Height == collapsedHeight && Enumerable.All(rowLabels, (Label l) => !l.Visible) && !followTable.Visible && Enumerable.SequenceEqual(Enumerable.OfType<TableLayoutPanel>(panelHeader.Controls), headerTables) && Enumerable.All(checkStates, (KeyValuePair<CheckBox, bool> kv) => kv.Key.Checked == kv.Value) && Enumerable.SequenceEqual(Enumerable.Select(rowLabels, (Label label) => label.Text), labelTexts) && Enumerable.All(inputValues, (KeyValuePair<Control, string> kv) => (kv.Key is ComboPanel combo ? combo.SelectedItem?.ToString() ?? string.Empty : kv.Key.Text) == kv.Value);
                Report(restored, "A.4.10 闭合收回 " + FormatSize(size), Messages.cN() + collapsedHeight + Messages.cn() + panelHeader.Height, ref failures);
            }
            finally
            {
                // Runs even when a lookup or report threw, so the page's checkbox and hold state
                // never stay in the audit's configuration.
                if (show != null)
                {
                    show.Checked = showOriginal;
                }
                page.SetLayoutHold(originalOpen);
                form.SyncSectionLayout();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// The title needs at least 18 points and the subtitle at least 9.5 points. Both must be at
        /// least one line tall, and the subtitle must start at least 4 scaled pixels below the
        /// title's bottom.
        /// </summary>
        private static void CheckHeaderFonts(MainForm form, ref int failures)
        {
            Label title = Enumerable.Single(Enumerable.OfType<Label>(Descendants(form)), (Label l) => l.Name == Messages.gG());
            Label subtitle = Enumerable.Single(Enumerable.OfType<Label>(Descendants(form)), (Label l) => l.Name == Messages.gg());
            Report(title.Font.SizeInPoints >= 18f && subtitle.Font.SizeInPoints >= 9.5f && title.Height >= Theme.MeasureLineHeight(title.Font) && subtitle.Height >= Theme.MeasureLineHeight(subtitle.Font) && subtitle.Top >= title.Bottom + Theme.ScaleForDpi(4), Messages.cO(), "字号=" + title.Font.SizeInPoints + Messages.cP() + subtitle.Font.SizeInPoints, ref failures);
        }

        /// <summary>
        /// Renders the first visible primary flat button wider than 40 scaled pixels, enabled and
        /// then disabled. Each time the top-left pixel must equal the parent's back color and
        /// differ from the sample 2 scaled pixels below the top-center. First throws when no such
        /// button exists.
        /// </summary>
        private static void CheckPrimaryButtonCorners(MainForm form, ref int failures)
        {
            Theme.FlatButton button = Enumerable.First(Enumerable.OfType<Theme.FlatButton>(Descendants(form)), (Theme.FlatButton b) => b.Visible && b.IsPrimary && b.Width > Theme.ScaleForDpi(40));
            bool wasEnabled = button.Enabled;
            List<string> problems = new List<string>();
            try
            {
                foreach (bool enabled in new bool[2] { true, false })
                {
                    button.Enabled = enabled;
                    // Restyling after each Enabled change makes the bitmap show the styling for
                    // that state rather than the previous one.
                    Theme.RestyleButton(button);
                    using (Bitmap bitmap = new Bitmap(button.Width, button.Height))
                    {
                        button.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                        int corner = bitmap.GetPixel(0, 0).ToArgb();
                        int top = bitmap.GetPixel(bitmap.Width / 2, Theme.ScaleForDpi(2)).ToArgb();
                        // Comparing corner with top catches a render where the corner is painted
                        // in the button's own fill.
                        if (corner != button.Parent.BackColor.ToArgb() || corner == top)
                        {
                            problems.Add(Messages.cp() + enabled + Messages.cQ() + corner + Messages.cq() + top);
                        }
                    }
                }
            }
            finally
            {
                // The finally block restores Enabled and restyles again, so the live button keeps
                // its original look even if drawing threw.
                button.Enabled = wasEnabled;
                Theme.RestyleButton(button);
            }
            Report(problems.Count == 0, Messages.cR(), string.Join(" | ", problems), ref failures);
        }

        /// <summary>
        /// Builds a separate host form at a fixed scaled client size, fills a ChannelListPanel with
        /// one snapshot, and checks label width, badges, bold labels, the add button callback and
        /// fonts after re-theming. The results do not depend on the main form's size.
        /// </summary>
        private static void CheckChannelList(MainForm form, ref int failures)
        {
            Form hostForm = new Form();
            hostForm.ShowInTaskbar = false;
            hostForm.StartPosition = FormStartPosition.Manual;
            hostForm.Location = form.Location;
            hostForm.ClientSize = new Size(Theme.ScaleForDpi(920), Theme.ScaleForDpi(520));
            // The panel's using declaration ends with this block, so the panel is disposed first
            // and then the host form.
            using (Form host = hostForm)
            {
                using ChannelListPanel panel = new ChannelListPanel();
                host.Controls.Add(panel);
                List<AccountSnapshot> rows = new List<AccountSnapshot>();
                AccountSnapshot snapshot = new AccountSnapshot();
                // Fills one snapshot with fixed values. The first value set here is also the one
                // the add-account callback below compares against.
                snapshot.A(Messages.cr());
                snapshot.a(Messages.By());
                snapshot.A(new long?(12345678L));
                snapshot.A(true);
                snapshot.a(true);
                snapshot.C(Messages.cS());
                snapshot.b(Messages.cs());
                snapshot.B(true);
                snapshot.A(new DateTime?(DateTime.UtcNow));
                rows.Add(snapshot);
                panel.ApplyRows(rows, true, true, false);
                // Showing the host and pumping messages gives the panel real handles and layout
                // before any size is measured.
                host.Show();
                Application.DoEvents();
                Label label = Enumerable.Single(Enumerable.OfType<Label>(Descendants(panel)), (Label candidate) => candidate.Text == Messages.Js());
                // The label must be at least as wide as its text measured on one line, so a
                // truncated label fails.
                int width = TextRenderer.MeasureText(label.Text, label.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width;
                Report(label.ClientSize.Width >= width, "P2-UI-02 完整标识展示", "宽=" + label.ClientSize.Width + " 原本=" + width + " 购入=" + label.Font.SizeInPoints, ref failures);
                // Exactly four badges, found by name prefix, must carry the expected texts in any
                // order, since both sides are sorted ordinally before comparing. Each must be
                // visible, at least 32 scaled pixels wide, one line plus 4 scaled pixels tall and
                // inside its parent.
                Control[] badges = Enumerable.ToArray(Enumerable.Where(Descendants(panel), (Control c) => c.Name != null && c.Name.StartsWith(Messages.Ep(), StringComparison.Ordinal)));
                string[] expectedTexts = new string[4] { Messages.cu(), Messages.cV(), Messages.cv(), Messages.cW() };
                bool badgesOk = badges.Length == 4 && Enumerable.SequenceEqual(Enumerable.OrderBy(Enumerable.Select(badges, (Control c) => c.Text), (string s) => s, StringComparer.Ordinal), Enumerable.OrderBy(expectedTexts, (string s) => s, StringComparer.Ordinal)) && Enumerable.All(badges, (Control c) => c.Visible && c.Width >= Theme.ScaleForDpi(32) && c.Height >= Theme.MeasureLineHeight(c.Font) + Theme.ScaleForDpi(4) && FitsInside(c.Parent, c));
                Report(badgesOk, Messages.cw(), Messages.cX() + badges.Length, ref failures);
                Label[] boldLabels = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<Label>(Descendants(panel)), (Label l) => l.Name == Messages.vs() || l.Name == Messages.vT()));
                Report(boldLabels.Length == 2 && Enumerable.All(boldLabels, (Label l) => l.Font.Bold && l.Font.SizeInPoints >= 9.5f && FitsInside(l.Parent, l)), Messages.cx(), Messages.cY() + boldLabels.Length, ref failures);
                // Single throws unless exactly one button's AccessibleName contains the
                // Messages.BQe() value.
                Button addButton = Enumerable.Single(Enumerable.OfType<Button>(Descendants(panel)), (Button b) => b.AccessibleName != null && b.AccessibleName.Contains(Messages.BQe()));
                int actions = 0;
                // The handler counts only callbacks for the fixture account. PerformClick raises
                // Click synchronously, so exactly one callback is expected right after it.
                panel.AddAccountRequested(delegate (AccountSnapshot account)
                {
                    if (account.A() == Messages.cr())
                    {
                        actions++;
                    }
                });
                addButton.PerformClick();
                Report(addButton.Font.SizeInPoints >= 9.5f && addButton.Font.Bold && actions == 1, "P1-UI-02 登记按钮契约", "字号=" + addButton.Font.SizeInPoints + " 结果=" + actions, ref failures);
                // Re-applying the theme recursively must not drop the add button's bold font or
                // its 9.5-point minimum.
                Theme.ApplyThemeRecursive(panel);
                Application.DoEvents();
                Report(addButton.Font.SizeInPoints >= 9.5f && addButton.Font.Bold, "P1-UI-02 脉冲后字体恢复", "字号=" + addButton.Font.SizeInPoints + " 加粗=" + addButton.Font.Bold, ref failures);
                host.Close();
            }
        }

        /// <summary>
        /// Reports four results. A.5.1 needs at least one visible entry button, and A.5.2 allows no
        /// visible control with the Messages.BQF() prefix. Each of the three keyed groups must show
        /// all five named parts, and each group table must sit within the page's viewport, with
        /// slack.
        /// </summary>
        private static void CheckEntryButtonsAndGroups(Control[] controls, Size size, ref int failures)
        {
            Button[] entryButtons = Enumerable.ToArray(Enumerable.Where(Enumerable.Where(Enumerable.OfType<Button>(controls), (Button b) => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal)), (Button b) => b.Visible));
            Report(entryButtons.Length >= 1, "A.5.1 关键入口按钮 " + FormatSize(size), "入口按钮=" + entryButtons.Length + " | " + string.Join("；", Enumerable.Select(entryButtons, (Button b) => b.Name)) + Messages.DC(), ref failures);
            Control[] strayControls = Enumerable.ToArray(Enumerable.Where(Enumerable.Where(controls, (Control c) => c.Name != null && c.Name.StartsWith(Messages.BQF(), StringComparison.Ordinal)), (Control c) => c.Visible));
            Report(strayControls.Length == 0, "A.5.2 文本组件化 " + FormatSize(size), "可见可输入文本框=" + strayControls.Length + " | " + string.Join("；", Enumerable.Select(strayControls, (Control c) => c.Name)) + Messages.Dd(), ref failures);
            List<string> groupProblems = new List<string>();
            string[] keys = new string[3] { Messages.DE(), Messages.De(), Messages.DF() };
            foreach (string key in keys)
            {
                TableLayoutPanel table = Enumerable.FirstOrDefault(Enumerable.OfType<TableLayoutPanel>(controls), (TableLayoutPanel p) => p.Name == Messages.BQI() + key);
                if (table == null)
                {
                    groupProblems.Add(key + Messages.Df());
                    continue;
                }
                bool hasCheck = Enumerable.Any(Enumerable.OfType<CheckBox>(Descendants(table)), (CheckBox c) => c.Name == Messages.BQi() + key && c.Visible);
                bool hasLabel = Enumerable.Any(Enumerable.OfType<Label>(Descendants(table)), (Label l) => l.Name == Messages.BQJ() + key && l.Visible);
                bool hasValue = Enumerable.Any(Enumerable.OfType<Label>(Descendants(table)), (Label l) => l.Name == Messages.BpS() + key && l.Visible);
                bool hasButton = Enumerable.Any(Enumerable.OfType<Button>(Descendants(table)), (Button b) => b.Name == Messages.BQj() + key && b.Visible);
                bool hasHint = Enumerable.Any(Enumerable.OfType<Label>(Descendants(table)), (Label l) => l.Name == Messages.BQH() + key && l.Visible);
                // Every part's absence is listed in the message, so one failing group shows all of
                // its missing pieces at once.
                if (!(hasCheck & hasLabel & hasValue & hasButton & hasHint))
                {
                    groupProblems.Add(key + "键=" + hasCheck + "，标=" + hasLabel + "，值=" + hasValue + "，空位=" + hasHint + " / 钮=" + hasButton);
                }
            }
            Report(groupProblems.Count == 0, Messages.Di() + FormatSize(size), Messages.DJ() + string.Join(" | ", groupProblems) + Messages.cd(), ref failures);
            List<string> viewportProblems = new List<string>();
            // Descendants yields the root first, so when controls comes from walking the page, the
            // page itself is the SetupPanel found here.
            Control viewport = Enumerable.FirstOrDefault(controls, (Control c) => c is SetupPanel);
            if (viewport != null && viewport.Height > 0)
            {
                Rectangle area = viewport.ClientRectangle;
                foreach (string key in keys)
                {
                    TableLayoutPanel table = Enumerable.FirstOrDefault(Enumerable.OfType<TableLayoutPanel>(controls), (TableLayoutPanel p) => p.Name == Messages.BQI() + key);
                    if (table == null)
                    {
                        viewportProblems.Add(key + Messages.Dj());
                        continue;
                    }
                    try
                    {
                        int top = 0;
                        // Adds up Top values from the table up through its ancestors, stopping
                        // before the viewport, which gives the table's offset inside the viewport.
                        // For example, a table at Top 10 in a panel at Top 200 gives 210.
                        for (Control control = table; control != null && control != viewport; control = control.Parent)
                        {
                            top += control.Top;
                        }
                        int bottom = top + table.Height;
                        // A table may start at most 2 pixels above the viewport and end at most 64
                        // scaled pixels below its client bottom.
                        if (top < area.Top - 2 || bottom > area.Bottom + Theme.ScaleForDpi(64))
                        {
                            viewportProblems.Add(key + "列表区yV=" + top + "~" + bottom + "，全宽区底=" + area.Bottom);
                        }
                    }
                    catch
                    {
                        viewportProblems.Add(key + Messages.Dl());
                    }
                }
            }
            string viewportInfo = (viewportProblems.Count != 0) ? (Messages.Dm() + string.Join(" | ", viewportProblems) + Messages.cd()) : (Messages.DN() + ((viewport == null) ? 0 : viewport.Height) + Messages.bl());
            Report(viewportProblems.Count == 0, Messages.DM() + FormatSize(size), viewportInfo, ref failures);
        }

        /// <summary>
        /// For each of the three keys, checks the group's core controls, sizes, background and
        /// label pixel color, then drives the parent checkbox to test how it syncs with its enabled
        /// child checkboxes. Child states are restored afterwards.
        /// </summary>
        private static void CheckGroupPanels(Control[] controls, Size size, ref int failures)
        {
            List<string> problems = new List<string>();
            string[] keys = new string[3] { Messages.DE(), Messages.De(), Messages.DF() };
            foreach (string key in keys)
            {
                // Single throws when a group table is missing, unlike the tolerant lookup in
                // CheckEntryButtonsAndGroups, and the sweep's catch then records it.
                TableLayoutPanel table = Enumerable.Single(Enumerable.OfType<TableLayoutPanel>(controls), (TableLayoutPanel p) => p.Name == Messages.BQI() + key);
                CheckBox parentCheckBox = Enumerable.SingleOrDefault(Enumerable.OfType<CheckBox>(Descendants(table)), (CheckBox c) => c.Name == Messages.BQi() + key);
                Label blockLabel = Enumerable.SingleOrDefault(Enumerable.OfType<Label>(Descendants(table)), (Label l) => l.Name == Messages.BQJ() + key);
                Label valueLabel = Enumerable.SingleOrDefault(Enumerable.OfType<Label>(Descendants(table)), (Label l) => l.Name == Messages.BpS() + key);
                Button infoButton = Enumerable.SingleOrDefault(Enumerable.OfType<Button>(Descendants(table)), (Button b) => b.Name == Messages.BQj() + key);
                Button commandButton = Enumerable.FirstOrDefault(Enumerable.OfType<Button>(Descendants(table)), (Button b) => b.Name == Messages.@do() + key);
                FlowLayoutPanel panelParent = Enumerable.FirstOrDefault(Enumerable.OfType<FlowLayoutPanel>(controls), (FlowLayoutPanel p) => p.Name == Messages.BQF() + key);
                // Only enabled child checkboxes take part. Their states are saved in the same
                // order, so the finally loop can restore them by index.
                CheckBox[] children = (panelParent == null) ? Array.Empty<CheckBox>() : Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<CheckBox>(Descendants(panelParent)), (CheckBox c) => c.Enabled));
                bool[] originalStates = Enumerable.ToArray(Enumerable.Select(children, (CheckBox c) => c.Checked));
                // Leaving before any state change means there is nothing to restore for this key.
                if (parentCheckBox == null || blockLabel == null || valueLabel == null || infoButton == null)
                {
                    problems.Add(key + "缺核");
                    continue;
                }
                // Requires visible core controls, a value font of at least 10 points, a block
                // label at least 32 scaled pixels square, a table at least 72 scaled pixels tall
                // with the theme background, and info and command buttons inside the table.
                if (!parentCheckBox.Visible || !blockLabel.Visible || !infoButton.Visible || !valueLabel.Visible || valueLabel.Font.SizeInPoints < 10f || blockLabel.Width < Theme.ScaleForDpi(32) || blockLabel.Height < Theme.ScaleForDpi(32) || table.Height < Theme.ScaleForDpi(72) || table.BackColor.ToArgb() != Theme.Background().ToArgb() || !FitsInside(table, infoButton) || (commandButton != null && !FitsInside(table, commandButton)))
                {
                    problems.Add(key + "命令行不食绘色/键值字体/点位越界=" + blockLabel.Size + "/" + table.Height + "/" + valueLabel.Font.SizeInPoints + "/" + FitsInside(table, infoButton) + "/" + parentCheckBox.Visible + "/" + blockLabel.Visible + "/" + infoButton.Visible + "/" + valueLabel.Visible);
                }
                // A.5.4 is reported once per key. The block label's pixel at (3,3), scaled, must
                // equal Theme.SurfaceAlt2 and the table may be at most 110 scaled pixels tall.
                using (Bitmap bitmap = new Bitmap(blockLabel.Width, blockLabel.Height))
                {
                    blockLabel.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    Report(table.Height <= Theme.ScaleForDpi(110) && bitmap.GetPixel(Theme.ScaleForDpi(3), Theme.ScaleForDpi(3)).ToArgb() == Theme.SurfaceAlt2().ToArgb(), "A.5.4 墨条签字形态 " + key + " " + FormatSize(size), "表高=" + table.Height + "，键=" + bitmap.GetPixel(Theme.ScaleForDpi(3), Theme.ScaleForDpi(3)), ref failures);
                }
                try
                {
                    if (children.Length != 0)
                    {
                        parentCheckBox.CheckState = CheckState.Checked;
                        // The non-public UpdateCheckState method is called through reflection. The
                        // test expects the first call to take the parent from Checked to Unchecked
                        // with every child cleared, and the second to return it to Checked with
                        // every child set.
                        MethodInfo method = typeof(CheckBox).GetMethod("UpdateCheckState", BindingFlags.Instance | BindingFlags.NonPublic);
                        method.Invoke(parentCheckBox, new object[1] { EventArgs.Empty });
                        bool cleared = parentCheckBox.CheckState == CheckState.Unchecked && Enumerable.All(children, (CheckBox child) => !child.Checked);
                        method.Invoke(parentCheckBox, new object[1] { EventArgs.Empty });
                        bool filled = parentCheckBox.CheckState == CheckState.Checked && Enumerable.All(children, (CheckBox child) => child.Checked);
                        Report(cleared & filled, "A.5.6 键状态 " + key, "清空=" + cleared + " 全满=" + filled, ref failures);
                    }
                    // Setting CheckState directly must clear all children and disable the info
                    // button, and checking must set them all and enable it, whenever children
                    // exist.
                    parentCheckBox.CheckState = CheckState.Unchecked;
                    if (Enumerable.Any(children, (CheckBox child) => child.Checked) || (children.Length != 0 && infoButton.Enabled))
                    {
                        problems.Add(key + "键子组清空不同步");
                    }
                    parentCheckBox.CheckState = CheckState.Checked;
                    if (Enumerable.Any(children, (CheckBox child) => !child.Checked) || (children.Length != 0 && !infoButton.Enabled))
                    {
                        problems.Add(key + "键子组全满不同步");
                    }
                    // With at least two children, clearing only the first must leave the parent
                    // Indeterminate.
                    if (children.Length > 1)
                    {
                        children[0].Checked = false;
                        if (parentCheckBox.CheckState != CheckState.Indeterminate)
                        {
                            problems.Add(key + "键全酬");
                        }
                    }
                }
                finally
                {
                    // Children are put back to their saved Checked values even when a reflection
                    // call or a check threw.
                    for (int j = 0; j < children.Length; j++)
                    {
                        children[j].Checked = originalStates[j];
                    }
                }
            }
            Report(problems.Count == 0, "A.5.4-A.5.7 全宽区键绘色盒和组件分区 " + FormatSize(size), string.Join(" | ", problems), ref failures);
        }

        /// <summary>
        /// A.5.8 needs the three named row panels, visible and in tree order. A.5.9 needs no
        /// visible table with the Messages.dj() prefix. A.5.10 needs each key's label and value
        /// label visible with non-blank text.
        /// </summary>
        private static void CheckPlatformRows(SetupPanel page, Control[] controls, string[] targetIds, Size size, ref int failures)
        {
            TableLayoutPanel[] rowPanels = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<TableLayoutPanel>(controls), (TableLayoutPanel p) => p.Name == Messages.Dv() || p.Name == Messages.DW() || p.Name == Messages.Dw()));
            string[] expectedNames = new string[3] { Messages.Dv(), Messages.DW(), Messages.Dw() };
            string[] names = Enumerable.ToArray(Enumerable.Select(rowPanels, (TableLayoutPanel p) => p.Name));
            // SequenceEqual makes the order matter. The panels must appear in depth-first tree
            // order exactly as listed.
            Report(Enumerable.SequenceEqual(names, expectedNames) && Enumerable.All(rowPanels, (TableLayoutPanel p) => p.Visible), "A.5.8 三行规定 " + FormatSize(size), "行=" + string.Join("；", names) + Messages.cd(), ref failures);
            TableLayoutPanel[] shadowRows = Enumerable.ToArray(Enumerable.Where(Enumerable.Where(Enumerable.OfType<TableLayoutPanel>(controls), (TableLayoutPanel p) => p.Name.StartsWith(Messages.dj(), StringComparison.Ordinal)), (TableLayoutPanel p) => p.Visible));
            Report(shadowRows.Length == 0, "A.5.9 无可见影子行 " + FormatSize(size), "隐性=" + string.Join("；", Enumerable.Select(shadowRows, (TableLayoutPanel p) => p.Name)) + Messages.cg(), ref failures);
            List<string> problems = new List<string>();
            string[] keys = new string[3] { Messages.DE(), Messages.De(), Messages.DF() };
            foreach (string key in keys)
            {
                // The search is limited to rowPanels, so the table is only found when the prefixed
                // key equals one of the three row names above.
                TableLayoutPanel table = Enumerable.FirstOrDefault(rowPanels, (TableLayoutPanel p) => p.Name == Messages.BQg() + key);
                Label label = Enumerable.FirstOrDefault(Enumerable.OfType<Label>(controls), (Label l) => l.Name == Messages.BQh() + key);
                Label valueLabel = Enumerable.FirstOrDefault(Enumerable.OfType<Label>(controls), (Label l) => l.Name == Messages.BQH() + key);
                if (table == null || label == null || valueLabel == null)
                {
                    problems.Add(key + "缺核");
                }
                else if (!label.Visible || string.IsNullOrWhiteSpace(label.Text) || !valueLabel.Visible || string.IsNullOrWhiteSpace(valueLabel.Text))
                {
                    problems.Add(key + "后缀缺失");
                }
            }
            Report(problems.Count == 0, "A.5.10 标与值行类 " + FormatSize(size), string.Join(" | ", problems), ref failures);
        }

        /// <summary>
        /// Fails a visible label that uses AutoEllipsis, is narrower than the minimum width, is too
        /// short for its word-wrapped text or leaves its parent. No visible labels counts as a pass
        /// with a note.
        /// </summary>
        private static void CheckWrappedLabels(Label[] labels, Size size, ref int failures)
        {
            Label[] visibleLabels = Enumerable.ToArray(Enumerable.Where(labels, (Label l) => l.Visible));
            if (visibleLabels.Length == 0)
            {
                Report(true, "A.5.10 末行省略号 " + FormatSize(size), "无省略号列", ref failures);
                return;
            }
            List<string> problems = new List<string>();
            foreach (Label label in visibleLabels)
            {
                // The minimum width is the smaller of 280 scaled pixels and the parent width less
                // 64 scaled. For example, a 300-pixel parent at unit scale gives min(280, 236) =
                // 236.
                int minWidth = Math.Min(Theme.ScaleForDpi(280), label.Parent.ClientSize.Width - Theme.ScaleForDpi(64));
                // Clamped to 1 so a label narrower than its padding still gets a positive
                // measuring width.
                int innerWidth = Math.Max(1, label.ClientSize.Width - label.Padding.Horizontal);
                // The height needed for the text wrapped to the inner width, plus vertical
                // padding, is compared with the label's height, so a label that would cut off its
                // last line fails.
                int neededHeight = TextRenderer.MeasureText(label.Text ?? string.Empty, label.Font, new Size(innerWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height + label.Padding.Vertical;
                if (!label.Visible || label.AutoEllipsis || label.Width < minWidth || label.Height < neededHeight || !FitsInside(label.Parent, label))
                {
                    problems.Add("标签省略或溢出 " + label.Bounds + Messages.CR() + label.Parent.ClientSize + "/需要高=" + neededHeight);
                }
            }
            Report(problems.Count == 0, "A.5.10 末行省略号 " + FormatSize(size), "数量=" + visibleLabels.Length + " " + string.Join(" | ", problems), ref failures);
        }

        /// <summary>
        /// Counts buttons inside FlowLayoutPanels directly under the segment. They must match the
        /// expected count, be visible, avoid the Accent2 back color and not be primary flat
        /// buttons.
        /// </summary>
        private static void CheckSegmentButtons(TabbedPanel segment, int expected, Size size, ref int failures)
        {
            Button[] buttons = Enumerable.ToArray(Enumerable.SelectMany(Enumerable.OfType<FlowLayoutPanel>(segment.Controls), (FlowLayoutPanel p) => Enumerable.OfType<Button>(p.Controls)));
            Report(buttons.Length == expected && Enumerable.All(buttons, (Button b) => b.Visible && b.BackColor.ToArgb() != Theme.Accent2().ToArgb() && !(b is Theme.FlatButton flat && flat.IsPrimary)), "A.5.12 入口递增 " + FormatSize(size), "实测=" + buttons.Length, ref failures);
        }

        private static TextBox FindTextBox(TableLayoutPanel table, int row, int column)
        {
            // Returns null when no text box sits in that cell and throws when two do, which the
            // callers' surrounding catch blocks handle.
            return Enumerable.SingleOrDefault(Enumerable.OfType<TextBox>(table.Controls), (TextBox textBox) => table.GetRow(textBox) == row && table.GetColumn(textBox) == column);
        }

        /// <summary>
        /// Uses the child's Left, Top, Right and Bottom, which are relative to its direct parent,
        /// so the container is expected to be that parent. For example, a 200×100 client and a
        /// child at (190, 10) sized 20×20 give Right 210, so the result is false.
        /// </summary>
        private static bool FitsInside(Control container, Control child)
        {
            if (child.Left >= 0 && child.Top >= 0 && child.Right <= container.ClientSize.Width)
            {
                return child.Bottom <= container.ClientSize.Height;
            }
            return false;
        }

        private static string DescribeEntries(EntryGrid grid)
        {
            // Each entry becomes its fields joined by "/", with the ratio formatted in the
            // invariant culture so the decimal separator stays stable. Entries are joined by " /
            // ", so any change to any field alters the string.
            return string.Join(" / ", Enumerable.Select(grid.GetEntries(), (VolumeRule row) => row.Enabled + "/" + row.Atas + "/" + row.Infix + "/" + row.Ratio.ToString(CultureInfo.InvariantCulture) + "/" + row.Suffix + "/" + row.Note));
        }

        private static string FormatSize(Size size)
        {
            // For example, 1024×620, used as a suffix that tells apart the reports for each swept
            // size.
            return size.Width + "×" + size.Height;
        }

        /// <summary>
        /// Each failing call adds exactly one to failures. The detail line is printed only for
        /// failures with non-empty info, so passing checks stay on one line.
        /// </summary>
        private static void Report(bool success, string name, string info, ref int failures)
        {
            if (!success)
            {
                failures++;
            }
            Console.WriteLine((success ? "PASS" : "FAIL") + " | " + name);
            if (!success && info.Length > 0)
            {
                Console.WriteLine("  -> " + info);
            }
        }

        /// <summary>
        /// A lazy, recursive, pre-order walk that yields the root first and then each subtree in
        /// Controls order. Nothing is read until the sequence is enumerated.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls)
            {
                foreach (Control item in Descendants(child))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Clicks the details toggle once and measures how many relayouts it triggered and how long
        /// it took. The click is undone if it changed the expansion. Only a relayout count of at
        /// most 1 decides the result, and the time is just logged.
        /// </summary>
        internal static void CheckRefreshTiming(MainForm form, ref int failures)
        {
            try
            {
                form.ShowSection(3);
                Application.DoEvents();
                form.SyncSectionLayout();
                Application.DoEvents();
                SetupPanel page = form.DeployPage();
                Button button = Enumerable.FirstOrDefault(Enumerable.OfType<Button>(Descendants(form.DeployPage())), (Button btn) => btn.Name == Messages.BQb());
                if (button == null)
                {
                    Report(false, "A.6.3 动态形状", "未找到输入刷新入口", ref failures);
                    return;
                }
                bool expanded = page.IsDetailsExpanded();
                // The counter is reset and then read, so the delta counts only relayouts caused by
                // this click.
                page.ResetRelayoutCount();
                int before = page.GetRelayoutCount();
                Stopwatch stopwatch = Stopwatch.StartNew();
                button.PerformClick();
                Application.DoEvents();
                long elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                int delta = page.GetRelayoutCount() - before;
                // A second click runs only when the first changed the expansion, so the page ends
                // in its previous state.
                if (page.IsDetailsExpanded() != expanded)
                {
                    button.PerformClick();
                    Application.DoEvents();
                }
                Console.WriteLine("fixture 输入高度增量=" + delta + " 刷新计时=" + elapsedMilliseconds);
                Report(delta <= 1, "A.6.3 动态形状", "高度增量=" + delta + "，回归用计时=" + elapsedMilliseconds + Messages.cg(), ref failures);
            }
            catch (Exception ex)
            {
                Report(false, "A.6.3 动态形状", ex.GetType().Name + ": " + ex.Message, ref failures);
            }
        }

        /// <summary>
        /// Reports the static IsAutoStartEntryEnabled result as a single pass or fail. An exception
        /// counts as a failure.
        /// </summary>
        internal static void CheckSelfTest(MainForm form, ref int failures)
        {
            try
            {
                bool enabled = SetupPanel.IsAutoStartEntryEnabled();
                Report(enabled, "A.6.4 GDI绘字契约", "返回GDI友好绘字=" + enabled + "，鼠标入口=左锁定", ref failures);
            }
            catch (Exception ex)
            {
                Report(false, "A.6.4 GDI绘字契约", ex.GetType().Name + ": " + ex.Message, ref failures);
            }
        }

        /// <summary>
        /// Expands and collapses the first visible entry row through its button, requiring the
        /// tallest flow row to pass 40 scaled pixels and the tallest row table 100 scaled pixels
        /// when expanded, and the flow rows to shrink to at most 4 scaled pixels afterwards. It
        /// returns without a report, so with no failure counted, when no row panel is visible.
        /// </summary>
        internal static void CheckCommandButtons(MainForm form, ref int failures)
        {
            try
            {
                form.ShowSection(3);
                Application.DoEvents();
                form.SyncSectionLayout();
                Application.DoEvents();
                // Gives up to three extra message-pump rounds for the row panels to appear before
                // counting them.
                for (int i = 0; i < 3; i++)
                {
                    if (CountVisibleWithPrefix(form, Messages.dj()) > 0)
                    {
                        break;
                    }
                    Application.DoEvents();
                }
                Button[] buttons = Enumerable.ToArray(Enumerable.Where(Enumerable.Where(Enumerable.OfType<Button>(LayoutChecker.GetDescendants(form.DeployPage())), (Button btn) => btn.Name != null && btn.Name.StartsWith(Messages.@do(), StringComparison.Ordinal)), (Button btn) => btn.Visible));
                int collapsedCount = CountVisibleWithPrefix(form, Messages.dj());
                string text = "可用拆仓按钮数=" + buttons.Length;
                int flowHeight = -1;
                int tableHeight = -1;
                int expandedCount = collapsedCount;
                bool present = CountVisibleWithPrefix(form, Messages.dj()) > 0;
                // After the early return below, canClick reduces to whether at least one visible
                // entry button exists.
                bool canClick = buttons.Length >= 1 & present;
                if (!present)
                {
                    Console.WriteLine("  未发现拆仓面板(pnlMt4Row*)，跳过 A.7.5");
                    return;
                }
                if (canClick)
                {
                    buttons[0].PerformClick();
                    Application.DoEvents();
                    flowHeight = MaxRowFlowHeight(form);
                    tableHeight = MaxRowTableHeight(form);
                    expandedCount = CountVisibleWithPrefix(form, Messages.dj());
                    text = text + " 展开Mt行高=" + flowHeight + ",Atas行高=" + tableHeight + " 折叠=" + collapsedCount + " 锁=" + expandedCount;
                }
                // Without a click both heights stay -1, so expandedOk is false and the report
                // fails.
                bool expandedOk = flowHeight > Theme.ScaleForDpi(40) && tableHeight > Theme.ScaleForDpi(100);
                if (canClick)
                {
                    buttons[0].PerformClick();
                    Application.DoEvents();
                }
                int collapsedHeight = (canClick ? MaxRowFlowHeight(form) : (-1));
                // MaxRowFlowHeight gives 0 when no flow row is visible, so rows hidden on collapse
                // count as collapsed.
                bool collapsedOk = !canClick || collapsedHeight <= Theme.ScaleForDpi(4);
                text = text + " 收回Mt行高=" + collapsedHeight;
                Report(canClick & expandedOk & collapsedOk, "A.7.5 拆仓逐行拆按钮", text, ref failures);
                Console.WriteLine("fixture 运行态を 折叠/展开/回归 清单 => " + text);
            }
            catch (Exception ex)
            {
                Report(false, "A.7.5 拆仓逐行拆按钮", ex.GetType().Name + ": " + ex.Message, ref failures);
            }
        }

        private static int CountVisibleWithPrefix(MainForm form, string prefix)
        {
            // Counts visible controls of any type on the deploy page whose names start with the
            // prefix. Unnamed controls are skipped.
            return Enumerable.Count(Enumerable.OfType<Control>(LayoutChecker.GetDescendants(form.DeployPage())), (Control p) => p.Name != null && p.Name.StartsWith(prefix, StringComparison.Ordinal) && p.Visible);
        }

        private static int MaxRowFlowHeight(MainForm form)
        {
            // Searches the whole form, not only the deploy page, and yields 0 through
            // DefaultIfEmpty when no visible prefixed flow panel exists, instead of letting Max
            // throw.
            return Enumerable.Max(Enumerable.DefaultIfEmpty(Enumerable.Select(Enumerable.Where(Enumerable.Where(Enumerable.OfType<FlowLayoutPanel>(LayoutChecker.GetDescendants(form)), (FlowLayoutPanel p) => p.Name != null && p.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal)), (FlowLayoutPanel p) => p.Visible), (FlowLayoutPanel p) => p.Height), 0));
        }

        private static int MaxRowTableHeight(MainForm form)
        {
            // Excludes tables whose names also start with the Messages.BQG() prefix. It yields 0
            // when none are visible.
            return Enumerable.Max(Enumerable.DefaultIfEmpty(Enumerable.Select(Enumerable.Where(Enumerable.Where(Enumerable.OfType<TableLayoutPanel>(LayoutChecker.GetDescendants(form.DeployPage())), (TableLayoutPanel p) => p.Name != null && p.Name.StartsWith(Messages.BQg(), StringComparison.Ordinal)), (TableLayoutPanel p) => p.Visible && !p.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal)), (TableLayoutPanel p) => p.Height), 0));
        }

        /// <summary>
        /// Clicks the first visible entry button and checks the platform-group diagnostic for that
        /// row, the cursor of an accent label, the header row height and the row tables. It then
        /// collapses the row if it is still expanded and asks for a relayout.
        /// </summary>
        internal static void CheckNavigation(MainForm form, ref int failures)
        {
            try
            {
                form.ShowSection(3);
                Application.DoEvents();
                form.SyncSectionLayout();
                Application.DoEvents();
                // With no visible entry-prefixed controls the check is skipped, with no report and
                // no failure.
                if (CountVisibleCommandsWithPrefix(form, Messages.@do()) == 0)
                {
                    return;
                }
                Button button = Enumerable.FirstOrDefault(Enumerable.OfType<Button>(LayoutChecker.GetDescendants(form.DeployPage())), (Button btn) => btn.Name != null && btn.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && btn.Visible);
                // The count above includes controls of any type, so prefixed controls that are not
                // Buttons still reach this lookup and end as a failure here.
                if (button == null)
                {
                    Report(false, Messages.dP(), "无可用拆按钮", ref failures);
                    return;
                }
                string before = form.DeployPage().DescribePlatformGroups();
                button.PerformClick();
                Application.DoEvents();
                string after = form.DeployPage().DescribePlatformGroups();
                Console.WriteLine("  分拆接力 诊断=" + before);
                Console.WriteLine("  分拆接力 数据域=" + after);
                // The diagnostic captured after the click must contain a valid segment for the
                // clicked row's key. The before string is only logged.
                Report(IsRowDiagnosticValid(after, button.Name), "A.7.6 分拆子订单类接力行", "区域=" + FindRowDiagnostic(after, button.Name) + Messages.dS(), ref failures);
                Label label = Enumerable.FirstOrDefault(Enumerable.OfType<Label>(LayoutChecker.GetDescendants(form.DeployPage())), (Label lbl) => lbl.Name != null && lbl.Name.StartsWith(Messages.BQH(), StringComparison.Ordinal) && lbl.Visible);
                bool handCursor = label != null && label.Cursor == Cursors.Hand;
                // Passes only when an accent label exists and its cursor is not the hand cursor.
                Report(label != null && !handCursor, "P2-UI-07 强调文本鼠标指针", "光标=" + (label == null ? "null" : handCursor.ToString()) + Messages.dU(), ref failures);
                TableLayoutPanel[] rowTables = Enumerable.ToArray(Enumerable.Where(Enumerable.OfType<TableLayoutPanel>(LayoutChecker.GetDescendants(form.DeployPage())), (TableLayoutPanel p) => p.Name != null && p.Name.StartsWith(Messages.dj(), StringComparison.Ordinal)));
                FlowLayoutPanel headerRow = Enumerable.FirstOrDefault(Enumerable.OfType<FlowLayoutPanel>(LayoutChecker.GetDescendants(form.DeployPage())), (FlowLayoutPanel p) => p.Name != null && p.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal));
                int headerHeight = ((headerRow != null) ? headerRow.Height : (-1));
                int broken = 0;
                foreach (TableLayoutPanel tableLayoutPanel in rowTables)
                {
                    // A visible row table narrower than 100 scaled pixels or shorter than 20
                    // scaled pixels counts as broken.
                    if (tableLayoutPanel.Visible && (tableLayoutPanel.Width < Theme.ScaleForDpi(100) || tableLayoutPanel.Height < Theme.ScaleForDpi(20)))
                    {
                        broken++;
                    }
                }
                int visibleRows = Enumerable.Count(rowTables, (TableLayoutPanel p) => p.Visible);
                string text = Messages.du() + headerHeight + " 显行=" + visibleRows + " 错误=" + broken;
                Console.WriteLine("  指示区入口 解析=" + text);
                Report(headerHeight > Theme.ScaleForDpi(20) && visibleRows > 0 && broken == 0, Messages.dP(), text, ref failures);
                FlowLayoutPanel expandedRow = Enumerable.FirstOrDefault(Enumerable.OfType<FlowLayoutPanel>(LayoutChecker.GetDescendants(form.DeployPage())), (FlowLayoutPanel p) => p.Name != null && p.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal));
                // The header row is looked up again after the checks. If it is still visible, a
                // second click collapses the row before the relayout request.
                if (expandedRow != null && expandedRow.Visible)
                {
                    button.PerformClick();
                    Application.DoEvents();
                }
                form.DeployPage().RequestRelayout();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Report(false, Messages.dP(), ex.GetType().Name + ": " + ex.Message, ref failures);
            }
        }

        /// <summary>
        /// Extracts the row key by removing the entry prefix from the button name, then returns the
        /// first trimmed '|' segment that starts with the key followed by Messages.cJ(). When the
        /// inputs are null, the name lacks the prefix, the name equals the prefix or no segment
        /// matches, it returns an explanatory text instead.
        /// </summary>
        private static string FindRowDiagnostic(string diagnostics, string buttonName)
        {
            if (diagnostics == null || buttonName == null)
            {
                return "空域";
            }
            // A name equal to the bare prefix leaves an empty key, which is rejected like a name
            // without the prefix.
            string prefix = (buttonName.StartsWith(Messages.@do(), StringComparison.Ordinal) ? buttonName.Substring(Messages.@do().Length) : null);
            if (string.IsNullOrEmpty(prefix))
            {
                return "按钮非拆仓行标识";
            }
            foreach (string part in diagnostics.Split('|'))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith(prefix + Messages.cJ(), StringComparison.Ordinal))
                {
                    return trimmed;
                }
            }
            return "诊断中无当前行键 " + prefix + "";
        }

        /// <summary>
        /// Accepts a segment that starts with "r=" (any case) or contains ':', then reads two
        /// integers from its space-separated tokens. It requires both to be positive and the first
        /// to be at least the second minus one, so mt=3 with lp=4 passes and mt=2 with lp=4 fails.
        /// </summary>
        private static bool IsRowDiagnosticValid(string diagnostics, string buttonName)
        {
            try
            {
                string text = FindRowDiagnostic(diagnostics, buttonName);
                // The fallback texts from FindRowDiagnostic contain no ':' of their own, so they
                // fail here unless the row key itself does.
                if (!text.StartsWith("r=", StringComparison.OrdinalIgnoreCase) && text.IndexOf(':') < 0)
                {
                    return false;
                }
                int mt = -1;
                int lp = -1;
                foreach (string token in text.Split(' '))
                {
                    if (token.StartsWith(Messages.du(), StringComparison.Ordinal))
                    {
                        // A failed TryParse sets the value to 0, which the positivity test then
                        // rejects. A value that never appears stays -1.
                        int.TryParse(token.Substring(Messages.du().Length), out mt);
                    }
                    else if (token.StartsWith("lp=", StringComparison.Ordinal))
                    {
                        int.TryParse(token.Substring("lp=".Length), out lp);
                    }
                }
                return mt > 0 && lp > 0 && mt >= lp - 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts visible controls of any type on the deploy page with the given name prefix.
        /// CheckNavigation uses it as the gate that decides whether there is anything to click.
        /// </summary>
        private static int CountVisibleCommandsWithPrefix(MainForm form, string prefix)
        {
            return Enumerable.Count(Enumerable.OfType<Control>(LayoutChecker.GetDescendants(form.DeployPage())), (Control p) => p.Name != null && p.Name.StartsWith(prefix, StringComparison.Ordinal) && p.Visible);
        }
    }
}
