/*
 * Runs a series of layout and content checks against a live main window. Each check drives the
 * window through its sections and sub-tabs, and calls Application.DoEvents after every navigation,
 * resize or refresh so controls have laid out before they are read. Most checks parse text
 * descriptions produced by the window or its panels, then compare markers, counts or sizes. Each
 * check prints pass or fail lines to the console and adds to the failures counter passed by
 * reference. Eight of the twelve checks catch their own exceptions and count each one as a single
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Checks the licence state descriptions and the licence cell of the main window.
    /// </summary>
    private static void CheckLanguageStrings(MainForm form, ref int failures)
    {
        try
        {
            // The six states are described in this fixed order, and every description is kept so
            // the whole set can be printed if the check fails.
            TripleRecord[] states = { (TripleRecord)1, (TripleRecord)2, (TripleRecord)3, (TripleRecord)5, (TripleRecord)4, (TripleRecord)0 };
            List<string> descriptions = new();
            bool allMarked = true;
            bool keyStatesOk;
            string cell;
            bool cellMarked, tokensMatch, passed;
            foreach (TripleRecord state in states)
            {
                string text = MainForm.DescribeLicenseState(state);
                descriptions.Add(text);
                // One description lacking the shared marker text clears allMarked for the whole
                // set.
                if (text.IndexOf(Messages.aLF(), StringComparison.Ordinal) < 0)
                {
                    allMarked = false;
                }
            }
            // Three particular states must each also contain their own specific text; the && chain
            // stops at the first miss.
            keyStatesOk = MainForm.DescribeLicenseState((TripleRecord)3).IndexOf(Messages.aLf(), StringComparison.Ordinal) >= 0
                && MainForm.DescribeLicenseState((TripleRecord)0).IndexOf(Messages.aLG(), StringComparison.Ordinal) >= 0
                && MainForm.DescribeLicenseState((TripleRecord)1).IndexOf(Messages.aLg(), StringComparison.Ordinal) >= 0;
            cell = form.DescribeLicenseCell();
            // The window's licence cell must carry the same shared marker as the state
            // descriptions.
            cellMarked = cell.IndexOf(Messages.aLF(), StringComparison.Ordinal) >= 0;
            tokensMatch = false;
            // The cell must name the same non-empty token after two different labels, compared
            // case-insensitively. Any exception from the extraction is swallowed and leaves
            // tokensMatch false, so a malformed cell fails this part instead of aborting the
            // check.
            try
            {
                string first = ExtractTokenAfter(cell, Messages.aLH());
                string second = ExtractTokenAfter(cell, Messages.aLh());
                tokensMatch = first.Length > 0 && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }
            // Non-short-circuit & combines flags that are all already computed; the check adds
            // exactly one failure however many of the four parts fail.
            passed = allMarked & keyStatesOk & cellMarked & tokensMatch;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aLI() + allMarked.ToString() + Messages.aLi() + keyStatesOk.ToString() + Messages.aLJ() + cellMarked.ToString() + Messages.aLj() + tokensMatch.ToString() + Messages.If() + cell + Messages.bl());
            if (!passed)
            {
                // The joined descriptions are printed only on failure, to show which state text
                // lacks the markers.
                Console.WriteLine(Messages.afw() + string.Join(Messages.cl(), descriptions.ToArray()));
            }
        }
        catch (Exception ex)
        {
            // Any other exception counts as one failure and prints the exception type name and
            // message.
            failures += 1;
            Console.WriteLine(Messages.aLK() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Walks every section and sub-tab and checks that the cards are aligned and filled.
    /// </summary>
    private static void CheckControlLayout(MainForm form, ref int failures)
    {
        // AlignmentReport is a struct local, so every field is assigned before it can be passed by
        // ref to the audit.
        AlignmentReport report;
        report.cards = 0;
        report.expectedCards = 0;
        report.aligned = 0;
        report.contentOk = 0;
        report.worstDelta = 0;
        // The final report prints worst only when its length is non-zero.
        report.worst = Messages.c();
        bool passed;
        try
        {
            // Each section is shown and the message loop pumped before its host is fetched; a
            // section whose host is null is skipped without counting as a failure.
            for (int section = 0; section < form.PageCount(); section++)
            {
                form.ShowSection(section);
                Application.DoEvents();
                Control host = form.GetSectionHost(section);
                if (host != null)
                {
                    SubTabHost tabs = FindHostSlot(host);
                    // A section with no sub-tab host is audited as a single page. A host reporting
                    // zero tabs still gets one pass through Math.Max; for example, a TabCount of 3
                    // visits tabs 0, 1 and 2, while 0 visits only tab 0.
                    int tabCount = tabs == null ? 1 : Math.Max(1, tabs.TabCount());
                    for (int tab = 0; tab < tabCount; tab++)
                    {
                        if (tabs != null)
                        {
                            tabs.TrySelectTab(tab);
                            Application.DoEvents();
                        }
                        Control page;
                        if (tabs != null)
                        {
                            // If the tab page cannot be fetched, the host itself is audited so the
                            // pass still contributes cards.
                            page = tabs.GetTabPage(tab) ?? host;
                        }
                        else
                        {
                            page = host;
                        }
                        // Every page adds to the same report, so the counts are totals over the
                        // whole window.
                        AuditCardAlignment(page, ref report);
                    }
                    if (tabs != null)
                    {
                        // Returns the sub-tab host to its first tab so later checks start from a
                        // known tab.
                        tabs.SelectTab(0);
                        Application.DoEvents();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception anywhere in the walk is counted once. The method then returns without
            // judging the partial report or running the text field placement check.
            failures += 1;
            Console.WriteLine(Messages.aLk() + ex.GetType().Name + Messages.ad() + ex.Message);
            return;
        }
        // Passing needs at least one expected card, every expected card found, and every found
        // card aligned with content. For example, 12 expected, 12 found and 11 aligned fails.
        passed = report.expectedCards > 0 && report.cards == report.expectedCards && report.aligned == report.cards && report.contentOk == report.cards;
        if (!passed)
        {
            failures += 1;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aLL() + report.cards.ToString() + Messages.aLl() + report.aligned.ToString() + Messages.aLM() + report.contentOk.ToString() + Messages.aLm() + report.worstDelta.ToString() + Messages.uo() + (report.worst.Length == 0 ? Messages.c() : Messages.IJ() + TruncateText(report.worst)) + Messages.bl());
        // Runs only after a walk that threw nothing, and may add its own failures.
        LayoutAudit.LayoutVerifier.CheckTextFieldPlacement(form, ref failures);
    }

    /// <summary>
    /// Checks the reconciliation summary on the second sub-tab of the second section.
    /// </summary>
    private static void CheckSplitterPosition(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            SubTabHost tabs = FindHostSlot(form.GetSectionHost(1));
            // A missing sub-tab host, or one with fewer than two tabs, is one failure and ends the
            // check.
            if (tabs == null || tabs.TabCount() < 2)
            {
                failures += 1;
                Console.WriteLine(Messages.aLN());
                return;
            }
            tabs.TrySelectTab(1);
            Application.DoEvents();
            // The reconciliation is refreshed with a null argument and the loop pumped, so the
            // summary read next reflects that refresh.
            form.RunPanel().RefreshReconPublic(null);
            Application.DoEvents();
            string summary = form.RunPanel().ReconSummary();
            bool hasLabels = summary.IndexOf(Messages.GK(), StringComparison.Ordinal) >= 0 && summary.IndexOf(Messages.aLn(), StringComparison.Ordinal) >= 0;
            // The number after the first label must be strictly greater than the number after the
            // second; equal numbers fail.
            bool ordered = ExtractNumberAfter(summary, Messages.aLO()) > ExtractNumberAfter(summary, Messages.aLo());
            bool hasFooter = summary.IndexOf(Messages.aLP(), StringComparison.Ordinal) >= 0;
            bool passed = hasLabels & ordered & hasFooter;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aLp() + hasLabels.ToString() + Messages.aLQ() + ordered.ToString() + Messages.aLq() + hasFooter.ToString() + Messages.uf() + summary);
            // Reached only when nothing threw, so after an exception the second sub-tab stays
            // selected.
            tabs.SelectTab(0);
            Application.DoEvents();
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.aLR() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Checks the numbers reported in the hero summary of the first section.
    /// </summary>
    private static void CheckColumnWidths(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToIndex(0, false);
            Application.DoEvents();
            // When RunPanel returns null, the Messages.Eq() text is parsed in place of the hero
            // summary.
            string summary = form.RunPanel() == null ? Messages.Eq() : form.RunPanel().HeroSummary();
            int total = ExtractNumberAfter(summary, Messages.Pl());
            int shown = ExtractNumberAfter(summary, Messages.aLr());
            int expected = ExtractNumberAfter(summary, Messages.aLS());
            int actual = ExtractNumberAfter(summary, Messages.aLs());
            // shown must lie between 1 and total, and actual must equal a positive expected. For
            // example, total 40, shown 25, expected 6 and actual 6 passes; shown 0 or shown 41
            // fails.
            bool passed = total > 0 && shown > 0 && shown <= total && actual == expected && expected > 0;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aLT() + total.ToString() + Messages.aLt() + shown.ToString() + Messages.aLU() + actual.ToString() + Messages.aLu() + expected.ToString() + Messages.uf() + summary);
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.aLV() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Checks the vitals row: two tall entries and three collapsed ones.
    /// </summary>
    private static void CheckRatingDistribution(MainForm form, ref int failures)
    {
        try
        {
            form.NavigateToIndex(0, false);
            Application.DoEvents();
            // The layout is refreshed and the loop pumped before the vitals state is described.
            form.RefreshLayoutSafe();
            Application.DoEvents();
            string state = form.DescribeVitalsState();
            bool hasFirst = state.IndexOf(Messages.aLv(), StringComparison.Ordinal) >= 0;
            bool hasSecond = state.IndexOf(Messages.aLW(), StringComparison.Ordinal) >= 0;
            int[] heights = ParseIntList(ExtractTokenAfter(state, Messages.aGs()));
            int tall = 0;
            int collapsed = 0;
            bool distributionOk, passed;
            // Heights over 60 count as tall and heights of 1 or less as collapsed; a height from 2
            // to 60 counts as neither.
            foreach (int height in heights)
            {
                if (height > 60)
                {
                    tall++;
                }
                else if (height <= 1)
                {
                    collapsed++;
                }
            }
            // Exactly five entries, two tall and three collapsed, are needed. For example, 120,
            // 88, 0, 1, 0 passes, but 120, 40, 0, 0, 0 fails because 40 fits neither class and
            // leaves only one tall entry.
            distributionOk = heights.Length == 5 && tall == 2 && collapsed == 3;
            passed = hasFirst & hasSecond & distributionOk;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aLw() + hasFirst.ToString() + Messages.aLX() + hasSecond.ToString() + Messages.aLx() + string.Join(Messages.BE(), Array.ConvertAll<int, string>(heights, FormatNumber)) + Messages.aLY() + state);
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.aLy() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Switches through the first three sub-tabs and checks the metric panel after each refresh.
    /// </summary>
    private static void CheckTabNavigation(MainForm form, ref int failures)
    {
        try
        {
            AcceptOrdersPanel panel = form.RunPanel();
            Control host = form.GetSectionHost(1);
            // The panel and the second section's host are fetched before navigating; if either is
            // null, the check counts one failure and returns.
            if (panel == null || host == null)
            {
                failures += 1;
                Console.WriteLine(Messages.aLZ());
                return;
            }
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            SubTabHost tabs = FindHostSlot(host);
            if (tabs == null)
            {
                failures += 1;
                Console.WriteLine(Messages.aLz());
                return;
            }
            List<string> captions = new();
            List<string> descriptions = new();
            int missing = 0;
            int distinct;
            bool passed;
            // Step n selects sub-tab n, and each step refreshes a different part: a full refresh,
            // then the reconciliation, then the risk view. TrySelectTab's result is not checked
            // here.
            for (int step = 0; step < 3; step++)
            {
                tabs.TrySelectTab(step);
                Application.DoEvents();
                if (step == 0)
                {
                    panel.ForceRefresh();
                }
                else if (step == 1)
                {
                    panel.RefreshReconPublic(null);
                }
                else
                {
                    panel.RefreshRisk();
                }
                Application.DoEvents();
                // The metric panel is looked up under the host again after every refresh rather
                // than reused from an earlier step.
                MetricPanel metric = FindPageHost(host);
                if (metric == null)
                {
                    // A missing metric panel is only tallied here; after the loop, any number of
                    // missing steps adds a single failure.
                    missing++;
                    Console.WriteLine(Messages.alA() + (step + 1).ToString() + Messages.ala());
                }
                else
                {
                    captions.Add(metric.GetCaption());
                    descriptions.Add(metric.Describe());
                    // A metric is healthy when it is visible with a non-empty caption and value,
                    // and one of these holds: its value reads as empty, its value font is larger,
                    // or on the third step it is compact and no taller than ScaleForDpi(36).
                    bool healthy = metric.Visible
                        && (metric.IsValueEmpty() || metric.IsValueFontLarger() || (step == 2 && metric.IsCompact() && metric.Height <= Theme.ScaleForDpi(36)))
                        && !string.IsNullOrEmpty(metric.GetCaption())
                        && !string.IsNullOrEmpty(metric.GetValue());
                    if (!healthy)
                    {
                        // Each unhealthy step adds its own failure, separate from the caption
                        // check below.
                        failures += 1;
                        Console.WriteLine(Messages.alA() + (step + 1).ToString() + Messages.alB() + metric.Describe());
                    }
                }
            }
            if (missing > 0)
            {
                failures += 1;
            }
            distinct = CountDistinct(captions);
            // All three steps must yield captions, and all must differ. For example, captions A,
            // B, A give distinct 2 and fail.
            passed = captions.Count == 3 && distinct == 3;
            if (!passed)
            {
                failures += 1;
            }
            // The status line shows fail if either the caption check failed or any metric was
            // missing, although those were already counted separately above.
            Console.WriteLine((passed && missing == 0 ? Messages.bi() : Messages.bI()) + Messages.alb() + captions.Count.ToString() + Messages.alC() + distinct.ToString() + Messages.alc() + string.Join(Messages.cl(), captions.ToArray()) + Messages.cd() + (descriptions.Count > 0 ? Messages.alD() + descriptions[0] : Messages.c()));
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.ald() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Compares the count in the diagnostics report with the number of listed entries.
    /// </summary>
    private static void CheckTextCounts(MainForm form, ref int failures)
    {
        try
        {
            AcceptOrdersPanel panel = form.RunPanel();
            if (panel == null)
            {
                failures += 1;
                Console.WriteLine(Messages.alE());
                return;
            }
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            SubTabHost tabs = FindHostSlot(form.GetSectionHost(1));
            // When the section has sub-tabs, the first one is selected before the refresh;
            // otherwise the refresh runs on whatever the section shows.
            if (tabs != null)
            {
                tabs.TrySelectTab(0);
                Application.DoEvents();
            }
            panel.ForceRefresh();
            Application.DoEvents();
            string report = panel.BuildDiagnosticsReport();
            // The count stated in the report must equal the number of segments in the bracketed
            // list after another label, and both must be positive. For example, a stated 4 with
            // four listed segments passes, while 0 and 0 fails.
            int reported = ExtractNumberAfter(report, Messages.cX());
            string listed = ExtractBracketAfter(report, Messages.ale());
            int counted = CountSegments(listed);
            bool passed = reported > 0 && counted > 0 && reported == counted;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.alF() + reported.ToString() + Messages.alf() + counted.ToString() + Messages.alG() + TruncateText(listed) + Messages.bl());
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.alg() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Checks how relative paths are resolved and what the symbols page reports.
    /// </summary>
    private static void CheckPathPrefixes(MainForm form, ref int failures)
    {
        try
        {
            // Two paths and Messages.c() are resolved against the same base, Messages.alh().
            string resolvedFirst = LayoutAudit.BridgeConfig.ResolveRelativePath(Messages.alH(), Messages.alh());
            string resolvedSecond = LayoutAudit.BridgeConfig.ResolveRelativePath(Messages.alI(), Messages.alh());
            string resolvedEmpty = LayoutAudit.BridgeConfig.ResolveRelativePath(Messages.c(), Messages.alh());
            // The first result must not contain the Messages.ali() text and must start with
            // Messages.iq(). The second must start with Messages.alJ(). The third must begin with
            // the base text itself.
            bool pathsOk = resolvedFirst.IndexOf(Messages.ali(), StringComparison.Ordinal) < 0
                && resolvedFirst.StartsWith(Messages.iq(), StringComparison.Ordinal)
                && resolvedSecond.StartsWith(Messages.alJ(), StringComparison.Ordinal)
                && resolvedEmpty.IndexOf(Messages.alh(), StringComparison.Ordinal) == 0;
            string pageText = Messages.c();
            bool pageOk, passed;
            // Any exception from fetching the symbols page or navigating is swallowed; pageText
            // keeps its starting value, and the page condition below decides the outcome.
            try
            {
                // The page reference is taken before navigating, but its text is read only after
                // navigation and a message pump.
                MappingPanel symbols = form.SymbolsPage();
                form.NavigateToSection(Messages.jl(), false);
                Application.DoEvents();
                if (symbols != null)
                {
                    pageText = symbols.GetResultText();
                }
            }
            catch
            {
            }
            // The page text is held to the same two texts as the first resolved path: no
            // Messages.ali(), and Messages.iq() present somewhere.
            pageOk = pageText.IndexOf(Messages.ali(), StringComparison.Ordinal) < 0 && pageText.IndexOf(Messages.iq(), StringComparison.Ordinal) >= 0;
            passed = pathsOk & pageOk;
            if (!passed)
            {
                failures += 1;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.alj() + (pathsOk ? Messages.GP() : Messages.Go()) + Messages.alK() + TruncateText(resolvedFirst) + Messages.alk() + TruncateText(resolvedSecond) + Messages.alL() + (pageOk ? Messages.GP() : Messages.Go()));
            if (!passed)
            {
                // On failure, the page text is printed after two replacements and truncation.
                Console.WriteLine(Messages.all() + TruncateText(pageText.Replace(Messages.ou(), Messages.CK()).Replace(Messages.aJ(), Messages.cl())));
            }
        }
        catch (Exception ex)
        {
            failures += 1;
            Console.WriteLine(Messages.alM() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Checks that the total label text per page stays within its budget and no label is too long.
    /// </summary>
    private static void CheckTextOverflow2(MainForm form, ref int failures)
    {
        // No single label on a page may measure longer than 80, whatever the page's total.
        const int longLabelLimit = 80;
        // Budgets are consumed in walk order, one slot per page visited, so the first page uses
        // 213 and the second 44. Pages beyond the ninth get 420.
        int[] limits = { 213, 44, 95, 66, 166, 115, 126, 110, 126 };
        int homeSection = 0;
        int failedPages = 0;
        int slot = 0;
        string summary = Messages.c();
        bool passed;
        for (int section = 0; section < form.PageCount(); section++)
        {
            form.ShowSection(section);
            Application.DoEvents();
            Control host = form.GetSectionHost(section);
            if (host == null)
            {
                // A section with no host fails as a page and still consumes a slot, so later pages
                // keep the budgets meant for them.
                failedPages++;
                slot++;
            }
            else
            {
                SubTabHost tabs = FindHostSlot(host);
                int tabCount = tabs == null ? 1 : Math.Max(1, tabs.TabCount());
                for (int tab = 0; tab < tabCount; tab++)
                {
                    LabelLengthAudit audit;
                    // Labels are 1-based: the section number alone, or section and tab numbers
                    // joined by a separator when sub-tabs exist.
                    string pageLabel = (section + 1).ToString();
                    Control page = host;
                    if (tabs != null)
                    {
                        pageLabel = (section + 1).ToString() + Messages.jc() + (tab + 1).ToString();
                        tabs.TrySelectTab(tab);
                        Application.DoEvents();
                        page = tabs.GetTabPage(tab) ?? host;
                    }
                    // LabelLengthAudit is a struct reset field by field for each page, so totals
                    // never carry over between pages.
                    audit.total = 0;
                    audit.longest = 0;
                    audit.longestText = Messages.c();
                    audit.longOnes = new List<string>();
                    MeasureLabelLengths(page, ref audit);
                    int limit = slot < limits.Length ? limits[slot] : 420;
                    slot++;
                    // A total equal to the limit passes. For example, a total of 120 against a
                    // limit of 115 fails, and so does any page whose longest label exceeds 80.
                    bool withinLimit = audit.total <= limit && !(audit.longest > longLabelLimit);
                    if (!withinLimit)
                    {
                        failedPages++;
                    }
                    // Every page is added to the summary, and failed pages get an extra marker
                    // text.
                    summary = summary + pageLabel + Messages.cJ() + audit.total.ToString() + Messages.an() + limit.ToString() + (withinLimit ? Messages.c() : Messages.aKn()) + Messages.CK();
                    if (!withinLimit)
                    {
                        // The longest label is cut to 60 characters plus a suffix before printing.
                        Console.WriteLine(Messages.aIy() + pageLabel + Messages.alm() + form.GetSectionTitle(section) + (tabs != null ? Messages.IA() + tabs.GetTabTitle(tab) : Messages.c()) + Messages.alN() + audit.total.ToString() + Messages.aln() + limit.ToString() + Messages.alO() + audit.longest.ToString() + Messages.alo() + (audit.longestText.Length > 60 ? audit.longestText.Substring(0, 60) + Messages.Ps() : audit.longestText));
                        // Long labels are ordered by CompareLeadingNumbers, and at most eight are
                        // printed.
                        audit.longOnes.Sort(CompareLeadingNumbers);
                        for (int i = 0; i < audit.longOnes.Count && i < 8; i++)
                        {
                            Console.WriteLine(Messages.alP() + audit.longOnes[i]);
                        }
                    }
                }
                if (tabs != null)
                {
                    tabs.SelectTab(0);
                    Application.DoEvents();
                }
            }
        }
        // Returns to section 0. No exception handler wraps the walk, so a throw skips this step
        // and propagates to the caller.
        form.ShowSection(homeSection);
        Application.DoEvents();
        // Any number of failed pages adds a single failure.
        passed = failedPages == 0;
        if (!passed)
        {
            failures += 1;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.alp() + longLabelLimit.ToString() + Messages.alQ() + summary);
    }

    /// <summary>
    /// Scans the form at its current size and at two small sizes, then restores the size.
    /// </summary>
    private static void CheckResponsiveLayouts(MainForm form, ref int failures, string mode)
    {
        // FormScan is a struct local passed by ref, so the scans add to the same lists and
        // counters.
        FormScan scan;
        scan.form = form;
        scan.BadItems = new List<string>();
        scan.scanned = 0;
        scan.OtherBad = new List<string>();
        scan.obScanned = 0;
        // Every scan is strict unless mode equals Messages.aFf().
        bool strict = mode != Messages.aFf();
        // The first scan runs at the current size before any resize.
        ScanFormControls(Messages.c(), strict, ref scan);
        Size originalSize = scan.form.Size;
        bool layoutClean, overflowClean;
        foreach (Size size in new Size[] { ScaleSize(1024, 620, scan.form), ScaleSize(1150, 772, scan.form) })
        {
            try
            {
                // After each resize, two layout passes run between pumps so the controls settle
                // before the scan.
                scan.form.Size = size;
                Application.DoEvents();
                scan.form.RunLayoutPasses(2);
                Application.DoEvents();
                ScanFormControls(Messages.pb() + size.Width.ToString() + Messages.dE() + size.Height.ToString(), strict, ref scan);
            }
            finally
            {
                // The finally block restores the original size after each target size, even if the
                // scan throws. Errors during the restore are swallowed; an exception from the scan
                // still propagates, which skips the remaining size and the report.
                try
                {
                    scan.form.Size = originalSize;
                    Application.DoEvents();
                }
                catch
                {
                }
            }
        }
        // Issues from all three scans share one list, so a single bad item at any size fails the
        // layout part.
        layoutClean = scan.BadItems.Count == 0;
        if (!layoutClean)
        {
            failures += 1;
        }
        Console.WriteLine((layoutClean ? Messages.bi() : Messages.bI()) + Messages.alq() + mode + Messages.alR() + scan.scanned.ToString() + Messages.aHm() + (layoutClean ? Messages.c() : Messages.aHN() + scan.BadItems.Count.ToString() + Messages.aHn()));
        // At most 20 items are printed from each list.
        for (int i = 0; i < scan.BadItems.Count && i < 20; i++)
        {
            Console.WriteLine(Messages.aGu() + scan.BadItems[i]);
        }
        // Overflow issues are judged separately, so this method can add up to two failures.
        overflowClean = scan.OtherBad.Count == 0;
        if (!overflowClean)
        {
            failures += 1;
        }
        Console.WriteLine((overflowClean ? Messages.bi() : Messages.bI()) + Messages.alr() + mode + Messages.alR() + scan.obScanned.ToString() + Messages.alS() + (overflowClean ? Messages.c() : Messages.aHo() + scan.OtherBad.Count.ToString() + Messages.aHn()) + (strict ? Messages.c() : Messages.als()));
        for (int i = 0; i < scan.OtherBad.Count && i < 20; i++)
        {
            Console.WriteLine(Messages.aGu() + scan.OtherBad[i]);
        }
    }

    /// <summary>
    /// Checks the sub-tab counts of the named sections and that every sub-tab fits its width.
    /// </summary>
    private static void CheckNamedPanels(MainForm form, ref int failures)
    {
        // Expected sub-tab counts are listed for two sections, identified by their titles.
        Dictionary<string, int> expectedTabs = new() { { Messages.sP(), 3 }, { Messages.sr(), 2 } };
        int tabbedSections = 0;
        List<string> seenTitles = new();
        for (int section = 0; section < form.PageCount(); section++)
        {
            form.ShowSection(section);
            Application.DoEvents();
            SubTabHost tabs = FindHostSlot(form.GetSectionHost(section));
            if (tabs != null)
            {
                tabbedSections++;
                seenTitles.Add(form.GetSectionTitle(section));
                string title = form.GetSectionTitle(section);
                // A tabbed section whose title is not listed gets -1, which fails the comparison
                // for any non-negative tab count.
                int expected = expectedTabs.ContainsKey(title) ? expectedTabs[title] : -1;
                bool countOk = expected == tabs.TabCount();
                if (!countOk)
                {
                    failures += 1;
                }
                Console.WriteLine((countOk ? Messages.bi() : Messages.bI()) + Messages.alT() + title + Messages.alt() + tabs.TabCount().ToString() + Messages.abv() + (expected < 0 ? Messages.alU() : expected.ToString()) + Messages.alu());
                for (int tab = 0; tab < tabs.TabCount(); tab++)
                {
                    // A tab that cannot be selected is a failure and is not measured.
                    if (!tabs.TrySelectTab(tab))
                    {
                        failures += 1;
                        Console.WriteLine(Messages.alV() + title + Messages.alv() + (tab + 1).ToString() + Messages.alW());
                    }
                    else
                    {
                        Application.DoEvents();
                        Control page = tabs.GetTabPage(tab);
                        if (page == null)
                        {
                            failures += 1;
                            Console.WriteLine(Messages.alV() + title + Messages.alv() + (tab + 1).ToString() + Messages.alw());
                        }
                        else
                        {
                            // MeasureExtents walks the page's controls against its client width.
                            // It records the widest extent and the largest overlap, along with the
                            // control responsible for each.
                            int available = page.ClientSize.Width;
                            int widest = 0;
                            int overlap = 0;
                            Control widestControl = null;
                            Control overlapControl = null;
                            MeasureExtents(page, page, available, ref widest, ref widestControl, ref overlap, ref overlapControl);
                            // Both measures allow a 6-pixel tolerance. For example, available 800,
                            // widest 805 and overlap 3 fits; widest 807 or overlap 7 fails.
                            bool fits = widest <= available + 6 && !(overlap > 6);
                            if (!fits)
                            {
                                failures += 1;
                            }
                            Console.WriteLine((fits ? Messages.bi() : Messages.bI()) + Messages.alT() + title + Messages.IA() + tabs.GetTabTitle(tab) + Messages.alX() + widest.ToString() + Messages.aHw() + available.ToString() + Messages.aHX() + overlap.ToString() + Messages.PZ() + (fits ? Messages.c() : Messages.alx() + DescribeControl(widestControl) + Messages.alY() + DescribeControl(overlapControl)));
                        }
                    }
                }
                tabs.SelectTab(0);
                Application.DoEvents();
            }
        }
        // Finding no tabbed section at all is one failure.
        if (tabbedSections == 0)
        {
            failures += 1;
            Console.WriteLine(Messages.aly());
        }
        foreach (KeyValuePair<string, int> entry in expectedTabs)
        {
            // seenTitles holds only tabbed sections, so a listed title that has no sub-tab host is
            // reported here as missing.
            if (!seenTitles.Contains(entry.Key))
            {
                failures += 1;
                Console.WriteLine(Messages.alV() + entry.Key + Messages.alZ() + entry.Value.ToString() + Messages.alz());
            }
        }
    }

    /// <summary>
    /// Checks on every section that the page height is consistent and fills the window.
    /// </summary>
    private static void CheckItemHeights(MainForm form, ref int failures)
    {
        // Fewer than two sections is one failure, and the check ends early.
        if (form.PageCount() <= 1)
        {
            failures += 1;
            Console.WriteLine(Messages.aMA());
            return;
        }
        int homeSection = 0;
        bool noScrollbars = true;
        bool noClipping = true;
        bool hasContent = false;
        bool heightsStable = true;
        bool fillsWindow = true;
        int firstHeight = -1;
        string summary = Messages.c();
        bool passed;
        for (int section = 0; section < form.PageCount(); section++)
        {
            form.ShowSection(section);
            Application.DoEvents();
            string state = form.DescribeLayoutState();
            bool scrolls = state.IndexOf(Messages.aMa(), StringComparison.Ordinal) >= 0;
            bool clipped = state.IndexOf(Messages.aMB(), StringComparison.Ordinal) >= 0;
            int height = ExtractNumberAfter(state, Messages.aMb());
            summary = summary + section.ToString() + Messages.cJ() + (scrolls ? Messages.aMc() : Messages.aMC()) + Messages.CK();
            if (scrolls)
            {
                noScrollbars = false;
            }
            if (clipped)
            {
                noClipping = false;
            }
            // The page height must be at least 40% of the client height. For example, with a
            // client height of 700 the threshold is 280.0, so 279 fails and 280 passes.
            if (height < form.ClientSize.Height * 0.4)
            {
                fillsWindow = false;
            }
            // The first section's height is the reference, and later heights may differ from it by
            // at most 2. For example, 540 then 543 is unstable. A first height of 0 or less
            // disables this test.
            if (section == 0)
            {
                firstHeight = height;
            }
            else if (firstHeight > 0 && Math.Abs(height - firstHeight) > 2)
            {
                heightsStable = false;
            }
            summary = summary + Messages.aMD() + height.ToString() + Messages.an() + form.ClientSize.Height.ToString() + Messages.aiz();
            // The content text begins 9 characters past the marker's start and ends at the next
            // Messages.cd() text. For example, start 20 and end 35 give 6 characters, which is
            // enough. At least one section must reach 6 characters; when the marker is absent,
            // start is -1 and no text is taken.
            int start = state.IndexOf(Messages.aMd(), StringComparison.Ordinal);
            int end = state.IndexOf(Messages.cd(), start + 9, StringComparison.Ordinal);
            if ((start >= 0 && end > start ? state.Substring(start + 9, end - start - 9) : Messages.c()).Length >= 6)
            {
                hasContent = true;
            }
        }
        // Returns to section 0. With no handler around the loop, an exception leaves the last
        // shown section selected.
        form.ShowSection(homeSection);
        Application.DoEvents();
        // All five flags are combined into a single failure at most.
        passed = noScrollbars & noClipping & hasContent & heightsStable & fillsWindow;
        if (!passed)
        {
            failures += 1;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aME() + noScrollbars.ToString() + Messages.aMe() + noClipping.ToString() + Messages.aMF() + hasContent.ToString() + Messages.aMf() + heightsStable.ToString() + Messages.aMG() + fillsWindow.ToString() + Messages.aMg() + summary + Messages.cd());
    }
}
