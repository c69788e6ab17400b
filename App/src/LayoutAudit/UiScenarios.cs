/*
 * Runs layout and UI checks against a live MainForm and prints one pass or fail line per check to
 * the console, counting failures either in a ref counter or in a returned total. RunIsolated
 * points Relay at a temporary orders file with persistence off, runs RunVisualProof, then confirms
 * the file was not written. RunVisualProof covers accept-mode tabs, control containment, several
 * layout checkers and RunDialogProbes, which opens each inspection dialog in both themes at two
 * sizes. RunScreenshots captures sections, dialogs and settings pages in the dark theme and then
 * the light theme. Each scenario that changes form state restores theme, cached bytes, bounds or
 * status text in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using AtasBridgeRelay;
using Licensing;

namespace LayoutAudit
{
    internal static class UiScenarios
    {
        /// <summary>
        /// Saves both Relay settings before changing them, so the finally block restores them and
        /// deletes the temporary file even when a check throws.
        /// </summary>
        internal static void RunIsolated(MainForm form, ref int failures)
        {
            var originalPersist = Relay.PersistAcceptOrders;
            var originalOrders = Relay.AcceptOrdersPathOverride;
            // The file name joins two strings from Resources.Messages around a new GUID, so each
            // run gets its own file in the temp work directory.
            var orders = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Resources.Messages.gs() + Guid.NewGuid().ToString(Resources.Messages.gT()) + Resources.Messages.gt());
            // Seeds the file with known content; the comparison after the proof uses the same
            // value, so any write that reaches this file during the proof counts as one failure.
            File.WriteAllText(orders, Resources.Messages.gU());
            try
            {
                // Runtime proof must stay in memory and never touch the user's workspace.
                Relay.AcceptOrdersPathOverride = orders;
                Relay.PersistAcceptOrders = false;
                RunVisualProof(form, ref failures);
                // Reads the file only after RunVisualProof has returned, so writes made by every
                // stage of the proof are covered by this single check.
                var ordersIntact = File.ReadAllText(orders) == Resources.Messages.gU();
                if (!ordersIntact) failures++;
                Console.WriteLine((ordersIntact ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.gu());
            }
            finally
            {
                Relay.PersistAcceptOrders = originalPersist;
                Relay.AcceptOrdersPathOverride = originalOrders;
                // Deletion runs after both Relay settings are restored, so the relay no longer
                // points at the file when it is removed.
                File.Delete(orders);
            }
        }

        /// <summary>
        /// Runs its stages in a fixed order and adds to the caller's failure count without
        /// stopping. LogStage lines mark the start and the end of each stage group.
        /// </summary>
        static void RunVisualProof(MainForm form, ref int failures)
        {
            // Prints the stage label with the device DPI, Theme.CurrentDpi, the bounds, the
            // minimum size, the font size and the screen name, so scaling state can be compared
            // across stages.
            void LogStage(string label)
            {
                Console.WriteLine(Resources.Messages.Ht() + label + Resources.Messages.Cb() + Compat.DeviceDpi(form) + Resources.Messages.HU() + Theme.CurrentDpi + Resources.Messages.fV() + form.Bounds + Resources.Messages.Hu() + form.MinimumSize + Resources.Messages.HV() + form.Font.SizeInPoints + Resources.Messages.Hv() + Screen.FromControl(form).DeviceName);
            }

            LogStage(Resources.Messages.gV());
            form.ShowSection(0);
            // Each tuple holds an accept mode, the keys MirrorSelectionKeys should return for it,
            // and a third key set passed to MatchesBracketFilter. The two tuples swap the two key
            // sets.
            foreach (var tab in new[] { (Resources.Messages.dz(), new[] { Resources.Messages.bB(), Resources.Messages.By() }, new[] { Resources.Messages.bc() }), (Resources.Messages.ED(), new[] { Resources.Messages.bc() }, new[] { Resources.Messages.bB(), Resources.Messages.By() }) })
            {
                form.RunPanel().SelectAcceptMode(tab.Item1);
                // Pumps pending messages after switching mode, so the panel's keys and state text
                // reflect the new mode before they are read.
                Application.DoEvents();
                var kinds = form.RunPanel().MirrorSelectionKeys();
                // Compares the two lists with order ignored, so keys {b, a} match the expected {a,
                // b}. Duplicates still count, because SequenceEqual compares the sorted lists item
                // by item.
                var kindsMatch = kinds.OrderBy(k => k).SequenceEqual(tab.Item2.OrderBy(k => k));
                if (!kindsMatch) failures++;
                Console.WriteLine((kindsMatch ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.gv() + tab.Item1 + Resources.Messages.gW() + string.Join(Resources.Messages.BE(), kinds) + Resources.Messages.cd());
                var tabText = form.RunPanel().DescribeState2();
                var sampleCovers = LayoutChecks.MatchesBracketFilter(tabText, tab.Item2, tab.Item3);
                if (!sampleCovers) failures++;
                Console.WriteLine((sampleCovers ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.gw() + tab.Item1 + Resources.Messages.CK() + tabText);
            }
            // Switches back to the first mode so the containment and layout checks that follow all
            // see the same mode.
            form.RunPanel().SelectAcceptMode(Resources.Messages.dz());
            CheckContainment(form, ref failures);
            SelfTests.RunWindowLayoutChecks(form, ref failures);
            LayoutChecker.CheckLayout(form, ref failures);
            LayoutVerifier.RunSizeSweep(form, ref failures);
            LogStage(Resources.Messages.gX());
            RunDialogProbes(form, ref failures);
            LogStage(Resources.Messages.gx());
            SettingsDialogChecks.RunOpenSettingsCancel(form, ref failures);
            LogStage(Resources.Messages.gY());
            LayoutProbe.RunLayoutProbe(form, ref failures);
            LogStage(Resources.Messages.gy());
        }

        /// <summary>
        /// Clicks the close button inside the runtime details dialog. It passes only when the
        /// dialog closed with a result and was disposed, section 4 became visible with
        /// LogsPage().IsDiagnosticsFront() true, and LogsPage().GetDiagnosticsText() is not blank.
        /// </summary>
        internal static void RunCloseCheck(MainForm form, ref int failures)
        {
            // Both values are set inside the callback and read after InspectRuntimeDetails
            // returns.
            Form inspected = null;
            var closed = false;

            form.ShowSection(0);
            form.RunPanel().InspectRuntimeDetails(f =>
            {
                inspected = f;
                // Single throws if no button, or more than one, has this text. That exception
                // leaves the method instead of being counted as a failure.
                Descendants(f).OfType<Button>().Single(b => b.Text == Resources.Messages.aqE()).PerformClick();
                // Read right after the click, while still inside the callback, so it records the
                // result the click set on the dialog.
                closed = f.DialogResult != DialogResult.None;
            });
            // Disposal can only be checked after the inspect call returns; a callback that never
            // ran leaves inspected null, and the check fails.
            closed &= inspected != null && inspected.IsDisposed;
            // Pumps messages so section changes caused by the close are applied before the section
            // 4 host and the logs page are read.
            Application.DoEvents();
            var persisted = form.GetSectionHost(4).Visible && form.LogsPage().IsDiagnosticsFront();
            var startedRunning = !string.IsNullOrWhiteSpace(form.LogsPage().GetDiagnosticsText());

            var closeVerified = closed && persisted && startedRunning;
            if (!closeVerified) failures++;
            Console.WriteLine((closeVerified ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.gZ() + closed + Resources.Messages.au() + persisted + Resources.Messages.gz() + startedRunning);
            // Returns to section 0 so later scenarios start from the same section.
            form.ShowSection(0);
        }

        /// <summary>
        /// Saves the theme and the cached bytes first; the finally block puts both back after the
        /// probes switch themes.
        /// </summary>
        static void RunDialogProbes(MainForm form, ref int failures)
        {
            var useDark = Theme.IsDarkMode();
            var cached = LayoutChecks.LoadCachedBytes();
            try
            {
                // Probes every dialog kind in the dark theme first and then in the light theme.
                foreach (var dark in new[] { true, false })
                {
                    form.ApplyTheme(dark);
                    // Dispatch after the probe: the first kind opens runtime details, the second
                    // sessions, the third a single session, and any other kind (the fourth) a row
                    // built from BuildConnectedSnapshot.
                    foreach (var kind in new[] { Resources.Messages.HA(), Resources.Messages.Ha(), Resources.Messages.K(), Resources.Messages.HB() })
                    {
                        // Failures are counted per kind and added to the total only after the
                        // dialog call returns, since the lambda cannot capture the ref parameter.
                        var probeFailures = 0;
                        Action<Form> probe = f =>
                        {
                            // Both sizes are logical units scaled with Theme.ScaleForDpi before
                            // they are applied, so each dialog is checked at the same physical
                            // proportions on any DPI.
                            foreach (var exportSize in new[] { new Size(560, 380), new Size(830, 620) })
                            {
                                f.ClientSize = new Size(Theme.ScaleForDpi(exportSize.Width), Theme.ScaleForDpi(exportSize.Height));
                                Application.DoEvents();
                                var visibleControls = Descendants(f).Where(control => control.Visible).ToArray();
                                // A visible control counts as clipped when it fails FitsParent or
                                // SettingsDialogChecks.wrapped.
                                var clipped = visibleControls.Where(control => !FitsParent(control) || !SettingsDialogChecks.wrapped(control)).ToArray();
                                var richText = visibleControls.OfType<RichTextBox>().ToArray();
                                // All returns true for an empty sequence, so a dialog with no
                                // RichTextBox passes this rule.
                                var contract = richText.All(text => text.WordWrap && text.ScrollBars == RichTextBoxScrollBars.Vertical);
                                // && binds tighter than ||, so every kind except the first passes
                                // here. The first kind needs at least one RichTextBox and a button
                                // with the same text RunCloseCheck clicks.
                                var revealAvailable = kind != Resources.Messages.HA() || richText.Length > 0 && visibleControls.OfType<Button>().Any(b => b.Text == Resources.Messages.aqE());
                                if (kind == Resources.Messages.HA())
                                {
                                    var labels = visibleControls.OfType<Label>().Where(l => l.Text.StartsWith(Resources.Messages.Bsz(), StringComparison.Ordinal) || l.Text.StartsWith(Resources.Messages.BTA(), StringComparison.Ordinal)).ToArray();
                                    // Passes only with exactly two matching labels whose
                                    // single-line text width, measured without padding, fits the
                                    // client width minus horizontal padding. A label 200 wide with
                                    // 4 + 4 padding holds text up to 192 wide.
                                    var labeled = labels.Length == 2 && labels.All(l => TextRenderer.MeasureText(l.Text, l.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= l.ClientSize.Width - l.Padding.Horizontal);
                                    if (!labeled)
                                    {
                                        // Logs each matched label's client width beside its
                                        // measured text width, to show how far the text overflows.
                                        var truncation = string.Join(Resources.Messages.BE(), labels.Select(l => Resources.Messages.bT() + l.ClientSize.Width + Resources.Messages.Bqu() + TextRenderer.MeasureText(l.Text, l.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width));
                                        Console.WriteLine(Resources.Messages.BTB() + truncation);
                                    }
                                    revealAvailable &= labeled;
                                }
                                if (kind == Resources.Messages.HB())
                                {
                                    // Single throws if zero or several visible buttons have this
                                    // text.
                                    var button = visibleControls.OfType<Button>().Single(b => b.Text == Resources.Messages.atL());
                                    // The control array was captured earlier, but Label.Text is
                                    // read live. Passing requires the text to be absent before the
                                    // first click, present after it, and absent again after the
                                    // second click.
                                    var successWasClean = !visibleControls.OfType<Label>().Any(l => l.Text.Contains(Resources.Messages.BTa()));
                                    button.PerformClick();
                                    var failureShown = visibleControls.OfType<Label>().Any(l => l.Text.Contains(Resources.Messages.BTa()));
                                    button.PerformClick();
                                    var failureReset = !visibleControls.OfType<Label>().Any(l => l.Text.Contains(Resources.Messages.BTa()));
                                    // Plain assignment replaces the earlier value, which is always
                                    // true for this kind because it is not the first kind.
                                    revealAvailable = successWasClean & failureShown & failureReset;
                                }
                                var covered = clipped.Length == 0 & revealAvailable & contract;
                                if (!covered) probeFailures++;
                                // Lists at most eight clipped controls, each with its type,
                                // bounds, parent client size and text.
                                Console.WriteLine((covered ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.BTb() + kind + Resources.Messages.CK() + (dark ? Resources.Messages.ke() : Resources.Messages.kE()) + exportSize.Width + Resources.Messages.dE() + exportSize.Height + Resources.Messages.BTC() + visibleControls.Length + Resources.Messages.BTc() + richText.Length + Resources.Messages.Es() + string.Join(Resources.Messages.BE(), clipped.Take(8).Select(c => c.GetType().Name + Resources.Messages.cJ() + c.Bounds + Resources.Messages.an() + c.Parent.ClientSize + Resources.Messages.cJ() + c.Text)) + Resources.Messages.cd());

                                // Only forms with AutoScroll get this extra check, and only when
                                // they have a visible button; the last button in tree order is
                                // used.
                                var lastButton = visibleControls.OfType<Button>().LastOrDefault();
                                if (lastButton != null && f.AutoScroll)
                                {
                                    f.ScrollControlIntoView(lastButton);
                                    Application.DoEvents();
                                    // Maps the button's bottom-left corner into form client
                                    // coordinates. With a client height of 600, a bottom at 602
                                    // passes and one at 603 fails.
                                    var reachable = f.PointToClient(lastButton.PointToScreen(new Point(0, lastButton.Height))).Y <= f.ClientSize.Height + 2;
                                    if (!reachable) probeFailures++;
                                    Console.WriteLine((reachable ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.BTD() + kind);
                                }
                            }
                        };

                        if (kind == Resources.Messages.HA()) form.RunPanel().InspectRuntimeDetails(probe);
                        else if (kind == Resources.Messages.Ha()) form.RunPanel().InspectSessions(probe);
                        else if (kind == Resources.Messages.K()) form.RunPanel().InspectSession(Resources.Messages.Hb(), probe);
                        else form.RunPanel().InspectRow(BuildConnectedSnapshot(), probe);
                        failures += probeFailures;
                    }
                }
            }
            finally
            {
                // Theme restore and cached-byte restore run even if a probe or a Single lookup
                // throws.
                form.ApplyTheme(useDark);
                LayoutChecks.SaveCachedBytes(cached);
            }
        }

        /// <summary>
        /// Returns a new instance on each call, stamped with the current UTC time. Two of its
        /// strings are built by repeating one string 7 times and another 8 times. RunDialogProbes
        /// and RunScreenshots both use it.
        /// </summary>
        static AccountSnapshot BuildConnectedSnapshot()
        {
            var connected = new AccountSnapshot();
            connected.A(Resources.Messages.HC());
            connected.a(Resources.Messages.By());
            connected.A(1234567890123L);
            connected.A(true);
            connected.a(true);
            connected.B(true);
            connected.A(DateTime.UtcNow);
            connected.C(string.Concat(Enumerable.Repeat(Resources.Messages.Hc(), 7)));
            connected.b(string.Concat(Enumerable.Repeat(Resources.Messages.HD(), 8)));
            connected.c(Resources.Messages.bA());
            connected.D(true);
            connected.A(12345.67);
            connected.a(12340.25);
            connected.B(null);
            return connected;
        }

        /// <summary>
        /// Returns the number of failed captures; produced gets the path of each capture that
        /// succeeded, in capture order.
        /// </summary>
        internal static int RunScreenshots(MainForm form, string directory, List<string> produced)
        {
            var failures = 0;

            // Catches every exception, so a missing form or a failed capture adds one failure and
            // the later captures still run.
            void SaveScreenshot(Form target, string name, Action prepare = null)
            {
                try
                {
                    // A null or hidden target is treated as a failed capture, not skipped.
                    if (target == null || !target.Visible) throw new InvalidOperationException(Resources.Messages.BTd());
                    Application.DoEvents();
                    var path = Path.Combine(directory, name);
                    // The optional prepare action is passed to CaptureFormWindow together with the
                    // target and the path.
                    if (!LayoutChecks.CaptureFormWindow(target, path, prepare)) throw new InvalidOperationException(Resources.Messages.BTE());
                    produced.Add(path);
                    Console.WriteLine(Resources.Messages.BTe() + name);
                }
                catch (Exception ex)
                {
                    failures++;
                    Console.WriteLine(Resources.Messages.BTF() + name + Resources.Messages.CK() + ex.Message);
                }
            }

            // Saves persistence, theme, cached bytes and bounds; the outer finally restores all
            // four after both theme passes.
            var originalPersist = Relay.PersistAcceptOrders;
            var originalDark = Theme.IsDarkMode();
            var cached = LayoutChecks.LoadCachedBytes();
            var before = form.Bounds;
            try
            {
                Relay.PersistAcceptOrders = false;
                foreach (var dark in new[] { true, false })
                {
                    form.ApplyTheme(dark);
                    form.ShowSection(0);
                    // Sets a client size of 1200 by 788 logical units, scaled for DPI, and scrolls
                    // to the top so captures line up.
                    form.ClientSize = new Size(Theme.ScaleForDpi(1200), Theme.ScaleForDpi(788));
                    form.RunPanel().SelectAcceptMode(Resources.Messages.dz());
                    form.ScrollToFraction(0d);
                    Application.DoEvents();
                    var suffix = dark ? Resources.Messages.Hd() : Resources.Messages.Gq();
                    SaveScreenshot(form, Resources.Messages.HE() + suffix + Resources.Messages.He());
                    // Saves the status text before the sample data replaces it; the finally block
                    // refreshes the orders view and writes the saved text back.
                    var status = form.StatusText();
                    try
                    {
                        SaveScreenshot(form, Resources.Messages.HF() + suffix + Resources.Messages.He(), () => PopulateSampleData(form));
                    }
                    finally
                    {
                        form.RunPanel().RefreshOrdersView();
                        form.SetStatusText(status);
                    }

                    form.RunPanel().InspectRuntimeDetailsAndClose(f => SaveScreenshot(f, Resources.Messages.BTf() + suffix + Resources.Messages.He()));
                    form.RunPanel().InspectSessionsAndClose(f => SaveScreenshot(f, Resources.Messages.BTG() + suffix + Resources.Messages.He()));
                    form.RunPanel().InspectRowAndClose(BuildConnectedSnapshot(), f => SaveScreenshot(f, Resources.Messages.BTg() + suffix + Resources.Messages.He()));
                    // Uses the same calls as BuildConnectedSnapshot with different values, and
                    // passes 10000 where that method passes null.
                    var wide = new AccountSnapshot();
                    wide.A(Resources.Messages.Hf());
                    wide.a(Resources.Messages.By());
                    wide.A(10002178L);
                    wide.A(true);
                    wide.a(true);
                    wide.B(true);
                    wide.A(DateTime.UtcNow);
                    wide.C(Resources.Messages.BZ());
                    wide.b(Resources.Messages.Bz());
                    wide.c(Resources.Messages.bA());
                    wide.D(true);
                    wide.A(12345.67);
                    wide.a(12340.25);
                    wide.B(10000d);
                    form.RunPanel().InspectRowAndClose(wide, f => SaveScreenshot(f, Resources.Messages.BTH() + suffix + Resources.Messages.He()));

                    form.ShowSection(3);
                    // Queued before ShowConnectionDialog is called, so it runs only when messages
                    // are pumped after that call starts. It captures the form that holds
                    // RoleControl and then closes it.
                    form.BeginInvoke(new Action(() =>
                    {
                        var dialog = form.SymbolsPage().RoleControl().FindForm();
                        try
                        {
                            SaveScreenshot(dialog, Resources.Messages.BTh() + suffix + Resources.Messages.He());
                        }
                        finally
                        {
                            // The check on form stops the close from reaching the main window if
                            // RoleControl's form turns out to be the main form.
                            if (dialog != null && dialog != form) dialog.Close();
                        }
                    }));
                    form.SymbolsPage().ShowConnectionDialog(form);

                    form.ShowSection(2);
                    // Single expects exactly one EntryGrid under the symbols page.
                    var grid = Descendants(form.SymbolsPage()).OfType<EntryGrid>().Single();
                    // Captures the grid with advanced mode off and then on, and restores the saved
                    // mode. Starting on: toggle to off, then to on, and no restore. Starting off:
                    // toggle to on, and the finally toggles back to off.
                    var advanced = grid.AdvancedMode;
                    try
                    {
                        if (grid.AdvancedMode) form.SymbolsPage().ToggleAdvanced();
                        form.SyncSectionLayout();
                        form.ScrollToFraction(0d);
                        SaveScreenshot(form, Resources.Messages.HG() + suffix + Resources.Messages.He());
                        form.SymbolsPage().ToggleAdvanced();
                        form.SyncSectionLayout();
                        SaveScreenshot(form, Resources.Messages.Hg() + suffix + Resources.Messages.He());
                    }
                    finally
                    {
                        if (grid.AdvancedMode != advanced) form.SymbolsPage().ToggleAdvanced();
                    }

                    form.ShowSection(1);
                    // Captures each of the three segment tabs, then selects tab 0 again.
                    foreach (var segment in new[] { 0, 1, 2 })
                    {
                        form.FollowSegment().SelectTab(segment);
                        form.SyncSectionLayout();
                        form.ScrollToFraction(0d);
                        SaveScreenshot(form, Resources.Messages.HH() + segment + Resources.Messages.Hh() + suffix + Resources.Messages.He());
                    }
                    form.FollowSegment().SelectTab(0);

                    var events = Descendants(form.RunPanel().GetTradesView()).OfType<OrderBlotter>().Single();

                    // Sets titles, status and sample orders, then applies the filter. It runs as
                    // the prepare action of each capture.
                    void ApplyEvents(OrderFilter filter)
                    {
                        form.SetWorkbenchTitles(Resources.Messages.BTI(), Resources.Messages.BTi());
                        form.SetStatusText(Resources.Messages.BrA());
                        events.SetOrders(LayoutVerifier2.BuildSampleOrders());
                        events.SetFilter(filter);
                    }

                    // Read again here because this section's captures overwrite the status with
                    // their own text.
                    status = form.StatusText();
                    try
                    {
                        SaveScreenshot(form, Resources.Messages.HI() + suffix + Resources.Messages.He(), () => ApplyEvents(OrderFilter.All));
                        SaveScreenshot(form, Resources.Messages.Hi() + suffix + Resources.Messages.He(), () => ApplyEvents(OrderFilter.Rejected));
                    }
                    finally
                    {
                        // Resets the filter to All and forces a refresh, so the sample orders are
                        // replaced and other views see the normal data.
                        events.SetFilter(OrderFilter.All);
                        form.RunPanel().ForceRefresh();
                        form.SetStatusText(status);
                    }

                    // The using block disposes the settings form after its pages are captured.
                    // Turning AutoValidate off stops focus changes between pages from triggering
                    // implicit validation.
                    using (var settings = new SettingsForm(form))
                    {
                        settings.AutoValidate = AutoValidate.Disable;
                        settings.Show(form);
                        // PageCount is read on each pass; page indexes start at 0 and appear in
                        // the file names.
                        for (var page = 0; page < settings.PageCount(); page++)
                        {
                            settings.GoToPage(page);
                            SaveScreenshot(settings, Resources.Messages.HJ() + page + Resources.Messages.Hh() + suffix + Resources.Messages.He());
                        }
                    }

                    form.ShowSection(3);
                    form.SyncSectionLayout();
                    form.ScrollToFraction(0d);
                    SaveScreenshot(form, Resources.Messages.Hj() + suffix + Resources.Messages.He());
                    // Check states are saved in the same order as the array, so the finally block
                    // can restore them by index.
                    var deployChecks = Descendants(form.DeployPage()).OfType<CheckBox>().Where(c => c.Name == Resources.Messages.BQA()).ToArray();
                    var deployStates = deployChecks.Select(c => c.Checked).ToArray();
                    // Selects buttons whose name starts with one string and whose text equals
                    // another. Only these get clicked before the capture.
                    var expandButtons = Descendants(form.DeployPage()).OfType<Button>().Where(b => b.Name.StartsWith(Resources.Messages.@do(), StringComparison.Ordinal)).Where(b => b.Text == Resources.Messages.KF()).ToArray();
                    try
                    {
                        foreach (var check in deployChecks) check.Checked = true;
                        foreach (var button in expandButtons) button.PerformClick();
                        form.SyncSectionLayout();
                        form.ScrollToFraction(0d);
                        SaveScreenshot(form, Resources.Messages.HK() + suffix + Resources.Messages.He());
                    }
                    finally
                    {
                        // Clicks back only the buttons whose text now matches Messages.cM().
                        // Buttons the first click did not change are left as they are.
                        foreach (var button in expandButtons)
                        {
                            if (button.Text == Resources.Messages.cM()) button.PerformClick();
                        }
                        for (var i = 0; i < deployChecks.Length; i++) deployChecks[i].Checked = deployStates[i];
                    }

                    // Same pattern as the connection dialog: the queued action finds an open form
                    // by name, captures it and closes it, and a missing form fails the capture.
                    form.BeginInvoke(new Action(() =>
                    {
                        var cancelDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == Resources.Messages.BQr());
                        try { SaveScreenshot(cancelDialog, Resources.Messages.BTJ() + suffix + Resources.Messages.He()); }
                        finally { cancelDialog?.Close(); }
                    }));
                    form.DeployPage().ShowParametersDialog(form);
                }
            }
            finally
            {
                Relay.PersistAcceptOrders = originalPersist;
                // Bounds are put back before the theme, then the cached bytes are saved again.
                form.Bounds = before;
                form.ApplyTheme(originalDark);
                LayoutChecks.SaveCachedBytes(cached);
            }
            return failures;
        }

        /// <summary>
        /// Runs as a prepare action before a capture. It fills the run panel with two account rows
        /// and five journal records, using fixed values and times relative to now.
        /// </summary>
        static void PopulateSampleData(MainForm form)
        {
            form.SetWorkbenchTitles(Resources.Messages.Hk(), Resources.Messages.HL());
            form.SetStatusText(Resources.Messages.Hl());
            // Single expects exactly one ChannelListPanel inside the run panel.
            var accounts = Descendants(form.RunPanel()).OfType<ChannelListPanel>().Single();
            var matches = new List<AccountSnapshot>();
            var first = new AccountSnapshot();
            first.A(Resources.Messages.HM());
            first.a(Resources.Messages.By());
            first.A(10002178L);
            first.A(true);
            first.a(true);
            first.C(Resources.Messages.BZ());
            first.b(Resources.Messages.Bz());
            first.c(Resources.Messages.bA());
            first.B(true);
            // Both rows are stamped two seconds before the current UTC time.
            first.A(DateTime.UtcNow.AddSeconds(-2));
            matches.Add(first);
            var second = new AccountSnapshot();
            second.A(Resources.Messages.Hm());
            second.a(Resources.Messages.bB());
            second.A(10003826L);
            second.A(true);
            second.a(true);
            second.C(Resources.Messages.BZ());
            second.b(Resources.Messages.bb());
            second.c(Resources.Messages.bA());
            second.B(true);
            second.A(DateTime.UtcNow.AddSeconds(-2));
            matches.Add(second);
            accounts.ApplyRows(matches, true, true, false);
            // Record times use local time: minus 3 minutes, minus 2, minus 2 plus 1 second, minus
            // 1, and minus 1 plus 1 second. Each FromEa record follows a record with the same
            // OrderId, and its AckId equals that record's MsgId.
            var now = DateTime.Now;
            Descendants(form.RunPanel()).OfType<ActivityPanel>().Single().UpdateRows(new List<TradeJournal.TradeRecord>
            {
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-3), Event = Resources.Messages.Ev(), Status = Resources.Messages.Ez(), AtasSymbol = Resources.Messages.HN(), OrderId = Resources.Messages.Hn(), ErrorMsg = Resources.Messages.HO() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-2), Event = Resources.Messages.eJ(), Status = Resources.Messages.EW(), AtasSymbol = Resources.Messages.ea(), OrderId = Resources.Messages.Ho(), MsgId = Resources.Messages.HP() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-2).AddSeconds(1), FromEa = true, Event = Resources.Messages.ec(), Status = Resources.Messages.eD(), MtSymbol = Resources.Messages.eL(), OrderId = Resources.Messages.Ho(), AckId = Resources.Messages.HP(), Source = Resources.Messages.ed(), Ticket = Resources.Messages.Hp() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-1), Event = Resources.Messages.Ev(), Status = Resources.Messages.EW(), AtasSymbol = Resources.Messages.BN(), Volume = Resources.Messages.ee(), Action = Resources.Messages.Ex(), OrderId = Resources.Messages.HQ(), MsgId = Resources.Messages.Hq() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-1).AddSeconds(1), FromEa = true, Event = Resources.Messages.ec(), Status = Resources.Messages.eD(), MtSymbol = Resources.Messages.Bn(), MtVolume = Resources.Messages.ee(), OrderId = Resources.Messages.HQ(), AckId = Resources.Messages.Hq(), Source = Resources.Messages.ed(), Ticket = Resources.Messages.HR() },
            }, true);
            // Forces layout before logging whether the run panel's vertical scroll bar is visible
            // with the sample data.
            form.PerformLayout();
            Console.WriteLine(Resources.Messages.Hr() + form.RunPanel().VerticalScroll.Visible + Resources.Messages.HS());
        }

        static void CheckContainment(MainForm form, ref int failures)
        {
            // Minimum, ordinary laptop, and comfortable sizes must keep every visible
            // control inside its parent. AutoScroll surfaces only need to fit their width.
            var before = form.Bounds;
            try
            {
                // These sizes set the outer form size and are not DPI scaled, unlike the client
                // sizes used elsewhere.
                foreach (var size in new[] { new Size(1024, 620), new Size(1150, 772), new Size(1440, 900) })
                {
                form.Size = size;
                // Shows section 1 and then section 0, so the run panel is shown again after each
                // resize before its controls are measured.
                form.ShowSection(1);
                form.ShowSection(0);
                Application.DoEvents();
                // Covers the run panel and all its descendants, the panel itself included.
                var clipped = Descendants(form.RunPanel()).Where(c => c.Visible && !FitsParent(c)).ToArray();
                var covered = clipped.Length == 0;
                if (!covered) failures++;
                Console.WriteLine((covered ? Resources.Messages.ae() : Resources.Messages.aE()) + Resources.Messages.Hs() + size.Width + Resources.Messages.dE() + size.Height + Resources.Messages.Es() + string.Join(Resources.Messages.BE(), clipped.Select(c => PathOf(c) + Resources.Messages.cJ() + c.Bounds + Resources.Messages.an() + c.Parent.ClientSize)) + Resources.Messages.cd());
                }
            }
            finally { form.Bounds = before; }
        }

        /// <summary>
        /// Allows 2 pixels of slack. With a parent client width of 800, a Right of 802 fits and 803
        /// does not. A control with no parent always fits.
        /// </summary>
        static bool FitsParent(Control control)
        {
            if (control.Parent == null) return true;
            // Under an AutoScroll parent only the width is compared, because such a parent can
            // scroll to any position.
            if (control.Parent is ScrollableControl scrollable && scrollable.AutoScroll)
                return control.Width <= scrollable.ClientSize.Width + 2;
            return control.Left >= -2 && control.Top >= -2 && control.Right <= control.Parent.ClientSize.Width + 2 && control.Bottom <= control.Parent.ClientSize.Height + 2;
        }

        /// <summary>
        /// Walks up from the control and stops after an AcceptOrdersPanel or at the top-level
        /// parent. It reverses the list so the outermost type comes first, and appends a name only
        /// when it is not empty.
        /// </summary>
        static string PathOf(Control control)
        {
            var path = new List<string>();
            for (var current = control; current != null; current = current.Parent)
            {
                path.Add(current.GetType().Name + (string.IsNullOrEmpty(current.Name) ? Resources.Messages.c() : Resources.Messages.ci() + current.Name));
                if (current is AcceptOrdersPanel) break;
            }
            path.Reverse();
            return string.Join(Resources.Messages.HT(), path);
        }

        /// <summary>
        /// Yields the root first and then each subtree depth-first, in Controls order. It is lazy,
        /// so callers that need a fixed set call ToArray, and the recursion is as deep as the
        /// control tree.
        /// </summary>
        static IEnumerable<Control> Descendants(Control root)
        {
            yield return root;
            foreach (Control child in root.Controls) foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
}
