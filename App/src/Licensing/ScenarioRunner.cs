/*
 * Runs UI scenarios against a live MainForm and turns each one into a process exit code; an
 * environment variable chooses the scenario. Each scenario here follows the same shape. It builds
 * the form and starts a WinForms timer from the Shown event, so the work runs in a timer Tick on
 * the UI thread. It then calls ExitApplication, and the result is read after Application.Run
 * returns. The layout scenarios hook every control's Layout event recursively and take snapshots
 * of the Theme diagnostic counters around an action, then print deltas and timings. Some scenarios
 * count failures and return 1 on any failure, while the timing, click and screenshot scenarios
 * only print and return 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using App;
using DeployUi;
using LayoutAudit;
using Resources;

namespace Licensing {
    /// <summary>
    /// Static entry point with no fields. All state for a scenario lives in locals captured by its
    /// lambdas and is dropped when the scenario method returns.
    /// </summary>
    internal static class ScenarioRunner {
        /// <summary>
        /// Dispatches on the environment variable named by Messages.BNA(). The first matching value
        /// selects a scenario, and that scenario's return value becomes the result. With no match
        /// it runs the default scenario below, where size is a "WIDTHxHEIGHT" string; a null or
        /// blank size keeps the saved or DPI-scaled size.
        /// </summary>
        internal static int Run(string size = null) {
            // The variable is read again for each comparison. The checks run top to bottom and the
            // first equal value wins, so a value that matches none of them falls through to the
            // default scenario.
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.Nz()) return AuditRunner.Run();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.aG()) return AuditRunner2.Run(Messages.aG());
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.ag()) return LayoutAudit.Program.Main();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.af()) return AuditRunner2.Run(Messages.af());
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNa()) return RunToggleLayoutScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.aaR()) return RunLogsPageScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNB()) return RunButtonSamplesScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNb()) return RunControlClickScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNC()) return RunRepeatTimingScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNc()) return RunDialogScreenshotScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BND()) return RunDialogTimingScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNd()) return RunScheduledScreenshotScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNE()) return RunRepeatClickScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNe()) return RunScreenshotScenario();
            if (Environment.GetEnvironmentVariable(Messages.BNA()) == Messages.BNF()) return RunSettleScenario();
            Console.WriteLine(Messages.BNf());
            Size? requested = null;
            if (!string.IsNullOrWhiteSpace(size)) {
                // Lower-casing lets an upper-case separator work: "1280X720" becomes "1280x720"
                // and splits into "1280" and "720".
                string[] parts = size.ToLowerInvariant().Split('x');
                // Rejects anything other than exactly two integers with width 640..8000 and height
                // 480..8000. For example "600x480" fails on width and "1280x720x2" fails on the
                // part count; either one returns 1 before any window is created.
                if (parts.Length != 2 || !int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height) || width < 640 || height < 480 || width > 8000 || height > 8000) {
                    Console.WriteLine(Messages.BNG()); return 1;
                }
                requested = new Size(width, height);
            }
            // Visual styles and text rendering are set before the first form is created, and
            // HeadlessMode is cleared before MainForm is constructed.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            // failures is the single failure total, step drives the timer's step sequence, and
            // samples collects each measurement line.
            int failures = 0; int step = 0; var samples = new List<string>();
            // Prints one result line per named check and counts each false result. failures is
            // also passed by ref to the LayoutVerifier2 checks later, so every failure source ends
            // in this one count.
            Action<bool, string> check = (ok, name) => { Console.WriteLine(Messages.BVg() + name + Messages.ad() + (ok ? Messages.GP() : Messages.Go())); if (!ok) failures++; };
            // The form and the 250 ms timer are both disposed once Application.Run returns.
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 250 }) {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = LayoutChecks.GetStartupLocation(40, 40);
                form.Size = new Size(Theme.ScaleForDpi(1150), Theme.ScaleForDpi(866));
                // Precedence: a valid size argument wins. Otherwise a saved layout from
                // LayoutChecks supplies the size and maximized state. Otherwise the DPI-scaled
                // 1150x866 set just above stays. Only the saved size is used, because the location
                // was already set from GetStartupLocation.
                if (requested.HasValue) form.Size = requested.Value; else if (LayoutChecks.TryLoadLayout(out Rectangle saved, out bool maximized)) { form.Size = saved.Size; if (maximized) form.WindowState = FormWindowState.Maximized; }
                // Set at step 5 and read at the final step, so it stays null until step 5 has run.
                EntryGrid list = null;
                // layouts counts every Layout event on any hooked control. layoutCounts splits the
                // same events per control and is cleared by each measurement.
                int layouts = 0;
                var layoutCounts = new Dictionary<Control, int>();
                Action<Control> hook = null;
                var hooked = new HashSet<Control>();
                // Subscribes a control and, recursively, its current children to Layout counting.
                // It also subscribes ControlAdded so that children added later get hooked too. The
                // hooked set makes repeated calls idempotent: a control already in it returns at
                // once, so no handler is attached twice and no event is counted twice.
                hook = root => {
                    if (!hooked.Add(root)) return;
                    // TryGetValue leaves count at 0 for a control not yet in the dictionary, so
                    // the first event stores 1.
                    root.Layout += (s, args) => { layouts++; layoutCounts.TryGetValue(root, out var count); layoutCounts[root] = count + 1; };
                    root.ControlAdded += (s, args) => hook(args.Control);
                    foreach (Control child in root.Controls) hook(child);
                };
                // Times one action and reports its cost. actionMs is read before form.Update, so
                // it covers the action alone, while the total taken after Update also includes the
                // synchronous repaint. The deltas of layouts and of the Theme diagnostic counters
                // are taken against snapshots from before the action.
                Action<string, Action, bool> measure = (name, action, detailed) => {
                    // Cleared per measurement so that the detailed listing shows only controls
                    // that laid out during this action.
                    layoutCounts.Clear();
                    int startLayouts = layouts;
                    int startMeasures = Theme.LineMeasuresForDiagnostics;
                    int startCalls = Theme.CallsForDiagnostics;
                    var watch = Stopwatch.StartNew();
                    action();
                    double actionMs = watch.Elapsed.TotalMilliseconds;
                    // Update makes pending paints run now, so work done while painting is charged
                    // to this measurement rather than to the next step.
                    form.Update();
                    watch.Stop();
                    int layoutDelta = layouts - startLayouts;
                    int measureDelta = Theme.LineMeasuresForDiagnostics - startMeasures;
                    // Each sample line is also kept in samples, in the order the measurements ran.
                    string sample = name + Messages.BRL() + actionMs.ToString(Messages.FH()) + Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Messages.FH()) + Messages.BRg() + layoutDelta + Messages.BRK() + measureDelta + Messages.BqP() + (Theme.CallsForDiagnostics - startCalls);
                    samples.Add(sample);
                    Console.WriteLine(Messages.BVh() + sample);
                    // Detailed mode lists the six controls with the most Layout events in this
                    // action, with their type, name, parent type and count.
                    if (detailed) {
                        foreach (var pair in layoutCounts.OrderByDescending(entry => entry.Value).Take(6))
                            Console.WriteLine(Messages.BVI() + name + Messages.CK() + pair.Key.GetType().Name + Messages.fU() + pair.Key.Name + Messages.BVi() + pair.Key.Parent?.GetType().Name + Messages.axR() + pair.Value);
                    }
                    // Only detailed measurements are graded: more than 160 line measures or more
                    // than 100 layout events fails. For example, 150 measures with 101 layouts
                    // fails on layouts alone.
                    if (detailed) check(measureDelta <= 160 && !(layoutDelta > 100), Messages.BVJ() + name.ToUpperInvariant());
                };
                // Hooks the whole tree once before any step, so the section switches at steps 0 to
                // 4 are counted.
                hook(form);
                // Each tick runs one step. The timer is stopped first and restarted only after the
                // step finishes, so steps never overlap even when a step runs longer than the 250
                // ms interval.
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        // Steps 0 to 4 show sections 0..4 in turn and time each switch without
                        // grading it.
                        if (step < 5) measure(Messages.GA() + step, () => form.ShowSection(step), false);
                        else if (step == 5) {
                            // Step 5 fills the entry grid reached through section 2 with three
                            // known rules, which the final step reads back.
                            form.ShowSection(2);
                            list = FindEntryGrid(form.SymbolsPage());
                            // Later steps need the grid. This throw goes to the catch below, which
                            // counts a failure and exits.
                            if (list == null) throw new InvalidOperationException(Messages.BVj());
                            list.SetEntries(new[] {
                                new VolumeRule { Enabled = true, Atas = Messages.BN(), Infix = Messages.Bn(), Ratio = 0.10m, Suffix = Messages.BVK(), Note = Messages.BVk() },
                                new VolumeRule { Enabled = true, Atas = Messages.ea(), Infix = Messages.eL(), Ratio = 0.10m, Note = Messages.BVL() },
                                new VolumeRule { Enabled = false, Atas = Messages.fa(), Infix = Messages.HN(), Ratio = 0.01m, Note = Messages.BVl() }
                            });
                            // Running hook again picks up any controls not yet hooked after
                            // SetEntries; controls already hooked return at once.
                            hook(form);
                        }
                        else if (step == 6 || step == 9) measure(Messages.BVM() + step, () => form.SymbolsPage().ClickSyncButton(), true);
                        else if (step == 7 || step == 8 || step == 10 || step == 11) measure(Messages.BVm() + step, () => form.SymbolsPage().ToggleAdvanced(), true);
                        else {
                            // Reached at step 12. This step verifies and exits without restarting
                            // the timer, which ends the sequence.
                            var items = list.GetEntries();
                            // Passes only when the grid reports five entries and the first three
                            // still hold what step 5 set. That means the first rule's Atas, Suffix
                            // and Note, the second rule's Infix, and the third rule disabled with
                            // ratio 0.01.
                            check(items.Count == 5 && items[0].Atas == Messages.BN() && items[0].Suffix == Messages.BVK() && items[0].Note == Messages.BVk() && items[1].Infix == Messages.eL()
                                && !items[2].Enabled && items[2].Ratio == 0.01m, Messages.BVN());
                            check(form.SymbolsPage().HasVisibleGridRows(), Messages.BVn());
                            // The label with the Messages.BLg() text must be present before
                            // ReloadSettings and gone after it. Together the two checks grade what
                            // the reload does to that label.
                            check(LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<Label>().Any(label => label.Text == Messages.BLg()), Messages.BVO());
                            form.SymbolsPage().ReloadSettings();
                            check(!LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<Label>().Any(label => label.Text == Messages.BLg()), Messages.BVo());
                            // These verifiers add to failures directly through ref, not through
                            // check.
                            LayoutVerifier2.CheckLabelRightEdge(form, ref failures); LayoutVerifier2.CheckOrderEvents(form, ref failures); LayoutVerifier2.CheckSettingsRoundTrip(ref failures); LayoutVerifier2.CheckPersistRoundTrip(form, ref failures); LayoutVerifier2.CheckButtonBottomAlignment(form, ref failures); LayoutVerifier2.CheckDialogFields(form, ref failures); LayoutVerifier2.CheckPasswordMask(form, ref failures);
                            // Returns before step++ and timer.Start, so no further tick runs.
                            form.ExitApplication(); return;
                        }
                        // Advances only after a step completes. A throw skips this line, and the
                        // catch ends the run instead.
                        step++; timer.Start();
                    } catch (Exception ex) { Console.WriteLine(Messages.BVP() + ex); failures++; form.ExitApplication(); }
                };
                // The timer starts only once the form is shown, so step 0 runs against a displayed
                // window. The printed line gives the actual size and device DPI.
                form.Shown += (_, __) => {
                    Console.WriteLine(Messages.BVH() + form.Width + Messages.dE() + form.Height + Messages.Bo() + Compat.DeviceDpi(form));
                    timer.Start();
                };
                // Blocks in the message loop. Every step runs on this thread through timer ticks
                // until ExitApplication is called.
                Application.Run(form);
            }
            // The result is 1 when any check or verifier failed or a step threw, and 0 otherwise.
            Console.WriteLine(Messages.BNg() + (failures == 0 ? Messages.GP() : Messages.Go())); return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Measures how many Layout events one deploy-page checkbox causes when turned on and then
        /// off, and fails if either count exceeds its limit.
        /// </summary>
        private static int RunToggleLayoutScenario() {
            int failures = 0;
            Action<bool, string, string> check = (ok, name, detail) => {
                Console.WriteLine(Messages.BvI() + name + Messages.ad() + (ok ? Messages.ae() : Messages.aE()) + detail);
                if (!ok) failures++;
            };
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 250 }) {
                int layouts = 0;
                var layoutCounts = new Dictionary<Control, int>();
                Action<Control> hook = null;
                var hooked = new HashSet<Control>();
                hook = root => {
                    // Unlike the default scenario's hook, this one also ignores a null control.
                    if (root == null || !hooked.Add(root)) return;
                    root.Layout += (s, args) => { layouts++; layoutCounts.TryGetValue(root, out var count); layoutCounts[root] = count + 1; };
                    root.ControlAdded += (s, args) => hook(args.Control);
                    foreach (Control child in root.Controls) hook(child);
                };
                // Times an action the same way as the default measure. It always lists the top
                // eight controls and returns the layout delta to the caller. A control without a
                // parent prints Messages.IG() in place of a parent type.
                Func<string, Action, int> measure = (name, action) => {
                    layoutCounts.Clear();
                    int startLayouts = layouts;
                    int startMeasures = Theme.LineMeasuresForDiagnostics;
                    int startCalls = Theme.CallsForDiagnostics;
                    var watch = Stopwatch.StartNew();
                    action();
                    double actionMs = watch.Elapsed.TotalMilliseconds;
                    form.Update();
                    watch.Stop();
                    int delta = layouts - startLayouts;
                    Console.WriteLine(Messages.Bvi() + name + Messages.BRL() + actionMs.ToString(Messages.FH()) + Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Messages.FH()) + Messages.BRg() + delta + Messages.BRK() + (Theme.LineMeasuresForDiagnostics - startMeasures) + Messages.BqP() + (Theme.CallsForDiagnostics - startCalls));
                    foreach (var pair in layoutCounts.OrderByDescending(entry => entry.Value).Take(8))
                        Console.WriteLine(Messages.BvJ() + name + Messages.CK() + pair.Key.GetType().Name + Messages.fU() + pair.Key.Name + Messages.BVi() + (pair.Key.Parent?.GetType().Name ?? Messages.IG()) + Messages.axR() + pair.Value);
                    return delta;
                };
                // Runs once. The finally always prints the verdict and exits, even after the early
                // return taken when the checkbox is missing.
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        // Hooked here, after the form is shown, so every control present at this
                        // point is counted from the first toggle on.
                        hook(form);
                        form.ShowSection(3);
                        // Lets queued work from the section switch run first, so it is not charged
                        // to the first toggle.
                        Application.DoEvents();
                        Console.WriteLine(Messages.Bvj() + Compat.DeviceDpi(form) + Messages.BGL() + form.Width + Messages.dE() + form.Height);
                        // Looks up the checkbox by name among all descendants of the deploy page.
                        CheckBox toggle = LayoutChecker.GetDescendants(form.DeployPage()).OfType<CheckBox>().FirstOrDefault(box => box.Name == Messages.BQA());
                        if (toggle == null) { Console.WriteLine(Messages.BvK()); failures++; return; }
                        // The order matters: the first measurement turns the box on and the second
                        // turns it back off.
                        int first = measure(Messages.Bvk(), () => toggle.Checked = true);
                        int second = measure(Messages.BvL(), () => toggle.Checked = false);
                        // The limits differ by direction: up to 2000 layouts for turning on and up
                        // to 480 for turning off. For example, 2100 and 300 give one failure.
                        check(first <= 2000, Messages.Bvl(), Messages.BvM() + first + Messages.Bvm());
                        check(second <= 480, Messages.BvN(), Messages.Bvn() + second + Messages.BvO());
                    } catch (Exception ex) { Console.WriteLine(Messages.Bvo() + ex.GetType().Name + Messages.ad() + ex.Message); failures++; }
                    finally { Console.WriteLine(Messages.BvP() + (failures == 0 ? Messages.GP() : Messages.Go())); form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Switches the logs page between its diagnostics and logs views twice and reports where
        /// Layout events come from. It fails only when the page is missing or a step throws.
        /// </summary>
        private static int RunLogsPageScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            int failures = 0;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 250 }) {
                int layouts = 0;
                // capture is true only inside measure, so stack walking happens only during
                // measured actions.
                bool capture = false;
                var sites = new Dictionary<string, int>();
                Action<Control> hook = null;
                var hooked = new HashSet<Control>();
                hook = root => {
                    if (root == null || !hooked.Add(root)) return;
                    root.Layout += (s, args) => {
                        layouts++;
                        if (!capture) return;
                        try {
                            // Frame 0 is this handler. Frames 1 to 5 form the key as type and
                            // method pairs, so Layout events raised along the same call path are
                            // counted together.
                            var frames = new StackTrace(false).GetFrames();
                            var sb = new StringBuilder();
                            for (int i = 1; i < frames.Length && i < 6; i++) sb.Append(frames[i].GetMethod().DeclaringType.Name).Append(Messages.jc()).Append(frames[i].GetMethod().Name).Append(Messages.Tl());
                            var key = sb.ToString();
                            // Counts per call-path key. Any failure while building the key, such
                            // as a method with no declaring type, is swallowed by the empty catch
                            // so diagnostics never interrupt layout.
                            sites.TryGetValue(key, out var count); sites[key] = count + 1;
                        } catch { }
                    };
                    root.ControlAdded += (s, args) => hook(args.Control);
                    foreach (Control child in root.Controls) hook(child);
                };
                // Turns capture on and clears sites, times the action and the Update that follows,
                // then prints the five most frequent call paths before the summary line.
                Action<string, Action> measure = (name, action) => {
                    capture = true;
                    sites.Clear();
                    int startLayouts = layouts;
                    int startMeasures = Theme.LineMeasuresForDiagnostics;
                    int startCalls = Theme.CallsForDiagnostics;
                    var watch = Stopwatch.StartNew();
                    action();
                    double actionMs = watch.Elapsed.TotalMilliseconds;
                    form.Update();
                    watch.Stop();
                    // Turned off once the action and Update are done. Later Layout events are
                    // still counted in layouts but are no longer given a call path.
                    capture = false;
                    foreach (var site in sites.OrderByDescending(entry => entry.Value).Take(5))
                        Console.WriteLine(Messages.Bvp() + name + Messages.axR() + site.Value + Messages.he() + site.Key);
                    Console.WriteLine(Messages.BvQ() + name + Messages.BRL() + actionMs.ToString(Messages.FH()) + Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Messages.FH()) + Messages.BRg() + (layouts - startLayouts) + Messages.BRK() + (Theme.LineMeasuresForDiagnostics - startMeasures) + Messages.BqP() + (Theme.CallsForDiagnostics - startCalls));
                };
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        // Hooked at tick time, so the whole tree that exists after Shown is
                        // counted.
                        hook(form);
                        var page = form.LogsPage();
                        Console.WriteLine(Messages.Bvq() + Compat.DeviceDpi(form) + Messages.BGL() + form.Width + Messages.dE() + form.Height);
                        // A missing page counts a failure. The return still runs the finally,
                        // which prints the verdict and exits.
                        if (page == null) { Console.WriteLine(Messages.BvR()); failures++; return; }
                        form.ShowSection(4);
                        Application.DoEvents();
                        // Each view is measured twice, so the first and second switch to the same
                        // view can be compared.
                        measure(Messages.Bvr(), () => page.ShowDiagnostics());
                        measure(Messages.BvS(), () => page.ShowLogs());
                        measure(Messages.Bvs(), () => page.ShowDiagnostics());
                        measure(Messages.BvT(), () => page.ShowLogs());
                    } catch (Exception ex) { Console.WriteLine(Messages.Bvt() + ex.GetType().Name + Messages.ad() + ex.Message); failures++; }
                    finally { Console.WriteLine(Messages.BvU() + (failures == 0 ? Messages.GP() : Messages.Go())); form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Clicks four buttons on the logs page and four on the symbols page, measures the layouts
        /// each click causes, and grades four of those samples against fixed limits.
        /// </summary>
        private static int RunButtonSamplesScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            int failures = 0;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 250 }) {
                int layouts = 0;
                // Maps each sample name to its layout delta. The finally reads four of these
                // entries to grade the run.
                var samples = new Dictionary<string, int>();
                bool capture = false;
                var sites = new Dictionary<string, int>();
                Action<Control> hook = null;
                var hooked = new HashSet<Control>();
                hook = root => {
                    if (root == null || !hooked.Add(root)) return;
                    root.Layout += (s, args) => {
                        layouts++;
                        if (capture) {
                            try {
                                var frames = new StackTrace(false).GetFrames();
                                var sb = new StringBuilder();
                                for (int i = 1; i < frames.Length && i < 6; i++) sb.Append(frames[i].GetMethod().DeclaringType.Name).Append(Messages.jc()).Append(frames[i].GetMethod().Name).Append(Messages.Tl());
                                var key = sb.ToString();
                                sites.TryGetValue(key, out var count); sites[key] = count + 1;
                            } catch { }
                        }
                    };
                    root.ControlAdded += (s, args) => hook(args.Control);
                    foreach (Control child in root.Controls) hook(child);
                };
                Action<string, Action> measure = (name, action) => {
                    capture = true;
                    sites.Clear();
                    int startLayouts = layouts;
                    int startMeasures = Theme.LineMeasuresForDiagnostics;
                    int startCalls = Theme.CallsForDiagnostics;
                    var watch = Stopwatch.StartNew();
                    action();
                    double actionMs = watch.Elapsed.TotalMilliseconds;
                    form.Update();
                    watch.Stop();
                    int delta = layouts - startLayouts;
                    // A later measurement with the same name overwrites the earlier value.
                    samples[name] = delta;
                    capture = false;
                    foreach (var site in sites.OrderByDescending(entry => entry.Value).Take(6))
                        Console.WriteLine(Messages.Bvu() + name + Messages.axR() + site.Value + Messages.he() + site.Key);
                    Console.WriteLine(Messages.BvV() + name + Messages.BRL() + actionMs.ToString(Messages.FH()) + Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Messages.FH()) + Messages.BRg() + delta + Messages.BRK() + (Theme.LineMeasuresForDiagnostics - startMeasures) + Messages.BqP() + (Theme.CallsForDiagnostics - startCalls));
                };
                // Picks the root by page name: Messages.Xd() selects the logs page and any other
                // name selects the symbols page. Only buttons whose text equals one of two fixed
                // strings qualify. The first visible one is clicked, or else the first found even
                // if hidden; no candidate at all counts a failure.
                Action<string, string> press = (pageName, buttonName) => {
                    Control root = pageName == Messages.Xd() ? (Control)form.LogsPage() : form.SymbolsPage();
                    var buttons = LayoutChecker.GetDescendants(root).OfType<Button>().Where(b => b.Text == Messages.aeR() || b.Text == Messages.mb()).ToArray();
                    // Prints how many candidates matched and the visibility of each, which shows
                    // which one was picked.
                    Console.WriteLine(Messages.Bvv() + buttonName + Messages.BvW() + buttons.Length + Messages.au() + string.Join(Messages.BE(), buttons.Select(b => b.Visible)));
                    Button btn = buttons.FirstOrDefault(b => b.Visible) ?? buttons.FirstOrDefault();
                    if (btn == null) { Console.WriteLine(Messages.Bvv() + buttonName + Messages.Bvw()); failures++; return; }
                    measure(buttonName, () => btn.PerformClick());
                };
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        hook(form);
                        Console.WriteLine(Messages.BvX() + Compat.DeviceDpi(form) + Messages.BGL() + form.Width + Messages.dE() + form.Height);
                        form.ShowSection(4);
                        Application.DoEvents();
                        // Switches the logs page to diagnostics and pumps messages before the
                        // first press, so that switch is not charged to the press.
                        form.LogsPage().ShowDiagnostics();
                        Application.DoEvents();
                        // All four logs-page presses use the same candidate search, so each one
                        // clicks whichever matching button comes first at that moment.
                        press(Messages.Xd(), Messages.Bvx());
                        press(Messages.Xd(), Messages.BvY());
                        press(Messages.Xd(), Messages.Bvy());
                        press(Messages.Xd(), Messages.BvZ());
                        // Switches to section 2 and pumps messages before the symbols-page
                        // presses, so the switch is not charged to them.
                        form.ShowSection(2);
                        Application.DoEvents();
                        press(Messages.Bvz(), Messages.BWA());
                        press(Messages.Bvz(), Messages.BWa());
                        press(Messages.Bvz(), Messages.BWB());
                        press(Messages.Bvz(), Messages.BWb());
                        Console.WriteLine(Messages.BWC());
                    } catch (Exception ex) { Console.WriteLine(Messages.BWc() + ex.GetType().Name + Messages.ad() + ex.Message); failures++; }
                    finally {
                        // A sample is missing when its press found no button or an earlier press
                        // threw. A missing sample reads as -1 and skips its limit below.
                        int firstLogs = samples.ContainsKey(Messages.Bvx()) ? samples[Messages.Bvx()] : -1;
                        int firstMapping = samples.ContainsKey(Messages.BWA()) ? samples[Messages.BWA()] : -1;
                        int secondLogs = samples.ContainsKey(Messages.Bvy()) ? samples[Messages.Bvy()] : -1;
                        int secondMapping = samples.ContainsKey(Messages.BWB()) ? samples[Messages.BWB()] : -1;
                        Console.WriteLine(Messages.BWD() + firstLogs + Messages.BWd() + firstMapping + Messages.BWE());
                        // The limits in layouts are: first logs press 115, first mapping press 58,
                        // second logs press 88, second mapping press 62. For example, a first logs
                        // press of 120 adds one failure, while -1 adds none.
                        if (firstLogs >= 0 && firstLogs > 115) failures++;
                        if (firstMapping >= 0 && firstMapping > 58) failures++;
                        if (secondLogs >= 0 && secondLogs > 88) failures++;
                        if (secondMapping >= 0 && secondMapping > 62) failures++;
                        Console.WriteLine(Messages.BWe() + (failures == 0 ? Messages.GP() : Messages.Go()));
                        // Exits here whatever the outcome, so the run ends after one tick.
                        form.ExitApplication();
                    }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Clicks or toggles every visible, enabled button and checkbox on one page whose text
        /// starts with either of two prefixes, and prints call counts and timings for each target.
        /// It never grades and always returns 0.
        /// </summary>
        private static int RunControlClickScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            // When these variables are unset, both fall back to values from Messages.
            string page = Environment.GetEnvironmentVariable(Messages.BNH()) ?? Messages.aG();
            string filter = Environment.GetEnvironmentVariable(Messages.BNh()) ?? Messages.c();
            // Only the value Messages.aH() selects section 4; any other value, including the
            // default, selects section 3.
            int pageIndex = page == Messages.aH() ? 4 : 3;
            Console.WriteLine(Messages.BNI() + page);
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 300 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(pageIndex);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        // Section 4 pairs with the logs page and section 3 with the deploy page,
                        // matching pageIndex.
                        Control root = pageIndex != 3 ? (Control)form.LogsPage() : form.DeployPage();
                        string[] allow = { Messages.BRw(), Messages.BSS() };
                        // Null text is treated as Messages.c() in both text filters. The second
                        // filter applies only when filter has length, and then requires the text
                        // to contain it.
                        Control[] targets = LayoutChecker.GetDescendants(root)
                            .Where(c => (c is Button || c is CheckBox) && c.Visible && c.Enabled)
                            .Where(c => allow.Any(prefix => (c.Text ?? Messages.c()).StartsWith(prefix, StringComparison.Ordinal)))
                            .Where(c => filter.Length == 0 || (c.Text ?? Messages.c()).Contains(filter))
                            .ToArray();
                        // The target list is fixed before any click, so controls that appear or
                        // hide during the loop are not revisited.
                        Console.WriteLine(Messages.BWF() + targets.Length);
                        foreach (Control target in targets) {
                            string label = (target.Text ?? Messages.c()).Trim();
                            // Labels longer than 28 characters are cut to their first 28 for the
                            // report.
                            if (label.Length > 28) label = label.Substring(0, 28);
                            int startCalls = Theme.CallsForDiagnostics;
                            var clickWatch = Stopwatch.StartNew();
                            // Set just before the click and cleared after the render pump.
                            Theme.QuietDialogsForDiagnostics = true;
                            try {
                                // A checkbox is flipped rather than clicked. A target that throws
                                // is reported and skipped without a timing line.
                                if (target is CheckBox box) box.Checked = !box.Checked;
                                else if (target is Button button) button.PerformClick();
                            } catch (Exception ex) {
                                Console.WriteLine(Messages.BWf() + label + Messages.BWG() + ex.GetType().Name);
                                continue;
                            }
                            // clickMs covers the handler itself, settleMs the first message pump
                            // after it, and renderMs a second pump. totalMs adds only click and
                            // settle: a 12 ms click, 30 ms settle and 8 ms render report a total
                            // of 42.
                            long clickMs = clickWatch.ElapsedMilliseconds;
                            var settleWatch = Stopwatch.StartNew();
                            Application.DoEvents();
                            long settleMs = settleWatch.ElapsedMilliseconds;
                            long totalMs = clickMs + settleMs;
                            var renderWatch = Stopwatch.StartNew();
                            Application.DoEvents();
                            long renderMs = renderWatch.ElapsedMilliseconds;
                            Theme.QuietDialogsForDiagnostics = false;
                            // Theme calls made during this target. The report marks a target
                            // differently when it made any call.
                            int calls = Theme.CallsForDiagnostics - startCalls;
                            Console.WriteLine(Messages.BWg() + (calls > 0 ? Messages.BWh() : Messages.BWH()) + Messages.BWI() + calls + Messages.BWi() + clickMs + Messages.BWJ() + settleMs + Messages.BWj() + renderMs + Messages.BWK() + totalMs + Messages.vo() + renderMs + Messages.Bqj() + target.GetType().Name + Messages.eR() + label + Messages.cd());
                        }
                        Console.WriteLine(Messages.BWk() + targets.Length);
                    } catch (Exception ex) { Console.WriteLine(Messages.BWL() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the first visible deploy-page button whose name starts with Messages.@do(), lets
        /// layout settle, and saves the form's client area to the file named by Messages.BWM().
        /// </summary>
        private static int RunScreenshotScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 400 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        // SyncSectionLayout runs between two message pumps, so the section is laid
                        // out before the button is searched for.
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        // Matches the name prefix with ordinal comparison and requires the button
                        // to be visible. Several scenarios below use the same search.
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && b.Visible);
                        // With no such button nothing is saved. The return still reaches the
                        // finally, which exits.
                        if (button == null) { Console.WriteLine(Messages.BWl()); return; }
                        button.PerformClick();
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        int width = form.ClientSize.Width;
                        int height = form.ClientSize.Height;
                        // The bitmap takes the client size. DrawToBitmap renders the form into it
                        // rather than copying from the screen, and the bitmap is disposed after
                        // Save.
                        using (var bitmap = new Bitmap(width, height)) {
                            form.DrawToBitmap(bitmap, new Rectangle(0, 0, width, height));
                            bitmap.Save(Messages.BWM());
                        }
                        Console.WriteLine(Messages.BWm() + width + Messages.dE() + height);
                    } catch (Exception ex) { Console.WriteLine(Messages.BWN() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the same deploy-page button twice and prints, for each pass, the click time, the
        /// time including the repaint, and how many relayouts the deploy page counted.
        /// </summary>
        private static int RunRepeatTimingScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 350 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && b.Visible);
                        if (button == null) { Console.WriteLine(Messages.BWn()); form.ExitApplication(); return; }
                        for (int pass = 1; pass <= 2; pass++) {
                            // The snapshot is taken per pass, so each line reports only that
                            // pass's relayouts.
                            long relayoutsBefore = form.DeployPage().GetRelayoutCount();
                            var watch = Stopwatch.StartNew();
                            button.PerformClick();
                            // clickMs excludes form.Update; the second printed time includes it.
                            double clickMs = watch.Elapsed.TotalMilliseconds;
                            form.Update();
                            watch.Stop();
                            Console.WriteLine(Messages.BWO() + pass + Messages.BRL() + clickMs.ToString(Messages.BRf()) + Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Messages.BRf()) + Messages.BWo() + (form.DeployPage().GetRelayoutCount() - relayoutsBefore) + Messages.apo() + button.Text);
                            // Pumps leftover messages after the report. The next pass takes its
                            // snapshot after this, so work done here belongs to neither pass's
                            // count.
                            Application.DoEvents();
                        }
                    } catch (Exception ex) { Console.WriteLine(Messages.BWP() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the deploy-page button named Messages.BQb(). 700 ms later it saves the client
        /// area of the most recent visible modal form to the file named by Messages.BWR() and
        /// closes that form.
        /// </summary>
        private static int RunDialogScreenshotScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 350 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name == Messages.BQb());
                        if (button == null) { Console.WriteLine(Messages.BWp()); form.ExitApplication(); return; }
                        // Cleared before the click, the opposite of the click-sweep scenario,
                        // which sets it around its clicks.
                        Theme.QuietDialogsForDiagnostics = false;
                        // The capture timer is started before PerformClick. If the click opens a
                        // modal dialog, that dialog's message loop still dispatches timer ticks,
                        // so the capture runs while PerformClick has not yet returned.
                        var open = new System.Windows.Forms.Timer { Interval = 700 };
                        open.Tick += (s2, args2) => {
                            open.Stop();
                            // LastOrDefault takes the most recently opened modal, visible form in
                            // OpenForms. If there is none, it prints a message and leaves exiting
                            // to the outer finally.
                            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                            if (dialog == null) { Console.WriteLine(Messages.BWq()); return; }
                            using (var bitmap = new Bitmap(dialog.ClientSize.Width, dialog.ClientSize.Height)) {
                                dialog.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                                bitmap.Save(Messages.BWR());
                            }
                            Console.WriteLine(Messages.BWr() + dialog.ClientSize);
                            dialog.Close();
                        };
                        open.Start();
                        button.PerformClick();
                    } catch (Exception ex) { Console.WriteLine(Messages.BWQ() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the button named Messages.BQb() three times and closes any visible modal form
        /// left after each click. It prints the click time and the time including that lookup.
        /// </summary>
        private static int RunDialogTimingScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 350 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name == Messages.BQb());
                        if (button == null) { Console.WriteLine(Messages.BWS()); form.ExitApplication(); return; }
                        for (int pass = 1; pass <= 3; pass++) {
                            var watch = Stopwatch.StartNew();
                            button.PerformClick();
                            double clickMs = watch.Elapsed.TotalMilliseconds;
                            // The search runs after PerformClick returns. Closing the form and
                            // pumping messages come after the watch stops, so only the click and
                            // the lookup are timed.
                            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                            watch.Stop();
                            if (dialog != null) dialog.Close();
                            Application.DoEvents();
                            Console.WriteLine(Messages.BWs() + pass + Messages.BWT() + clickMs.ToString(Messages.BRf()) + Messages.BWt() + watch.Elapsed.TotalMilliseconds.ToString(Messages.BRf()));
                        }
                    } catch (Exception ex) { Console.WriteLine(Messages.BWU() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the prefixed deploy-page button if one is present. After a further 700 ms it
        /// brings the form to the front and copies its screen area into the file named by
        /// Messages.BWV(), so this screenshot holds actual screen pixels.
        /// </summary>
        private static int RunScheduledScreenshotScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 450 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && b.Visible);
                        // A missing button is not an error here; the screenshot is taken either
                        // way.
                        if (button != null) {
                            button.PerformClick();
                            Application.DoEvents();
                        }
                        // The exit happens inside this second timer's tick, not in the current
                        // tick, so the form stays open until the capture.
                        var activationTimer = new System.Windows.Forms.Timer { Interval = 700 };
                        activationTimer.Tick += (s2, args2) => {
                            activationTimer.Stop();
                            try {
                                try {
                                    // Raising the form, pinning it on top, then pumping and
                                    // waiting 350 ms gives it time to repaint over other windows,
                                    // because CopyFromScreen copies whatever is on screen within
                                    // those bounds. Failures here are ignored so the capture is
                                    // still attempted.
                                    form.Activate();
                                    form.TopMost = true;
                                    form.BringToFront();
                                    Application.DoEvents();
                                    Thread.Sleep(350);
                                    Application.DoEvents();
                                } catch { }
                                // Bounds includes the window frame, so the capture is the whole
                                // window, not only the client area.
                                Rectangle bounds = form.Bounds;
                                using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) {
                                    using (var graphics = Graphics.FromImage(bitmap)) {
                                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                                        bitmap.Save(Messages.BWV());
                                    }
                                }
                                // TopMost is reset after saving; a failure while doing so is
                                // ignored.
                                try { form.TopMost = false; } catch { }
                                Console.WriteLine(Messages.BWv() + bounds);
                            } catch (Exception ex) { Console.WriteLine(Messages.BWu() + ex.Message); }
                            finally { form.ExitApplication(); }
                        };
                        // If anything before this point throws, the catch below exits at once,
                        // since no capture timer will run.
                        activationTimer.Start();
                    } catch (Exception ex) { Console.WriteLine(Messages.BWu() + ex.Message); form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Clicks the prefixed deploy-page button three times and keeps pumping messages after each
        /// click for a settle window, to see when layout stops. A pass fails on scroll-range or
        /// style changes, on relayouts, or on a scroll style or horizontal overflow left on the
        /// panel. The run also fails if the first pass has over four times the layouts of the
        /// second.
        /// </summary>
        private static int RunSettleScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            int settleMs = 1000;
            // The settle window in ms comes from an environment variable, clamped to 0..3000.
            // "5000" gives 3000, "-20" gives 0, and an unparsable value throws and falls back to
            // 1000.
            try { string raw = Environment.GetEnvironmentVariable(Messages.BNi()); if (!string.IsNullOrWhiteSpace(raw)) settleMs = Math.Max(0, Math.Min(3000, int.Parse(raw))); } catch { settleMs = 1000; }
            int failures = 0;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 400 }) {
                form.StartPosition = FormStartPosition.Manual; form.Location = LayoutChecks.GetStartupLocation(40, 40);
                // The default size is a DPI-scaled 1072x750.
                var sz = new Size(Theme.ScaleForDpi(1072), Theme.ScaleForDpi(750));
                try {
                    string raw = Environment.GetEnvironmentVariable(Messages.BNJ());
                    // A "WxH" value replaces it only when there are exactly two parts and both
                    // parse. There is no range check here, and a parse error leaves the default.
                    if (!string.IsNullOrWhiteSpace(raw)) { var parts = raw.ToLowerInvariant().Split('x'); if (parts.Length == 2) sz = new Size(int.Parse(parts[0]), int.Parse(parts[1])); }
                } catch { }
                // MinimumSize is zeroed so that small requested sizes are not raised to the form's
                // minimum. sz is applied here as the outer size and again later as the client
                // size.
                form.MinimumSize = new Size(0, 0); form.Size = sz;
                int layouts = 0; var perControl = new Dictionary<Control, int>();
                Action<Control> hook = null; var hooked = new HashSet<Control>();
                // The same recursive, idempotent hook as above, with per-control counts kept in
                // perControl.
                hook = root => { if (root == null || !hooked.Add(root)) return; root.Layout += (s, args) => { layouts++; perControl.TryGetValue(root, out var count); perControl[root] = count + 1; }; root.ControlAdded += (s, args) => hook(args.Control); foreach (Control child in root.Controls) hook(child); };
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        // Hooked inside the tick, before the section switch, so every later layout
                        // is counted.
                        hook(form);
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.MinimumSize = new Size(0, 0);
                        try {
                            // Setting ClientSize makes sz the inner area. An exception here is
                            // ignored, and the outer size set earlier stays.
                            form.ClientSize = sz;
                        } catch { }
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        // Forty rounds of pumping with 10 ms sleeps, at least 400 ms, let deferred
                        // work from the resize and sync finish before the first measured click.
                        for (int warm = 0; warm < 40; warm++) { Application.DoEvents(); Thread.Sleep(10); }
                        // Prints the DPI, the outer, client and deploy-page sizes, and the scroll
                        // panel's client size, or Messages.IG() when section 3's host has no
                        // panel.
                        Console.WriteLine(Messages.BVp() + Compat.DeviceDpi(form) + Messages.BGL() + form.Width + Messages.dE() + form.Height + Messages.fP() + form.ClientSize + Messages.BVQ() + form.DeployPage().ClientSize + Messages.BVq() + (FindScrollPanel(form.GetSectionHost(3)) == null ? Messages.IG() : FindScrollPanel(form.GetSectionHost(3)).ClientSize.ToString()));
                        // Search order: section 3's host, then the deploy page, then the whole
                        // form when it has any controls. FindScrollPanel returns null for a null
                        // root, so panel can end up null.
                        ScrollBarHidingPanel panel = FindScrollPanel(form.GetSectionHost(3)) ?? FindScrollPanel(form.DeployPage()) ?? FindScrollPanel(form.Controls.Count > 0 ? form : null);
                        Console.WriteLine(Messages.BVR() + (panel == null ? Messages.Eq() : Messages.BVr() + panel.GetType().Name + Messages.fP() + panel.ClientSize + Messages.fY() + panel.AutoScrollMinSize));
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && b.Visible);
                        // Without the button the run counts a failure and exits.
                        if (button == null) { Console.WriteLine(Messages.BVS()); failures++; form.ExitApplication(); return; }
                        // Holds pass 1's layout delta for the comparison made at pass 2.
                        int firstLayouts = 0;
                        for (int pass = 1; pass <= 3; pass++) {
                            perControl.Clear();
                            // Panel counters and the diagnostic event list are reset right before
                            // the click, so every count below belongs to this pass.
                            if (panel != null) { panel.ResetRangeTracking(); panel.ResetStyleCounter(); }
                            // A snapshot of the section sync counter, used to report how many
                            // section syncs the click caused.
                            int syncBefore = form.SectionSyncCountForDiagnostics;
                            perControl.Clear();
                            int layoutsBefore = layouts;
                            if (panel != null) { panel.ResetRangeTracking(); panel.ResetStyleCounter(); }
                            int relayoutsBefore = form.DeployPage().GetRelayoutCount();
                            // DiagEvents is always accessed under its own lock here, both when
                            // cleared and when copied.
                            lock (SetupPanel.DiagEvents) SetupPanel.DiagEvents.Clear();
                            var watch = Stopwatch.StartNew();
                            button.PerformClick();
                            double clickMs = watch.Elapsed.TotalMilliseconds;
                            // lastLayoutMs is the time of the last poll that saw new layouts.
                            // quietMs is the first poll at least 200 ms after that with none new.
                            // Both stay -1 when no such moment occurs.
                            double lastLayoutMs = -1d;
                            double quietMs = -1d;
                            // Buckets are by time since the click started: under 100, 300, 600,
                            // 1000 and 1500 ms, and the rest.
                            int[] buckets = new int[6];
                            // seen starts at the count before the click, so layouts raised inside
                            // PerformClick are recorded at the first poll.
                            int seen = layoutsBefore;
                            // Polls every 5 ms plus pump time until settleMs has passed since the
                            // click began. With settleMs 0 the loop does not run and only the
                            // counts are printed.
                            while (watch.Elapsed.TotalMilliseconds < settleMs) {
                                Application.DoEvents();
                                Thread.Sleep(5);
                                double nowMs = watch.Elapsed.TotalMilliseconds;
                                if (layouts != seen) {
                                    int added = layouts - seen;
                                    seen = layouts;
                                    // For example, new layouts seen at 450 ms go to bucket 2 (300
                                    // to 600 ms). Buckets above 3 fill only when the window, or a
                                    // slow final poll, reaches past 1000 ms.
                                    int bucket = nowMs < 100d ? 0 : nowMs < 300d ? 1 : nowMs < 600d ? 2 : nowMs < 1000d ? 3 : nowMs < 1500d ? 4 : 5;
                                    buckets[bucket] += added;
                                    lastLayoutMs = nowMs;
                                    // New layouts reset quietMs, so a later quiet period is
                                    // measured again from the newest layout.
                                    quietMs = -1d;
                                } else if (lastLayoutMs >= 0d && quietMs < 0d && nowMs - lastLayoutMs >= 200d) {
                                    // Example: the last layouts came at 320 ms and polls at 515
                                    // and 525 ms see none new. 515 is under 200 ms later, so
                                    // quietMs becomes 525.
                                    quietMs = nowMs;
                                }
                            }
                            watch.Stop();
                            int layoutDelta = layouts - layoutsBefore;
                            // -1 marks counts that could not be read because no scroll panel was
                            // found.
                            int rangeChanges = panel == null ? -1 : panel.GetRangeChangeCount();
                            int styleChanges = panel == null ? -1 : panel.GetStyleChangeCount();
                            // Relayouts are the change in the deploy page's own counter since the
                            // snapshot taken before the click.
                            int relayouts = form.DeployPage().GetRelayoutCount() - relayoutsBefore;
                            Console.WriteLine(Messages.BVs() + pass + Messages.BRL() + clickMs.ToString(Messages.BRf()) + Messages.BRg() + layoutDelta + Messages.BVT() + lastLayoutMs.ToString(Messages.BVt()) + Messages.BVU() + (quietMs < 0d ? Messages.BVu() : quietMs.ToString(Messages.BVt())) + Messages.BVV() + rangeChanges + Messages.BVv() + styleChanges + Messages.BqP() + relayouts + Messages.apo() + button.Text);
                            // The reason is printed only when the pass had relayouts.
                            if (relayouts > 0) Console.WriteLine(Messages.BVW() + pass + Messages.CK() + form.DeployPage().LastRelayoutReasonForDiagnostics);
                            Console.WriteLine(Messages.BVw() + pass + Messages.CK() + form.DeployPage().LastResizeForDiagnostics);
                            Console.WriteLine(Messages.BVX() + pass + Messages.BVx() + buckets[0] + Messages.BVY() + buckets[1] + Messages.BVy() + buckets[2] + Messages.BVZ() + buckets[3] + Messages.BVz() + buckets[4] + Messages.BvA() + buckets[5]);
                            Console.WriteLine(Messages.Bva() + pass + Messages.BvB() + (form.SectionSyncCountForDiagnostics - syncBefore) + Messages.aPC() + form.LastSectionSyncReasonForDiagnostics);
                            Console.WriteLine(Messages.Bvb() + pass + Messages.BvC() + panel.GetStyleChangeCount() + Messages.Bvc() + panel.IsScrollStyleSet() + Messages.BvD() + panel.HorizontalOverflow());
                            // Only pass 1 prints the events. They are copied under the lock first,
                            // so printing does not hold it.
                            if (pass == 1) {
                                Console.WriteLine(Messages.Bvd());
                                string[] events;
                                lock (SetupPanel.DiagEvents) events = SetupPanel.DiagEvents.ToArray();
                                foreach (string diagEvent in events) Console.WriteLine(Messages.Qo() + diagEvent);
                                lock (SetupPanel.DiagEvents) SetupPanel.DiagEvents.Clear();
                            }
                            foreach (var pair in perControl.OrderByDescending(entry => entry.Value).Take(6))
                                Console.WriteLine(Messages.BvE() + pass + Messages.CK() + pair.Key.GetType().Name + Messages.fU() + pair.Key.Name + Messages.BVi() + (pair.Key.Parent?.GetType().Name ?? Messages.IG()) + Messages.axR() + pair.Value);
                            // Per-pass limits: more than one scroll-range change, any style
                            // change, any relayout, or a panel left with the scroll style or
                            // horizontal overflow each add one failure, so one pass can add
                            // several.
                            if (rangeChanges > 1) failures++;
                            if (styleChanges > 0) failures++;
                            if (relayouts > 0) failures++;
                            if (panel != null && (panel.IsScrollStyleSet() || panel.HorizontalOverflow() > 0)) failures++;
                            // Pass 2 fails when pass 1 had more than four times its layouts and
                            // both counts are positive. 90 against 20 fails since 90 > 80, while
                            // 80 against 20 passes. Pass 3 is reported but not compared.
                            if (pass == 1) firstLayouts = layoutDelta;
                            else if (pass == 2 && firstLayouts > 0 && layoutDelta > 0 && firstLayouts > layoutDelta * 4) failures++;
                        }
                    } catch (Exception ex) { Console.WriteLine(Messages.Bve() + ex.GetType().Name + Messages.ad() + ex.Message); failures++; }
                    finally { Console.WriteLine(Messages.BvF() + (failures == 0 ? Messages.GP() : Messages.Go())); form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return failures != 0 ? 1 : 0;
        }

        /// <summary>
        /// Returns root itself when it is a ScrollBarHidingPanel, visible or not. Otherwise it
        /// returns the first visible descendant of that type in the order
        /// LayoutChecker.GetDescendants yields them. It returns null for a null root or when
        /// nothing matches.
        /// </summary>
        private static ScrollBarHidingPanel FindScrollPanel(Control root) { if (root == null) return null; if (root is ScrollBarHidingPanel self) return self; foreach (Control child in LayoutChecker.GetDescendants(root)) if (child is ScrollBarHidingPanel panel && panel.Visible) return panel; return null; }

        /// <summary>
        /// Clicks the prefixed deploy-page button ten times and after each click checks that a
        /// named flow panel and the visible tables with another prefix agree. It prints the
        /// mismatch count and always returns 0.
        /// </summary>
        private static int RunRepeatClickScenario() {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); MainForm.HeadlessMode = false;
            using (var form = new MainForm()) using (var timer = new System.Windows.Forms.Timer { Interval = 400 }) {
                timer.Tick += (_, __) => {
                    timer.Stop();
                    try {
                        form.ShowSection(3);
                        Application.DoEvents();
                        form.SyncSectionLayout();
                        Application.DoEvents();
                        Button button = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().FirstOrDefault(b => b.Name != null && b.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && b.Visible);
                        if (button == null) { Console.WriteLine(Messages.Bvf()); form.ExitApplication(); return; }
                        int mismatches = 0;
                        for (int pass = 1; pass <= 10; pass++) {
                            button.PerformClick();
                            Application.DoEvents();
                            // Values of -1 mark a control that was not found.
                            bool visible = false;
                            int flowHeight = -1;
                            int tables = -1;
                            int hostHeight = -1;
                            // Controls are looked up again after every click, so a panel that the
                            // click recreates is still found.
                            FlowLayoutPanel flow = LayoutChecker.GetDescendants(form.DeployPage()).OfType<FlowLayoutPanel>().FirstOrDefault(f => f.Name != null && f.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal));
                            if (flow != null) flowHeight = flow.Height;
                            visible = flow != null && flow.Visible;
                            // Counts visible tables whose names start with Messages.dj(), at any
                            // depth.
                            tables = LayoutChecker.GetDescendants(form.DeployPage()).OfType<TableLayoutPanel>().Where(t => t.Name != null && t.Name.StartsWith(Messages.dj(), StringComparison.Ordinal)).ToArray().Count(t => t.Visible);
                            TableLayoutPanel table = LayoutChecker.GetDescendants(form.DeployPage()).OfType<TableLayoutPanel>().FirstOrDefault(t => t.Name != null && t.Name.StartsWith(Messages.BQG(), StringComparison.Ordinal));
                            // hostHeight is the height of the parent of the first table whose name
                            // starts with Messages.BQG().
                            if (table != null && table.Parent != null) hostHeight = table.Parent.Height;
                            // Consistent means either a visible flow taller than a DPI-scaled 20
                            // with at least one visible table, or a hidden or missing flow with no
                            // visible tables. A visible flow no taller than that, or a hidden flow
                            // with a table shown, counts as a mismatch.
                            bool consistent = visible ? flowHeight > Theme.ScaleForDpi(20) && tables > 0 : tables == 0;
                            if (!consistent) mismatches++;
                            Console.WriteLine(Messages.BvG() + pass + Messages.Bw() + visible + Messages.dL() + flowHeight + Messages.dV() + tables + Messages.dl() + hostHeight + Messages.Bvg() + consistent);
                        }
                        Console.WriteLine(Messages.BvH() + mismatches);
                        // An eleventh click follows the ten passes and is not checked.
                        button.PerformClick();
                    } catch (Exception ex) { Console.WriteLine(Messages.Bvh() + ex.Message); }
                    finally { form.ExitApplication(); }
                };
                form.Shown += (_, __) => timer.Start();
                Application.Run(form);
            }
            return 0;
        }

        /// <summary>
        /// Depth-first search that returns root itself if it is an EntryGrid. Otherwise it returns
        /// the first match found by walking children in Controls order, finishing each subtree
        /// before the next, or null when there is none. root must not be null, since its Controls
        /// are read.
        /// </summary>
        internal static EntryGrid FindEntryGrid(Control root) {
            if (root is EntryGrid grid) return grid;
            foreach (Control child in root.Controls) {
                EntryGrid found = FindEntryGrid(child);
                if (found != null) return found;
            }
            return null;
        }
    }
}
