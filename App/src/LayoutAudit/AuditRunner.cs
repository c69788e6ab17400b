/*
 * Runs a timed self-check of the settings dialog's layout and theming. It prints one line per
 * check and returns exit code 0 when nothing failed and 1 otherwise. Run builds one AuditState and
 * wraps it with the main form and a 250 ms timer in a FormContext, which a TickStepper then drives
 * through the timer's Tick event. The timer starts only when the main form is first shown. Each
 * RunStep stops it, does one numbered step, advances the step and restarts it, so steps never
 * overlap and each one sees a form the message loop has already painted. LayoutWatcher and
 * FireCounter are small handler objects that count layout passes and event firings into the shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using App;
using Licensing;
using Timer = System.Windows.Forms.Timer;
using Messages = Resources.Messages;

namespace LayoutAudit
{
    internal static class AuditRunner
    {
        /// <summary>
        /// Returns 0 when no check failed and 1 otherwise. The failure count also includes
        /// exceptions caught by RunStep.
        /// </summary>
        internal static int Run()
        {
            var state = new AuditState();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm.HeadlessMode = false;
            // When this is null or empty, SaveScreenshot writes nothing, so the screenshots are
            // optional.
            state.output = Environment.GetEnvironmentVariable(Messages.Gp());
            state.dark = Environment.GetEnvironmentVariable(Messages.GQ()) != Messages.Gq();
            // Loaded up front so the same bytes can be written back both on the final step and in
            // the finally block below.
            state.themePref = LayoutChecks.LoadCachedBytes();
            state.failures = 0;
            state.step = 0;
            state.dialog = null;
            state.tabs = null;
            state.layouts = new Dictionary<Control, int>();
            // Captured before any theme is applied, so the last step can put the main form back to
            // the theme it had at start.
            state.originalTheme = Theme.IsDarkMode();
            var context = new FormContext();
            context.State = state;
            context.form = new MainForm();
            try
            {
                // The 250 ms gap between steps lets each tab click or theme change finish painting
                // before the next step reads the screen.
                context.timer = new Timer { Interval = 250 };
                try
                {
                    var stepper = new TickStepper();
                    stepper.Context = context;
                    stepper.inputBoxesSeen = 0;
                    stepper.inputBorders = new List<string>();

                    stepper.Context.form.StartPosition = FormStartPosition.Manual;
                    stepper.Context.form.Location = LayoutChecks.GetStartupLocation(40, 40);
                    // The timer is started only from Shown, so step 0 cannot run before the main
                    // form is on screen.
                    stepper.Context.form.Shown += stepper.Context.HandleShown;
                    stepper.Context.timer.Tick += stepper.RunStep;
                    try
                    {
                        // Blocks until the message loop ends, whether after the last step or after
                        // an exception in RunStep.
                        Application.Run(stepper.Context.form);
                    }
                    finally
                    {
                        // Runs even if the loop ends abnormally, so the dialog is released and the
                        // cached bytes are persisted on every exit path.
                        stepper.Context.State.dialog?.Dispose();
                        LayoutChecks.SaveCachedBytes(stepper.Context.State.themePref);
                    }
                }
                finally
                {
                    // The nested finally blocks dispose in reverse order of creation: the timer
                    // first, then the form.
                    context.timer?.Dispose();
                }
            }
            finally
            {
                context.form?.Dispose();
            }

            // The summary is printed only after the loop has ended and every resource is disposed.
            Console.WriteLine(Messages.GY() + (state.failures == 0 ? Messages.GP() : Messages.Go()));
            return state.failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Screen-captures a strip at the right edge of each combo, starting 26 scaled pixels in
        /// from its right side, up to 24 scaled pixels wide and the combo's full height. It returns
        /// the brightest pixel's relative luminance, from 0 to 1. Null, hidden and zero-width
        /// combos are skipped, and an empty array gives 0. Because the pixels come from the screen,
        /// any window covering a combo changes the result.
        /// </summary>
        internal static double MaxBrightness(Form form, ComboPanel[] combos)
        {
            double max = 0;
            foreach (var combo in combos)
            {
                if (combo == null || !combo.Visible || combo.Width <= 0)
                {
                    continue;
                }

                var origin = combo.PointToScreen(new Point(Math.Max(0, combo.Width - Theme.ScaleForDpi(26)), 0));
                int width = Math.Min(Theme.ScaleForDpi(24), combo.Width), height = combo.Height;
                // Math.Max keeps both dimensions at least 1, because a Bitmap cannot be created
                // with a zero size.
                using (var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height)))
                {
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(origin, Point.Empty, new Size(bitmap.Width, bitmap.Height));
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            var pixel = bitmap.GetPixel(x, y);
                            // Rec. 709 luminance weights. Pure white (255,255,255) gives 1.0, and
                            // mid-gray (128,128,128) gives 128/255 ≈ 0.502.
                            double luminance = (0.2126 * pixel.R + 0.7152 * pixel.G + 0.0722 * pixel.B) / 255.0;
                            if (luminance > max) max = luminance;
                        }
                    }
                }
            }
            return max;
        }

        internal static bool IsDarkBackground(Form form, ComboPanel[] combos)
        {
            // Uses the same 0.75 cutoff that the page 0 check applies in dark mode.
            return MaxBrightness(form, combos) < 0.75;
        }

        /// <summary>
        /// Mutable state shared by every step. The failure count is raised by LogCheck, passed by
        /// ref to the scroller check, and incremented directly when RunStep catches an exception.
        /// </summary>
        private sealed class AuditState
        {
            public int failures;
            public string output;
            public SettingsForm dialog;
            public int step;
            public bool dark;
            public Dictionary<Control, int> layouts;
            public Button[] tabs;
            public bool originalTheme;
            public byte[] themePref;

            internal void LogCheck(bool passed, string name, string detail)
            {
                // Every check prints a line. Only a failing check raises the failure count that
                // decides the exit code.
                Console.WriteLine(Messages.Bsa() + name + Messages.ad() + (passed ? Messages.ae() : Messages.aE()) + detail);
                if (!passed) failures++;
            }

            /// <summary>
            /// Needs dialog to be set. It copies the screen at the dialog's location and size, so
            /// the dialog must be on top and unobscured; step 0 makes it TopMost for this. The
            /// image is written as a PNG into the output directory, which is created if missing.
            /// </summary>
            internal void SaveScreenshot(string name)
            {
                if (string.IsNullOrEmpty(output)) return;
                System.IO.Directory.CreateDirectory(output);
                using (var bitmap = new Bitmap(dialog.Width, dialog.Height))
                {
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(dialog.Location, Point.Empty, dialog.Size);
                    bitmap.Save(System.IO.Path.Combine(output, name + Messages.He()), ImageFormat.Png);
                }
                Console.WriteLine(Messages.BsB() + name);
            }
        }

        /// <summary>
        /// Holds the main form and the timer, which both Run and the stepper reach through this
        /// object.
        /// </summary>
        private sealed class FormContext
        {
            public MainForm form;
            public Timer timer;
            public AuditState State;

            internal void HandleShown(object sender, EventArgs e) => timer.Start();
        }

        /// <summary>
        /// Holds the step logic. The single-line text box counts and border names gathered during
        /// the page 0 check are kept here until the final step evaluates them.
        /// </summary>
        private sealed class TickStepper
        {
            public int inputBoxesSeen;
            public List<string> inputBorders;
            public FormContext Context;

            internal void RunStep(object sender, EventArgs e)
            {
                // Stopping first means no tick can queue up while a long step runs. Any path that
                // does not reach the restart at the bottom leaves the timer stopped, which ends
                // the sequence.
                Context.timer.Stop();
                try
                {
                    if (Context.State.step == 0)
                    {
                        Context.form.ApplyTheme(Context.State.dark);
                        // The count is taken after the theme is applied. The check below passes
                        // only if creating and showing the dialog did not apply the theme again,
                        // and the dark-mode flag matches the requested one.
                        int themeApplies = Context.form.ThemeApplyCount();
                        // Validation is disabled so the focus changes caused by later tab clicks
                        // do not trigger validation on the dialog's controls.
                        Context.State.dialog = new SettingsForm(Context.form) { AutoValidate = AutoValidate.Disable };
                        Context.State.dialog.Show(Context.form);
                        // TopMost keeps other windows from covering the dialog in later screen
                        // captures.
                        Context.State.dialog.TopMost = true;

                        // One watcher is attached to each control present now. Controls created
                        // later are not counted in the per-tab layout totals.
                        foreach (var control in LayoutChecker.GetDescendants(Context.State.dialog))
                        {
                            var watcher = new LayoutWatcher();
                            watcher.Owner = this;
                            watcher.watched = control;
                            control.Layout += watcher.CountLayout;
                        }

                        // Tab buttons are found by matching their text against five cached names
                        // and sorted by screen X, so index 0 is the leftmost tab. The name array
                        // is built on first use and then reused.
                        Context.State.tabs = LayoutChecker.GetDescendants(Context.State.dialog).OfType<Button>().Where(button => Array.Exists(MemoryHelpers.CachedNames ?? (MemoryHelpers.CachedNames = new[] { Messages.BKA(), Messages.BKL(), Messages.BKX(), Messages.aCQ(), Messages.Bkb() }), text => text == button.Text)).OrderBy(button => button.PointToScreen(Point.Empty).X).ToArray();
                        Context.State.LogCheck(Context.form.ThemeApplyCount() == themeApplies && Theme.IsDarkMode() == Context.State.dark, Messages.Bsb(), Messages.BsC());
                        LayoutVerifier2.CheckFormHasNoScrollers(Context.State.dialog, ref Context.State.failures, Messages.Nz());
                        Context.State.LogCheck(Context.State.dialog.BackColor == Theme.Background(), Messages.Bsc(), Messages.BsD() + Context.State.dialog.BackColor.ToArgb().ToString(Messages.BoW()) + Messages.Bsd() + Theme.Background().ToArgb().ToString(Messages.BoW()) + Messages.BsE() + Theme.IsDarkMode().ToString());
                        Console.WriteLine(Messages.Bse() + Compat.DeviceDpi(Context.State.dialog).ToString() + Messages.BqQ() + (Context.State.dark ? Messages.Hd() : Messages.Gq()));
                    }
                    else if (Context.State.step <= 10)
                    {
                        // Odd steps check a page and even steps switch tabs. For example, step 7
                        // checks page 3, and step 8 (also page 3) clicks tabs[4]. Step 10 does
                        // nothing, because page 4 has no next tab, and the final branch runs at
                        // step 11.
                        int page = (Context.State.step - 1) / 2;
                        if (Context.State.step % 2 == 1)
                        {
                            // The screenshot is taken before the checks, showing the page as left
                            // by the previous step's tab click.
                            Context.State.SaveScreenshot(Messages.FA() + page);
                            var pageControl = Context.State.dialog.GetPage(page);

                            // Also requires exactly five tab buttons, the count the tab clicks in
                            // the switch steps rely on.
                            Context.State.LogCheck(pageControl.Visible && Context.State.tabs.Length == 5, Messages.BsF() + page, Messages.Bsf());
                            Context.State.LogCheck(!LayoutChecker.GetDescendants(pageControl).OfType<GroupBox>().Any(groupBox => groupBox.Visible), Messages.BsG() + page, Messages.Bsg());

                            var scrollable = pageControl as ScrollableControl;

                            // The Win32 WS_VSCROLL window style bit.
                            const long WsVScroll = 0x200000L;

                            long style = scrollable == null ? 0 : Theme.GetWindowStyle(scrollable);
                            int parentWidth = scrollable == null || scrollable.Parent == null ? 0 : scrollable.Parent.ClientSize.Width;
                            // A page that is not a ScrollableControl, or whose parent has no
                            // width, fails this check.
                            bool fillsParent = scrollable != null && parentWidth > 0 && scrollable.Width >= parentWidth;

                            // The page passes only if it is at least as wide as its parent's
                            // client area and has no native vertical scrollbar. For example, a
                            // 383-pixel page in a 400-pixel parent fails, and the printed
                            // shortfall is 17.
                            bool noVerticalScroll = fillsParent &&
                                      (style & WsVScroll) == 0;

                            Context.State.LogCheck(noVerticalScroll, Messages.BsH() + page, Messages.Bsh() + style + Messages.BsI() + (scrollable != null && scrollable.VerticalScroll.Visible) + Messages.Bsi() + (scrollable == null ? 0 : scrollable.Width) + Messages.BsJ() + parentWidth + Messages.aUF() + (parentWidth - (scrollable == null ? 0 : scrollable.Width)));
                            // Diagnostic output only, with no failure counted. It lists each
                            // visible control whose right edge lies within 120 scaled pixels of
                            // the dialog's right client edge.
                            foreach (Control control in LayoutChecker.GetDescendants(Context.State.dialog))
                            {
                                if (control == null || !control.Visible || control.Width <= 0) continue;
                                var bounds = Context.State.dialog.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
                                if (bounds.Right >= Context.State.dialog.ClientSize.Width - Theme.ScaleForDpi(120)) Console.WriteLine(Messages.Bsj() + page + Messages.CK() + control.GetType().Name + Messages.fU() + control.Name + Messages.Gu() + bounds + Messages.GV() + ((control is ScrollableControl scrollHost && scrollHost.AutoScroll)) + Messages.fZ() + Theme.GetWindowStyle(control) + Messages.cI() + (control.Parent == null ? Messages.Eq() : control.Parent.GetType().Name));
                            }
                            {
                                var report = LayoutAuditor.SweepOne(Context.State.dialog, Messages.FA() + page);
                                Context.State.LogCheck(report.HasNoIssues(), Messages.BsK() + page, string.Join(Messages.Cg(), report.Issues.Select(issue => issue.Kind + Messages.CK() + issue.Control + Messages.CK() + issue.Detail)));
                                // Page 1 must contain both expected label texts somewhere among
                                // its descendants.
                                if (page == 1) Context.State.LogCheck(LayoutChecker.GetDescendants(pageControl).OfType<Label>().Any(label => label.Text == Messages.BKj()) && LayoutChecker.GetDescendants(pageControl).OfType<Label>().Any(label => label.Text == Messages.BKK()), Messages.Bsk(), Messages.BsL());
                                if (page == 2)
                                {
                                    var textBoxes = LayoutChecker.GetDescendants(pageControl).OfType<TextBox>().ToArray();
                                    // Page 2 must hold exactly five text boxes in one column: the
                                    // same screen X and five distinct Y positions.
                                    Context.State.LogCheck(textBoxes.Length == 5 && textBoxes.Select(textBox => textBox.PointToScreen(Point.Empty).X).Distinct().Count() == 1 && textBoxes.Select(textBox => textBox.PointToScreen(Point.Empty).Y).Distinct().Count() == 5, Messages.Bsl(), Messages.BsM());
                                }

                                if (page == 0)
                                {
                                    var combos = LayoutChecker.GetDescendants(pageControl).OfType<ComboPanel>().ToArray();
                                    // Brightness is sampled before the selection change below, so
                                    // it reflects the page as first shown.
                                    double brightness = AuditRunner.MaxBrightness(Context.State.dialog, combos);
                                    // Light mode allows a brighter strip, up to 0.93, while dark
                                    // mode must stay under 0.75.
                                    double limit = Theme.IsDarkMode() ? 0.75 : 0.93;
                                    if (combos.Length > 0)
                                    {
                                        var counter = new FireCounter();
                                        var combo = combos[0];
                                        int originalIndex = combo.SelectedIndex;
                                        counter.fired = 0;
                                        EventHandler handler = counter.CountFired;
                                        combo.AddSelectedIndexChanged(handler);
                                        try
                                        {
                                            // Moves to index 1 when the original is 0, and to
                                            // index 0 otherwise, so the index always changes.
                                            combo.SelectedIndex = originalIndex == 0 ? 1 : 0;
                                            // Passes only if exactly one selection-change
                                            // notification arrived and an item is selected.
                                            Context.State.LogCheck(counter.fired == 1 && combo.SelectedItem != null, Messages.Bsm(), Messages.BsN() + combo.SelectedIndex + Messages.Bsn() + counter.fired + Messages.BsO() + (combo.SelectedItem ?? Messages.Eq()));
                                        }
                                        finally
                                        {
                                            // The handler is removed before restoring, so putting
                                            // the original index back is not counted.
                                            combo.RemoveSelectedIndexChanged(handler);
                                            combo.SelectedIndex = originalIndex;
                                        }
                                    }
                                    Context.State.LogCheck(brightness < limit, Messages.Bso(), Messages.BsP() + brightness.ToString(Messages.FH()) + Messages.Eb() + limit.ToString(Messages.FH()) + Messages.BsE() + Theme.IsDarkMode());
                                    Context.State.LogCheck(combos.Length > 0 && combos.All(item => item.IsDroppedDown()), Messages.Bsp(), Messages.BsQ() + string.Join(Messages.BE(), combos.Select(item => item.IsDroppedDown())) + Messages.Bsq() + string.Join(Messages.BE(), combos.Select(item => item.BackColor.ToArgb().ToString(Messages.BoW()))));
                                    // Text boxes are gathered from the whole dialog, not just this
                                    // page. The totals are judged again at the final step.
                                    var singleLineBoxes = LayoutChecker.GetDescendants(Context.State.dialog).OfType<TextBox>().Where(textBox => !textBox.Multiline).ToArray();
                                    inputBoxesSeen += singleLineBoxes.Length;
                                    inputBorders.AddRange(singleLineBoxes.Select(textBox => textBox.BorderStyle.ToString()));
                                    Context.State.LogCheck(singleLineBoxes.All(textBox => textBox.BorderStyle == BorderStyle.None), Messages.BsR() + page, Messages.dd() + singleLineBoxes.Length + Messages.Bsr() + string.Join(Messages.BE(), singleLineBoxes.Select(textBox => textBox.BorderStyle)));
                                    // Requires exactly two combos, left-aligned at the same X,
                                    // each at least 330 scaled pixels wide.
                                    Context.State.LogCheck(combos.Length == 2 && combos[0].PointToScreen(Point.Empty).X == combos[1].PointToScreen(Point.Empty).X && combos.All(item => item.Width >= Theme.ScaleForDpi(330)), Messages.BsS(), Messages.Bss());
                                    // The dialog's client height must not exceed 380 scaled
                                    // pixels.
                                    Context.State.LogCheck(Context.State.dialog.ClientSize.Height <= Theme.ScaleForDpi(380), Messages.BsT(), Messages.GZ() + Context.State.dialog.ClientSize.Height);
                                    Context.State.LogCheck(!LayoutChecker.GetDescendants(Context.State.dialog).OfType<Button>().Any(button => button.Visible && button.Text == Messages.qb()), Messages.Bst(), Messages.BsU());
                                }
                            }
                        }
                        else if (page < 4)
                        {
                            // The stopwatch and the cleared layout counts cover only this tab
                            // switch. Update forces the pending paint to happen now, so it falls
                            // inside the timing.
                            var stopwatch = Stopwatch.StartNew();
                            Context.State.layouts.Clear();
                            // The difference from this counter after the switch gives the number
                            // of line measurements the switch caused.
                            int measuresBefore = Theme.LineMeasuresForDiagnostics;
                            Context.State.tabs[page + 1].PerformClick();
                            Context.State.dialog.Update();
                            // Finds the host panel by shape: a Fill-docked panel with five
                            // children inside a TableLayoutPanel that has three children. If none
                            // matches, the width check is skipped.
                            var hostPanel = LayoutChecker.GetDescendants(Context.State.dialog).OfType<Panel>().FirstOrDefault(panel => panel.Parent is TableLayoutPanel parent && parent.Controls.Count == 3 && (panel.Dock == DockStyle.Fill) && panel.Controls.Count == 5);
                            var visiblePage = Enumerable.Range(0, Context.State.dialog.PageCount()).Select(Context.State.dialog.GetPage).FirstOrDefault(control => control != null && control.Visible);
                            if (hostPanel != null && visiblePage != null)
                            {
                                int hostWidth = hostPanel.ClientSize.Width, pageWidth = visiblePage.Width;
                                // The newly shown page must be at least as wide as the host's
                                // client area. The difference is printed as the shortfall.
                                Context.State.LogCheck(pageWidth >= hostWidth, Messages.Bsu() + (page + 1), Messages.BsV() + pageWidth + Messages.Bsv() + hostWidth + Messages.aUF() + (hostWidth - pageWidth));
                            }

                            Console.WriteLine(Messages.BsW() + (page + 1) + Messages.BRG() + stopwatch.Elapsed.TotalMilliseconds.ToString(Messages.FH()) + Messages.BRg() + Context.State.layouts.Values.Sum() + Messages.BRK() + (Theme.LineMeasuresForDiagnostics - measuresBefore));
                            // Prints the four controls that were laid out most often during this
                            // switch.
                            foreach (var entry in Context.State.layouts.OrderByDescending(pair => pair.Value).Take(4)) Console.WriteLine(Messages.Bsw() + entry.Key.GetType().Name + Messages.axR() + entry.Value);
                        }
                    }
                    else
                    {
                        // Fails when no single-line text boxes were seen, or when any recorded
                        // border style differs from the expected one.
                        Context.State.LogCheck(inputBoxesSeen > 0 && inputBorders.All(border => border == Messages.BsA()), Messages.BsX(), Messages.Bsx() + inputBoxesSeen + Messages.BsY() + string.Join(Messages.BE(), inputBorders.Distinct()) + Messages.cd());
                        Context.State.dialog.Dispose();
                        Context.form.ApplyTheme(Context.State.originalTheme);
                        LayoutChecks.SaveCachedBytes(Context.State.themePref);
                        // Returning here skips the step increment and the timer restart, so no
                        // further ticks run the steps.
                        Context.form.ExitApplication();
                        return;
                    }

                    Context.State.step++;
                    Context.timer.Start();
                }
                catch (Exception ex)
                {
                    // Any exception counts as one failure and ends the run. The timer, stopped at
                    // the top of this method, is never restarted.
                    Console.WriteLine(Messages.Bsy() + ex.GetType().Name + Messages.CK() + ex.Message);
                    Context.State.failures++;
                    Context.State.dialog?.Dispose();
                    Context.form.ExitApplication();
                }
            }
        }

        private sealed class LayoutWatcher
        {
            public Control watched;
            public TickStepper Owner;

            /// <summary>
            /// TryGetValue leaves the count at 0 for a control not yet seen, so its first layout
            /// stores 1.
            /// </summary>
            internal void CountLayout(object sender, LayoutEventArgs e) { Owner.Context.State.layouts.TryGetValue(watched, out var count); Owner.Context.State.layouts[watched] = count + 1; }
        }

        private sealed class FireCounter
        {
            public int fired;

            /// <summary>
            /// Counts every event it receives. Page 0 expects exactly one after a single index
            /// change.
            /// </summary>
            internal void CountFired(object sender, EventArgs e) => fired++;
        }
    }
}
