/*
 * Runs console diagnostics of the main panel and returns 0 or 1 as an exit code. The smoke test
 * builds a headless form and prints its status report. The resize benchmark shows a headless form
 * and toggles its theme, printing a series of reports and a screenshot. It then times theme
 * switches in several situations, records page heights at three scaled sizes and times per-section
 * switches. The drag benchmark runs a visible form under Application.Run with a timer and the
 * form's Shown event wired to a shared BenchState, then turns the lists collected there into
 * pass/fail verdicts. MeasureResizeSweep fills a FreezeTracker by differencing static diagnostic
 * counters around a width sweep, and the small helpers reduce lists of those trackers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Licensing;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>Builds the panel headless and prints its status report.</summary>
    private static int RunSmokeTest()
    {
        Console.WriteLine(Resources.Messages.NJ() + BridgeEnvironment.GetChannelBadge() + Resources.Messages.acm());
        // These application-wide WinForms settings are applied before any form is created;
        // SetCompatibleTextRenderingDefault throws once a window exists, and CatchException routes
        // UI-thread exceptions to Application.ThreadException instead of letting them escape the
        // message loop.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        MainForm form = null;
        try
        {
            // HeadlessMode is a static flag set before construction, so its value carries over to
            // any later MainForm until it is changed again; here it is left true on return.
            MainForm.HeadlessMode = true;
            form = new MainForm();
            DeployPlanner context = form.GetAppContext();
            Console.WriteLine();
            Console.Write(StatusReporter.BuildStatusReport(context));
        }
        catch (Exception ex)
        {
            // Any failure while building the form or its report ends the test with exit code 1,
            // printing the exception type name and message.
            Console.WriteLine(Resources.Messages.acN() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
            return 1;
        }
        finally
        {
            // Close and Dispose errors are swallowed so that a failing cleanup cannot replace the
            // 0 or 1 already chosen by the try or catch block.
            try
            {
                if (form != null)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch { }
        }
        return 0;
    }

    /// <summary>Times theme switches, page navigation and resizes of the panel.</summary>
    private static int RunResizeBenchmark()
    {
        Console.WriteLine(Resources.Messages.acn());
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        MainForm form = null;
        try
        {
            MainForm.HeadlessMode = true;
            form = new MainForm();
            form.StartPosition = FormStartPosition.Manual;
            // The form is placed manually and sized through ScaleSize from a base of 1150x660, so
            // the later reports measure a known starting size.
            form.Location = GetStartupLocation(20, 20);
            form.Size = ScaleSize(1150, 660, form);
            form.Show();
            // DoEvents, a sleep, then DoEvents again runs pending paint and layout messages,
            // waits, then drains whatever the wait queued, so the following report reads a settled
            // form; the same pattern recurs below with different waits.
            Application.DoEvents();
            Thread.Sleep(400);
            Application.DoEvents();
            Console.WriteLine(form.BuildStatusReport());

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.acO());
            // The starting theme flag and whether the preference file existed are captured before
            // the toggle, because both are put back after the reports.
            bool prefAtStart = ThemePrefNeedsWrite();
            bool prefFileExisted = File.Exists(ThemePrefPath());
            Console.WriteLine(Resources.Messages.aco() + Theme.ThemeName());
            // The reports that follow all describe the form after one theme toggle, not the
            // starting theme.
            form.ToggleTheme();
            Application.DoEvents();
            Thread.Sleep(300);
            Application.DoEvents();
            Console.WriteLine(Resources.Messages.acP() + Theme.ThemeName());
            Console.WriteLine(form.BuildContrastReport());
            Console.WriteLine(form.BuildDeployReport());
            Console.WriteLine(form.BuildRestoreReport(3));
            Console.WriteLine(form.BuildResizeReport());
            Console.WriteLine(form.BuildLabelColorReport());
            Console.WriteLine(form.BuildDeployContrastReport());
            Console.WriteLine(form.BuildGridBrightnessReport());

            // The screenshot goes to the temp work directory; a failure to draw or save only
            // prints its message and the benchmark continues.
            string shotPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Resources.Messages.acp());
            try
            {
                // DrawToBitmap renders the whole form at its current width and height, and the
                // using block disposes the bitmap whether or not Save succeeds.
                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                    bitmap.Save(shotPath, ImageFormat.Png);
                }
                Console.WriteLine(Resources.Messages.acQ() + shotPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.acq() + ex.Message);
            }

            // prefAtStart is used as the dark-mode flag here: when the current mode differs from
            // it, the starting theme is re-applied.
            if (Theme.IsDarkMode() != prefAtStart)
            {
                form.ApplyTheme(prefAtStart);
                Application.DoEvents();
            }
            // When no preference file existed at the start, any file the toggle wrote is deleted
            // so the disk returns to its earlier state; delete errors are ignored.
            if (!prefFileExisted)
            {
                try { File.Delete(ThemePrefPath()); } catch { }
            }
            // restored is true only when the mode matches the start and either the file existed
            // before or it is now gone; the line after prints this together with the current theme
            // and both starting flags.
            bool restored = Theme.IsDarkMode() == prefAtStart && (prefFileExisted || !File.Exists(ThemePrefPath()));
            Console.WriteLine(string.Concat(new string[]
            {
                restored ? Resources.Messages.bi() : Resources.Messages.bI(),
                Resources.Messages.acR(),
                Theme.ThemeName(),
                Resources.Messages.acr(),
                prefAtStart ? Resources.Messages.acs() : Resources.Messages.acS(),
                Resources.Messages.acT(),
                prefFileExisted ? Resources.Messages.acU() : Resources.Messages.act()
            }));

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.acu());
            // This section times theme changes while a SettingsForm is open beside the main form;
            // any failure in it is printed and the benchmark moves on.
            try
            {
                using (var settings = new SettingsForm(form))
                {
                    settings.StartPosition = FormStartPosition.Manual;
                    // The settings window is offset 60 pixels right and down from the main form.
                    settings.Location = new Point(form.Location.X + 60, form.Location.Y + 60);
                    settings.Show();
                    Application.DoEvents();
                    Thread.Sleep(200);
                    Application.DoEvents();
                    var watch = new Stopwatch();
                    var times = new List<long>();
                    // Each of the three passes flips to the opposite of the current theme and
                    // times ApplyTheme plus one DoEvents; with an odd count the theme ends
                    // opposite to where the section began.
                    for (int n = 0; n < 3; n++)
                    {
                        bool dark = !Theme.IsDarkMode();
                        watch.Restart();
                        form.ApplyTheme(dark);
                        Application.DoEvents();
                        watch.Stop();
                        times.Add(watch.ElapsedMilliseconds);
                    }
                    Console.WriteLine(Resources.Messages.acV() + FormatStats(times.ToArray()));
                    Console.WriteLine(Resources.Messages.acv() + form.PrimeReport());
                    // The settings form is closed explicitly before the using block disposes it,
                    // and the DoEvents after the block processes the close.
                    settings.Close();
                }
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.acW() + ex.Message + Resources.Messages.bl());
            }

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.acw());
            try
            {
                // After navigating to a page and letting it settle, three theme toggles are timed
                // there, starting with the opposite of the current mode.
                form.NavigateTo(Resources.Messages.TA());
                Application.DoEvents();
                Thread.Sleep(300);
                Application.DoEvents();
                long[] toggles = form.MeasureThemeToggles(!Theme.IsDarkMode(), 3);
                Console.WriteLine(Resources.Messages.acX() + FormatStats(toggles));
                Console.WriteLine(Resources.Messages.acv() + form.PrimeReport());
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.acW() + ex.Message + Resources.Messages.bl());
            }

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.acx());
            // Three timed switches to dark, then three to light, give separate figures per
            // direction; the control count and scroll state printed after them describe the
            // headless form.
            long[] toDark = form.MeasureThemeToggles(true, 3);
            long[] toLight = form.MeasureThemeToggles(false, 3);
            Console.WriteLine(Resources.Messages.acY() + FormatStats(toDark));
            Console.WriteLine(Resources.Messages.acy() + FormatStats(toLight));
            Console.WriteLine(Resources.Messages.acZ() + CountControls(form) + Resources.Messages.acz());
            Console.WriteLine(Resources.Messages.aDA() + form.ScrollStateSummary() + Resources.Messages.aDa());
            Console.WriteLine(Resources.Messages.aDB() + form.PrimeReport());

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.aDb());
            // A second, non-headless MainForm is timed in this section at 1150x866, so results can
            // be compared with the headless form.
            MainForm visible = null;
            try
            {
                try
                {
                    // HeadlessMode is cleared only for this construction; the finally block sets
                    // it back to true so the rest of this method still creates forms in headless
                    // mode.
                    MainForm.HeadlessMode = false;
                    visible = new MainForm();
                    visible.StartPosition = FormStartPosition.Manual;
                    visible.Location = GetStartupLocation(40, 40);
                    visible.Size = ScaleSize(1150, 866, visible);
                    visible.Show();
                    Application.DoEvents();
                    Thread.Sleep(700);
                    Application.DoEvents();
                    long[] darkTimes = visible.MeasureThemeToggles(true, 3);
                    long[] lightTimes = visible.MeasureThemeToggles(false, 3);
                    Console.WriteLine(Resources.Messages.aDC() + FormatStats(darkTimes));
                    Console.WriteLine(Resources.Messages.aDc() + FormatStats(lightTimes));
                    Console.WriteLine(Resources.Messages.aDD() + visible.HasTray().ToString() + Resources.Messages.aDd() + CountControls(visible));
                    Console.WriteLine(Resources.Messages.acv() + visible.PrimeReport());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Resources.Messages.aDE() + ex.Message + Resources.Messages.bl());
                }
            }
            finally
            {
                try { MainForm.HeadlessMode = true; } catch { }
                try
                {
                    if (visible != null)
                    {
                        // The visible form is shut down through ExitApplication and then disposed;
                        // errors here are swallowed so cleanup cannot end the benchmark.
                        visible.ExitApplication();
                        visible.Dispose();
                    }
                }
                catch { }
            }

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.aDe());
            Console.WriteLine(form.BuildSectionDump());
            Console.WriteLine();
            // PumpLayoutPasses runs before the size report, while the section dump before it is
            // printed without that extra layout.
            form.PumpLayoutPasses();
            Console.WriteLine(form.BuildSectionSizeReport());
            Console.WriteLine(form.BuildRecoveryReport());

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.aDF());
            // Three scaled sizes are visited in turn; for each, the form is resized, settled, its
            // section layout synced, and then the page row and body heights are read.
            Size[] sizes = new Size[]
            {
                ScaleSize(1150, 660, form),
                ScaleSize(1180, 860, form),
                ScaleSize(1400, 1000, form)
            };
            foreach (Size size in sizes)
            {
                form.Size = size;
                Application.DoEvents();
                Thread.Sleep(150);
                Application.DoEvents();
                form.SyncSectionLayout();
                Application.DoEvents();
                int[] rowHeights = form.GetPageRowHeights();
                int[] bodyHeights = form.GetBodyHeights();
                var rows = new StringBuilder();
                // bodyHeights must have at least as many entries as rowHeights; a shorter array
                // throws here and the outer catch ends the benchmark with 1.
                for (int n = 0; n < rowHeights.Length; n++)
                {
                    rows.Append((n + 1).ToString() + Resources.Messages.cJ() + rowHeights[n] + Resources.Messages.an() + bodyHeights[n] + Resources.Messages.he());
                }
                // Each size prints its width, height and the numbered row/body height pairs built
                // above.
                Console.WriteLine(string.Format(Resources.Messages.aDf(), size.Width, size.Height, rows));
            }
            // The form returns to the first size before the per-section reports, so those reports
            // describe the baseline layout rather than the largest size.
            form.Size = ScaleSize(1150, 660, form);
            Application.DoEvents();
            form.SyncSectionLayout();
            for (int section = 0; section < form.SectionTotal(); section++)
            {
                Console.WriteLine(form.BuildSectionReport(section));
            }

            Console.WriteLine();
            Console.WriteLine(Resources.Messages.aDG());
            for (int section = 0; section < form.SectionTotal(); section++)
            {
                // Each section is switched to four times; the maximum and an integer mean are
                // reported, so times of 3, 5, 4 and 8 ms give max 8 and mean 20 / 4 = 5, and an
                // empty array gives mean 0.
                long[] switches = form.MeasureSectionSwitches(section, 4);
                long max = 0;
                long sum = 0;
                for (int n = 0; n < switches.Length; n++)
                {
                    if (switches[n] > max)
                    {
                        max = switches[n];
                    }
                    sum += switches[n];
                }
                Console.WriteLine(string.Format(Resources.Messages.aDg(),
                    section + 1,
                    max,
                    switches.Length == 0 ? 0L : sum / switches.Length,
                    string.Join<long>(Resources.Messages.sC(), switches)));
            }
        }
        catch (Exception ex)
        {
            // Any exception not caught by an inner section ends the benchmark with exit code 1 and
            // prints its type and message.
            Console.WriteLine(Resources.Messages.aDH() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
            return 1;
        }
        finally
        {
            try
            {
                if (form != null)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch { }
        }
        return 0;
    }

    /// <summary>Runs timed page switches and simulated drags on the visible panel and prints the verdicts.</summary>
    private static int RunDragBenchmark()
    {
        // Budgets in milliseconds: PageBudgetMs for a page switch, FrameBudgetMs for one resize
        // frame, TickBudgetMs for a tick run; Passes fixes how many results of each kind a
        // complete run must hold.
        const int Passes = 3;
        const long PageBudgetMs = 16;
        const long FrameBudgetMs = 8;
        const long TickBudgetMs = 4;

        // BenchState holds the form, the timer, the step counters and all result lists, and its
        // OnStart and OnStep methods are the ones wired to the form and timer below; every list is
        // created up front so the summary can read it even when the run fails.
        var state = new BenchState();
        Console.WriteLine(Resources.Messages.aDh());
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        // The theme flag and preference-file existence are taken before any form exists, so they
        // reflect the state from before the benchmark.
        state.prefAtStart = ThemePrefNeedsWrite();
        state.prefFileExisted = File.Exists(ThemePrefPath());
        state.form = null;
        state.pages = 0;
        state.pageMsByPass = new List<long[]>();
        state.pageRelayoutByPass = new List<int>();
        state.dragBig = new List<FreezeTracker>();
        state.dragMin = new List<FreezeTracker>();
        state.tickRuns = new List<long>();
        state.tickRelayout = new List<int>();
        state.measPageRelayout = 0;
        state.pageRelayoutWindow = 0;
        state.failed = false;
        // failWhy keeps this initial message unless an exception replaces it with the exception
        // type and message.
        state.failWhy = Resources.Messages.c();

        try
        {
            MainForm.HeadlessMode = false;
            state.form = new MainForm();
            state.form.StartPosition = FormStartPosition.Manual;
            state.form.Location = GetStartupLocation(60, 60);
            state.form.Size = ScaleSize(1150, 866, state.form);
            Console.WriteLine(Resources.Messages.aDI());
            state.pages = state.form.SectionTotal();
            state.form.ResetVisibleHostsMin();
            // Each pass has one step per page plus three more, so a form with 5 sections gives
            // perPass 8 and, with 3 passes, totalSteps 24.
            state.perPass = state.pages + 3;
            state.totalSteps = Passes * state.perPass;
            state.step = 0;
            // The timer fires every 700 ms into state.OnStep and the form's Shown event calls
            // state.OnStart; Application.Run blocks until the form closes, so the lists are read
            // only once that message loop has ended.
            state.timer = new System.Windows.Forms.Timer { Interval = 700 };
            state.timer.Tick += state.OnStep;
            state.form.Shown += state.OnStart;
            Application.Run(state.form);
            state.timer.Dispose();
        }
        catch (Exception ex)
        {
            // A failure is recorded on the state rather than returned, so the summary below still
            // prints whatever results were collected and reports the reason.
            state.failed = true;
            state.failWhy = ex.GetType().Name + Resources.Messages.ad() + ex.Message;
            Console.WriteLine(Resources.Messages.aDi() + state.failWhy);
        }
        finally
        {
            try
            {
                if (state.form != null)
                {
                    state.form.Dispose();
                }
            }
            catch { }
        }

        // The best pass is the one whose slowest page switch is smallest; ties keep the earlier
        // pass, so pass maxima of 20, 12 and 12 select index 1, printed as pass 2.
        long bestPassMax = -1;
        int bestPass = -1;
        for (int pass = 0; pass < state.pageMsByPass.Count; pass++)
        {
            long passMax = 0;
            foreach (long ms in state.pageMsByPass[pass])
            {
                if (ms > passMax)
                {
                    passMax = ms;
                }
            }
            if (bestPassMax < 0 || passMax < bestPassMax)
            {
                bestPassMax = passMax;
                bestPass = pass;
            }
        }
        // bigFrame and minFrame are each the smallest per-drag maximum frame, and unfreezeMax the
        // largest unfreeze time, across the recorded drags; each stays -1 when its list is empty.
        long bigFrame = MinMaxFrame(state.dragBig);
        long minFrame = MinMaxFrame(state.dragMin);
        long unfreezeMax = MaxUnfreezeMs(state.dragBig, state.dragMin);
        long tickBest = MinValue(state.tickRuns);
        // firstPassMax is the slowest page switch of the first pass alone, reported beside the
        // best pass; it stays -1 when no pass was recorded.
        long firstPassMax = -1;
        if (state.pageMsByPass.Count > 0)
        {
            foreach (long ms in state.pageMsByPass[0])
            {
                if (ms > firstPassMax)
                {
                    firstPassMax = ms;
                }
            }
        }
        // Relayouts, freezes and sizes-during-freeze are totalled over both drag lists, and drags
        // counts every recorded drag of either kind.
        int dragRelayouts = SumRelayouts(state.dragBig) + SumRelayouts(state.dragMin);
        int freezes = SumFreezeCounts(state.dragBig) + SumFreezeCounts(state.dragMin);
        int sizesDuringFreeze = SumSizesDuringFreeze(state.dragBig) + SumSizesDuringFreeze(state.dragMin);
        int drags = state.dragBig.Count + state.dragMin.Count;
        int tickRelayouts = SumValues(state.tickRelayout);

        Console.WriteLine();
        Console.WriteLine(Resources.Messages.aDJ() + Passes + Resources.Messages.aDj());
        Console.WriteLine(Resources.Messages.aDK() + bestPassMax + Resources.Messages.aDk() + PageBudgetMs + Resources.Messages.aDL());
        Console.WriteLine(Resources.Messages.aDl() + bigFrame + Resources.Messages.aDk() + FrameBudgetMs + Resources.Messages.aDL());
        Console.WriteLine(Resources.Messages.aDM() + minFrame + Resources.Messages.aDk() + FrameBudgetMs + Resources.Messages.aDL());
        Console.WriteLine(Resources.Messages.aDm() + unfreezeMax + Resources.Messages.aDN());
        Console.WriteLine(Resources.Messages.aDn() + tickBest + Resources.Messages.aDk() + TickBudgetMs + Resources.Messages.aDL());
        // The per-page breakdown is printed only when at least one pass exists, in a labelled form
        // and then a compact numbered form whose outer whitespace is trimmed.
        if (bestPass >= 0)
        {
            var detail = new StringBuilder();
            long[] pageMs = state.pageMsByPass[bestPass];
            for (int n = 0; n < pageMs.Length; n++)
            {
                detail.Append(Resources.Messages.aDO()).Append(n + 1).Append(Resources.Messages.aDo()).Append(pageMs[n]).Append(Resources.Messages.aDP());
            }
            Console.WriteLine(Resources.Messages.aDp() + (bestPass + 1) + Resources.Messages.aDQ() + detail);
            var compact = new StringBuilder();
            for (int n = 0; n < pageMs.Length; n++)
            {
                compact.Append(n + 1).Append(Resources.Messages.cJ()).Append(pageMs[n]).Append(Resources.Messages.CK());
            }
            Console.WriteLine(Resources.Messages.aDq() + bestPassMax + Resources.Messages.CK() + compact.ToString().Trim());
        }
        Console.WriteLine(Resources.Messages.aDR() + firstPassMax + Resources.Messages.aDr());
        Console.WriteLine(Resources.Messages.aDS());
        Console.WriteLine(Resources.Messages.aDs() + state.measPageRelayout + Resources.Messages.aDT() + state.pages + Resources.Messages.aDt());
        Console.WriteLine(Resources.Messages.aDU() + dragRelayouts + Resources.Messages.aDu());
        Console.WriteLine(Resources.Messages.aDV() + freezes + Resources.Messages.aDv() + drags + Resources.Messages.aDW() + sizesDuringFreeze + Resources.Messages.aDw());
        Console.WriteLine(Resources.Messages.aDX() + tickRelayouts + Resources.Messages.aDu());

        // complete needs no failure, at least one page, and exactly Passes entries in each of the
        // four result lists, plus a non-negative best page time and tick time.
        bool complete = !state.failed && state.pages > 0
            && state.pageMsByPass.Count == Passes
            && state.dragBig.Count == Passes
            && state.dragMin.Count == Passes
            && state.tickRuns.Count == Passes
            && bestPassMax >= 0 && tickBest >= 0;
        bool ticksClean = tickRelayouts == 0;
        // dragFrozen needs at least one drag, zero relayouts during drags, a freeze total equal to
        // the drag total, and at least one size change that arrived during a freeze.
        bool dragFrozen = drags > 0 && dragRelayouts == 0 && freezes == drags && sizesDuringFreeze > 0;
        bool pagesClean = false;
        // pagesOk starts as a check on measPageRelayout, but when any pass relayout count exists
        // it is replaced by whether the fewest relayouts in a pass is zero; with no counts it
        // stays false.
        bool pagesOk = state.measPageRelayout == 0 && state.pageRelayoutByPass.Count > 0;
        if (state.pageRelayoutByPass.Count > 0)
        {
            int fewest = int.MaxValue;
            foreach (int relayouts in state.pageRelayoutByPass)
            {
                if (relayouts < fewest)
                {
                    fewest = relayouts;
                }
            }
            pagesOk = fewest == 0;
            pagesClean = fewest == 0;
        }
        // pageFast is judged against 150 ms rather than PageBudgetMs and is printed only; it does
        // not enter the exit code.
        bool pageFast = bestPassMax >= 0 && bestPassMax <= 150;
        // Both frame figures must be non-negative and within FrameBudgetMs, so a missing drag list
        // (-1) fails this check.
        bool framesFast = bigFrame >= 0 && bigFrame <= FrameBudgetMs && minFrame >= 0 && minFrame <= FrameBudgetMs;
        bool ticksFast = tickBest >= 0 && tickBest <= TickBudgetMs;

        Console.WriteLine();
        Console.WriteLine(Resources.Messages.aDx() + Passes + Resources.Messages.aDY());
        string completeDetail;
        if (!complete)
        {
            // Without an exception, the reason lists how many page passes, drag results of each
            // kind and tick runs were recorded against the expected Passes; with one, it is the
            // stored failure text.
            string reason = !state.failed
                ? Resources.Messages.aDz() + state.pageMsByPass.Count + Resources.Messages.an() + Passes
                    + Resources.Messages.adA() + state.dragBig.Count + Resources.Messages.vo() + state.dragMin.Count
                    + Resources.Messages.an() + Passes + Resources.Messages.vo() + Passes
                    + Resources.Messages.ada() + state.tickRuns.Count
                : state.failWhy;
            completeDetail = Resources.Messages.aDZ() + reason + Resources.Messages.bl();
        }
        else
        {
            completeDetail = Resources.Messages.c();
        }
        Console.WriteLine(Resources.Messages.aDy() + (complete ? Resources.Messages.GP() : Resources.Messages.Go()) + completeDetail);
        Console.WriteLine(Resources.Messages.adB() + (dragFrozen ? Resources.Messages.GP() : Resources.Messages.Go())
            + Resources.Messages.adb() + dragRelayouts + Resources.Messages.adC() + freezes + Resources.Messages.an() + drags
            + Resources.Messages.adc() + sizesDuringFreeze + Resources.Messages.Wj());
        Console.WriteLine(Resources.Messages.adD() + (ticksClean ? Resources.Messages.GP() : Resources.Messages.Go())
            + Resources.Messages.@add() + tickRelayouts + Resources.Messages.aDu());
        Console.WriteLine(Resources.Messages.adE() + (pagesOk ? Resources.Messages.GP() : Resources.Messages.ade())
            + Resources.Messages.adF() + state.measPageRelayout + Resources.Messages.adf()
            + string.Join(Resources.Messages.an(), state.pageRelayoutByPass.ConvertAll(relayouts => relayouts.ToString()).ToArray())
            + Resources.Messages.adG() + state.pageRelayoutWindow + Resources.Messages.adg()
            + (pagesOk ? Resources.Messages.adh() : Resources.Messages.adH()));
        Console.WriteLine(Resources.Messages.adI() + (pageFast ? Resources.Messages.GP() : Resources.Messages.ade())
            + Resources.Messages.adi() + bestPassMax + Resources.Messages.adJ() + PageBudgetMs + Resources.Messages.adj());
        // When the best page time exceeds the budget, the overage is printed, for example 22 ms
        // against 16 ms gives 6.
        if (bestPassMax > PageBudgetMs)
        {
            Console.WriteLine(Resources.Messages.adK() + PageBudgetMs + Resources.Messages.adk() + (bestPassMax - PageBudgetMs)
                + Resources.Messages.adL() + PageBudgetMs + Resources.Messages.adl());
        }
        // The frame verdict shows the larger of the two frame figures and the largest unfreeze
        // time.
        Console.WriteLine(Resources.Messages.adM() + (framesFast ? Resources.Messages.GP() : Resources.Messages.Go())
            + Resources.Messages.adm() + (bigFrame > minFrame ? bigFrame : minFrame) + Resources.Messages.adN() + FrameBudgetMs
            + Resources.Messages.adn() + unfreezeMax + Resources.Messages.adO());
        Console.WriteLine(Resources.Messages.ado() + (ticksFast ? Resources.Messages.GP() : Resources.Messages.Go())
            + Resources.Messages.adP() + tickBest + Resources.Messages.adN() + TickBudgetMs + Resources.Messages.aDL());

        // Exit code 0 needs all six listed checks; pageFast and pagesOk are printed but do not
        // affect it.
        return complete && ticksClean && dragFrozen && pagesClean && framesFast && ticksFast ? 0 : 1;
    }

    /// <summary>
    /// Returns the smallest of each tracker's largest frame, for example maxima of 9, 5 and 7 give
    /// 5; an empty list gives -1, which the frame checks treat as a failure.
    /// </summary>
    private static long MinMaxFrame(List<FreezeTracker> trackers)
    {
        long best = -1;
        foreach (FreezeTracker tracker in trackers)
        {
            long frame = tracker.MaxFrame();
            if (best < 0 || frame < best)
            {
                best = frame;
            }
        }
        return best;
    }

    /// <summary>
    /// Returns the largest UnfreezeMs across both lists, or -1 when both are empty.
    /// </summary>
    private static long MaxUnfreezeMs(List<FreezeTracker> first, List<FreezeTracker> second)
    {
        long max = -1;
        foreach (FreezeTracker tracker in first)
        {
            if (tracker.UnfreezeMs > max)
            {
                max = tracker.UnfreezeMs;
            }
        }
        foreach (FreezeTracker tracker in second)
        {
            if (tracker.UnfreezeMs > max)
            {
                max = tracker.UnfreezeMs;
            }
        }
        return max;
    }

    /// <summary>
    /// Returns the smallest value, or -1 for an empty list, which makes the tick checks fail.
    /// </summary>
    private static long MinValue(List<long> values)
    {
        long best = -1;
        foreach (long value in values)
        {
            if (best < 0 || value < best)
            {
                best = value;
            }
        }
        return best;
    }

    /// <summary>
    /// Sums the list; an empty list gives 0.
    /// </summary>
    private static int SumValues(List<int> values)
    {
        int sum = 0;
        foreach (int value in values)
        {
            sum += value;
        }
        return sum;
    }

    /// <summary>
    /// Total relayouts across the trackers; an empty list gives 0.
    /// </summary>
    private static int SumRelayouts(List<FreezeTracker> trackers)
    {
        int sum = 0;
        foreach (FreezeTracker tracker in trackers)
        {
            sum += tracker.Relayouts;
        }
        return sum;
    }

    /// <summary>
    /// Total freeze count across the trackers; an empty list gives 0.
    /// </summary>
    private static int SumFreezeCounts(List<FreezeTracker> trackers)
    {
        int sum = 0;
        foreach (FreezeTracker tracker in trackers)
        {
            sum += tracker.FreezeCount;
        }
        return sum;
    }

    /// <summary>
    /// Total sizes recorded during freezes across the trackers; an empty list gives 0.
    /// </summary>
    private static int SumSizesDuringFreeze(List<FreezeTracker> trackers)
    {
        int sum = 0;
        foreach (FreezeTracker tracker in trackers)
        {
            sum += tracker.SizesDuringFreeze;
        }
        return sum;
    }

    /// <summary>Sweeps the window width up and back down, timing each step; as a drag it is bracketed by enter/exit size-move messages.</summary>
    private static FreezeTracker MeasureResizeSweep(MainForm form, int minWidth, int maxWidth, int step, bool asDrag)
    {
        var tracker = new FreezeTracker();
        // The three static counters are read before the sweep and subtracted afterwards, so the
        // tracker records only what this sweep added.
        int relayoutsBefore = Theme.CallsForDiagnostics;
        int freezesBefore = MainForm.ResizeFreezeCountForDiagnostics;
        int sizesBefore = MainForm.ResizeSizesDuringFreezeForDiagnostics;

        // The form starts at minWidth and is settled before the drag begins, so that first resize
        // is not counted as a frame.
        form.Width = minWidth;
        Application.DoEvents();
        Thread.Sleep(120);
        Application.DoEvents();
        // For a drag, the enter-size-move message is sent before any width change, so every later
        // resize falls inside the drag.
        if (asDrag)
        {
            SendSizeMoveMessage(form, WM_ENTERSIZEMOVE);
        }

        // Widths rise from minWidth + step to maxWidth and then fall from maxWidth - step to
        // minWidth; with 800, 1000 and step 100 the frames are 900, 1000, 900 and 800, and a step
        // that does not divide the range stops the climb below maxWidth.
        var widths = new List<int>();
        for (int width = minWidth + step; width <= maxWidth; width += step)
        {
            widths.Add(width);
        }
        for (int width = maxWidth - step; width >= minWidth; width -= step)
        {
            widths.Add(width);
        }

        foreach (int width in widths)
        {
            // Each frame times the width assignment plus one DoEvents, the layout and paint work a
            // single resize triggers.
            Stopwatch frame = Stopwatch.StartNew();
            form.Width = width;
            Application.DoEvents();
            tracker.Frames.Add(frame.ElapsedMilliseconds);
            // Outside a drag each step is followed by a pause and another DoEvents; a drag sends
            // resizes back to back with no pause.
            if (!asDrag)
            {
                Thread.Sleep(60);
                Application.DoEvents();
            }
        }

        // UnfreezeMs covers sending the exit-size-move message and one DoEvents; a second DoEvents
        // then drains anything that queued.
        if (asDrag)
        {
            Stopwatch unfreeze = Stopwatch.StartNew();
            SendSizeMoveMessage(form, WM_EXITSIZEMOVE);
            Application.DoEvents();
            tracker.UnfreezeMs = unfreeze.ElapsedMilliseconds;
            Application.DoEvents();
        }

        tracker.Relayouts = Theme.CallsForDiagnostics - relayoutsBefore;
        tracker.FreezeCount = MainForm.ResizeFreezeCountForDiagnostics - freezesBefore;
        tracker.SizesDuringFreeze = MainForm.ResizeSizesDuringFreezeForDiagnostics - sizesBefore;
        return tracker;
    }

    /// <summary>
    /// Sends a size-move message synchronously to the form's window; reading Handle creates the
    /// window if it does not exist yet, and any exception is swallowed so the sweep goes on.
    /// </summary>
    private static void SendSizeMoveMessage(MainForm form, int message)
    {
        try
        {
            SendMessage(form.Handle, message, IntPtr.Zero, IntPtr.Zero);
        }
        catch { }
    }
}
