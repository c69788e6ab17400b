/*
 * Runs two interactive checks against a real, visible MainForm and provides the tree-walking,
 * measuring and text-parsing helpers they share. RunLayoutCheck and RunStagedCheck each turn
 * MainForm.HeadlessMode off and size the form from a saved layout or a scaled default. Each then
 * attaches a 700 ms WinForms timer and a Shown handler to a state object and blocks in
 * Application.Run until the form closes. After that they read what the state object recorded,
 * print results to the console and return 0 or 1, restoring HeadlessMode to true in a finally
 * block. The remaining helpers recurse over Control trees or pull numbers and tokens out of
 * diagnostic text, and most of them turn exceptions into a fixed fallback value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Returns 0 only when every timing and count rule below holds, and 1 on any failed rule or
    /// exception. The state object is handed to the timer and Shown handlers. Its lists are read
    /// only after Application.Run returns, so whatever those handlers record during the run is what
    /// gets judged.
    /// </summary>
    private static int RunLayoutCheck()
    {
        var state = new DialogBenchmark();
        Console.WriteLine(Resources.Messages.adp());
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SetCompatibleTextRenderingDefault and SetUnhandledExceptionMode must be called before
        // the first window is created. They are therefore set before the MainForm is constructed.
        // CatchException sends UI-thread exceptions to Application.ThreadException instead of the
        // default unhandled-exception path.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Read before this check creates the form, so both values describe the theme preference
        // file as it stood before the run.
        state.prefAtStart = ThemePrefNeedsWrite();
        state.prefFileExisted = System.IO.File.Exists(ThemePrefPath());
        // Reset before the try so the finally block can null-test Dialog and form. The settings
        // report further down runs only if settingsFirst is replaced by a non-empty array during
        // the run.
        state.form = null;
        state.Dialog = null;
        state.perPage = new List<List<long>>();
        state.viaDialog = new List<long>();
        state.settingsFirst = new long[0];
        state.settingsSwapMin = 0;
        try
        {
            // Turned off so the form runs as a real window; every exit path sets it back to true
            // in the finally block.
            global::App.MainForm.HeadlessMode = false;
            state.form = new MainForm();
            state.form.StartPosition = FormStartPosition.Manual;
            // The saved layout is used only when both sides exceed 200. For example, 180×900 fails
            // this test and falls back to the scaled 1150×866 default.
            if (TryLoadLayout(out Rectangle layout, out bool layoutFlag) && layout.Width > 200 && layout.Height > 200)
            {
                state.form.Size = layout.Size;
                state.form.Location = GetStartupLocation(60, 60);
                Console.WriteLine(Resources.Messages.adQ() + layout.Width
                    + Resources.Messages.dE() + layout.Height
                    + Resources.Messages.adq() + layoutFlag
                    + Resources.Messages.adR());
            }
            else
            {
                state.form.Location = GetStartupLocation(60, 60);
                state.form.Size = ScaleSize(1150, 866, state.form);
                Console.WriteLine(Resources.Messages.adr());
            }
            int pageCount = state.form.SectionTotal();
            // Reset before the run, so VisibleHostsMin read after Application.Run reflects only
            // this session.
            state.form.ResetVisibleHostsMin();
            for (int i = 0; i < pageCount; i++)
            {
                state.perPage.Add(new List<long>());
            }
            state.pageFirst = new long[pageCount];
            state.lastSettle1 = 0;
            // Twice the section count plus two further rounds. For example, 5 sections give
            // pageRounds 10 and totalRounds 12.
            state.pageRounds = pageCount * 2;
            state.totalRounds = state.pageRounds + 2;
            state.done = 0;
            Console.WriteLine(Resources.Messages.adS() + 2 + Resources.Messages.ads()
                + 2 + Resources.Messages.adT());
            state.timer = new System.Windows.Forms.Timer { Interval = 700 };
            // The Tick handler and the Shown handler are both methods of the same state object.
            // Shown is raised the first time the form is displayed, so OnStart runs only once the
            // window is on screen.
            state.timer.Tick += state.OnStep;
            state.form.Shown += state.OnStart;
            // Blocks here, running the message loop until the form closes; every timer tick
            // happens inside this call.
            Application.Run(state.form);
            state.timer.Dispose();
            long slowest = 0;
            bool passed = true;
            // Each section must have at least 2 samples, and no sample may exceed 250. slowest
            // keeps the largest sample across all sections and the dialog list for the final line.
            for (int i = 0; i < state.perPage.Count; i++)
            {
                Console.WriteLine(Resources.Messages.ud() + (i + 1).ToString() + Resources.Messages.aBT() + FormatStats(state.perPage[i].ToArray()));
                if (state.perPage[i].Count < 2)
                {
                    passed = false;
                }
                for (int j = 0; j < state.perPage[i].Count; j++)
                {
                    if (state.perPage[i][j] > slowest)
                    {
                        slowest = state.perPage[i][j];
                    }
                    if (state.perPage[i][j] > 250)
                    {
                        passed = false;
                    }
                }
            }
            Console.WriteLine(Resources.Messages.adt() + FormatStats(state.viaDialog.ToArray()));
            // The dialog samples follow the same rules: fewer than 2 samples or any value above
            // 250 fails the run.
            if (state.viaDialog.Count < 2)
            {
                passed = false;
            }
            for (int j = 0; j < state.viaDialog.Count; j++)
            {
                if (state.viaDialog[j] > slowest)
                {
                    slowest = state.viaDialog[j];
                }
                if (state.viaDialog[j] > 250)
                {
                    passed = false;
                }
            }
            Console.WriteLine(Resources.Messages.adU() + 250
                + Resources.Messages.adu());
            Console.WriteLine(Resources.Messages.adV());
            Console.WriteLine((state.form.ThemeSyncHeavyWorkForDiagnostics == 0 ? Resources.Messages.adW() : Resources.Messages.adv())
                + Resources.Messages.adw() + state.form.ThemeSyncHeavyWorkForDiagnostics
                + Resources.Messages.adX());
            // Any nonzero heavy-work count recorded by the form fails the run.
            if (state.form.ThemeSyncHeavyWorkForDiagnostics != 0)
            {
                passed = false;
            }
            // First-show times per section are printed with their maximum. Exceeding 250 here
            // selects the other message but does not change passed.
            var firstTimes = new System.Text.StringBuilder();
            long slowestFirst = 0;
            for (int i = 0; i < state.pageFirst.Length; i++)
            {
                firstTimes.Append((i + 1) + Resources.Messages.cJ() + state.pageFirst[i] + Resources.Messages.adx());
                if (state.pageFirst[i] > slowestFirst)
                {
                    slowestFirst = state.pageFirst[i];
                }
            }
            Console.WriteLine(Resources.Messages.adY() + firstTimes);
            Console.WriteLine((slowestFirst <= 250 ? Resources.Messages.adZ() : Resources.Messages.ady())
                + Resources.Messages.adz() + slowestFirst + Resources.Messages.aEA() + 250 + Resources.Messages.aDL());
            string hostsLine = (state.form.VisibleHostsMin() == 1 ? Resources.Messages.aEB() : Resources.Messages.aEa()) + Resources.Messages.aEb() +
                state.form.VisibleHostsMin() + Resources.Messages.aEC();
            Console.WriteLine(hostsLine);
            // The minimum visible host count must be exactly 1; both 0 and 2 fail.
            if (state.form.VisibleHostsMin() != 1)
            {
                passed = false;
            }
            // Skipped entirely while settingsFirst is still the empty array set before the run.
            // When present, the swap minimum must be exactly 1 and no first-settings time may
            // exceed 250.
            if (state.settingsFirst.Length > 0)
            {
                long slowestSettings = 0;
                var settingsTimes = new System.Text.StringBuilder();
                for (int s = 0; s < state.settingsFirst.Length; s++)
                {
                    settingsTimes.Append((s + 1) + Resources.Messages.cJ() + state.settingsFirst[s] + Resources.Messages.adx());
                    if (state.settingsFirst[s] > slowestSettings)
                    {
                        slowestSettings = state.settingsFirst[s];
                    }
                }
                Console.WriteLine(Resources.Messages.aEc() + settingsTimes);
                Console.WriteLine((slowestSettings <= 250 ? Resources.Messages.aEd() : Resources.Messages.aED())
                    + Resources.Messages.adz() + slowestSettings + Resources.Messages.aEA() + 250 + Resources.Messages.aDL());
                Console.WriteLine((state.settingsSwapMin == 1 ? Resources.Messages.aEe() : Resources.Messages.aEE())
                    + Resources.Messages.aEF() + state.settingsSwapMin + Resources.Messages.aEC());
                if (state.settingsSwapMin != 1)
                {
                    passed = false;
                }
                if (slowestSettings > 250)
                {
                    passed = false;
                }
            }
            Console.WriteLine((passed ? Resources.Messages.aEG() : Resources.Messages.aEf())
                + Resources.Messages.aEg() + slowest + Resources.Messages.aaL());
            return passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Only the exception type name and message are printed. The finally block below still
            // runs before the 1 is returned.
            Console.WriteLine(Resources.Messages.aEH() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
            return 1;
        }
        finally
        {
            // Each cleanup step has its own try so a failure in one cannot skip the next. The
            // order is: HeadlessMode restored, then any dialog closed and disposed, then the form
            // exited and disposed.
            try
            {
                global::App.MainForm.HeadlessMode = true;
            }
            catch
            {
            }
            try
            {
                if (state.Dialog != null)
                {
                    state.Dialog.Close();
                    state.Dialog.Dispose();
                }
            }
            catch
            {
            }
            try
            {
                if (state.form != null)
                {
                    state.form.ExitApplication();
                    state.form.Dispose();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Runs the form through six stages indexed 0 to 5 and prints per-stage timings and counts. It
    /// returns 1 only when setup or the run throws. Once Application.Run returns normally it
    /// returns 0, whatever the comparison at the end shows.
    /// </summary>
    private static int RunStagedCheck()
    {
        var state = new StageRunner();
        Console.WriteLine(Resources.Messages.aEh());
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // All per-stage arrays have 6 slots, matching every loop bound in this method. The lists
        // are created up front so the handlers only ever append.
        state.results = new List<long>[6];
        state.attached = new long[6];
        var labels = new string[6];
        for (int i = 0; i < 6; i++)
        {
            state.results[i] = new List<long>();
        }
        state.form = null;
        Rectangle layout;
        bool layoutFlag;
        try
        {
            global::App.MainForm.HeadlessMode = false;
            state.form = new MainForm();
            state.form.StartPosition = FormStartPosition.Manual;
            if (TryLoadLayout(out layout, out layoutFlag) && layout.Width > 200 && layout.Height > 200)
            {
                state.form.Size = layout.Size;
                state.form.Location = GetStartupLocation(60, 60);
                Console.WriteLine(Resources.Messages.adQ() + layout.Width
                    + Resources.Messages.dE() + layout.Height
                    + Resources.Messages.adq() + layoutFlag
                    + Resources.Messages.adR());
            }
            else
            {
                state.form.Location = GetStartupLocation(60, 60);
                state.form.Size = ScaleSize(1150, 866, state.form);
                Console.WriteLine(Resources.Messages.adr());
            }
            // Stage names are copied before the run because the report is printed after the
            // finally block has disposed the form.
            for (int i = 0; i < 6; i++)
            {
                labels[i] = state.form.DisplayModeName(i);
            }
            state.stage = 0;
            state.cycle = 0;
            state.minimized = false;
            state.timer = new System.Windows.Forms.Timer
            {
                Interval = 700
            };
            state.timer.Tick += state.OnTick;
            // Shown goes to ResumeTimer, so the timer's handler is tied to the window's first
            // display.
            state.form.Shown += state.ResumeTimer;
            Application.Run(state.form);
            state.timer.Dispose();
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Messages.aEI() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
            return 1;
        }
        finally
        {
            try
            {
                global::App.MainForm.HeadlessMode = true;
            }
            catch
            {
            }
            try
            {
                // The IsDisposed guard avoids a second Dispose when closing the main form at the
                // end of Application.Run has already disposed it.
                if (state.form != null && !state.form.IsDisposed)
                {
                    state.form.Dispose();
                }
            }
            catch
            {
            }
        }
        Console.WriteLine();
        Console.WriteLine(Resources.Messages.aEi());
        for (int i = 0; i < 6; i++)
        {
            // Each stage prints its name and attached count, then its timing summary; the last
            // stage (i == 5) gets a different closing text.
            Console.WriteLine(Resources.Messages.Nr() + i + Resources.Messages.NS() + labels[i]
                + Resources.Messages.aEJ() + state.attached[i] + Resources.Messages.qs());
            Console.WriteLine(Resources.Messages.de() + FormatStats(state.results[i].ToArray()) + Resources.Messages.uf()
                + (i < 5 ? Resources.Messages.aEK() : Resources.Messages.aEj()));
        }
        // The verdict needs stages 3 and 4 each strictly below stage 0. For example, with
        // attached[0]=40, attached[3]=30 and attached[4]=40, the tie picks the second message. The
        // verdict is only printed and does not affect the return value.
        Console.WriteLine(Resources.Messages.aEk() + state.attached[0] + Resources.Messages.aEL()
            + state.attached[3] + Resources.Messages.aEl()
            + state.attached[4] + Resources.Messages.uf()
            + (state.attached[3] < state.attached[0] && state.attached[4] < state.attached[0] ? Resources.Messages.aEm()
                : Resources.Messages.aEM()));
        return 0;
    }

    /// <summary>
    /// Returns a visible, enabled, tab-stop TextBoxBase found in the tree, or null for a null root
    /// or when none exists.
    /// </summary>
    private static Control FindFirstTextBox(Control root)
    {
        if (root == null)
        {
            return null;
        }
        // Uses an explicit stack, not recursion. Children are pushed in collection order, so later
        // children are popped first and the match is the first in this reverse depth-first order,
        // not in tab order.
        var pending = new Stack<Control>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            Control current = pending.Pop();
            // All four conditions must hold. A non-matching control's children are still searched,
            // even when that control is hidden or disabled.
            if (current is TextBoxBase && current.Visible && current.Enabled && current.TabStop)
            {
                return current;
            }
            foreach (Control child in current.Controls)
            {
                pending.Push(child);
            }
        }
        return null;
    }

    /// <summary>
    /// GDI / USER object count of this process. Returns 0 when unavailable.
    /// </summary>
    private static uint GetGuiResourceCount(uint flags)
    {
        try
        {
            // flags is passed through unchanged and selects which kind of GUI object is counted.
            // Any exception yields 0, so a failed query looks the same as a zero count.
            return GetGuiResources(System.Diagnostics.Process.GetCurrentProcess().Handle, flags);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Number of controls in a visual tree, the root included.
    /// </summary>
    private static int CountControls(Control root)
    {
        if (root == null)
        {
            return 0;
        }
        // Counts the root plus every descendant recursively. For example, a root with two
        // children, one of which has three children of its own, gives 1 + 1 + (1 + 3) = 6.
        int count = 1;
        foreach (Control child in root.Controls)
        {
            count += CountControls(child);
        }
        return count;
    }

    /// <summary>
    /// Depth of a visual tree.
    /// </summary>
    private static int GetControlDepth(Control root)
    {
        if (root == null)
        {
            return 0;
        }
        int deepest = 0;
        foreach (Control child in root.Controls)
        {
            int depth = GetControlDepth(child);
            if (depth > deepest)
            {
                deepest = depth;
            }
        }
        // A leaf returns 1 and null returns 0. A root with one child that has one grandchild gives
        // 3.
        return deepest + 1;
    }

    /// <summary>
    /// Lists descendants whose control count reaches the threshold, at most 24.
    /// </summary>
    private static void AppendOversizedControls(Control parent, string path, string tag, int threshold,
        System.Text.StringBuilder output, ref int found)
    {
        // found is shared by ref across the whole recursion, so the 24-entry cap applies to the
        // total output, not to each level.
        if (parent == null || found >= 24)
        {
            return;
        }
        foreach (Control child in parent.Controls)
        {
            // Checked again per child because a recursive call for an earlier sibling may have
            // raised found to the cap.
            if (found >= 24)
            {
                return;
            }
            // Unnamed controls are identified by their type name. The path is the parent path, a
            // separator and this name.
            string name = string.IsNullOrEmpty(child.Name) ? child.GetType().Name : child.Name;
            string childPath = path + Resources.Messages.an() + name;
            int weight = CountControls(child);
            // Recursion happens only under a child that meets the threshold. A descendant's count
            // is always smaller than its parent's, so nothing below a child under the threshold
            // can reach it.
            if (weight >= threshold)
            {
                output.Append(tag).Append(':').Append(childPath).Append('=').Append(weight).Append(' ');
                found++;
                if (child.Controls.Count > 0)
                {
                    AppendOversizedControls(child, childPath, tag, threshold, output, ref found);
                }
            }
        }
    }

    /// <summary>
    /// Summary of timings: slowest, mean and all values.
    /// </summary>
    private static string FormatStats(long[] values)
    {
        if (values == null || values.Length == 0)
        {
            return Resources.Messages.aEN();
        }
        // max starts at 0, so an array of only negative values reports 0 as the slowest. The mean
        // uses integer division; for example, [100, 150, 201] sums to 451 and reports 150.
        long max = 0;
        long sum = 0;
        foreach (long value in values)
        {
            if (value > max)
            {
                max = value;
            }
            sum += value;
        }
        return Resources.Messages.aEn() + max + Resources.Messages.aEO() + (sum / values.Length) + Resources.Messages.aEo()
            + string.Join(Resources.Messages.sC(), values) + Resources.Messages.cd();
    }

    private static bool TryReadValue(string key, out string value)
    {
        value = Resources.Messages.aEP();
        return false;
    }

    /// <summary>
    /// Walks every visible descendant of parent and updates the ref outputs. It tracks the largest
    /// right edge, measured in reference's client coordinates, and the largest bottom overflow of a
    /// child past its own parent. A value replaces an output only when it strictly exceeds what the
    /// caller passed in or what an earlier child set.
    /// </summary>
    private static void MeasureExtents(Control parent, Control reference, int depth, ref int maxRight,
        ref Control rightmost, ref int maxOverflow, ref Control overflowing)
    {
        foreach (Control child in parent.Controls)
        {
            if (child.Visible)
            {
                try
                {
                    // Maps the child's bounds from its parent's client space to the screen and
                    // back into reference's client space, so controls at any depth are compared on
                    // one axis.
                    Rectangle bounds = reference.RectangleToClient(
                        child.Parent.RectangleToScreen(child.Bounds));
                    if (bounds.Right > maxRight)
                    {
                        maxRight = bounds.Right;
                        rightmost = child;
                    }
                    Control owner = child.Parent;
                    var scrollable = owner as ScrollableControl;
                    // Children of an AutoScroll container are left out of the overflow check
                    // because scrolling can bring them into view.
                    if (!(scrollable != null && scrollable.AutoScroll))
                    {
                        // Overflow is measured against the child's own parent client height, not
                        // against reference. A positive value is the number of pixels hanging
                        // below the parent.
                        int overflow = child.Bottom - owner.ClientSize.Height;
                        if (overflow > maxOverflow)
                        {
                            maxOverflow = overflow;
                            overflowing = child;
                        }
                    }
                }
                catch
                {
                }
                // Recursion sits outside the try, so a failed measurement of one control still
                // lets its children be visited. Hidden controls are skipped together with their
                // whole subtree.
                if (child.HasChildren)
                {
                    MeasureExtents(child, reference, depth, ref maxRight, ref rightmost, ref maxOverflow, ref overflowing);
                }
            }
        }
    }

    /// <summary>
    /// Builds one line with the type name, the text if any, the parent type, the bounds and the
    /// parent client size; a null control gives a fixed message.
    /// </summary>
    private static string DescribeControl(Control control)
    {
        if (control == null)
        {
            return Resources.Messages.aEp();
        }
        string text = control.GetType().Name;
        // The text and the geometry are added in separate steps. If reading a property throws, the
        // type name (and the text, when that step already succeeded) is still returned.
        try
        {
            if (!string.IsNullOrEmpty(control.Text))
            {
                text += Resources.Messages.Qj() + control.Text + Resources.Messages.QK();
            }
            Control parent = control.Parent;
            text += Resources.Messages.aEQ() + (parent == null ? Resources.Messages.aEq() : parent.GetType().Name) + Resources.Messages.aER() +
                control.Bounds.Width + Resources.Messages.Pr() + control.Bounds.Height
                + Resources.Messages.PX() + control.Bounds.X + Resources.Messages.BE() +
                control.Bounds.Y + Resources.Messages.aEr()
                + (parent == null ? 0 : parent.ClientSize.Width) + Resources.Messages.Pr() + (parent == null ? 0 : parent.ClientSize.Height);
        }
        catch
        {
        }
        return text;
    }

    /// <summary>
    /// Adds every FlatButton in the tree, the root included, in pre-order. There is no visibility
    /// test, so hidden buttons are collected too.
    /// </summary>
    private static void CollectTypedControls(Control root, List<global::Licensing.Theme.FlatButton> found)
    {
        if (root == null || found == null)
        {
            return;
        }
        var button = root as global::Licensing.Theme.FlatButton;
        if (button != null)
        {
            found.Add(button);
        }
        // An exception while enumerating children ends that branch quietly; buttons already added
        // stay in the list.
        try
        {
            foreach (Control child in root.Controls)
            {
                CollectTypedControls(child, found);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stamps a file with a UTC time one second after its previous stamp,
    /// the first stamp starting a minute ahead of now.
    /// </summary>
    private static void TouchFileTimestamp(string path)
    {
        // Stamps come from the static TempStampBase dictionary keyed by path. If the current time
        // is T, the first touch of a path writes T + 61 s, the next T + 62 s, and so on. Each
        // stamp is therefore later than the previous one for that path, whatever the clock
        // resolution.
        try
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            System.DateTime stamp;
            if (!TempStampBase.TryGetValue(path, out stamp))
            {
                stamp = System.DateTime.UtcNow.AddMinutes(1);
            }
            stamp = stamp.AddSeconds(1);
            // The dictionary is updated before the file is written, so a failing
            // SetLastWriteTimeUtc still advances that path's next stamp.
            TempStampBase[path] = stamp;
            System.IO.File.SetLastWriteTimeUtc(path, stamp);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Read an integer key from an inspection token blob; -1 when absent.
    /// </summary>
    private static int ExtractNumberAfter(string text, string key)
    {
        try
        {
            // Uses the first ordinal match of key only. Any exception, such as a null argument
            // reaching a later line, ends in the catch and yields -1.
            int start = (text ?? Resources.Messages.c()).IndexOf(key, System.StringComparison.Ordinal);
            if (start < 0)
            {
                return -1;
            }
            start += key.Length;
            int end = start;
            // Takes the run of digits and '-' characters right after the key. For example, "h=120
            // w=5" with key "h=" reads "120" and returns 120. A run like "1-2" fails to parse and
            // gives -1, which is also what a real -1 would return.
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '-'))
            {
                end++;
            }
            int value;
            return int.TryParse(text.Substring(start, end - start), out value) ? value : -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Adds at most one to failures per call. A missing panel, a failed rule or any exception each
    /// count as one failure. The checkbox and the layout are restored in finally on every path.
    /// </summary>
    internal static void VerifyTextAutoSize(MainForm form, ref int failures)
    {
        global::DeployUi.SetupPanel panel = form.DeployPage();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Resources.Messages.aES());
            return;
        }
        CheckBox toggle = null;
        bool wasChecked = false;
        try
        {
            form.NavigateToSection(Resources.Messages.sq(), false);
            // Single throws unless exactly one checkbox in the panel matches the predicate. Zero
            // or several matches therefore land in the catch as a failure.
            toggle = global::Licensing.LayoutChecker.GetDescendants(panel).OfType<CheckBox>().Single(EventHandlerCache.Instance.IsTargetCheckBox);
            wasChecked = toggle.Checked;
            toggle.Checked = true;
            form.SyncSectionLayout();
            // DoEvents after each change lets pending layout and paint messages run, so the next
            // DescribeLogState call reports the settled sizes.
            Application.DoEvents();
            panel.SetLogLineCount(3);
            Application.DoEvents();
            form.SyncSectionLayout();
            Application.DoEvents();
            string before = panel.DescribeLogState();
            int lineCount = ExtractNumberAfter(before, Resources.Messages.ml());
            int offset = ExtractNumberAfter(before, Resources.Messages.aEs());
            int height = ExtractNumberAfter(before, Resources.Messages.aET());
            int lineHeight = ExtractNumberAfter(before, Resources.Messages.aEt());
            int extra = ExtractNumberAfter(before, Resources.Messages.aEU());
            int padding = ExtractNumberAfter(before, Resources.Messages.aEu());
            // A padding token that is missing (-1) or zero falls back to 22.
            if (padding <= 0)
            {
                padding = 22;
            }
            // The allowed 3-line height grows with the line count. For example, lineCount 3,
            // lineHeight 15, padding 22 and extra 4 give 45 + 22 + 4 = 71, so height may be at
            // most 73. A missing lineHeight is floored to 12 and a missing extra counts as 0.
            int budget = lineCount * Math.Max(12, lineHeight) + padding + Math.Max(0, extra);
            panel.SetLogLineCount(1);
            Application.DoEvents();
            form.SyncSectionLayout();
            Application.DoEvents();
            string after = panel.DescribeLogState();
            int lineCountAfter = ExtractNumberAfter(after, Resources.Messages.ml());
            int heightAfter = ExtractNumberAfter(after, Resources.Messages.aET());
            // The lower bound for the 1-line state uses the line height measured before. For
            // example, 1 × 15 + 22 = 37, so heightAfter must be at least 37.
            int minimumAfter = Math.Max(1, lineCountAfter) * Math.Max(12, lineHeight) + padding;
            // Passing needs all of these: at least 3 lines first, a first height in 44..170 and
            // within budget + 2, then at least one line, a second height in minimumAfter..170, and
            // strict shrinking from height to heightAfter.
            bool ok = lineCount >= 3 && height >= 44 && height <= 170 && height <= budget + 2 && lineCountAfter >= 1 && heightAfter >= minimumAfter && heightAfter <= 170 && heightAfter < height;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine((ok ? Resources.Messages.bi() : Resources.Messages.bI()) +
                Resources.Messages.aEV() + lineCount + Resources.Messages.aEv() + height + Resources.Messages.aEW() + offset
                + Resources.Messages.aEw() + budget + Resources.Messages.aEX() + minimumAfter + Resources.Messages.aEx() + heightAfter + Resources.Messages.aEY() + before);
            return;
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Resources.Messages.aEy() + ex.GetType().Name
                + Resources.Messages.ad() + ex.Message);
            return;
        }
        finally
        {
            // Runs even after a failure, restoring the checkbox only if it was found. The extra
            // sync and DoEvents leave the form settled in its original state.
            if (toggle != null)
            {
                toggle.Checked = wasChecked;
            }
            form.SyncSectionLayout();
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Parse an inspection token's value (may be empty).
    /// </summary>
    private static string ExtractTokenAfter(string text, string key)
    {
        if (text == null)
        {
            return Resources.Messages.c();
        }
        // Returns the text after the first ordinal match of key up to the next space, or to the
        // end of the string. For example, "mode=fast x=1" with key "mode=" gives "fast". A null
        // text or a missing key gives the same fallback value.
        int index = text.IndexOf(key, System.StringComparison.Ordinal);
        if (index < 0)
        {
            return Resources.Messages.c();
        }
        int start = index + key.Length;
        int end = text.IndexOf(' ', start);
        if (end >= 0)
        {
            return text.Substring(start, end - start);
        }
        return text.Substring(start);
    }

    /// <summary>
    /// Splits on commas and silently drops pieces that do not parse. For example, "3,,4,x" gives
    /// [3, 4]. int.TryParse accepts surrounding whitespace, so "3, 4" also gives [3, 4].
    /// </summary>
    private static int[] ParseIntList(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new int[0];
        }
        string[] parts = text.Split(',');
        var values = new List<int>();
        foreach (string part in parts)
        {
            int value;
            if (int.TryParse(part, out value))
            {
                values.Add(value);
            }
        }
        return values.ToArray();
    }

    private static bool IsAncestorOf(Control ancestor, Control control)
    {
        // Walks up from control through Parent, so a control counts as its own ancestor. A null
        // control or a null ancestor gives false.
        for (Control current = control; current != null; current = current.Parent)
        {
            if (current == ancestor)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Euclidean RGB distance.
    /// </summary>
    private static int ColorDistance(Color first, Color second)
    {
        try
        {
            int red = first.R - second.R;
            int green = first.G - second.G;
            int blue = first.B - second.B;
            // Alpha is ignored and the result is truncated. For example, red against black gives
            // 255 and white against black gives 441, the largest possible value.
            return (int)System.Math.Sqrt(red * red + green * green + blue * blue);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Shows each page in turn and prints that host's client size, the tallest direct
    /// TableLayoutPanel child (0 when none) and whether its vertical scrollbar is visible. The form
    /// is left on the last page shown. An exception stops the loop and prints only the exception
    /// type.
    /// </summary>
    private static void LogPanelScrollState(MainForm form)
    {
        try
        {
            for (int index = 0; index < form.PageCount(); index++)
            {
                form.ShowSection(index);
                Application.DoEvents();
                Control host = form.GetSectionHost(index);
                if (host != null)
                {
                    int tableHeight = 0;
                    foreach (Control child in host.Controls)
                    {
                        if (child is TableLayoutPanel)
                        {
                            tableHeight = System.Math.Max(tableHeight, child.Height);
                        }
                    }
                    var scrollable = host as ScrollableControl;
                    Console.WriteLine(Resources.Messages.aEZ() + (index + 1)
                        + Resources.Messages.aEz() + host.ClientSize.Width
                        + Resources.Messages.dE() + host.ClientSize.Height + Resources.Messages.aeA()
                        + tableHeight + Resources.Messages.PS() + (scrollable != null && scrollable.VerticalScroll.Visible));
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(Resources.Messages.aea() + ex.GetType().Name);
        }
    }

    private static int CountDistinct(List<string> values)
    {
        try
        {
            // The comparison is ordinal and case-sensitive, so ["a", "A", "a"] gives 2. A null
            // entry is replaced by the fallback string and counts as one value with any entry
            // equal to it. A null list throws and gives -1.
            var distinct = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (string value in values)
            {
                distinct.Add(value ?? Resources.Messages.c());
            }
            return distinct.Count;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns the first visible MetricPanel in pre-order, the root included. A hidden control is
    /// skipped together with its whole subtree.
    /// </summary>
    private static MetricPanel FindPageHost(Control root)
    {
        // Each recursive call has its own try, so an exception inside one subtree makes only that
        // subtree return null and the search goes on with later siblings.
        try
        {
            if (root == null || !root.Visible)
            {
                return null;
            }
            var panel = root as MetricPanel;
            if (panel != null)
            {
                return panel;
            }
            foreach (Control child in root.Controls)
            {
                MetricPanel found = FindPageHost(child);
                if (found != null)
                {
                    return found;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    private static string ExtractBracketAfter(string text, string key)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                return Resources.Messages.c();
            }
            // Returns the text after the first ordinal match of key up to, but not including, the
            // next ']'. For example, "hosts[a,b] x" with key "hosts[" gives "a,b". When there is
            // no ']' the rest of the string is returned.
            int index = text.IndexOf(key, System.StringComparison.Ordinal);
            if (index < 0)
            {
                return Resources.Messages.c();
            }
            int start = index + key.Length;
            int end = text.IndexOf(']', start);
            if (end < 0)
            {
                return text.Substring(start);
            }
            return text.Substring(start, end - start);
        }
        catch
        {
            return Resources.Messages.c();
        }
    }

    private static int CountSegments(string text)
    {
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Only the text after the first full-width colon is counted; without one the whole
            // text is used.
            int colon = text.IndexOf('：');
            string rest = colon >= 0 ? text.Substring(colon + 1) : text;
            rest = rest.Trim();
            if (rest.Length == 0)
            {
                return 0;
            }
            // StringSplitOptions.None keeps empty pieces, so a text with n separators always
            // counts as n + 1 segments, including when two separators are adjacent.
            return rest.Split(new string[] { Resources.Messages.oD() }, StringSplitOptions.None).Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Searches visible controls in pre-order for a Label, LinkLabel included, whose text contains
    /// fragment ordinally, and returns that label's full text. Hidden controls and their subtrees
    /// are skipped, and an exception gives the fallback value.
    /// </summary>
    private static string FindFirstLabelText(Control root, string fragment)
    {
        try
        {
            if (root == null || !root.Visible)
            {
                return Resources.Messages.c();
            }
            var label = root as Label;
            if (label != null && !string.IsNullOrEmpty(label.Text)
                && label.Text.IndexOf(fragment, System.StringComparison.Ordinal) >= 0)
            {
                return label.Text;
            }
            foreach (Control child in root.Controls)
            {
                string found = FindFirstLabelText(child, fragment);
                if (found.Length > 0)
                {
                    return found;
                }
            }
        }
        catch
        {
        }
        return Resources.Messages.c();
    }

    private static void CollectTextOverflow(Control control, string prefix, List<string> problems, ref int checkedCount)
    {
        if (control == null || !control.Visible)
        {
            return;
        }
        string text = control.Text;
        // Editable and list-type controls, log views and one control by name are skipped for
        // measuring only. Their children are still visited below.
        bool skip = control is TextBoxBase || control is ComboBox || control is ListBox || control is DataGridView || control is LogView;
        if (control.Name == Resources.Messages.aeB())
        {
            skip = true;
        }
        if (!string.IsNullOrEmpty(text) && !skip)
        {
            int width = control.ClientSize.Width - control.Padding.Horizontal;
            int height = control.ClientSize.Height - control.Padding.Vertical;
            // The padding is subtracted first. Controls whose inner area is 4 pixels or less on
            // either side are neither measured nor counted in checkedCount.
            if (width > 4 && height > 4)
            {
                checkedCount++;
                int textWidth = TextRenderer.MeasureText(text, control.Font, new Size(int.MaxValue, height), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                // The height of one line of a sample string in this font. If the inner height plus
                // 1 is below it, the control cannot show even a single line and is reported
                // without further tests.
                int lineHeight = TextRenderer.MeasureText(Resources.Messages.aeb(), control.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
                if (height + 1 < lineHeight)
                {
                    problems.Add(prefix + Resources.Messages.CK() + DescribeParentChain(control) + Resources.Messages.aeC() + TruncateText(text) + Resources.Messages.aec() + lineHeight + Resources.Messages.aeD() + height +
                        Resources.Messages.aed());
                }
                else
                {
                    // Buttons and link labels are treated as not wrapping, so any excess width is
                    // enough to report them.
                    bool singleLine = control is ButtonBase || control is LinkLabel;
                    int wrappedHeight = TextRenderer.MeasureText(text, control.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height;
                    // Other controls are reported only when the text is wider than width + 2 and
                    // word-wrapping still needs more than height + 2. For example, at a 100×20
                    // inner size, text 130 wide wrapping to 32 is reported, while wrapping to 18
                    // is not.
                    if (textWidth > width + 2 && (singleLine || wrappedHeight > height + 2))
                    {
                        problems.Add(prefix + Resources.Messages.CK() + DescribeParentChain(control) + Resources.Messages.aeC() + TruncateText(text) +
                            Resources.Messages.aeE() + textWidth + Resources.Messages.Pr() + wrappedHeight + Resources.Messages.aee() +
                            width + Resources.Messages.Pr() + height + (singleLine ? Resources.Messages.aeF() : Resources.Messages.c()));
                    }
                }
            }
        }
        foreach (Control child in control.Controls)
        {
            CollectTextOverflow(child, prefix, problems, ref checkedCount);
        }
    }

    /// <summary>
    /// Reports a visible control that extends more than 2 pixels past any edge of its parent's
    /// client area, and counts every control it tests. A control without a parent, or whose parent
    /// scrolls automatically, is not tested, but its children still are.
    /// </summary>
    private static void CollectOffscreenControls(Control control, string prefix, List<string> problems, ref int checkedCount)
    {
        if (control == null || !control.Visible)
        {
            return;
        }
        Control parent = control.Parent;
        var scrollable = parent as ScrollableControl;
        if (parent != null && !(scrollable != null && scrollable.AutoScroll))
        {
            checkedCount++;
            // The 2-pixel tolerance applies on every side. For example, in a parent 300 wide,
            // Right 302 passes, while Right 303 is reported with an overshoot of 3.
            bool pastRight = control.Right > parent.ClientSize.Width + 2;
            bool pastBottom = control.Bottom > parent.ClientSize.Height + 2;
            bool pastLeft = control.Left < -2;
            bool pastTop = control.Top < -2;
            if (pastRight || pastBottom || pastLeft || pastTop)
            {
                problems.Add(prefix + Resources.Messages.CK() + DescribeParentChain(control) + Resources.Messages.aef() + control.Left + Resources.Messages.BE() + control.Top +
                    Resources.Messages.BE() + control.Width + Resources.Messages.BE() + control.Height + Resources.Messages.aeG() + parent.ClientSize.Width +
                    Resources.Messages.Pr() + parent.ClientSize.Height
                    + (pastRight ? Resources.Messages.aeg() + (control.Right - parent.ClientSize.Width) + Resources.Messages.uo() : Resources.Messages.c()) + (pastBottom ? Resources.Messages.aeH() +
                        (control.Bottom - parent.ClientSize.Height) + Resources.Messages.uo() : Resources.Messages.c()) +
                    (pastLeft ? Resources.Messages.aeh() + (-control.Left) + Resources.Messages.uo() : Resources.Messages.c()) + (pastTop ? Resources.Messages.aeI() + (-control.Top) + Resources.Messages.uo() : Resources.Messages.c()) + DescribeTableContext(control));
            }
        }
        // Recursion continues under every visible control, so a failing parent does not hide
        // problems further down. Hidden controls end the walk for their subtree.
        foreach (Control child in control.Controls)
        {
            CollectOffscreenControls(child, prefix, problems, ref checkedCount);
        }
    }
}
