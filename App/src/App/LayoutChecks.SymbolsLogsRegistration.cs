/*
 * Runs UI self-checks against a live MainForm, each driving the logs, symbols or registration page
 * and asserting on the diagnostic strings and control state those pages expose. Each check takes
 * the failure counter by ref, adds one when it fails or catches an exception, and writes a pass or
 * fail line assembled from Messages to the console; CheckDialogProbe also adds the probe's own
 * count. Most checks navigate to their section and call Application.DoEvents before reading, so
 * queued layout and paint messages are handled first. Several checks that toggle advanced mode,
 * the day selection, a row height or the window size set it back before returning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App.Cards;
using Licensing;
using Messages = Resources.Messages;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Checks two things. First, that LogView.ClassifyLineWithBarInk splits four sample lines
    /// losslessly and gives each kind of line the expected tag, text ink and bar ink. Second, that
    /// the rendered logs page reports consistent bar counts and theme colours. Both parts must hold
    /// for a pass.
    /// </summary>
    private static void CheckAccessibilityColors(MainForm form, ref int failures)
    {
        try
        {
            string[] samples = new string[]
            {
                Messages.afi(),
                Messages.afJ(),
                Messages.afj(),
                Messages.afK()
            };
            // Each kind flag starts false and is set only by a sample that contains that kind's
            // marker. A kind that no sample contains therefore fails the check. If several samples
            // contain the same marker, the last one decides.
            bool roundTrips = true;
            bool errorOk = false;
            bool warningOk = false;
            bool plainOk = false;
            bool untaggedOk = false;
            List<string> details = new List<string>();
            foreach (string line in samples)
            {
                string head;
                string tag;
                string tail;
                Color ink;
                Color barInk;
                bool tagged;
                // The three out parts must concatenate back to the input. For a line with no tag,
                // head and tag come back empty and tail holds the whole line, which is what
                // untaggedOk checks below.
                LogView.ClassifyLineWithBarInk(line, out head, out tag, out tail, out ink, out tagged, out barInk);
                if (head + tag + tail != line)
                {
                    roundTrips = false;
                }
                // A per-line record of the split and the chosen colours; it is printed only when
                // the check fails, to show which sample went wrong.
                details.Add(head + Messages.fU() + tag + Messages.ab() + (tagged ? Messages.afL() : Messages.afk()) + Messages.afl() + ColorToHex2(ink) + Messages.afM() + ColorToHex2(barInk) + Messages.cd());
                if (line.IndexOf(Messages.afm(), StringComparison.Ordinal) >= 0)
                {
                    // An error line passes only if it is tagged, its text uses the faint ink, its
                    // bar uses the bad-status colour, the tag equals the error marker exactly, and
                    // the tail also contains a second marker.
                    errorOk = tagged && ink == Theme.TextFaint2() && barInk == Theme.StatusBad() && tag == Messages.afm() && !(tail.IndexOf(Messages.afN(), StringComparison.Ordinal) < 0);
                }
                if (line.IndexOf(Messages.afn(), StringComparison.Ordinal) >= 0)
                {
                    warningOk = tagged && ink == Theme.TextFaint2() && barInk == Theme.StatusWarn() && tag == Messages.afn();
                }
                if (line.IndexOf(Messages.afO(), StringComparison.Ordinal) >= 0)
                {
                    // A plain line must stay untagged but still get the faint ink, and its head
                    // must begin with the expected prefix.
                    plainOk = !tagged && ink == Theme.TextFaint2() && head.StartsWith(Messages.afo(), StringComparison.Ordinal);
                }
                // A sample lacking the separator used in the detail records counts as untagged
                // input. It passes only if the classifier returns it whole in tail and leaves head
                // and tag empty.
                if (line.IndexOf(Messages.fU(), StringComparison.Ordinal) < 0)
                {
                    untaggedOk = !tagged && tag.Length == 0 && tail == line && head.Length == 0;
                }
            }
            // Part two: show the logs section in slot mode 0 and pump messages twice, so the view
            // has laid out and painted before its text report is read.
            form.NavigateToSection(Messages.sr(), openDiag: false);
            Application.DoEvents();
            LogDiagnosticsPanel logs = form.LogsPage();
            HostSlot slot = FindHostSlot(form.GetSectionHost(4));
            if (slot != null)
            {
                slot.SetMode(0);
                Application.DoEvents();
            }
            Application.DoEvents();
            // When the logs page is missing, the fallback text yields no numbers. lineCount then
            // cannot be positive, so viewOk fails instead of throwing.
            string logText = (logs != null) ? logs.GetLogsText() : Messages.c();
            int lineCount = ExtractNumberAfter(logText, Messages.rj());
            int expectedBars = ExtractNumberAfter(logText, Messages.afP());
            int paintedBars = ExtractNumberAfter(logText, Messages.afp());
            // The view passes only when it has lines, every expected bar was painted (for example
            // 5 expected and 5 painted), and the two reported colour tokens match the theme
            // colours in hex, ignoring case.
            bool viewOk = lineCount > 0 && paintedBars == expectedBars && string.Equals(ExtractTokenAfter(logText, Messages.afQ()), ColorToHex2(Theme.TextMuted2()), StringComparison.OrdinalIgnoreCase) && string.Equals(ExtractTokenAfter(logText, Messages.afq()), ColorToHex2(Theme.TextFaint2()), StringComparison.OrdinalIgnoreCase);
            bool passed = roundTrips && errorOk && warningOk && plainOk && untaggedOk && viewOk;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.afR() + roundTrips + Messages.afr() + errorOk + Messages.afS() + warningOk + Messages.afs() + plainOk + Messages.afT() + untaggedOk + Messages.aft() + lineCount + Messages.afU() + expectedBars + Messages.afu() + paintedBars + Messages.afV() + ExtractTokenAfter(logText, Messages.afQ()) + Messages.afv() + ColorToHex2(Theme.Text2()) + Messages.afW() + ExtractTokenAfter(logText, Messages.afq()) + Messages.afv() + ColorToHex2(Theme.TextMuted2()) + Messages.bl());
            if (!passed)
            {
                Console.WriteLine(Messages.afw() + string.Join(Messages.CK(), [.. details]) + Messages.afX() + logText);
            }
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.afx() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Reads the logs page's text report in slot mode 0. It checks that no raw markers or clipping
    /// are reported, that font information is present, and that the reported font size equals 9
    /// points once the view's DPI is scaled back to 96.
    /// </summary>
    private static void CheckTextScaling(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToSection(Messages.sr(), openDiag: false);
            Application.DoEvents();
            HostSlot slot = FindHostSlot(form.GetSectionHost(4));
            if (slot != null)
            {
                slot.SetMode(0);
                Application.DoEvents();
            }
            // LogsPage() is dereferenced directly here. If it returns null, the outer catch counts
            // that as a failure.
            string text = form.LogsPage().GetLogsText();
            bool noRawMarkers = text.IndexOf(Messages.afY(), StringComparison.Ordinal) < 0 && text.IndexOf(Messages.afy(), StringComparison.Ordinal) < 0;
            bool noClipping = text.IndexOf(Messages.afZ(), StringComparison.Ordinal) < 0;
            bool fontReported = text.IndexOf(Messages.afz(), StringComparison.Ordinal) >= 0 && !(text.IndexOf(Messages.aGA(), StringComparison.Ordinal) < 0);
            double fontSize = 0.0;
            try
            {
                // Parsing uses the invariant culture so a decimal point is read the same on any
                // locale. A failed parse leaves fontSize at 0, and 0 then fails sizeOk.
                double.TryParse(ExtractTokenAfter(text, Messages.aGa()), NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize);
            }
            catch
            {
            }
            // First throws if no visible LogView exists under the logs page; the outer catch turns
            // that into a failure.
            LogView view = LayoutChecker.GetDescendants(form.LogsPage()).OfType<LogView>().First(EventHandlerCache.Instance.IsVisibleItem);
            // The reported size is normalised to 96 DPI and must be within 0.1 of 9. For example,
            // 13.5 reported at 144 DPI gives 13.5 × 96 / 144 = 9.0, which passes, while 12 at 144
            // DPI gives 8.0, which fails.
            bool sizeOk = Math.Abs(fontSize * 96.0 / (double)Compat.DeviceDpi(view) - 9.0) <= 0.1;
            bool passed = noRawMarkers && noClipping && fontReported && sizeOk;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aGB() + noRawMarkers + Messages.aGb() + noClipping + Messages.aGC() + fontReported + Messages.aGc() + fontSize.ToString(Messages.Pm(), CultureInfo.InvariantCulture) + Messages.aGD() + text);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aGd() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Switches the logs section's slot to mode 1 and rebuilds the diagnostics report. The page
    /// title label must contain a marker that the report text must not contain, and the report must
    /// not be empty.
    /// </summary>
    private static void CheckPageTitle(MainForm form, ref int failures)
    {
        try
        {
            // Checked before navigating so a missing page fails with its own message rather than a
            // null reference.
            LogDiagnosticsPanel logs = form.LogsPage();
            if (logs == null)
            {
                failures++;
                Console.WriteLine(Messages.aGE());
                return;
            }
            form.NavigateToSection(Messages.sr(), openDiag: false);
            Application.DoEvents();
            HostSlot slot = FindHostSlot(form.GetSectionHost(4));
            if (slot != null)
            {
                slot.SetMode(1);
                Application.DoEvents();
            }
            // The report is refreshed explicitly after the mode switch, so it reflects the current
            // state rather than whatever was built earlier.
            logs.RefreshDiagnostics();
            Application.DoEvents();
            string report = logs.GetDiagnosticsReport();
            string title = FindFirstLabelText(form.GetSectionHost(4), Messages.aGe());
            bool titleHasMarker = title.IndexOf(Messages.aGF(), StringComparison.Ordinal) >= 0;
            bool reportClean = report.IndexOf(Messages.aGF(), StringComparison.Ordinal) < 0;
            bool passed = titleHasMarker && reportClean && report.Length > 0;
            if (!passed)
            {
                failures++;
            }
            // The middle value printed is the negation of reportClean, that is, whether the marker
            // leaked into the report.
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aGf() + titleHasMarker + Messages.aGG() + !reportClean + Messages.aGg() + TruncateText(title) + Messages.bl());
            if (!passed)
            {
                // On failure the report is echoed with its line breaks replaced, so it fits on one
                // console line, and shortened by TruncateText.
                Console.WriteLine(Messages.aGH() + TruncateText(report.Replace(Messages.ou(), Messages.CK()).Replace(Messages.aJ(), Messages.cl())));
            }
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aGh() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Presses the sync button four times on the symbols page and expects the grid box to grow by
    /// about four row heights. It then commits and re-lays the grid four times and expects the box
    /// to return to near its starting height, with rows still visible.
    /// </summary>
    private static void CheckSpinnerNavigation(MainForm form, ref int failures)
    {
        MappingPanel panel = form.SymbolsPage();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.aGI());
            return;
        }
        try
        {
            form.NavigateToSection(Messages.jl(), openDiag: false);
            Application.DoEvents();
            // Baseline height and layout are captured before any click; both the grow and shrink
            // thresholds are measured from this height.
            int startHeight = panel.GridBoxHeight;
            string startLayout = panel.GetLayoutDiagnostics();
            int rowHeight = panel.GetGridRowHeight;
            // A step-by-step layout trace is built throughout but printed only on failure.
            StringBuilder trace = new StringBuilder();
            trace.Append(Messages.aGi() + rowHeight + Messages.IL());
            trace.Append(Messages.aGJ() + panel.GetLayoutDiagnostics() + Messages.cd());
            for (int i = 0; i < 4; i++)
            {
                panel.ClickSyncButton();
                Application.DoEvents();
                trace.Append(Messages.aGj() + (i + 1) + Messages.fU() + panel.GetLayoutDiagnostics() + Messages.cd());
            }
            int grownHeight = panel.GridBoxHeight;
            string grownLayout = panel.GetLayoutDiagnostics();
            bool rowsVisible = panel.HasVisibleGridRows();
            int grownRowHeight = panel.GetGridRowHeight;
            // If rows got shorter after growing, the smaller positive height is used, which lowers
            // the grow threshold to what four of the actual rows need.
            if (grownRowHeight > 0 && grownRowHeight < rowHeight)
            {
                rowHeight = grownRowHeight;
            }
            // Growth allows 2 pixels of slack. For example, a start of 100 with 24-pixel rows
            // needs a grown height of at least 100 + 96 − 2 = 194. A zero row height fails
            // outright.
            bool grew = rowHeight > 0 && grownHeight >= startHeight + 4 * rowHeight - 2;
            for (int j = 0; j < 4; j++)
            {
                panel.CommitGridEdits();
                panel.RefreshGridLayout();
                Application.DoEvents();
                trace.Append(Messages.aGK() + (j + 1) + Messages.fU() + panel.GetLayoutDiagnostics() + Messages.cd());
            }
            int shrunkHeight = panel.GridBoxHeight;
            // Shrinking back allows 2 pixels above the start, so a start of 100 passes at 102 or
            // less.
            bool shrank = shrunkHeight <= startHeight + 2;
            bool passed = grew && shrank && rowsVisible;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aGk() + startHeight + Messages.aGL() + 4 + Messages.aGl() + grownHeight + Messages.aGM() + shrunkHeight + Messages.aGm() + grew + Messages.aGN() + shrank + Messages.aGn() + rowsVisible + Messages.aAj() + startLayout + Messages.aGO() + grownLayout + Messages.cd());
            if (!passed)
            {
                Console.WriteLine(Messages.aGo() + trace);
            }
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aGP() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Opens the symbols page's connection dialog with a probe queued to run on the UI thread while
    /// it is open. The cursor position is restored and the probe's own failure count is added
    /// afterwards.
    /// </summary>
    private static void CheckDialogProbe(MainForm form, ref int failures)
    {
        DialogProbeState probe = new DialogProbeState();
        probe.form = form;
        probe.page = probe.form.SymbolsPage();
        if (probe.page == null)
        {
            failures++;
            Console.WriteLine(Messages.aGp());
            return;
        }
        probe.probeFailures = 0;
        // The cursor position is saved because the probe may move the pointer; the finally block
        // puts it back even if opening the dialog throws.
        probe.savedCursor = Cursor.Position;
        try
        {
            probe.form.ShowSection(3);
            Application.DoEvents();
            // BeginInvoke only posts Probe to the UI thread's queue, so it runs once messages are
            // next pumped. It is queued before ShowConnectionDialog, so it can run while that call
            // is still active if the call pumps its own loop.
            probe.form.BeginInvoke(new Action(probe.Probe));
            probe.page.ShowConnectionDialog(probe.form);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aGQ() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
        finally
        {
            Cursor.Position = probe.savedCursor;
            // Probe failures are added in finally, so they are counted whether the dialog call
            // returned normally or threw.
            failures += probe.probeFailures;
        }
    }

    /// <summary>
    /// Checks the symbols grid in two passes, basic and then advanced after one ToggleAdvanced.
    /// Each pass requires eight column widths that add up to the reported total, no overflow, the
    /// column five and six text boxes fitting their layouts, and wrapping only in advanced mode. A
    /// final toggle restores basic mode.
    /// </summary>
    private static void CheckFieldLayout(MainForm form, ref int failures)
    {
        MappingPanel panel = form.SymbolsPage();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.aGq());
            return;
        }
        form.NavigateToSection(Messages.jl(), openDiag: false);
        Application.DoEvents();
        bool allPassed = true;
        string summary = Messages.c();
        // PassState carries the loop counter as a field, so its FitsNarrowLayout and
        // FitsWideLayout predicates can see the current pass.
        PassState state = new PassState();
        for (state.pass = 0; state.pass < 2; state.pass++)
        {
            TableColumnFilter filter = new TableColumnFilter();
            if (state.pass == 1)
            {
                panel.ToggleAdvanced();
                Application.DoEvents();
            }
            string grid = panel.GetGridDiagnostics();
            string label = ((state.pass == 0) ? Messages.aFF() : Messages.aGR());
            int total = ExtractNumberAfter(grid, Messages.aGr());
            int overflow = ExtractNumberAfter(grid, Messages.aGS());
            // The widths must number exactly eight, and their sum may differ from the reported
            // total by at most 3. For example, widths adding to 798 pass against a total of 800.
            int[] widths = ParseIntList(ExtractTokenAfter(grid, Messages.aGs()));
            int sum = 0;
            foreach (int width in widths)
            {
                sum += width;
            }
            // These widths are read only for the failure message; −1 means the list was too short
            // to have that index.
            int fifthWidth = ((widths.Length >= 6) ? widths[5] : (-1));
            int sixthWidth = ((widths.Length >= 7) ? widths[6] : (-1));
            int wrapped = ExtractNumberAfter(grid, Messages.aGT());
            bool advancedShown = grid.IndexOf(Messages.aGt(), StringComparison.Ordinal) >= 0;
            // Advanced columns must be reported in pass 1 and must be absent in pass 0.
            bool modeOk = advancedShown == (state.pass == 1);
            bool widthsOk = widths.Length == 8 && total > 0 && Math.Abs(sum - total) <= 3;
            bool noOverflow = overflow == 0;
            // Single throws unless there is exactly one EntryGrid holding exactly one
            // TableLayoutPanel. This method has no catch, so such an exception propagates to its
            // caller.
            filter.table = LayoutChecker.GetDescendants(panel).OfType<EntryGrid>().Single().Controls.OfType<TableLayoutPanel>().Single();
            TextBox[] boxes = filter.table.Controls.OfType<TextBox>().Where(filter.IsInColumnFiveOrSix).ToArray();
            bool narrowOk = boxes.Where(filter.IsInColumnFive).All(state.FitsNarrowLayout);
            bool wideOk = boxes.Where(filter.IsInColumnSix).All(state.FitsWideLayout);
            // Basic mode must wrap nothing. Advanced mode must wrap every selected text box, and
            // at least one, so an empty selection cannot pass by counting zero.
            bool wrapOk = ((state.pass == 0) ? (wrapped == 0) : (wrapped == boxes.Length && wrapped > 0));
            // The non-short-circuit & combines already computed flags; the result is the same as
            // with &&.
            bool passOk = modeOk & widthsOk & noOverflow & narrowOk & wideOk & wrapOk;
            if (!passOk)
            {
                allPassed = false;
            }
            summary = summary + label + Messages.fU() + grid + Messages.NS() + (passOk ? Messages.J() : Messages.aGU()) + Messages.uf();
            if (!passOk)
            {
                Console.WriteLine(Messages.aGu() + label + Messages.aGV() + advancedShown + Messages.aGv() + (state.pass == 1) + Messages.aGW() + sum + Messages.aGw() + total + Messages.aGX() + overflow + Messages.aGx() + fifthWidth + Messages.aGY() + sixthWidth + Messages.aGy() + wrapped + Messages.aGZ());
            }
        }
        // This toggle undoes the one made in pass 1, leaving the panel back in basic mode.
        panel.ToggleAdvanced();
        Application.DoEvents();
        if (!allPassed)
        {
            failures++;
        }
        Console.WriteLine((allPassed ? Messages.bi() : Messages.bI()) + Messages.aGz() + summary);
    }

    /// <summary>
    /// Finds the detail control and its header under the symbols page, then clicks the button that
    /// shares the detail control's parent. The detail must start hidden, show after the click,
    /// carry the help text that the rich control must not carry, fit inside its parent, and keep
    /// the block centred within 24 pixels before and after.
    /// </summary>
    private static void CheckDetailButton(MainForm form, ref int failures)
    {
        DetailProbe probe = new DetailProbe();
        MappingPanel panel = form.SymbolsPage();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.agA());
            return;
        }
        form.NavigateToSection(Messages.jl(), openDiag: false);
        Application.DoEvents();
        probe.detail = null;
        probe.head = null;
        probe.richCarriesHelp = false;
        // Scan fills in detail, head and richCarriesHelp; they are reset first so values from an
        // earlier scan cannot leak in.
        probe.Scan(panel);
        Button button = null;
        if (probe.detail != null && probe.detail.Parent != null)
        {
            // The button is looked up only when the detail has a parent. SingleOrDefault returns
            // null when no such button exists and throws if there is more than one.
            button = LayoutChecker.GetDescendants(panel).OfType<Button>().SingleOrDefault(probe.IsInDetailParent);
        }
        bool hiddenAtStart = probe.detail != null && !probe.detail.Visible;
        // The button caption must read the show caption before the click and the hide caption
        // after, proving the click toggled it.
        bool showCaption = button != null && button.Text == Messages.aeR();
        string before = panel.GetMidBlockDiagnostics();
        if (button != null)
        {
            button.PerformClick();
        }
        Application.DoEvents();
        bool shownAfter = probe.detail != null && probe.detail.Visible;
        bool hideCaption = button != null && button.Text == Messages.mb();
        bool helpInDetail = probe.detail != null && !((probe.detail.Text ?? Messages.c()).IndexOf(Messages.aga(), StringComparison.Ordinal) < 0);
        // Two layout passes run before the after snapshot, so the offset and heights reflect the
        // shown detail.
        form.RunLayoutPasses(2);
        string after = panel.GetMidBlockDiagnostics();
        bool fitsParent = probe.detail != null && probe.detail.Parent != null && !(probe.detail.Height > probe.detail.Parent.Height);
        int beforeOffset = ExtractNumberAfter(before, Messages.agB());
        int afterOffset = ExtractNumberAfter(after, Messages.agB());
        // An offset within −24 to 24 inclusive counts as centred. A missing number from
        // ExtractNumberAfter would have to fall in that range too.
        bool beforeCentered = beforeOffset >= -24 && beforeOffset <= 24;
        bool afterCentered = afterOffset >= -24 && afterOffset <= 24;
        bool passed = probe.detail != null && helpInDetail && !probe.richCarriesHelp && probe.head != null && probe.head.Visible && hiddenAtStart && showCaption && shownAfter && hideCaption && beforeCentered && afterCentered && fitsParent;
        if (!passed)
        {
            failures++;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.agb() + (probe.detail != null) + Messages.agC() + helpInDetail + Messages.agc() + probe.richCarriesHelp + Messages.agD() + (probe.head != null && probe.head.Visible) + Messages.agd() + hiddenAtStart + Messages.agE() + ((button != null) ? button.Text : Messages.aaK()) + Messages.age() + shownAfter + Messages.agF() + ((button != null) ? button.Text : Messages.aaK()) + Messages.agf() + before + Messages.agG() + after + Messages.agg() + ((probe.detail == null) ? (-1) : probe.detail.Height) + Messages.agH() + ((probe.detail == null) ? (-1) : probe.detail.PreferredSize.Height) + Messages.agh() + ((probe.detail == null || probe.detail.Parent == null) ? (-1) : probe.detail.Parent.Height) + Messages.agI() + fitsParent + Messages.bl());
    }

    /// <summary>
    /// Walks the symbols page with CollectToggleButtons and passes only when exactly one toggle
    /// button is found. Any collected texts are listed in the output line.
    /// </summary>
    private static void CountToggleControls(MainForm form, ref int failures)
    {
        try
        {
            // ToggleState is a value type: its fields are assigned on an uninitialised local. It
            // is passed by ref so that the counts and texts gathered by the recursive walk come
            // back here.
            ToggleState state;
            MappingPanel panel = form.SymbolsPage();
            if (panel == null)
            {
                failures++;
                Console.WriteLine(Messages.agi());
                return;
            }
            form.NavigateToSection(Messages.jl(), openDiag: false);
            Application.DoEvents();
            state.toggles = 0;
            state.texts = new List<string>();
            CollectToggleButtons(panel, ref state);
            bool passed = state.toggles == 1;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.agJ() + state.toggles + Messages.Lj() + ((state.texts.Count > 0) ? (Messages.If() + string.Join(Messages.an(), [.. state.texts]) + Messages.bl()) : Messages.c()));
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.agj() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Reads the symbols grid summary and requires no scroll offset, a grid at least the DPI-scaled
    /// 40 pixels high, an outer height greater than the inner one, a marker string, and exactly two
    /// columns.
    /// </summary>
    private static void CheckSizeSettings(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToSection(Messages.jl(), openDiag: false);
            Application.DoEvents();
            MappingPanel panel = form.SymbolsPage();
            if (panel == null)
            {
                failures++;
                Console.WriteLine(Messages.agK());
                return;
            }
            string summary = panel.GetGridSummary();
            int scrollOffset = ExtractNumberAfter(summary, Messages.agk());
            int gridHeight = ExtractNumberAfter(summary, Messages.aEs());
            int outerHeight = ExtractNumberAfter(summary, Messages.agL());
            int innerHeight = ExtractNumberAfter(summary, Messages.agl());
            int columnCount = ExtractNumberAfter(summary, Messages.agM());
            bool markerFound = summary.IndexOf(Messages.agm(), StringComparison.Ordinal) >= 0;
            // The minimum grid height is scaled with Theme.ScaleForDpi, so the threshold grows
            // with the display DPI rather than staying at 40.
            bool passed = scrollOffset == 0 && gridHeight >= Theme.ScaleForDpi(40) && outerHeight > innerHeight && markerFound && columnCount == 2;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.agN() + scrollOffset + Messages.agn() + gridHeight + Messages.agO() + Theme.ScaleForDpi(40) + Messages.ago() + outerHeight + Messages.agP() + innerHeight + Messages.agp() + markerFound + Messages.agQ() + columnCount + Messages.agq() + summary);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.agR() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Compares the settings diagnostics in basic mode, in advanced mode, and after switching back.
    /// It expects four columns then six, alignment kept in both modes, a font size of at least 12
    /// that does not change across the switch, and basic mode restored.
    /// </summary>
    private static void CheckTextRefresh(MainForm form, ref int failures)
    {
        MappingPanel panel = form.SymbolsPage();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.agA());
            return;
        }
        form.NavigateToSection(Messages.jl(), openDiag: false);
        Application.DoEvents();
        string basic = panel.GetSettingsDiagnostics();
        bool basicMode = basic.IndexOf(Messages.agr(), StringComparison.Ordinal) >= 0;
        bool basicColumns = ExtractNumberAfter(basic, Messages.aGs()) == 4;
        bool basicAligned = basic.IndexOf(Messages.agS(), StringComparison.Ordinal) >= 0;
        bool basicFirst = basic.IndexOf(Messages.ags(), StringComparison.Ordinal) >= 0;
        bool basicSecond = basic.IndexOf(Messages.agT(), StringComparison.Ordinal) >= 0;
        int fontSize = ExtractNumberAfter(basic, Messages.agt());
        bool fontOk = fontSize >= 12;
        // ToggleAdvanced returns a success flag that is itself part of the pass condition.
        bool toggled = panel.ToggleAdvanced();
        Application.DoEvents();
        form.RunLayoutPasses(2);
        string advanced = panel.GetSettingsDiagnostics();
        bool advancedMode = advanced.IndexOf(Messages.agU(), StringComparison.Ordinal) >= 0;
        bool advancedAligned = advanced.IndexOf(Messages.agS(), StringComparison.Ordinal) >= 0;
        bool advancedColumns = ExtractNumberAfter(advanced, Messages.aGs()) == 6;
        // The advanced font size must equal the basic one exactly; for example, 12 in basic and 13
        // in advanced fails.
        bool fontKept = ExtractNumberAfter(advanced, Messages.agt()) == fontSize;
        panel.ToggleAdvanced();
        Application.DoEvents();
        form.PumpLayoutPasses();
        Application.DoEvents();
        string restored = panel.GetSettingsDiagnostics();
        bool restoredOk = restored.IndexOf(Messages.agr(), StringComparison.Ordinal) >= 0 && !(restored.IndexOf(Messages.agS(), StringComparison.Ordinal) < 0);
        // If the panel is still not back in basic mode, it is toggled once more, so later checks
        // start in basic mode whatever this check's result.
        if (restored.IndexOf(Messages.agr(), StringComparison.Ordinal) < 0)
        {
            panel.ToggleAdvanced();
        }
        Application.DoEvents();
        bool passed = basicMode && basicColumns && basicAligned && basicFirst && basicSecond && fontOk && toggled && advancedMode && advancedAligned && advancedColumns && fontKept && restoredOk;
        if (!passed)
        {
            failures++;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.agu() + basic + Messages.agV() + advanced + Messages.agv() + restored + Messages.agW());
    }

    /// <summary>
    /// The registration panel must start with 14 days selected and valid. Selecting 30, 14 and 30
    /// in turn must each take effect, and 14 is selected again at the end so the panel is left at
    /// its starting value.
    /// </summary>
    private static void CheckCounterReset(MainForm form, ref int failures)
    {
        RegistrationPanel panel = form.RithmicPanel();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.agw());
            return;
        }
        bool passed = panel.CurrentDays == 14 && panel.DaysSelectionValid;
        int[] dayOptions = new int[3] { 30, 14, 30 };
        // The loop keeps going after a mismatch, so every option is still applied and the final
        // reset to 14 always runs.
        foreach (int days in dayOptions)
        {
            panel.SelectDays(days);
            Application.DoEvents();
            if (panel.CurrentDays != days || !panel.DaysSelectionValid)
            {
                passed = false;
            }
        }
        panel.SelectDays(14);
        Application.DoEvents();
        if (!passed)
        {
            failures++;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.agX() + panel.CurrentDays + Messages.agx() + panel.DaysSelectionValid + Messages.bl());
    }

    /// <summary>
    /// Clears the registration log and then generates an account, checking that each log state
    /// description contains four expected markers.
    /// </summary>
    private static void CheckNotificationText(MainForm form, ref int failures)
    {
        try
        {
            RegistrationPanel panel = form.RithmicPanel();
            if (panel == null)
            {
                failures++;
                Console.WriteLine(Messages.agY());
                return;
            }
            panel.ClearLog();
            Application.DoEvents();
            // The state is read after clearing and again after generating, so each set of markers
            // is tested against the right moment.
            string cleared = panel.DescribeLogState();
            panel.GenerateAccount();
            Application.DoEvents();
            string generated = panel.DescribeLogState();
            bool clearedOk = cleared.IndexOf(Messages.GK(), StringComparison.Ordinal) >= 0 && cleared.IndexOf(Messages.agy(), StringComparison.Ordinal) >= 0 && cleared.IndexOf(Messages.agZ(), StringComparison.Ordinal) >= 0 && cleared.IndexOf(Messages.agz(), StringComparison.Ordinal) >= 0;
            bool generatedOk = generated.IndexOf(Messages.aHA(), StringComparison.Ordinal) >= 0 && generated.IndexOf(Messages.aHa(), StringComparison.Ordinal) >= 0 && generated.IndexOf(Messages.aHB(), StringComparison.Ordinal) >= 0 && generated.IndexOf(Messages.aHb(), StringComparison.Ordinal) >= 0;
            bool passed = clearedOk && generatedOk;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aHC() + cleared + Messages.aGO() + generated + Messages.cd());
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aHc() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Describes the registration page's pill and requires a '/' after the first character, a
    /// marker string, and a contrast value of at least 4.5.
    /// </summary>
    private static void CheckZoomLevel(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToSection(Messages.ss(), openDiag: false);
            Application.DoEvents();
            RegistrationPanel panel = form.RithmicPanel();
            if (panel == null)
            {
                failures++;
                Console.WriteLine(Messages.aHD());
                return;
            }
            string pill = panel.DescribePill();
            int slash = pill.IndexOf('/');
            bool markerFound = pill.IndexOf(Messages.aHd(), StringComparison.Ordinal) >= 0;
            double contrast = 0.0;
            // The value is parsed from six characters past where the contrast marker starts to the
            // end of the text. A missing marker or an unparsable remainder leaves contrast at 0,
            // which fails.
            int contrastAt = pill.IndexOf(Messages.aHE(), StringComparison.Ordinal);
            if (contrastAt >= 0)
            {
                double.TryParse(pill.Substring(contrastAt + 6), NumberStyles.Float, CultureInfo.InvariantCulture, out contrast);
            }
            bool passed = slash > 0 && markerFound && contrast >= 4.5;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aHe() + pill);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aHF() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Opens the registration page by title, generates an account, shrinks the window to a scaled
    /// 1150 × 660 and adds 80 pixels to that page's row. It then reads whether the cards stay
    /// aligned, and restores the row height and window size afterwards.
    /// </summary>
    private static void CheckWindowResize(MainForm form, ref int failures)
    {
        RegistrationPanel page = form.RithmicPanel();
        if (page == null)
        {
            failures++;
            Console.WriteLine(Messages.aHf());
            return;
        }
        int pageIndex = -1;
        // The page index comes from the first section title containing the marker, not a fixed
        // number, so reordering the sections does not break the lookup.
        for (int i = 0; i < form.PageCount(); i++)
        {
            string title = form.GetSectionTitle(i);
            if (title != null && title.IndexOf(Messages.aHG(), StringComparison.Ordinal) >= 0)
            {
                pageIndex = i;
                break;
            }
        }
        if (pageIndex < 0)
        {
            failures++;
            Console.WriteLine(Messages.aHg());
            return;
        }
        form.NavigateToIndex(pageIndex, false);
        Application.DoEvents();
        page.GenerateAccount();
        Application.DoEvents();
        Size size = form.Size;
        // The original size is saved first because it is reapplied after the snapshot.
        form.Size = ScaleSize(1150, 660, form);
        Application.DoEvents();
        // DoEvents, a short sleep, then DoEvents again: the sleep blocks the UI thread, and the
        // second DoEvents handles whatever was queued meanwhile, such as deferred resize layout.
        Thread.Sleep(120);
        Application.DoEvents();
        int[] rowHeights = form.GetPageRowHeights();
        // An index beyond the returned array gives a base height of 0. For example, a base height
        // of 300 is raised to 380 here and set back to 300 below.
        int rowHeight = ((pageIndex < rowHeights.Length) ? rowHeights[pageIndex] : 0);
        form.SetPageRowHeight(pageIndex, rowHeight + 80);
        Application.DoEvents();
        Thread.Sleep(80);
        Application.DoEvents();
        // Snapshot and alignment are captured while the enlarged row is in effect, before either
        // change is undone.
        string snapshot = page.LayoutSnapshot;
        bool aligned = page.CardsAligned;
        form.SetPageRowHeight(pageIndex, rowHeight);
        form.Size = size;
        Application.DoEvents();
        Thread.Sleep(80);
        Application.DoEvents();
        if (!aligned)
        {
            failures++;
        }
        Console.WriteLine((aligned ? Messages.bi() : Messages.bI()) + Messages.aHH() + snapshot);
    }
}
