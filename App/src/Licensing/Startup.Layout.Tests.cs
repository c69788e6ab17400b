/*
 * Runs layout and focus checks against the live main window and a few temporary forms, and counts
 * failures through a shared ref counter. RunAllChecks calls the checks in a fixed order. Each
 * check drives the UI by switching sections, tabs, fonts, sizes or focus, and pumps
 * Application.DoEvents so layout actually runs before it measures bounds or pixels. Checks that
 * change the main window's bounds, fonts, text, checkbox state or selected tab restore them in
 * finally blocks, but the section left showing is whichever one the last check selected. Most
 * results go through Report; CheckLogViewMetrics prints its own lines in the same pass/fail form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LayoutAudit;

namespace Licensing;
/// <summary>
/// Static holder for the checks; it keeps no state between calls except what the checks leave on
/// the window.
/// </summary>
internal static class LayoutChecker
{
    /// <summary>
    /// User32 SendMessage import, used only by CheckFocusVisuals to post a message synchronously to
    /// a control's native handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")] private static extern nint SendMessage(nint p0, int p1, nint p2, nint p3);

    /// <summary>
    /// Every check adds to the same counter, so a caller can sum failures across several runs. The
    /// order matters: later checks see the section, and possibly the tab, that earlier checks left
    /// selected.
    /// </summary>
    internal static void RunAllChecks(App.MainForm setup, ref int failures)
    {
        CheckMetricTabs(setup, ref failures);
        CheckEntryGridWidths(setup, ref failures);
        CheckHeaderAutoFit(setup, ref failures);
        CheckFocusVisuals(setup, ref failures);
        CheckTwoColumnDialog(setup, ref failures);
        CheckActivationButton(setup, ref failures);
        CheckLogViewMetrics(setup, ref failures);
    }

    private static void CheckMetricTabs(App.MainForm window, ref int failures)
    {
        // Section 1 stays shown after this check. Only the tab selection is restored, in the outer
        // finally.
        window.ShowSection(1);
        DeployUi.TabbedPanel tabs = window.FollowSegment();
        int current = tabs.GetSelectedIndex();
        try
        {
            for (int i = 0; i < 3; i++)
            {
                tabs.ClickSegment(i);
                Application.DoEvents();
                Control control = tabs.GetBody(i);
                // The chain of Single calls expects exactly one TableLayoutPanel, one Panel inside
                // it and one inner table. Any other count throws, and the outer catch reports that
                // as a failure.
                Panel panel = control.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Panel>().Single();
                TableLayoutPanel table = panel.Controls.OfType<TableLayoutPanel>().Single();
                App.MetricPanel metric = GetDescendants(control).OfType<App.MetricPanel>().Single();
                Label measured = metric.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>().Single(item => item.Text == metric.GetCaption());
                // The clone is assigned back in the inner finally, so the label keeps using it
                // afterwards. The Disposed handler frees it together with the label, and each
                // iteration adds its own handler and clone.
                Font original = (Font)measured.Font.Clone();
                measured.Disposed += (_, _) => original.Dispose();
                int oldHeight = panel.Height;

                try
                {
                    // The font changes while this tab is hidden, to test that the layout catches
                    // up when the tab is shown again. For i=0 the hiding tab is 1; for i=1 or 2 it
                    // is 0.
                    tabs.ClickSegment(i == 0 ? 1 : 0);
                    Application.DoEvents();
                    measured.Font = Theme.GetSystemScaledFont(2F, FontStyle.Regular);

                    // Passes when the panel keeps at least its earlier height after the font
                    // change, that is, when it did not shrink.
                    bool fourLinesAllocated = panel.Height >= oldHeight;
                    tabs.ClickSegment(i);
                    Application.DoEvents();
                    // Both edges may exceed the panel's client area by up to 2 pixels; anything
                    // beyond that counts as clipped.
                    bool allVisible = table.Bottom <= panel.ClientSize.Height + 2
                        && table.Right <= panel.ClientSize.Width + 2;
                    Report(
                        fourLinesAllocated && allVisible,
                        Resources.Messages.BNj() + i + Resources.Messages.BNK() +
                        oldHeight + Resources.Messages.xG() + panel.Height + Resources.Messages.gI() + table.Bounds,
                        ref failures);
                }
                finally
                {
                    measured.Font = original;
                    Application.DoEvents();
                }
            }
            // The return inside try still runs the outer finally, so the original tab is
            // reselected on success as well as after an exception.
            return;
        }
        catch (Exception ex)
        {
            Report(false, Resources.Messages.BNk() + ex, ref failures);
            return;
        }
        finally
        {
            tabs.ClickSegment(current);
            Application.DoEvents();
        }
    }

    private static void CheckActivationButton(App.MainForm window, ref int failures)
    {
        // The dialog is placed over the main window and owned by it. The using statement disposes
        // it even if the lookup or the measuring throws.
        using var form = new App.ActivationForm(null);
        form.StartPosition = FormStartPosition.Manual;
        form.Location = window.Location;
        form.Show(window);
        Application.DoEvents();
        Button ok = GetDescendants(form).OfType<Button>().Single(item => item.Text == Resources.Messages.Qz());
        // Measures the caption on one line with NoPrefix, so an ampersand counts as a visible
        // character rather than a mnemonic marker.
        int prototype = TextRenderer.MeasureText(ok.Text, ok.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        // Padding is taken off the client width because the text can only be drawn inside it. The
        // check passes when the remaining width is at least the measured text width.
        int available = ok.ClientSize.Width - ok.Padding.Horizontal;
        Report(
            available >= prototype,
            Resources.Messages.BNL() + prototype + Resources.Messages.BNl() + available +
            Resources.Messages.BNM() + ok.PreferredSize.Width,
            ref failures);
        form.Close();
    }

    private static void CheckTwoColumnDialog(App.MainForm window, ref int failures)
    {
        // AutoScaleMode None and fixed pixel sizes keep the hand-placed rectangles below exact, so
        // every expected audit outcome depends on these numbers alone.
        var form = new Form
        {
            AutoScaleMode = AutoScaleMode.None,
            StartPosition = FormStartPosition.Manual,
            Location = window.Location,
            ClientSize = new Size(480, 160),
            ShowInTaskbar = false,
        };
        using (form)
        {
            var body = new Panel { Bounds = new Rectangle(10, 10, 440, 80) };
            var message = new Label
            {
                Text = Resources.Messages.BNm(),
                Bounds = new Rectangle(0, 0, 210, 60),
                Margin = Padding.Empty,
            };
            var other = new Label
            {
                Text = Resources.Messages.BNN(),
                Bounds = new Rectangle(220, 0, 210, 60),
                Margin = Padding.Empty,
            };
            // This label is 120x80 and starts at the same origin as the first message label, so
            // the two overlap. It is added first, and it is audited on its own.
            var metric = new Label
            {
                Text = Resources.Messages.BNn(),
                Bounds = new Rectangle(0, 0, 120, 80),
                AutoSize = false,
                AutoEllipsis = false,
                Margin = Padding.Empty,
            };
            body.Controls.Add(metric);
            body.Controls.AddRange(new Control[] { message, other });
            form.Controls.Add(body);
            Theme.ApplyThemeRecursive(form);
            form.Show(window);
            Application.DoEvents();
            // The metric label at its full 80-pixel height must produce no issues.
            bool messageOk = App.LayoutAuditor.SweepOne(metric, Resources.Messages.BNO()).HasNoIssues();
            // Shrinking the label to one line height must make the auditor report something, which
            // is why adaptiveOk negates HasNoIssues.
            metric.Height = Theme.MeasureLineHeight(metric.Font);
            bool adaptiveOk = !App.LayoutAuditor.SweepOne(metric, Resources.Messages.BNo()).HasNoIssues();
            body.Controls.Remove(metric);
            metric.Dispose();
            // With the overlapping metric removed, the two side-by-side labels (x 0–210 and
            // 220–430, both 60 high inside an 80-high panel) must audit clean.
            bool textDialogOk = App.LayoutAuditor.SweepOne(form, Resources.Messages.BNP()).HasNoIssues();
            // Moving the second label to Top 60 makes its bottom 120, which is 40 pixels past the
            // panel's 80-pixel height. The sweep must then report one of the two issue kinds named
            // below.
            other.Top = 60;
            Application.DoEvents();
            bool warningOk = App.LayoutAuditor.SweepOne(form, Resources.Messages.BNp()).Issues.Any(item =>
                item.Kind == Resources.Messages.PY() || item.Kind == Resources.Messages.pg());
            form.Close();
            // A sweep of the form after Close must report at least one issue.
            bool missingNoticeOk = !App.LayoutAuditor.SweepOne(form, Resources.Messages.BNQ()).HasNoIssues();
            // All five flags must hold. The message lists each flag, so the line shows which stage
            // failed.
            Report(messageOk && adaptiveOk && textDialogOk && warningOk && missingNoticeOk,
                Resources.Messages.BNq() + messageOk +
                Resources.Messages.BNR() + adaptiveOk + Resources.Messages.FB() + textDialogOk +
                Resources.Messages.BNr() + warningOk + Resources.Messages.BNS() + missingNoticeOk,
                ref failures);
        }
    }

    private static void CheckEntryGridWidths(App.MainForm window, ref int failures)
    {
        Rectangle original = window.Bounds;
        EntryGrid section = GetDescendants(window.SymbolsPage()).OfType<EntryGrid>().Single();
        // Entries are saved before the checkbox is toggled, so the comparison at the end can show
        // that changing the layout did not alter any row data.
        List<VolumeRule> before = section.GetEntries();
        CheckBox enabled = GetDescendants(window.SymbolsPage()).OfType<CheckBox>().Single(item => item.Name == Resources.Messages.BLL());
        bool originalChecked = enabled.Checked;

        try
        {
            window.ShowSection(2);
            // A fixed DPI-scaled window size gives the minimum-width checks below a known amount
            // of room. The original bounds are restored in finally.
            window.Size = new Size(Theme.ScaleForDpi(1400), Theme.ScaleForDpi(860));
            enabled.Checked = false;
            Application.DoEvents();
            TableLayoutPanel table = section.Controls.OfType<TableLayoutPanel>().Single();
            TextBox[] inputs = table.Controls.OfType<TextBox>().ToArray();
            // First throws if no text box sits in column 1 or column 3. The catch reports that as
            // a failure.
            TextBox source = inputs.First(item => table.GetColumn(item) == 1);
            TextBox meaning = inputs.First(item => table.GetColumn(item) == 3);
            Report(
                source.Width >= Theme.ScaleForDpi(140) &&
                meaning.Width >= Theme.ScaleForDpi(180) &&
                source.Right <= meaning.Left &&
                inputs.Where(item => table.GetColumn(item) is 5 or 6)
                    .All(item => !item.Visible),
                Resources.Messages.BNs() + source.Bounds + Resources.Messages.Ce() + meaning.Bounds,
                ref failures);

            enabled.Checked = true;
            Application.DoEvents();
            // With the checkbox set, the column-5 and column-6 boxes must be visible, at least 160
            // scaled pixels wide, start at or below the bottom of the source box (a second row),
            // and lie fully inside the table's client area.
            bool secondRowAreaMinimumOk = inputs
                .Where(item => table.GetColumn(item) is 5 or 6)
                .All(item =>
                    item.Visible &&
                    item.Width >= Theme.ScaleForDpi(160) &&
                    item.Top >= source.Bottom &&
                    item.Right <= table.ClientSize.Width &&
                    item.Bottom <= table.ClientSize.Height);
            List<VolumeRule> after = section.GetEntries();
            // The counts are compared first because Zip stops at the shorter list, which would
            // otherwise hide added or removed rows.
            bool rowsUnchanged = before.Count == after.Count &&
                before.Zip(after, (left, right) =>
                    left.Atas == right.Atas && left.Infix == right.Infix && left.Suffix == right.Suffix &&
                    left.Note == right.Note && left.Ratio == right.Ratio && left.Enabled == right.Enabled).All(item => item);
            Report(secondRowAreaMinimumOk && rowsUnchanged, Resources.Messages.BNT(), ref failures);
        }
        catch (Exception ex)
        {
            Report(false, Resources.Messages.BNt() + ex, ref failures);
        }
        finally
        {
            // The checkbox is restored before the bounds, so the grid lays out again in its
            // original mode when the original size is reapplied.
            enabled.Checked = originalChecked;
            window.Bounds = original;
            Application.DoEvents();
        }
    }

    private static void CheckLogViewMetrics(App.MainForm window, ref int failures)
    {
        try
        {
            window.ShowSection(4);
            Application.DoEvents();
            App.LogView page = GetDescendants(window.LogsPage()).OfType<App.LogView>().FirstOrDefault();
            if (page is null)
            {
                Console.WriteLine(Resources.Messages.BNU());
                // A missing log view counts as one failure. Report is not used here; this branch
                // writes its own message.
                failures++;
                return;
            }
            string text = page.DescribeMetrics();
            int actualWidth = ParseNumberAfter(text, Resources.Messages.ri());
            int measuredWidth = ParseNumberAfter(text, Resources.Messages.aEs());
            int minimumWidth = ParseNumberAfter(text, Resources.Messages.aEt());
            // ParseNumberAfter returns -1 for a missing key, so any absent value fails. For
            // example, a minimum of 100 with a scaled 8 of 10 needs a measured width of at least
            // 110.
            bool ok = actualWidth == Theme.ScaleForDpi(2) &&
                      minimumWidth > 0 &&
                      measuredWidth >= minimumWidth + Theme.ScaleForDpi(8);
            Console.WriteLine((ok ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.BNu() + text + Resources.Messages.BNV());
            if (!ok) failures++;
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Messages.BNv() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
            failures++;
        }
    }

    /// <summary>
    /// Reads the unsigned decimal digits that directly follow the first ordinal occurrence of key.
    /// For example, key "w=" in "w=12px" gives start 2 and end 4, so it returns 12. It returns -1
    /// if the key is missing, no digit follows, the number overflows int, or anything throws. A
    /// minus sign is not a digit, so "-5" also gives -1.
    /// </summary>
    private static int ParseNumberAfter(string text, string key)
    {
        try
        {
            int start = text.IndexOf(key, StringComparison.Ordinal);
            if (start < 0) return -1;
            start += key.Length;
            int end = start;
            while (end < text.Length && char.IsDigit(text[end])) end++;
            return int.TryParse(text.Substring(start, end - start), out int value) ? value : -1;
        }
        catch
        {
            return -1;
        }
    }

    private static void CheckHeaderAutoFit(App.MainForm window, ref int failures)
    {
        Rectangle original = window.Bounds;
        window.ShowSection(3);
        Application.DoEvents();
        FlowLayoutPanel body = GetDescendants(window.DeployPage()).OfType<FlowLayoutPanel>().Single(item => item.Name == Resources.Messages.amN());
        // Only TableLayoutPanels whose Name starts with the resource prefix count as rows. Unnamed
        // panels are skipped by the null check.
        TableLayoutPanel[] rows = GetDescendants(body).OfType<TableLayoutPanel>().Where(item => item.Name != null && item.Name.StartsWith(Resources.Messages.dj(), StringComparison.Ordinal)).ToArray();
        if (rows.Length == 0)
        {
            Report(false, Resources.Messages.BNW(), ref failures);
            return;
        }

        // The header label is the control in column 1, row 0 of the first row. Its font, text and
        // the row height are saved so the finally block can restore and verify them.
        Label headerMetric = (Label)rows[0].GetControlFromPosition(1, 0);
        Font font = (Font)headerMetric.Font.Clone();
        headerMetric.Disposed += (_, _) => font.Dispose();
        string originalText = headerMetric.Text;
        int headerHeight = rows[0].Height;

        try
        {
            headerMetric.Text = Resources.Messages.By();
            headerMetric.Font = Theme.GetSystemScaledFont(30F, FontStyle.Bold);
            // ForceRelayout makes the row tables react to the larger header.
            ForceRelayout(window);

            int desired = TextRenderer.MeasureText(
                headerMetric.Text, headerMetric.Font, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;
            // The label must be at least as tall as the single-line text needs without padding,
            // and the first row must have grown.
            bool headerFits = headerMetric.ClientSize.Height >= desired &&
                              rows[0].Height > headerHeight;
            // Every row must match the first row's height, so the rows stay aligned after the
            // header grows.
            bool cleared = rows.All(item => item.Height == rows[0].Height);
            Report(headerFits && cleared,
                Resources.Messages.BNw() + desired + Resources.Messages.BNl() +
                headerMetric.ClientSize.Height + Resources.Messages.dM() + rows[0].Height,
                ref failures);
        }
        catch (Exception ex)
        {
            Report(false, Resources.Messages.BNX() + ex, ref failures);
        }
        finally
        {
            headerMetric.Font = font;
            headerMetric.Text = originalText;
            window.Bounds = original;
            ForceRelayout(window);
            // This second report runs on every path through try. It checks that restoring the
            // font, text and bounds brings every row back to the original header height.
            Report(rows.All(item => item.Height == rows[0].Height) && rows[0].Height == headerHeight,
                Resources.Messages.BNx() + headerHeight + Resources.Messages.BNY() + rows[0].Height,
                ref failures);
            Application.DoEvents();
        }
    }

    // WinFormsの内部レイアウト情報だけを消して同じサイズで再適用する。
    private static void ForceRelayout(App.MainForm window)
    {
        // Each one-pixel width change is followed by DoEvents, so the form processes two real
        // resize passes before RunLayoutPasses(2) runs at the original width.
        int width = window.Width;
        window.Width = width + 1;
        Application.DoEvents();
        window.Width = width;
        Application.DoEvents();
        window.RunLayoutPasses(2);
        Application.DoEvents();
    }

    private static void CheckFocusVisuals(App.MainForm window, ref int failures)
    {
        // Counts every activation callback of the test controls. It must stay 0, because focusing
        // a control or tabbing away from it must not trigger its action.
        int actions = 0;
        var form = new Form { AutoScaleMode = AutoScaleMode.None, StartPosition = FormStartPosition.Manual, Location = window.Location, ClientSize = new Size(Theme.ScaleForDpi(420), Theme.ScaleForDpi(260)), ShowInTaskbar = false };
        using (form)
        {
            var picker = new App.ItemTile(0, Resources.Messages.BNy(), App.IconPainter.IconKind.Gauge, Theme.TextMuted2(), Resources.Messages.c(), _ => actions++, false, true) { Selected = true, TabIndex = 0 };
            var note = new App.SidebarItem(Resources.Messages.c(), () => actions++) { TabIndex = 1 };
            var cancel = Theme.CreateButton(Resources.Messages.BNy(), (_, _) => actions++); cancel.TabIndex = 2;
            var input = new TextBox { Dock = DockStyle.Bottom, TabIndex = 3 };
            cancel.Dock = DockStyle.Top;
            // Docking follows reverse z-order, so adding the text box first places it last in
            // docking order; the button is docked to the top and the text box to the bottom.
            form.Controls.AddRange(new Control[] { input, cancel, note, picker });
            Theme.ApplyThemeRecursive(form);
            try
            {
                form.Show(window);
                Application.DoEvents();
                foreach (Control candidate in new Control[] { picker, note, cancel })
                {
                    // Moving focus to the text box first means each candidate starts unfocused, so
                    // the before image shows its unfocused look.
                    input.Focus();
                    // The message goes to the candidate's handle before the baseline capture, so
                    // the UI state it sets is already in both images. The pixel difference then
                    // comes only from the focus change.
                    SendMessage(candidate.Handle, 0x0128, (nint)0x10002, nint.Zero);
                    Application.DoEvents();
                    // For a button the whole form is captured, and for the other candidates only
                    // the control itself.
                    Control visual = candidate is Button ? form : candidate;
                    using (var before = Capture(visual))
                    {
                        bool focused = candidate.Focus();
                        Application.DoEvents();
                        using var after = Capture(visual);
                        int changedPixels = CountDifferentPixels(before, after);
                        // Passes only if Focus returned true, the control reports itself focused,
                        // and at least 8 pixels changed.
                        Report(focused && candidate.Focused && changedPixels >= 8,
                            Resources.Messages.BNZ() + candidate.GetType().Name + Resources.Messages.BNz() + changedPixels,
                            ref failures);
                    }
                    // The arguments are forward, tab stops only, nested controls and wrap. The
                    // call must succeed and leave the candidate unfocused, and no action may have
                    // fired so far.
                    bool movedAway = form.SelectNextControl(candidate, true, true, true, true) && !candidate.Focused;
                    Report(movedAway && actions == 0, Resources.Messages.BnA() + candidate.GetType().Name, ref failures);
                }
            }
            catch (Exception ex)
            {
                Report(false, Resources.Messages.Bna() + ex, ref failures);
            }
            finally
            {
                form.Close();
            }
        }
    }

    /// <summary>
    /// The bitmap is at least 1x1 so that a zero-sized control does not make the Bitmap constructor
    /// throw. The caller owns and disposes the result.
    /// </summary>
    private static Bitmap Capture(Control control)
    {
        var result = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
        control.DrawToBitmap(result, control.ClientRectangle);
        return result;
    }

    /// <summary>
    /// Counts positions whose colours differ, reading only left's width and height. Both bitmaps
    /// come from the same control, so their sizes match; a smaller right bitmap would make GetPixel
    /// throw. Two differing pixels give 2.
    /// </summary>
    private static int CountDifferentPixels(Bitmap left, Bitmap right)
    {
        int result = 0;
        for (int y = 0; y < left.Height; y++)
            for (int x = 0; x < left.Width; x++)
                if (left.GetPixel(x, y) != right.GetPixel(x, y)) result++;
        return result;
    }

    /// <summary>
    /// Yields root first and then every nested child depth-first, lazily. Callers combine it with
    /// Single, which throws when a search finds zero or several matches.
    /// </summary>
    internal static IEnumerable<Control> GetDescendants(Control root)
    {
        yield return root;
        foreach (Control child in root.Controls)
            foreach (Control x in GetDescendants(child))
                yield return x;
    }

    /// <summary>
    /// Writes a pass or fail prefix followed by the message, and increments the shared counter only
    /// on failure.
    /// </summary>
    private static void Report(bool ok, string message, ref int failures)
    {
        if (!ok) failures++;
        Console.WriteLine((ok ? Resources.Messages.ae() : Resources.Messages.aE()) + message);
    }
}
