/*
 * Runs a scripted, timer-driven layout audit against the application's MainForm. The form is
 * shown, then a WinForms timer advances a step counter through theme setup, section switches,
 * adding a row, toggling advanced mode and reloading; most actions are timed, and their layout,
 * text-measure and relayout counters are compared with limits. RunContext holds the state every
 * class shares, including the failure count that ReportCheck raises and per-control layout counts
 * fed by Layout handlers hooked across the control tree. RunMeasuredStep runs an action, then
 * posts a continuation that reads the counter deltas and calls a completion callback, which
 * usually restarts the timer. The sequence ends in RunAllChecks, as does any exception caught in a
 * step or callback, and Main then returns 0 or 1 by the failure count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using Licensing;

namespace LayoutAudit;

static class Program
{
    /// <summary>
    /// Win32 BM_CLICK message; sent through SendMessage it makes a button or check box act as if
    /// clicked, and its handlers run before the call returns.
    /// </summary>
    private const int BmClick = 245;
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    internal static int Main()
    {
        // One context object is shared by the runner, the controller and every step helper, so
        // counters and snapshots persist across timer ticks.
        var context = new RunContext();

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        MainForm.HeadlessMode = false;

        // The output folder comes from an environment variable; when it is unset or empty,
        // SaveScreenshot writes nothing.
        context.output = Environment.GetEnvironmentVariable(Resources.Messages.Gp());
        // Dark mode is chosen unless the variable equals, by ordinal comparison, the text returned
        // by Gq.
        context.dark = Environment.GetEnvironmentVariable(Resources.Messages.GQ()) != Resources.Messages.Gq();
        // The cached bytes and the current theme are captured before the form changes anything, so
        // both can be put back at the end.
        context.themePref = LayoutChecks.LoadCachedBytes();
        context.originalTheme = Theme.IsDarkMode();
        context.failures = 0;
        context.step = 0;
        context.layouts = 0;
        context.layoutCounts = new();
        context.hooked = new();
        context.entriesBefore = new();

        var runner = new ScenarioRunner { Context = context };
        using (var form = new MainForm())
        {
            runner.form = form;
            var controller = new StepController { runner = runner };
            // The timer starts at 250 ms; step 1 lowers it to 50 ms while polling and sets it back
            // before moving on.
            using (var timer = new System.Windows.Forms.Timer { Interval = 250 })
            {
                controller.timer = timer;
                // A fixed on-screen position and TopMost keep the form unobscured, which
                // CopyFromScreen in SaveScreenshot depends on.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = LayoutChecks.GetStartupLocation(20, 20);
                form.TopMost = true;
                // Hooking before the form is shown means layouts during the first display are
                // already counted.
                context.HookLayoutTree(form);
                // The timer is started only once the form is shown, so step 0 never runs against a
                // hidden form.
                form.Shown += controller.OnFormShown;
                timer.Tick += controller.OnTick;

                // The finally block restores the cached bytes even when the message loop ends by
                // an exception.
                try
                {
                    Application.Run(form);
                }
                finally
                {
                    LayoutChecks.SaveCachedBytes(context.themePref);
                }
            }
        }

        // The verdict text and the process exit code both come from the failure count: zero
        // failures gives exit code 0, anything else gives 1.
        Console.WriteLine(Resources.Messages.GR() + (context.failures == 0 ? Resources.Messages.GP() : Resources.Messages.Go()));
        return context.failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Compares the entries saved after the first display with a fresh read, field by field at
    /// matching indexes. Only the first before.Count entries are checked, so a reload holding extra
    /// rows still matches; for example 3 saved entries against 4 read back compares indexes 0 to 2.
    /// An empty before list matches anything.
    /// </summary>
    internal static bool EntriesMatch(IReadOnlyList<VolumeRule> before, IReadOnlyList<VolumeRule> reloaded)
    {
        // Fewer entries than saved means at least one was lost, which fails before any index is
        // read.
        if (reloaded.Count < before.Count)
        {
            return false;
        }

        for (var i = 0; i < before.Count; i++)
        {
            var expected = before[i];
            var actual = reloaded[i];
            if (expected.Enabled != actual.Enabled ||
                expected.Atas != actual.Atas ||
                expected.Infix != actual.Infix ||
                expected.Ratio != actual.Ratio ||
                expected.Suffix != actual.Suffix ||
                expected.Note != actual.Note)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Walks the tree depth-first, counting every control, tracking the deepest level reached (the
    /// root is depth 0) and tallying controls by runtime type name. The struct is passed by ref so
    /// the counters accumulate across recursive calls; the dictionary inside it is one shared
    /// instance.
    /// </summary>
    private static void CollectTreeStats(Control control, int depth, ref TreeStats stats)
    {
        stats.nodes++;
        stats.depth = Math.Max(stats.depth, depth);
        var type = control.GetType().Name;
        // TryGetValue leaves n at 0 for a type not yet seen, so the first control of a type stores
        // 1.
        stats.byType.TryGetValue(type, out var n);
        stats.byType[type] = n + 1;

        foreach (Control child in control.Controls)
        {
            CollectTreeStats(child, depth + 1, ref stats);
        }
    }

    /// <summary>
    /// Reads a non-public instance field by name through reflection, looked up on the owner's
    /// runtime type. A null owner, a missing field or a value that is not a Control all give null,
    /// which MeasureLayoutTimings treats as a target to skip.
    /// </summary>
    internal static Control FindControlField(object owner, string name)
    {
        return owner?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(owner) as Control;
    }

    /// <summary>
    /// Mutable state shared by every step: the settings read in Main, the running failure count,
    /// the step counter, the global and per-control layout counts, the set of controls already
    /// hooked and the entries saved after the first display.
    /// </summary>
    private sealed class RunContext
    {
        public string output;
        public bool dark;
        public byte[] themePref;
        public bool originalTheme;
        public int failures;
        public int step;
        public int layouts;
        public Dictionary<Control, int> layoutCounts;
        public HashSet<Control> hooked;
        public List<VolumeRule> entriesBefore;

        /// <summary>
        /// Prints one check line with its pass or fail marker and detail, and counts a failure when
        /// it did not pass.
        /// </summary>
        internal void ReportCheck(bool passed, string name, string detail)
        {
            Console.WriteLine(Resources.Messages.BQu() + name + Resources.Messages.ad() + (passed ? Resources.Messages.ae() : Resources.Messages.aE()) + detail);
            if (!passed)
            {
                failures++;
            }
        }

        /// <summary>
        /// Layout handler attached to every hooked control; it raises the global counter and the
        /// count for the sender, which RunMeasuredStep clears and reads around each action.
        /// </summary>
        internal void LayoutState(object sender, LayoutEventArgs e)
        {
            var root = (Control)sender;
            layouts++;
            layoutCounts.TryGetValue(root, out var n);
            layoutCounts[root] = n + 1;
        }

        /// <summary>
        /// Subscribes a control and all its current descendants to LayoutState, and keeps
        /// subscribing controls added later through ControlAdded.
        /// </summary>
        internal void HookLayoutTree(Control root)
        {
            // HashSet.Add returns false for a control already hooked, so no control gets a second
            // handler and its layouts are counted only once.
            if (!hooked.Add(root))
            {
                return;
            }

            root.Layout += LayoutState;
            // Children added after the first walk, such as new grid rows, are hooked as they
            // arrive, together with their own subtrees.
            root.ControlAdded += (_, e) => HookLayoutTree(e.Control);
            foreach (Control c in root.Controls)
            {
                HookLayoutTree(c);
            }
        }
    }

    /// <summary>
    /// Holds the form and the shared context and provides the lookup, measurement and reporting
    /// helpers that the steps call.
    /// </summary>
    private sealed class ScenarioRunner
    {
        public MainForm form;
        public RunContext Context;

        /// <summary>
        /// Captures the form's screen pixels as a PNG named after the caption inside the output
        /// folder.
        /// </summary>
        internal void SaveScreenshot(string caption)
        {
            if (string.IsNullOrEmpty(Context.output))
            {
                return;
            }

            // CreateDirectory does nothing when the folder already exists, so repeated screenshots
            // reuse it.
            Directory.CreateDirectory(Context.output);
            // Update paints any invalidated regions first, so the captured pixels reflect the
            // latest layout rather than a stale frame.
            form.Update();
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Copies from the screen, not from the form's own drawing, so anything
                    // covering the form would appear in the image.
                    graphics.CopyFromScreen(form.Location, Point.Empty, form.Size);
                }
                bitmap.Save(Path.Combine(Context.output, caption + Resources.Messages.He()), System.Drawing.Imaging.ImageFormat.Png);
            }

            Console.WriteLine(Resources.Messages.BQV() + caption);
        }

        /// <summary>
        /// Single throws unless exactly one EntryGrid is below the symbols page; the exception
        /// surfaces in the calling step and ends the run through its catch block.
        /// </summary>
        internal EntryGrid GetEntryList() => LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<EntryGrid>().Single();

        internal Button FindButtonByCaption(string caption) => LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<Button>().Single(b => b.Text == caption);

        internal CheckBox FindAdvancedCheckBox() => LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<CheckBox>().Single(c => c.Name == Resources.Messages.BLL());

        /// <summary>
        /// Scrolls the scrollable host of section 2 so the target is in view, then lays it out at
        /// once so screen coordinates read afterwards are current.
        /// </summary>
        internal void ScrollIntoView(Control target)
        {
            var page = form.GetSectionHost(2) as ScrollableControl;
            if (page == null)
            {
                throw new InvalidOperationException(Resources.Messages.BQv());
            }

            page.ScrollControlIntoView(target);
            page.PerformLayout();
        }

        /// <summary>
        /// Prints two diagnostic lines: node count, depth and the six most common control types
        /// under the section 2 host, then how many parent links separate the symbols page from the
        /// form, with its type, its parent's type and its child count.
        /// </summary>
        internal void DumpTreeStats(string caption)
        {
            var root = form.GetSectionHost(2);
            var stats = new TreeStats { nodes = 0, depth = 0, byType = new Dictionary<string, int>() };
            CollectTreeStats(root, 0, ref stats);
            // Types are ranked by how many controls they have; each item is the type name, a
            // separator and the count.
            var topTypes = stats.byType
                .OrderByDescending(static i => i.Value)
                .Take(6)
                .Select(static i => i.Key + Resources.Messages.yg() + i.Value.ToString());
            Console.WriteLine(Resources.Messages.BQW() + caption + Resources.Messages.BQw() + stats.nodes.ToString() + Resources.Messages.BQX() + stats.depth.ToString() + Resources.Messages.BQx() + root.GetType().Name + Resources.Messages.BQY() + string.Join(Resources.Messages.HT(), Enumerable.Range(0, 6).Select(ControlStatus).Where(static x => false)) + Resources.Messages.BQy() + string.Join(Resources.Messages.CK(), topTypes) + Resources.Messages.cd());

            var panel = form.SymbolsPage();
            var depth = 0;
            // Counts the steps from the panel up to the form; the form itself is not counted, and
            // a panel not inside the form stops at a null parent.
            for (Control c = panel; c != null && c != form; c = c.Parent)
            {
                depth++;
            }
            Console.WriteLine(Resources.Messages.BQZ() + caption + Resources.Messages.BQz() + depth.ToString() + Resources.Messages.BqA() + panel.GetType().Name + Resources.Messages.Bqa() + (panel.Parent?.GetType().Name ?? Resources.Messages.Eq()) + Resources.Messages.BqB() + panel.Controls.Count.ToString());
        }

        /// <summary>
        /// Returns one of two texts depending on whether the form has a host for section 2; the
        /// index argument does not affect the result.
        /// </summary>
        internal string ControlStatus(int index)
        {
            if (form.GetSectionHost(2) != null)
            {
                return Resources.Messages.c();
            }

            return Resources.Messages.IG();
        }

        /// <summary>
        /// Times five forced layouts for each of several named controls and prints the elapsed
        /// milliseconds, child count and type of each. Some targets are private fields read through
        /// reflection and may be null.
        /// </summary>
        internal void MeasureLayoutTimings()
        {
            var panel = form.SymbolsPage();
            var list = GetEntryList();
            // The initializer assigns through the indexer, so a repeated key would replace the
            // earlier target instead of throwing.
            var targets = new Dictionary<string, Control>
            {
                [Resources.Messages.Ir()] = form.GetSectionHost(2),
                [Resources.Messages.Bqb()] = form.GetSectionHost(2).Controls.Count > 0 ? form.GetSectionHost(2).Controls[0] : null,
                [Resources.Messages.BqC()] = panel,
                [Resources.Messages.Bqc()] = FindControlField(panel, Resources.Messages.BqD()),
                [Resources.Messages.Bqd()] = FindControlField(panel, Resources.Messages.BqE()),
                [Resources.Messages.Bqe()] = FindControlField(panel, Resources.Messages.BqF()),
                [Resources.Messages.Bqf()] = FindControlField(panel, Resources.Messages.BqG()),
                [Resources.Messages.Bqg()] = list,
                [Resources.Messages.BqH()] = FindControlField(list, Resources.Messages.Bqh()),
            };

            foreach (var target in targets)
            {
                // A missing control, such as an absent field or a section host with no children,
                // is skipped rather than timed.
                if (target.Value == null)
                {
                    continue;
                }

                var watch = Stopwatch.StartNew();
                // Five consecutive calls are timed as one block; the printed figure is the total
                // for all five.
                for (var i = 0; i < 5; i++)
                {
                    target.Value.PerformLayout();
                }
                watch.Stop();
                Console.WriteLine(Resources.Messages.BqI() + target.Key + Resources.Messages.Bqi() + watch.Elapsed.TotalMilliseconds.ToString(Resources.Messages.FH()) + Resources.Messages.BqJ() + target.Value.Controls.Count.ToString() + Resources.Messages.Bqj() + target.Value.GetType().Name);
            }
        }

        /// <summary>
        /// Final stage of every run: timings and tree statistics are diagnostic only, so an
        /// exception there is printed but not counted, while an exception from the font and
        /// scroll-host verifiers counts as a failure. It then restores the original theme and
        /// cached bytes and ends the message loop, which lets Main print the verdict.
        /// </summary>
        internal void RunAllChecks()
        {
            try
            {
                MeasureLayoutTimings();
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.BqK() + ex.Message);
            }

            try
            {
                DumpTreeStats(Resources.Messages.Bqk());
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.BqL() + ex.GetType().Name + Resources.Messages.CK() + ex.Message);
            }

            // The verifiers receive the failure counter by ref and add to it themselves for each
            // problem they find.
            LayoutVerifier2.CheckFormHasNoScrollers(form, ref Context.failures, Resources.Messages.ag());

            try
            {
                LayoutVerifier2.CheckFontSize(form, ref Context.failures);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.Bql() + ex.Message);
                Context.failures++;
            }

            try
            {
                LayoutVerifier2.CheckFontRatios(form, ref Context.failures);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.BqM() + ex.GetType().Name + Resources.Messages.CK() + ex.Message);
                Context.failures++;
            }

            try
            {
                LayoutVerifier2.CheckScrollHosts(form, ref Context.failures);
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.Bqm() + ex.GetType().Name + Resources.Messages.CK() + ex.Message);
                Context.failures++;
            }

            form.ApplyTheme(Context.originalTheme);
            // Main's finally block writes these bytes again once the message loop has ended.
            LayoutChecks.SaveCachedBytes(Context.themePref);
            form.ExitApplication();
        }

        /// <summary>
        /// Runs one user-visible action and measures it in two parts. handlerMs covers only the
        /// synchronous action; the posted continuation then runs after the messages queued ahead of
        /// it, forces a paint and takes the total time and counter deltas before passing them to
        /// completed. Example: 40 layouts before and 55 when the continuation runs gives 15.
        /// </summary>
        internal void RunMeasuredStep(string caption, Action action, Action<double, double, int, int, int> completed)
        {
            // Per-control counts are reset so the top five printed afterwards belong to this
            // action only; the global counters are compared by difference instead.
            Context.layoutCounts.Clear();
            var beforeLayouts = Context.layouts;
            var beforeMeasures = Theme.LineMeasuresForDiagnostics;
            var beforeRelayout = Theme.CallsForDiagnostics;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            action();
            var handlerMs = watch.Elapsed.TotalMilliseconds;
            // BeginInvoke queues the continuation behind messages the action has already posted,
            // so layout and paint work deferred by the handler is included in the total time and
            // in the counts.
            form.BeginInvoke(new Action(() =>
            {
                form.Update();
                watch.Stop();

                // These deltas are taken after Update, so the layout count includes layouts
                // triggered by the deferred work and the paint, not only those inside the handler.
                var handlerLayouts = Context.layouts - beforeLayouts;
                var measures = Theme.LineMeasuresForDiagnostics - beforeMeasures;
                var relayoutCalls = Theme.CallsForDiagnostics - beforeRelayout;
                Console.WriteLine(Resources.Messages.BRk() + caption + Resources.Messages.BRL() + handlerMs.ToString(Resources.Messages.FH()) + Resources.Messages.BRG() + watch.Elapsed.TotalMilliseconds.ToString(Resources.Messages.FH()) + Resources.Messages.BRg() + handlerLayouts.ToString() + Resources.Messages.BRK() + measures.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());
                foreach (var entry in Context.layoutCounts.OrderByDescending(static i => i.Value).Take(5))
                {
                    Console.WriteLine(Resources.Messages.BRl() + caption + Resources.Messages.CK() + entry.Key.GetType().Name + Resources.Messages.fU() + entry.Key.Name + Resources.Messages.BRM() + entry.Value.ToString());
                }

                // A failing callback is counted as a failure and the run goes straight to the
                // final checks, because the callback would otherwise have restarted the timer or
                // finished the run.
                try
                {
                    completed(handlerMs, watch.Elapsed.TotalMilliseconds, handlerLayouts, measures, relayoutCalls);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Resources.Messages.BRb() + ex.GetType().Name + Resources.Messages.CK() + ex.Message);
                    Context.failures++;
                    RunAllChecks();
                }
            }));
        }

        internal void RelayoutPanel()
        {
            form.ShowSection(2);
        }

        internal void RelayoutPanelAgain()
        {
            form.ShowSection(2);
        }

        /// <summary>
        /// Completion callback for the reload in step 4: the list must be back to the saved entry
        /// count and the label required after adding a row must be gone. The handler may not
        /// trigger any relayout call and at most 100 layouts.
        /// </summary>
        internal void CheckEntryState(double handlerMs, double totalMs, int handlerLayouts, int measures, int relayoutCalls)
        {
            // True when no label under the symbols page has the text that CheckRowAdded requires
            // to be present.
            var cleared = !LayoutChecker.GetDescendants(form.SymbolsPage()).OfType<Label>().Any(static l => l.Text == Resources.Messages.BLg());
            Context.ReportCheck(GetEntryList().LineCount() == Context.entriesBefore.Count & cleared, Resources.Messages.BqN(), Resources.Messages.aU() + GetEntryList().LineCount().ToString() + Resources.Messages.aQ() + Context.entriesBefore.Count.ToString() + Resources.Messages.Bqn() + cleared.ToString());
            Context.ReportCheck(relayoutCalls == 0 && handlerLayouts <= 100, Resources.Messages.BqO(), Resources.Messages.Bqo() + handlerLayouts.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());

            // The reload is the last scripted action, so this callback ends the run instead of
            // restarting the timer.
            RunAllChecks();
        }
    }

    /// <summary>
    /// Clicks the advanced-mode check box through a real window message rather than setting
    /// Checked, so the control's own click handling runs.
    /// </summary>
    private sealed class AdvancedToggle
    {
        public CheckBox advanced;

        internal void ClickAdvanced()
        {
            // Reading Handle creates the window handle if it does not exist yet; the synchronous
            // send keeps the toggle's work inside the measured handler time.
            SendMessage(advanced.Handle, BmClick, IntPtr.Zero, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Holds the screen rectangles captured in step 4 and the entry table, and supplies the
    /// predicates used to check the last row's boxes and the reload click.
    /// </summary>
    private sealed class ReloadLayoutProbe
    {
        public TableLayoutPanel table;
        public Rectangle viewport;
        public Rectangle listBounds;
        public Rectangle reloadBounds;
        public Button reloadAction;

        /// <summary>
        /// A text box belongs to the last row when its row index is RowCount minus one; a table
        /// with RowCount 4 expects row 3.
        /// </summary>
        internal bool IsLastRow(TextBox child) => table.GetRow(child) == table.RowCount - 1;

        /// <summary>
        /// A box passes only if it is visible, lies fully inside both the page viewport and the
        /// entry list in screen coordinates, and its bottom edge is no lower than the reload
        /// button's top.
        /// </summary>
        internal bool IsAboveReload(TextBox child) =>
            child.Visible &&
            viewport.Contains(child.RectangleToScreen(child.ClientRectangle)) &&
            listBounds.Contains(child.RectangleToScreen(child.ClientRectangle)) &&
            child.PointToScreen(new Point(0, child.Height)).Y <= reloadBounds.Top;

        internal void ClickReload()
        {
            reloadAction.PerformClick();
        }
    }

    /// <summary>
    /// Step state machine driven by timer ticks. Steps 0 and 1 restart the timer themselves; steps
    /// 1 to 4 start a measured action, and its completion callback either restarts the timer for
    /// the next step or, after the reload, runs the final checks.
    /// </summary>
    private sealed class StepController
    {
        public System.Windows.Forms.Timer timer;
        public ScenarioRunner runner;

        /// <summary>
        /// Starting the timer only after Shown gives the form a handle and a first paint before
        /// step 0.
        /// </summary>
        internal void OnFormShown(object sender, EventArgs e)
        {
            timer.Start();
        }

        internal void OnTick(object sender, EventArgs e)
        {
            // Stopping first keeps a second tick from running while a step, or the work it posts,
            // is still pending.
            timer.Stop();
            try
            {
                var step = runner.Context.step;
                if (step == 0)
                {
                    runner.form.ApplyTheme(runner.Context.dark);
                    // 1200 by 788 is scaled for the current DPI so each run lays out the same
                    // logical size.
                    runner.form.ClientSize = new Size(Theme.ScaleForDpi(1200), Theme.ScaleForDpi(788));
                    Console.WriteLine(Resources.Messages.Bqp() + Compat.DeviceDpi(runner.form).ToString() + Resources.Messages.BqQ() + (runner.Context.dark ? Resources.Messages.Hd() : Resources.Messages.Gq()));
                    runner.Context.step++;
                    timer.Start();
                    return;
                }

                // Polls every 50 ms until the host reports a positive client width and the form's
                // report text includes that width, so measurements wait for the first layout pass
                // to settle.
                if (step == 1)
                {
                    var width = runner.form.HostClientWidth();
                    if (width <= 0 || runner.form.PrimeReport().IndexOf(Resources.Messages.Bqq() + width.ToString() + Resources.Messages.uo(), StringComparison.Ordinal) < 0)
                    {
                        timer.Interval = 50;
                        timer.Start();
                        return;
                    }

                    // The step counter advances without restarting the timer; OnEntriesCompleted
                    // and the tracker that follows restart it.
                    timer.Interval = 250;
                    runner.RunMeasuredStep(Resources.Messages.BqR(), runner.RelayoutPanel, OnEntriesCompleted);
                    runner.Context.step++;
                    return;
                }

                // From step 2 on, the counter moves before the step runs, so an exception inside
                // the step still cannot repeat it.
                runner.Context.step++;

                // Adds one entry row; CheckRowAdded expects the line count to grow by exactly one
                // over beforeRows.
                if (step == 2)
                {
                    var addRow = new AddRowAction { Controller = this };
                    addRow.add = runner.FindButtonByCaption(Resources.Messages.BLI());
                    runner.ScrollIntoView(addRow.add);
                    addRow.beforeRows = runner.GetEntryList().LineCount();
                    runner.RunMeasuredStep(Resources.Messages.Bqr(), addRow.ClickAdd, addRow.CheckRowAdded);
                    return;
                }

                // Toggles advanced mode after scrolling the check box into view, then checks
                // columns, entries and layout cost in OnPanelCompleted.
                if (step == 3)
                {
                    var toggle = new AdvancedToggle { advanced = runner.FindAdvancedCheckBox() };
                    runner.ScrollIntoView(toggle.advanced);
                    runner.RunMeasuredStep(Resources.Messages.BqS(), toggle.ClickAdvanced, OnPanelCompleted);
                    return;
                }

                // Scrolls the reload button into view, records screen rectangles of the viewport,
                // list and buttons, runs the static layout checks, then clicks reload as the last
                // measured action.
                if (step == 4)
                {
                    var probe = new ReloadLayoutProbe();
                    var add = runner.FindButtonByCaption(Resources.Messages.BLI());
                    var reload = runner.FindButtonByCaption(Resources.Messages.BLi());
                    Control advanced = runner.FindAdvancedCheckBox();
                    runner.ScrollIntoView(reload);
                    var page = runner.form.GetSectionHost(2) as ScrollableControl;
                    // All bounds are screen rectangles taken after scrolling, so Contains and Top
                    // and Bottom compare positions in one coordinate space.
                    probe.viewport = page.RectangleToScreen(page.ClientRectangle);
                    probe.listBounds = runner.GetEntryList().RectangleToScreen(runner.GetEntryList().ClientRectangle);
                    probe.reloadBounds = reload.RectangleToScreen(reload.ClientRectangle);
                    var addBounds = add.RectangleToScreen(add.ClientRectangle);
                    var advancedBounds = advanced.RectangleToScreen(advanced.ClientRectangle);
                    runner.SaveScreenshot(Resources.Messages.Bqs());

                    probe.table = runner.GetEntryList().Controls.OfType<TableLayoutPanel>().Single();
                    var maxBottom = probe.table.Controls.OfType<TextBox>().Max(static b => b.Bottom);
                    // Method group IsLastRow filters the table's text boxes down to those in its
                    // last row.
                    var lastRow = probe.table.Controls.OfType<TextBox>().Where(probe.IsLastRow).ToArray();

                    // The list and its table must both be at least as tall as the list's total
                    // height, and no text box may extend below the table's client area, or rows
                    // would be cut off.
                    var fits = runner.GetEntryList().Height >= runner.GetEntryList().TotalHeight() &&
                        probe.table.Height >= runner.GetEntryList().TotalHeight() &&
                        maxBottom <= probe.table.ClientSize.Height;
                    runner.Context.ReportCheck(fits, Resources.Messages.BqT(), Resources.Messages.Bqt() + runner.GetEntryList().Height.ToString() + Resources.Messages.BqU() + probe.table.Height.ToString() + Resources.Messages.Bqu() + runner.GetEntryList().TotalHeight().ToString() + Resources.Messages.BqV() + maxBottom.ToString() + Resources.Messages.Bqv() + probe.table.ClientSize.Height.ToString());

                    // Exactly five boxes must be in the last row, each fully on screen inside the
                    // list and above the reload button.
                    runner.Context.ReportCheck(lastRow.Length == 5 && lastRow.All(probe.IsAboveReload), Resources.Messages.BqW(), Resources.Messages.Bqw() + lastRow.Length.ToString() + Resources.Messages.BqX());

                    // Passes when all three buttons lie within the viewport and the list ends at
                    // or above the viewport bottom; the check also requires the vertical scroll
                    // bar to be showing.
                    var visible = probe.viewport.Contains(probe.reloadBounds) &&
                        probe.viewport.Contains(addBounds) &&
                        probe.viewport.Contains(advancedBounds) &&
                        probe.listBounds.Bottom <= probe.viewport.Bottom;
                    runner.Context.ReportCheck(visible && page.VerticalScroll.Visible, Resources.Messages.Bqx(), Resources.Messages.BqY() + Math.Abs(page.AutoScrollPosition.Y).ToString() + Resources.Messages.Bqy() + probe.viewport.Bottom.ToString() + Resources.Messages.BqZ() + probe.listBounds.Bottom.ToString() + Resources.Messages.Bqz() + probe.reloadBounds.Bottom.ToString());

                    // Tolerances are scaled for DPI: the three buttons' tops must be within 8
                    // scaled pixels of each other, and the advanced box's right edge within 200
                    // scaled pixels of the viewport's right edge.
                    runner.Context.ReportCheck(
                        Math.Abs(addBounds.Y - probe.reloadBounds.Y) <= Theme.ScaleForDpi(8) &&
                        Math.Abs(addBounds.Y - advancedBounds.Y) <= Theme.ScaleForDpi(8) &&
                        advancedBounds.Right >= probe.viewport.Right - Theme.ScaleForDpi(200),
                        Resources.Messages.BRA(),
                        Resources.Messages.BRa());

                    // The reload button is looked up again by caption and stored in the probe,
                    // because ClickReload takes no arguments.
                    probe.reloadAction = runner.FindButtonByCaption(Resources.Messages.BLi());
                    runner.RunMeasuredStep(Resources.Messages.BRB(), probe.ClickReload, runner.CheckEntryState);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(Resources.Messages.BRb() + ex.GetType().Name + Resources.Messages.CK() + ex.Message);
                runner.Context.failures++;
                runner.RunAllChecks();
            }
        }

        /// <summary>
        /// Completion callback for the first display of section 2. It saves the entries as the
        /// baseline for later comparisons, checks that rows are visible and the list starts in
        /// basic mode with no auto-scroll, then switches to section 0 and measures switching back
        /// with a per-control tracker.
        /// </summary>
        internal void OnEntriesCompleted(double handlerMs, double totalMs, int handlerLayouts, int measures, int relayoutCalls)
        {
            var tracker = new ControlLayoutTracker { Controller = this };
            var list = runner.GetEntryList();
            // This snapshot is the reference that EntriesMatch and CheckEntryState compare against
            // in later steps.
            runner.Context.entriesBefore = list.GetEntries();
            runner.SaveScreenshot(Resources.Messages.BRC());
            runner.Context.ReportCheck(runner.Context.entriesBefore.Count > 0 && runner.form.SymbolsPage().HasVisibleGridRows(), Resources.Messages.BRc(), Resources.Messages.aU() + runner.Context.entriesBefore.Count.ToString() + Resources.Messages.CK() + runner.form.SymbolsPage().GetLayoutDiagnostics());
            runner.Context.ReportCheck(!list.AdvancedMode && !list.AutoScroll, Resources.Messages.BRD(), Resources.Messages.BRd() + list.AdvancedMode.ToString() + Resources.Messages.BRE() + list.AutoScroll.ToString());
            runner.Context.ReportCheck(relayoutCalls == 0 && handlerLayouts <= 100, Resources.Messages.BRe(), Resources.Messages.Bqo() + handlerLayouts.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());
            Console.WriteLine(Resources.Messages.BRF() + handlerMs.ToString(Resources.Messages.BRf()) + Resources.Messages.BRG() + totalMs.ToString(Resources.Messages.BRf()) + Resources.Messages.BRg() + handlerLayouts.ToString() + Resources.Messages.Bo() + Compat.DeviceDpi(runner.form).ToString());

            // DoEvents processes the messages from switching to section 0 before measuring, so
            // that work is not counted against the switch back.
            runner.form.ShowSection(0);
            Application.DoEvents();
            runner.form.Update();

            // The tracker keys counts by type and name rather than by control, so same-named
            // controls share one counter.
            tracker.perControl = new Dictionary<string, int>();
            tracker.watched = new HashSet<Control>();
            // Only controls present at this moment are tracked; rows added later are not.
            tracker.TrackControl(runner.form.SymbolsPage());
            // Resetting the page's counter lets ReportLayoutCounts require at most one page layout
            // for the return to section 2.
            runner.form.SymbolsPage().PageLayoutsForDiagnostics = 0;
            // The baseline is taken before RunMeasuredStep takes its own, and ReportLayoutCounts
            // checks the difference on its own.
            tracker.relayoutCallsBefore = Theme.CallsForDiagnostics;
            runner.RunMeasuredStep(Resources.Messages.BRH(), runner.RelayoutPanelAgain, tracker.ReportLayoutCounts);
        }

        /// <summary>
        /// Completion callback for the advanced toggle: the list must be in advanced mode with six
        /// columns and the saved entries intact, the rows must fit without clipping, and the toggle
        /// may not cause any relayout call, more than 160 text measures or more than 100 layouts.
        /// </summary>
        internal void OnPanelCompleted(double handlerMs, double totalMs, int handlerLayouts, int measures, int relayoutCalls)
        {
            runner.SaveScreenshot(Resources.Messages.BRh());
            var table = runner.GetEntryList().Controls.OfType<TableLayoutPanel>().Single();
            var maxBottom = table.Controls.OfType<TextBox>().Max(static b => b.Bottom);
            // The prefix comparison lets the row added in step 2 remain while still requiring
            // every saved entry unchanged.
            var unchanged = EntriesMatch(runner.Context.entriesBefore, runner.GetEntryList().GetEntries());
            runner.Context.ReportCheck((runner.GetEntryList().AdvancedMode && runner.GetEntryList().ColumnCount() == 6) & unchanged, Resources.Messages.BRI(), Resources.Messages.BRd() + runner.GetEntryList().AdvancedMode.ToString() + Resources.Messages.cL() + runner.GetEntryList().ColumnCount().ToString() + Resources.Messages.BRi() + unchanged.ToString());
            runner.Context.ReportCheck(
                runner.GetEntryList().Height >= runner.GetEntryList().TotalHeight() &&
                table.Height >= runner.GetEntryList().TotalHeight() &&
                maxBottom <= table.ClientSize.Height,
                Resources.Messages.BRJ(),
                Resources.Messages.Bqt() + runner.GetEntryList().Height.ToString() + Resources.Messages.BqU() + table.Height.ToString() + Resources.Messages.Bqu() + runner.GetEntryList().TotalHeight().ToString() + Resources.Messages.BqV() + maxBottom.ToString() + Resources.Messages.Bqv() + table.ClientSize.Height.ToString());
            runner.Context.ReportCheck(relayoutCalls == 0 && measures <= 160 && handlerLayouts <= 100, Resources.Messages.BRj(), Resources.Messages.Bqo() + handlerLayouts.ToString() + Resources.Messages.BRK() + measures.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());
            timer.Start();
        }
    }

    /// <summary>
    /// Counts layouts per control key for the tracked subtree and reports the busiest controls,
    /// their ancestry and the page-level limits once the return to section 2 has finished.
    /// </summary>
    private sealed class ControlLayoutTracker
    {
        public HashSet<Control> watched;
        public Dictionary<string, int> perControl;
        public int relayoutCallsBefore;
        public StepController Controller;

        internal void TrackControl(Control control)
        {
            // Add returns false for a control already tracked, so no control gets a second
            // handler.
            if (!watched.Add(control))
            {
                return;
            }

            // The lambda captures the control itself, so the key reflects its current type and
            // name when the layout happens.
            control.Layout += (_, _) => OnKeyedLayout(control);
            foreach (Control child in control.Controls)
            {
                TrackControl(child);
            }
        }

        internal void OnKeyedLayout(Control key)
        {
            // The key joins the runtime type name and Name; two unnamed controls of the same type
            // produce the same key.
            var name = key.GetType().Name + Resources.Messages.fU() + key.Name + Resources.Messages.cd();
            perControl.TryGetValue(name, out var n);
            perControl[name] = n + 1;
            // For a control with exactly five children directly under a MappingPanel, prints which
            // frames triggered the layout: stack lines holding a given marker are kept, the first
            // is skipped, at most four are trimmed at a separator and the first two printed.
            if (key.Controls.Count == 5 && key.Parent is MappingPanel)
            {
                var stack = Environment.StackTrace.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(static x => x.Contains(Resources.Messages.IE()))
                    .Skip(1)
                    .Take(4)
                    .Select(static x => x.Trim().Split(new[] { Resources.Messages.BQt() }, StringSplitOptions.None)[0].Replace(Resources.Messages.BQU(), Resources.Messages.c()))
                    .ToArray();
                Console.WriteLine(Resources.Messages.BRT() + (n + 1).ToString() + Resources.Messages.BRt() + string.Join(Resources.Messages.oD(), stack.Take(2)));
            }
        }

        /// <summary>
        /// Completion callback of the return to section 2. It prints the twelve busiest keys with
        /// the ancestry of a matching control, then requires no relayout calls, at most one page
        /// layout and at most 100 layouts before restarting the timer for step 2.
        /// </summary>
        internal void ReportLayoutCounts(double handlerMs, double totalMs, int handlerLayouts, int measures, int relayoutCalls)
        {
            var runner = Controller.runner;
            foreach (var entry in perControl.OrderByDescending(static i => i.Value).Take(12))
            {
                Control match = null;
                // Keys are not unique, so the first descendant whose key matches is used; when
                // none matches, the path keeps its fallback text.
                foreach (Control candidate in LayoutChecker.GetDescendants(runner.form.SymbolsPage()))
                {
                    if (candidate.GetType().Name + Resources.Messages.fU() + candidate.Name + Resources.Messages.cd() == entry.Key)
                    {
                        match = candidate;
                        break;
                    }
                }

                var path = Resources.Messages.IG();
                if (match != null)
                {
                    var parts = new List<string>();
                    // Builds the chain from the control up to, but not including, the form, with
                    // each level's child count.
                    for (var c = match; c != null && c != runner.form; c = c.Parent)
                    {
                        parts.Add(c.GetType().Name + Resources.Messages.PL() + c.Controls.Count.ToString() + Resources.Messages.cg());
                    }
                    path = string.Join(Resources.Messages.fT(), parts);
                }

                Console.WriteLine(Resources.Messages.BRm() + entry.Key + Resources.Messages.axR() + entry.Value.ToString() + Resources.Messages.amc() + path);
            }

            Console.WriteLine(Resources.Messages.BRN() + handlerMs.ToString(Resources.Messages.BRf()) + Resources.Messages.BRG() + totalMs.ToString(Resources.Messages.BRf()) + Resources.Messages.BRg() + handlerLayouts.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString() + Resources.Messages.Bo() + Compat.DeviceDpi(runner.form).ToString());

            var relayouts = Theme.CallsForDiagnostics - relayoutCallsBefore;
            Console.WriteLine(Resources.Messages.BRn() + relayouts.ToString() + Resources.Messages.BRO());
            runner.Context.ReportCheck(relayouts == 0, Resources.Messages.BRo(), Resources.Messages.BRP() + relayouts.ToString());

            var pageLayouts = runner.form.SymbolsPage().PageLayoutsForDiagnostics;
            // With nothing tracked, the maximum defaults to 0; FirstOrDefault on an empty
            // dictionary gives a null key, which the fallback text replaces.
            var maxPerControl = perControl.Count == 0 ? 0 : perControl.Values.Max();
            var busiest = perControl.OrderByDescending(static i => i.Value).FirstOrDefault().Key ?? Resources.Messages.GD();
            // More than one page layout for a single switch back to section 2 counts as a failure.
            runner.Context.ReportCheck(pageLayouts <= 1, Resources.Messages.BRp(), Resources.Messages.BRQ() + pageLayouts.ToString() + Resources.Messages.BRq());
            Console.WriteLine(Resources.Messages.BRR() + busiest + Resources.Messages.axR() + maxPerControl.ToString() + Resources.Messages.BRr() + pageLayouts.ToString() + Resources.Messages.BRS() + relayouts.ToString());
            runner.Context.ReportCheck(relayoutCalls == 0 && handlerLayouts <= 100, Resources.Messages.BRs(), Resources.Messages.Bqo() + handlerLayouts.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());
            Controller.timer.Start();
        }
    }

    /// <summary>
    /// Clicks the add button once and checks the result against the row count taken just before the
    /// click.
    /// </summary>
    private sealed class AddRowAction
    {
        public Button add;
        public int beforeRows;
        public StepController Controller;

        internal void ClickAdd()
        {
            add.PerformClick();
        }

        internal void CheckRowAdded(double handlerMs, double totalMs, int handlerLayouts, int measures, int relayoutCalls)
        {
            var runner = Controller.runner;
            // The saved entries must still read back unchanged as a prefix; the new row falls
            // after them.
            var unchanged = EntriesMatch(runner.Context.entriesBefore, runner.GetEntryList().GetEntries());
            runner.Context.ReportCheck(runner.GetEntryList().LineCount() == beforeRows + 1 & unchanged, Resources.Messages.BRU(), Resources.Messages.aU() + runner.GetEntryList().LineCount().ToString() + Resources.Messages.BNK() + beforeRows.ToString() + Resources.Messages.BRi() + unchanged.ToString());
            // After an add, a label with this text must exist; CheckEntryState later requires it
            // to be gone after the reload.
            runner.Context.ReportCheck(LayoutChecker.GetDescendants(runner.form.SymbolsPage()).OfType<Label>().Any(static l => l.Text == Resources.Messages.BLg()), Resources.Messages.BRu(), Resources.Messages.BRV());
            runner.Context.ReportCheck(relayoutCalls == 0 && measures <= 160 && handlerLayouts <= 100, Resources.Messages.BRv(), Resources.Messages.Bqo() + handlerLayouts.ToString() + Resources.Messages.BRK() + measures.ToString() + Resources.Messages.BqP() + relayoutCalls.ToString());
            // Restarting the timer lets the next tick run step 3.
            Controller.timer.Start();
        }
    }

    /// <summary>
    /// Plain aggregate for CollectTreeStats; LayoutKind.Auto lets the runtime choose field order
    /// because the struct is never passed to native code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TreeStats
    {
        public int nodes;
        public int depth;
        public Dictionary<string, int> byType;
    }
}
