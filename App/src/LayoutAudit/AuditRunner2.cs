/*
 * Drives an automated layout audit of the main window. A WinForms timer advances a step counter:
 * step 0 applies the theme, size and section; the later steps run the checks for the chosen focus.
 * Every check goes through AuditState.Check, which prints a line and counts failures. Capture
 * saves verified screenshots when an output directory is set. When the steps run out or any step
 * throws, RunAudit walks every page, runs the whole-form scroll and shell checks, restores the
 * theme, and exits the application. Run then returns 0 when no check failed and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using DeployUi;
using Licensing;
using Resources;

namespace LayoutAudit;

internal static class AuditRunner2
{
    /// <summary>
    /// Bit mask tested against the style word read with GetWindowLong(Ptr) at index -16, the window
    /// style index, to see whether the window has its own vertical scroll bar.
    /// </summary>
    private const long WindowStyleVScroll = 0x00200000L;

    /// <summary>
    /// User32 exports GetWindowLongPtrW only on 64-bit Windows, so callers use this entry point
    /// only when IntPtr.Size is 8 and fall back to GetWindowLongW otherwise.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    /// <summary>
    /// Blocks until the message loop started inside ends, then reports the outcome as an exit code:
    /// 0 when no check failed, 1 otherwise.
    /// </summary>
    internal static int Run(string focus)
    {
        // The tick handler and the local functions below all capture this one state object, so the
        // step counter and failure count carry over between timer ticks.
        var state = new AuditState { focus = focus };
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        MainForm.HeadlessMode = false;
        // Screenshot directory; when the variable is unset or empty, Capture returns at once and
        // the checks still run.
        state.output = Environment.GetEnvironmentVariable(Messages.Gp());
        // Dark theme is used unless the variable holds one specific value.
        state.dark = Environment.GetEnvironmentVariable(Messages.GQ()) != Messages.Gq();
        // The cached bytes and the current theme are remembered here so RunAudit and the finally
        // block below can put them back after the audit has changed them.
        state.themePref = LayoutChecks.LoadCachedBytes();
        state.originalTheme = Theme.IsDarkMode();
        state.failures = 0;
        state.step = 0;
        using (var form = new MainForm())
        {
            // The button name is built as prefix + part + separator + key; Single throws when zero
            // or several buttons match, and the tick handler counts that as a failure.
            Button FindButton(string part, string key)
                => LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>()
                    .Single(button => button.Name == Messages.BQg() + part + Messages.Hh() + key);

            OrderBlotter GetMetric()
                => LayoutChecker.GetDescendants(form.RunPanel().GetTradesView()).OfType<OrderBlotter>().Single();

            OrderDetailPanel GetFooter()
                => LayoutChecker.GetDescendants(form.RunPanel().GetTradesView()).OfType<OrderDetailPanel>().Single();

            // Puts the trades view back into a known state between steps: sample orders, two
            // private fields on the run panel set by reflection, then a private method invoked
            // with true. If a reflected member is missing, the null-forgiving access throws, and
            // the tick handler's catch counts it and runs RunAudit.
            void ResetForm()
            {
                form.SetStatusText(Messages.BrA());
                GetMetric().SetLines(LayoutVerifier2.BuildSampleOrders());
                typeof(AcceptOrdersPanel).GetField(Messages.Bra(), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .SetValue(form.RunPanel(), TradeJournal.GetTodayCount());
                typeof(AcceptOrdersPanel).GetField(Messages.BrB(), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .SetValue(form.RunPanel(), DateTime.UtcNow);
                typeof(AcceptOrdersPanel).GetMethod(Messages.Brb(), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(form.RunPanel(), new object[] { true });
                // Re-syncs section layout after the reflected changes so the next measurements see
                // the new sizes.
                form.SyncSectionLayout();
            }

            // Final pass, reached from the last step of each focus, from any unknown focus, or
            // after an exception. The checks run in order: per-page scrollables, empty shells in
            // section 1, no scrollers on the form, a control-tree dump, the window's own scroll
            // style, and scroll hosts. Theme and cached bytes are restored before the exit call.
            void RunAudit()
            {
                // Any leftover window found by FindActiveForm is closed first so it does not cover
                // the pages being measured.
                FindActiveForm()?.Close();
                for (var page = 0; page < form.PageCount(); page++)
                {
                    form.ShowSection(page);
                    form.SyncSectionLayout();
                    // DoEvents lets pending layout and paint messages run before the page is
                    // inspected.
                    System.Windows.Forms.Application.DoEvents();
                    LayoutVerifier2.DumpScrollableControls(form, ref state.failures, Messages.GA() + page);
                    ScrollBarHidingPanel.ReportScrollableControls(form, ref state.failures, Messages.GA() + page);
                }
                try
                {
                    form.ShowSection(1);
                    System.Windows.Forms.Application.DoEvents();
                    // Exceptions from the shell check and the tree dump are only printed, not
                    // counted. The scroll-host check below does count its exception as a failure.
                    state.CheckShells(form.GetSectionHost(1), Messages.af());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Messages.BrC() + ex.Message);
                }
                LayoutVerifier2.CheckFormHasNoScrollers(form, ref state.failures, Messages.Brc());
                try
                {
                    DumpControlTree(form);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Messages.BrD() + ex.Message);
                }
                // Reads the main window's style word; the mask test below fails the check when the
                // vertical scroll bit is set.
                var style = IntPtr.Size == 8 ? GetWindowLongPtr(form.Handle, -16).ToInt64() : GetWindowLong(form.Handle, -16);
                state.Check((style & WindowStyleVScroll) == 0L, Messages.Brd(), Messages.BrE() + style + Messages.Bre() + ((style & WindowStyleVScroll) != 0L));
                try
                {
                    LayoutVerifier2.CheckScrollHosts(form, ref state.failures);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(Messages.BrF() + ex.GetType().Name + Messages.CK() + ex.Message);
                    state.failures++;
                }
                // Restores the theme that was active before the audit, so the dark/light switch in
                // step 0 does not persist.
                form.ApplyTheme(state.originalTheme);
                LayoutChecks.SaveCachedBytes(state.themePref);
                form.ExitApplication();
            }

            // Excludes the main window so only a separate form holding a text box with the
            // expected text is treated as the dialog.
            bool HasOtherTextBox(Form candidate)
                => candidate != form
                    && LayoutChecker.GetDescendants(candidate).OfType<TextBox>().Any(box => box.Text == Messages.BQd());

            // Runs through BeginInvoke after the click that opens the dialog, so it executes once
            // the message loop is running again while that dialog is open. A missing dialog is
            // recorded as a failed check; a dialog that is found is always closed in the finally
            // block.
            void CheckDialog()
            {
                var dialog = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(HasOtherTextBox);
                try
                {
                    if (dialog == null)
                    {
                        state.Check(false, Messages.Brf(), Messages.BrG());
                        return;
                    }
                    state.Capture(dialog, Messages.Brg());
                    var readOnlyBox = LayoutChecker.GetDescendants(dialog).OfType<TextBox>().SingleOrDefault(box => box.Text == Messages.BQd());
                    var closeButton = LayoutChecker.GetDescendants(dialog).OfType<Button>().SingleOrDefault(button => button.Text == Messages.rz());
                    var report = LayoutAuditor.SweepOne(dialog, Messages.Brg());
                    // Passes only when the title matches, the text box is read-only, the close
                    // button is visible and enabled, and the layout sweep reports no issues; the
                    // detail lists each issue as kind and control.
                    state.Check(dialog.Text == Messages.BRX() && readOnlyBox != null && readOnlyBox.ReadOnly && closeButton != null && closeButton.Visible && closeButton.Enabled && report.HasNoIssues(),
                        Messages.Brf(),
                        Messages.BrH() + string.Join(Messages.Cg(), report.Issues.Select(issue => issue.Kind + Messages.CK() + issue.Control)));
                }
                finally
                {
                    dialog?.Close();
                }
            }

            // Each tick stops the timer, runs one step, and restarts it at the end. A step that
            // runs long therefore never overlaps the next one, and the 250 ms gap counts from when
            // a step finishes.
            using (var timer = new System.Windows.Forms.Timer { Interval = 250 })
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = LayoutChecks.GetStartupLocation(20, 20);
                // Kept topmost because Capture copies whatever is on screen at the form's
                // location, so another window on top would end up in the screenshot.
                form.TopMost = true;
                // The first tick is armed only after the form is shown, so step 0 never runs
                // against a form without a handle.
                form.Shown += (_, _) => timer.Start();
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    try
                    {
                        // Post-increment: this tick runs the current value and the next tick sees
                        // the value after it.
                        var step = state.step++;
                        if (step == 0)
                        {
                            form.ApplyTheme(state.dark);
                            // The client size is scaled for DPI so the fixed pixel thresholds used
                            // later, also scaled, compare against the same scale.
                            form.ClientSize = new Size(Theme.ScaleForDpi(1200), Theme.ScaleForDpi(788));
                            // One focus value opens section 3 and another opens section 2; any
                            // other value, including null, opens section 1.
                            form.ShowSection(state.focus == Messages.aG() ? 3 : state.focus == Messages.ag() ? 2 : 1);
                            form.ScrollToFraction(0);
                            Console.WriteLine(Messages.Brh() + state.focus + Messages.Bo() + Compat.DeviceDpi(form) + Messages.BqQ() + (state.dark ? Messages.Hd() : Messages.Gq()));
                        }
                        else if (state.focus == Messages.af())
                        {
                            // Steps 1 to 8 of this focus run in the run panel's trades, recon and
                            // risk views; step 9 and later fall into the final audit.
                            switch (step)
                            {
                            case 1:
                            {
                                state.Capture(form, Messages.BrI());
                                var telemetry = GetMetric();
                                var detail = GetFooter();
                                var root = (TableLayoutPanel)telemetry.Parent!;
                                // Reads a non-public property by reflection and unboxes it to int;
                                // a missing property or a null value throws and ends the sequence
                                // through the catch.
                                var maxControlSize = (int)typeof(OrderBlotter)
                                    .GetProperty(Messages.Bri(), BindingFlags.Instance | BindingFlags.NonPublic)!
                                    .GetValue(telemetry)!;
                                // Allows 1 px of rounding around the scaled value; at 150%
                                // scaling, ScaleForDpi(62) would be about 93, so 92 to 94 pass.
                                state.Check(Math.Abs(maxControlSize - Theme.ScaleForDpi(62)) <= 1, Messages.BrJ(), Messages.bN() + maxControlSize + Messages.ct() + Theme.ScaleForDpi(62));
                                state.Check(Math.Abs(detail.Width - Theme.ScaleForDpi(237)) <= 1 && detail.Margin.Left == Theme.ScaleForDpi(22), Messages.Brj(), Messages.bT() + detail.Width + Messages.BrK() + detail.Margin.Left + Messages.Brk() + root.ColumnStyles[1].Width);
                                var actionButtons = LayoutChecker.GetDescendants(form.RunPanel().GetTradesView()).OfType<Button>().ToArray();
                                var refresh = actionButtons.Single(button => button.Text.StartsWith(Messages.BRW(), StringComparison.Ordinal));
                                var clear = actionButtons.Single(button => button.Text == Messages.ry());
                                var archive = actionButtons.Single(button => button.Text == Messages.arS());
                                // Requires the three buttons left to right in this order, compared
                                // by Left within their shared coordinate space.
                                state.Check(refresh.Left < clear.Left && clear.Left < archive.Left, Messages.BrL(), Messages.Brl());
                                var liveTab = actionButtons.Single(button => button.Text == Messages.aeR());
                                state.Check(liveTab.Parent == refresh.Parent, Messages.BrM(), Messages.Brm());
                                // The tab button must sit within 4 scaled pixels of its parent's
                                // right client edge.
                                state.Check(liveTab.Parent!.ClientSize.Width - liveTab.Right <= Theme.ScaleForDpi(4), Messages.BrN(), Messages.Brn() + (liveTab.Parent!.ClientSize.Width - liveTab.Right));
                                var metric = LayoutChecker.GetDescendants(form.RunPanel().GetTradesView()).OfType<MetricPanel>().Single();
                                var metricRoot = (TableLayoutPanel)metric.Parent!;
                                state.Check(metricRoot.ColumnStyles[0].Width <= Theme.ScaleForDpi(110), Messages.BrO(), Messages.Bro() + metricRoot.ColumnStyles[0].Width);
                                var compTitle = LayoutChecker.GetDescendants(metric).OfType<Label>().Single(label => label.Text == metric.GetCaption());
                                var value = LayoutChecker.GetDescendants(metric).OfType<Label>().Single(label => label.Text == metric.GetValue());
                                // The caption must lie above the value, and the value font must be
                                // at least 28 points.
                                state.Check(compTitle.Top < value.Top && value.Font.SizeInPoints >= 28f, Messages.BrP(), Messages.Brp() + compTitle.Top + Messages.BrQ() + value.Top + Messages.vm() + value.Font.SizeInPoints);
                                // The caption label must be at least 8 scaled pixels wider than
                                // its measured text, leaving room so the text is not clipped.
                                state.Check(compTitle.Width >= Theme.MeasureTextWidth(compTitle.Text, compTitle.Font) + Theme.ScaleForDpi(8), Messages.Brq(), Messages.BrR() + compTitle.Width + Messages.mp() + Theme.MeasureTextWidth(compTitle.Text, compTitle.Font));
                                var leaseTable = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<RiskLimitPanel>().Single();
                                var leaseNote = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).Single(control => control.Name == Messages.aSQ());
                                form.RunPanel().RefreshReconPublic(null);
                                form.FollowSegment().ClickSegment(1);
                                var leaseControl = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<MetricPanel>().Single();
                                // The && binds tighter than the ||, so the note and table
                                // visibility are checked only when the metric shows that one
                                // specific value; any other value passes.
                                state.Check(leaseControl.GetValue() != Messages.fL() || leaseNote.Visible && !leaseTable.Visible, Messages.Brr(), Messages.apO() + leaseNote.Visible + Messages.dM() + leaseTable.Visible + Messages.BrS() + leaseControl.GetValue());
                                // Switches back to segment 0 and resets, so step 2 starts from the
                                // same trades view as step 1.
                                form.FollowSegment().ClickSegment(0);
                                ResetForm();
                                break;
                            }
                            case 2:
                            {
                                ResetForm();
                                state.Capture(form, Messages.Brs());
                                var footer = LayoutChecker.GetDescendants(form.RunPanel().GetTradesView()).OfType<Button>().Single(button => button.Text.StartsWith(Messages.BRW(), StringComparison.Ordinal));
                                // Compares screen Y coordinates: the button's bottom edge must not
                                // fall below the bottom edge of its grandparent.
                                state.Check(footer.PointToScreen(new Point(0, footer.Height)).Y <= footer.Parent!.Parent!.PointToScreen(new Point(0, footer.Parent.Parent.Height)).Y, Messages.BrT(), Messages.Brt());
                                LayoutVerifier2.CheckOrderEvents(form, ref state.failures);
                                LayoutVerifier2.CheckSettingsRoundTrip(ref state.failures);
                                LayoutVerifier2.CheckPersistRoundTrip(form, ref state.failures);
                                ResetForm();
                                // This filter click sets up the state that step 3 captures.
                                GetMetric().ClickFilter(OrderFilter.Rejected);
                                break;
                            }
                            case 3:
                            {
                                state.Capture(form, Messages.BrU());
                                // Scrolls the detail panel to its end; setting int.MaxValue lets
                                // WinForms clamp it to the real maximum, so step 4 can test
                                // whether a filter change resets it.
                                GetFooter().AutoScrollPosition = new Point(0, int.MaxValue);
                                break;
                            }
                            case 4:
                            {
                                state.Capture(form, Messages.Bru());
                                GetMetric().ClickFilter(OrderFilter.Closes);
                                // After the filter change, the detail panel's scroll position must
                                // be back at the origin.
                                state.Check(GetFooter().AutoScrollPosition == Point.Empty, Messages.BrV(), Messages.Brv());
                                GetMetric().SetFilter(OrderFilter.All);
                                GetMetric().SetLines(TradeJournal.GetTodayRecords());
                                // Selects segment 1, whose recon view step 5 inspects.
                                form.FollowSegment().ClickSegment(1);
                                break;
                            }
                            case 5:
                            {
                                state.Capture(form, Messages.BrW());
                                var noteMetric = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<MetricPanel>().Single();
                                var noteTitle = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<Label>().FirstOrDefault(label => label.Name == Messages.aSq() && label.Visible);
                                state.Check(noteMetric.GetValue() == Messages.fL() && noteTitle is not null, Messages.Brw(), Messages.BrX());
                                form.SetStatusText(Messages.BrA());
                                var statusTable = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<RiskLimitPanel>().Single();
                                // Three sample rows: one fresh snapshot with matching counts, one
                                // 40 seconds old with a count mismatch, and one with no snapshot.
                                statusTable.BuildRows(new List<KeyValuePair<string, PositionSyncStatus>>
                                {
                                    new(Messages.By(), new PositionSyncStatus { HasSnapshot = true, SnapshotAtUtc = DateTime.UtcNow, ExpectedOpen = 3, TrackedInMt = 3 }),
                                    new(Messages.bB(), new PositionSyncStatus { HasSnapshot = true, SnapshotAtUtc = DateTime.UtcNow.AddSeconds(-40), ExpectedOpen = 1, TrackedInMt = 0 }),
                                    new(Messages.bc(), new PositionSyncStatus { HasSnapshot = false })
                                }, null, true);
                                // The note is hidden and the table shown so that the row height
                                // set next is taken from the table.
                                LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).Single(control => control.Name == Messages.aSQ()).Visible = false;
                                statusTable.Visible = true;
                                ((TableLayoutPanel)statusTable.Parent!.Parent!).RowStyles[2].Height = statusTable.RequiredHeight();
                                ((LayoutPage)form.RunPanel().GetReconView()).RequestRelayout();
                                form.SyncSectionLayout();
                                break;
                            }
                            case 6:
                            {
                                // Rebuilds the same rows as step 5 so that the capture and height
                                // checks in this step run after a full layout pass.
                                var fullTable = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<RiskLimitPanel>().Single();
                                fullTable.BuildRows(new List<KeyValuePair<string, PositionSyncStatus>>
                                {
                                    new(Messages.By(), new PositionSyncStatus { HasSnapshot = true, SnapshotAtUtc = DateTime.UtcNow, ExpectedOpen = 3, TrackedInMt = 3 }),
                                    new(Messages.bB(), new PositionSyncStatus { HasSnapshot = true, SnapshotAtUtc = DateTime.UtcNow.AddSeconds(-40), ExpectedOpen = 1, TrackedInMt = 0 }),
                                    new(Messages.bc(), new PositionSyncStatus { HasSnapshot = false })
                                }, null, true);
                                LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).Single(control => control.Name == Messages.aSQ()).Visible = false;
                                fullTable.Visible = true;
                                ((TableLayoutPanel)fullTable.Parent!.Parent!).RowStyles[2].Height = fullTable.RequiredHeight();
                                ((LayoutPage)form.RunPanel().GetReconView()).RequestRelayout();
                                form.SyncSectionLayout();
                                state.Capture(form, Messages.Brx());
                                // The required height must equal exactly ScaleForDpi(300), and the
                                // actual height must be at least that much, so no row is cut off.
                                state.Check(fullTable.RequiredHeight() == Theme.ScaleForDpi(300) && !(fullTable.Height < fullTable.RequiredHeight()), Messages.BrY(), Messages.Bry() + fullTable.RequiredHeight() + Messages.BNY() + fullTable.Height);
                                var footerButton = LayoutChecker.GetDescendants(form.RunPanel().GetReconView()).OfType<Button>().Single(button => button.Text == Messages.ry());
                                // The footer button's top must be at or below the bottom of the
                                // table's required height in screen coordinates, so the two do not
                                // overlap.
                                state.Check(footerButton.PointToScreen(Point.Empty).Y >= fullTable.PointToScreen(new Point(0, fullTable.RequiredHeight())).Y, Messages.BrZ(), Messages.Brz());
                                form.FollowSegment().ClickSegment(2);
                                break;
                            }
                            case 7:
                            {
                                // Diagnostic dump of the risk view's heights. It records the
                                // segment bodies first, then the sizes at a temporary 1024x620
                                // window, then the rows after the size is restored. The whole dump
                                // is printed before the checks run.
                                var panel = form.FollowSegment();
                                var dump = Messages.BSA() + panel.Height + Messages.BSa() + panel.GetPreferredHeight();
                                for (var index = 0; index < panel.GetSegmentCount(); index++)
                                {
                                    var row = panel.GetBody(index);
                                    // -1 marks a missing body; a body that is present is cast to
                                    // LayoutPage, so a body of another type throws here.
                                    dump += Messages.BSB() + index + Messages.yg() + (row == null ? -1 : row.Height) + Messages.BSb() + (row == null ? -1 : ((LayoutPage)row).GetContentHeight());
                                }
                                var section = form.RunPanel().GetRiskView();
                                dump += Messages.BSC() + section.Height + Messages.BSc() + ((LayoutPage)section).GetContentHeight();
                                var beforeSize = form.Size;
                                try
                                {
                                    // A temporary smaller size shows how the heights react to a
                                    // tighter window. The finally block restores the previous size
                                    // and re-syncs layout, even if a measurement throws.
                                    form.Size = new Size(1024, 620);
                                    form.SyncSectionLayout();
                                    System.Windows.Forms.Application.DoEvents();
                                    var monitoring = form.RunPanel().GetRiskView();
                                    var inner = monitoring.Controls.Count > 0 ? monitoring.Controls[0] : null;
                                    var table = inner is not null && inner.Controls.Count > 0 ? inner.Controls[0] : null;
                                    dump += Messages.BSD() + monitoring.Height + Messages.BSd() + (inner == null ? -1 : inner.Height) + Messages.BSE()
                                        + (inner == null ? -1 : inner.PreferredSize.Height) + Messages.BSe()
                                        + (table == null ? -1 : table.Height) + Messages.BSE()
                                        + (table == null ? -1 : table.GetPreferredSize(new Size(Math.Max(1, table.Parent == null ? 700 : table.Parent.ClientSize.Width), 0)).Height)
                                        + Messages.BSF() + ((LayoutPage)monitoring).GetContentHeight() + Messages.BSf() + panel.Height + Messages.BSG() + panel.GetPreferredHeight() + Messages.mp() + Theme.MeasureContentHeight(inner);
                                }
                                finally
                                {
                                    form.Size = beforeSize;
                                    form.SyncSectionLayout();
                                    System.Windows.Forms.Application.DoEvents();
                                }
                                var innerAfter = section.Controls.Count > 0 ? section.Controls[0] : null;
                                if (innerAfter is not null)
                                {
                                    dump += Messages.BSg() + innerAfter.Height + (innerAfter is TableLayoutPanel layout ? Messages.BSH() + layout.RowCount : Messages.c());
                                }
                                if (innerAfter is TableLayoutPanel measuredLayout)
                                {
                                    foreach (Control child in measuredLayout.Controls)
                                    {
                                        dump += Messages.BSh() + measuredLayout.GetRow(child) + Messages.yg() + child.GetType().Name + Messages.an() + child.Height;
                                    }
                                }
                                Console.WriteLine(dump);
                                state.Capture(form, Messages.BSI());
                                var settingsButton = LayoutChecker.GetDescendants(form.RunPanel().GetRiskView()).OfType<Button>().Single(button => button.Text == Messages.asG());
                                var settingsSection = LayoutChecker.GetDescendants(form.RunPanel().GetRiskView()).OfType<RiskLimitPanel>().Single();
                                // Allows 2 px of rounding around the scaled 308.
                                state.Check(Math.Abs(settingsSection.RequiredHeight() - Theme.ScaleForDpi(308)) <= 2, Messages.BSi(), Messages.BSJ() + settingsSection.RequiredHeight());
                                // The settings button must lie above the section and within 24
                                // scaled pixels of its parent's right edge.
                                state.Check(settingsButton.PointToScreen(Point.Empty).Y < settingsSection.PointToScreen(Point.Empty).Y && !(settingsButton.Parent!.ClientSize.Width - settingsButton.Right > Theme.ScaleForDpi(24)), Messages.BSj(), Messages.BSK());
                                var settingsRow = LayoutChecker.GetDescendants(form.RunPanel().GetRiskView()).Single(control => control.Name == Messages.asg());
                                var check = LayoutChecker.GetDescendants(settingsRow).OfType<MetricPanel>().Single();
                                // Compact row limits: row at most 80 and check at most 36 scaled
                                // pixels high, left padding exactly 20, and at least 20 scaled
                                // pixels between the row's bottom and the section's top.
                                state.Check(settingsRow.Height <= Theme.ScaleForDpi(80) && check.Height <= Theme.ScaleForDpi(36) && settingsRow.Padding.Left == Theme.ScaleForDpi(20) && settingsSection.PointToScreen(Point.Empty).Y - settingsRow.PointToScreen(new Point(0, settingsRow.Height)).Y >= Theme.ScaleForDpi(20), Messages.BSk(), Messages.BSL() + settingsRow.Height + Messages.BSl() + check.Height + Messages.Ci() + settingsRow.Padding.Left + Messages.BrK() + (settingsSection.PointToScreen(Point.Empty).Y - settingsRow.PointToScreen(new Point(0, settingsRow.Height)).Y));
                                LayoutVerifier2.CheckButtonBottomAlignment(form, ref state.failures);
                                break;
                            }
                            case 8:
                            {
                                var advancedButton = LayoutChecker.GetDescendants(form.RunPanel().GetRiskView()).OfType<Button>().Single(button => button.Text == Messages.aeR());
                                ((ScrollableControl)form.GetSectionHost(1)).ScrollControlIntoView(advancedButton);
                                var buttonRect = advancedButton.RectangleToScreen(advancedButton.ClientRectangle);
                                var visible = true;
                                // Walks every ancestor up to the top-level form. Each client
                                // rectangle, grown by 2 px on each side to absorb border rounding,
                                // must fully contain the button; a single ancestor that clips it
                                // makes visible false.
                                for (var parent = advancedButton.Parent; parent != null; parent = parent.Parent)
                                {
                                    var rect = parent.RectangleToScreen(parent.ClientRectangle);
                                    rect.Inflate(2, 2);
                                    if (!rect.Contains(buttonRect))
                                    {
                                        visible = false;
                                    }
                                }
                                state.Capture(form, Messages.BSM());
                                // The check also fails when the risk view has AutoScroll on.
                                state.Check(visible && !form.RunPanel().GetRiskView().AutoScroll, Messages.BSm(), Messages.BSN());
                                break;
                            }
                            default:
                                RunAudit();
                                return;
                            }
                        }
                        else if (state.focus == Messages.aG())
                        {
                            // Steps 1 to 6 cover the deploy page and its dialogs; step 7 and later
                            // fall into the final audit.
                            switch (step)
                            {
                            case 1:
                            {
                                state.Capture(form, Messages.BSn());
                                foreach (var key in new[] { Messages.DE(), Messages.De(), Messages.DF() })
                                {
                                    var button = FindButton(Messages.BSO(), key);
                                    // The button's right edge must lie within 10 scaled pixels of
                                    // its parent's right client edge, measured in screen X.
                                    state.Check(button.Parent!.PointToScreen(new Point(button.Parent.ClientSize.Width, 0)).X - button.PointToScreen(new Point(button.Width, 0)).X <= Theme.ScaleForDpi(10), Messages.BSo() + key, Messages.BSP());
                                    var label = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Label>().Single(candidate => candidate.Name == Messages.BQh() + key);
                                    state.Check(!label.Text.Contains(Messages.BSp()), Messages.BSQ() + key, Messages.BSq());
                                }
                                var toggle = LayoutChecker.GetDescendants(form.DeployPage()).OfType<CheckBox>().Single(box => box.Text == Messages.BRw());
                                state.Check(toggle.Parent!.PointToScreen(new Point(toggle.Parent.ClientSize.Width, 0)).X - toggle.PointToScreen(new Point(toggle.Width, 0)).X <= Theme.ScaleForDpi(12), Messages.BSR(), Messages.BSr());
                                var footerNames = new[] { Messages.BSS(), Messages.BRX(), Messages.BSs() };
                                var footerButtons = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>()
                                    .Where(button => footerNames.Contains(button.Text) && button.Visible).ToArray();
                                // Exactly three visible footer buttons, all under one parent, and
                                // no visible checkbox with the given name.
                                state.Check(footerButtons.Length == 3
                                    && footerButtons.Select(button => button.Parent).Distinct().Count() == 1
                                    && !LayoutChecker.GetDescendants(form.DeployPage()).OfType<CheckBox>().Any(box => box.Name == Messages.BQA() && box.Visible),
                                    Messages.BST(), Messages.BSt());
                                break;
                            }
                            case 2:
                            {
                                // Topmost is cleared before a dialog is opened so the main window
                                // does not stay above it.
                                form.TopMost = false;
                                // Posted before the click so that CheckDialog runs from the
                                // message queue once the click's dialog is up, rather than after
                                // it closes.
                                form.BeginInvoke(new Action(CheckDialog));
                                LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>().Single(button => button.Name == Messages.BQC()).PerformClick();
                                break;
                            }
                            case 3:
                            {
                                // Checked one tick later: the dialog closed by CheckDialog must no
                                // longer be among the open forms.
                                state.Check(!System.Windows.Forms.Application.OpenForms.Cast<Form>().Any(open => open.Text == Messages.BRX()), Messages.BSU(), Messages.BSu());
                                break;
                            }
                            case 4:
                            {
                                state.Capture(form, Messages.BSV());
                                var namedControls = LayoutChecker.GetDescendants(form.DeployPage())
                                    .Where(control => control.Name != null && control.Name.StartsWith(Messages.BQF(), StringComparison.Ordinal) && control.Visible).ToArray();
                                var namedButtons = LayoutChecker.GetDescendants(form.DeployPage()).OfType<Button>()
                                    .Where(button => button.Name != null && button.Name.StartsWith(Messages.@do(), StringComparison.Ordinal) && button.Visible).ToArray();
                                // No visible control may start with the first prefix, and no
                                // visible button with the second.
                                state.Check(namedControls.Length == 0 && namedButtons.Length == 0, Messages.BSv(), Messages.BSW() + namedControls.Length + Messages.dK() + namedButtons.Length + Messages.BSw());
                                break;
                            }
                            case 5:
                            {
                                form.TopMost = false;
                                // The timer is restarted before the dialog call and the case
                                // returns, skipping the restart at the end. The next tick is
                                // therefore already scheduled while the call runs; step 6 then
                                // finds the window through FindActiveForm.
                                timer.Start();
                                form.DeployPage().ShowParametersDialog(form);
                                return;
                            }
                            case 6:
                            {
                                // The null-forgiving use throws if no such window is open, and the
                                // tick handler's catch counts that as a failure.
                                var dialog = FindActiveForm();
                                state.Capture(dialog!, Messages.BSX());
                                state.Check(dialog!.ClientSize.Width <= Theme.ScaleForDpi(660), Messages.BSx(), Messages.BSY());
                                var textBoxes = LayoutChecker.GetDescendants(dialog).OfType<TextBox>().ToArray();
                                // At least six text boxes, all starting at the same screen X, so
                                // they line up in one column.
                                state.Check(textBoxes.Length >= 6 && textBoxes.Select(box => box.PointToScreen(Point.Empty).X).Distinct().Count() == 1, Messages.BSy(), Messages.BSZ());
                                dialog.Close();
                                break;
                            }
                            default:
                                RunAudit();
                                return;
                            }
                        }
                        else
                        {
                            // Any focus without its own branch goes straight from step 0 to the
                            // final audit.
                            RunAudit();
                            return;
                        }
                        timer.Start();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(Messages.BSz() + ex.GetType().Name + Messages.CK() + ex.Message);
                        state.failures++;
                        RunAudit();
                    }
                };
                try
                {
                    System.Windows.Forms.Application.Run(form);
                }
                finally
                {
                    // Saves the cached bytes again here so they are written back even if the
                    // message loop throws.
                    LayoutChecks.SaveCachedBytes(state.themePref);
                }
            }
        }
        Console.WriteLine(Messages.Gr() + (state.failures == 0 ? Messages.GP() : Messages.Go()));
        return state.failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Mutable state shared by the tick handler and the local functions; the failures field is
    /// passed by ref to the verifier helpers so they add to the same count.
    /// </summary>
    private sealed class AuditState
    {
        public int failures;
        public string? output;
        public bool dark, originalTheme;
        public byte[] themePref = [];
        public int step;
        public string? focus;

        /// <summary>
        /// Prints a result line with the name, the pass or fail marker and the detail, and counts
        /// one failure when the condition is false.
        /// </summary>
        public void Check(bool condition, string name, string detail)
        {
            Console.WriteLine(Messages.BRx() + name + Messages.ad() + (condition ? Messages.ae() : Messages.aE()) + detail);
            if (!condition) failures++;
        }

        /// <summary>
        /// Screenshots the form from the screen and saves it as a PNG named after the state string.
        /// It throws when the form is not fully on its screen, or when the capture looks blank.
        /// With no output directory it does nothing.
        /// </summary>
        public void Capture(Form form, string state)
        {
            if (string.IsNullOrEmpty(output)) return;
            Directory.CreateDirectory(output);
            // Update forces pending paint to finish first, since CopyFromScreen copies whatever
            // pixels are on screen at that moment.
            form.Update();
            var screen = Screen.FromControl(form);
            if (!screen.Bounds.Contains(form.Bounds))
            {
                throw new InvalidOperationException(Messages.BRY() + form.Bounds);
            }
            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(form.Location, Point.Empty, form.Size);
                }
                var colors = new HashSet<int>();
                // Samples a 40 px grid; a 400x200 form, for example, gives x in 0..360 (10 values)
                // by y in 0..160 (5 values), so 50 pixels are sampled.
                for (var y = 0; y < bitmap.Height; y += 40)
                {
                    for (var x = 0; x < bitmap.Width; x += 40)
                    {
                        colors.Add(bitmap.GetPixel(x, y).ToArgb());
                    }
                }
                // Fewer than three distinct sampled colours is treated as a blank or unpainted
                // capture, and the exception is thrown instead of saving the image.
                if (colors.Count < 3) throw new InvalidOperationException(Messages.BRy());
                bitmap.Save(Path.Combine(output, state + Messages.He()), System.Drawing.Imaging.ImageFormat.Png);
            }
            Console.WriteLine(Messages.BRZ() + state);
        }

        /// <summary>
        /// Fails when any visible container under the root has children but none of them is
        /// visible; the detail lists each such container.
        /// </summary>
        public void CheckShells(Control root, string root_name)
        {
            // The struct local is declared without new; assigning its only field makes it
            // definitely assigned, which C# requires before passing it by ref.
            ShellCollector collector;
            collector.shells = new List<string>();
            CollectShells(root, ref collector);
            Check(collector.shells.Count == 0, Messages.BRz() + root_name, Messages.dd() + collector.shells.Count + Messages.Db() + string.Join(Messages.Cg(), collector.shells) + Messages.cd());
        }
    }

    /// <summary>
    /// Finds the first open form with the expected name, or null when none is open; used to close
    /// stray dialogs and to reach the dialog opened in the deploy steps.
    /// </summary>
    internal static Form? FindActiveForm()
        => System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Name == Messages.BQr());

    /// <summary>
    /// Prints the control's size, then one line for each visible, non-empty descendant whose right
    /// edge lies in the vertical scroll bar's strip or that has its own scroller.
    /// </summary>
    internal static void DumpControlTree(Control control)
    {
        // Left edge of the strip a vertical scroll bar would occupy along the right side.
        var chatRight = control.Width - SystemInformation.VerticalScrollBarWidth;
        Console.WriteLine(Messages.GS() + control.GetType().Name + Messages.Gs() + control.Width + Messages.GT() + control.Height + Messages.Gt() + chatRight + Messages.Dk() + control.Width);
        foreach (var child in LayoutChecker.GetDescendants(control))
        {
            if (child == null || !child.Visible || child.Width <= 0 || child.Height <= 0) continue;
            Rectangle screen;
            // A descendant whose rectangle cannot be mapped to screen coordinates is skipped
            // rather than ending the dump.
            try { screen = child.RectangleToScreen(child.ClientRectangle); } catch { continue; }
            var rect = control.RectangleToClient(screen);
            // True when the right edge falls between the strip's start and 2 px past the control's
            // width; for example, with width 1000 and a 17 px scroll bar, right edges 983 to 1002
            // qualify.
            var clippedByChatWidth = rect.Right >= chatRight && rect.Right <= control.Width + 2;
            var hasInternalScroller = child is ScrollableControl scrollable && scrollable.AutoScroll
                || child is RichTextBox
                || child is ListBox
                || child is TreeView
                || child is DataGridView;
            if (clippedByChatWidth || hasInternalScroller)
            {
                Console.WriteLine(Messages.GU() + child.GetType().Name + Messages.fU() + child.Name + Messages.Gu() + rect + Messages.GV()
                    + (child is ScrollableControl scroll && scroll.AutoScroll) + Messages.Gv()
                    + (child is ScrollableControl scrolling && scrolling.VerticalScroll.Visible)
                    + Messages.fZ()
                    + (child.IsHandleCreated ? (IntPtr.Size == 8 ? GetWindowLongPtr(child.Handle, -16).ToInt64() : GetWindowLong(child.Handle, -16)).ToString() : Messages.GW())
                    + Messages.Gw()
                    + (child.Parent == null ? Messages.Eq() : child.Parent.GetType().Name + Messages.fU() + child.Parent.Name + Messages.cd()));
            }
        }
    }

    /// <summary>
    /// Depth-first walk that records visible containers taller than 8 scaled pixels whose children
    /// are all hidden. A hidden control returns at once, so its whole subtree is skipped.
    /// </summary>
    private static void CollectShells(Control aa, ref ShellCollector ab)
    {
        if (aa == null || !aa.Visible) return;
        var hasVisible = false;
        foreach (Control child in aa.Controls)
        {
            if (child.Visible)
            {
                hasVisible = true;
                break;
            }
        }
        // A control with no children is never recorded, and neither is one 8 scaled pixels tall or
        // shorter.
        if (!hasVisible && aa.Controls.Count > 0 && aa.Height > Theme.ScaleForDpi(8))
        {
            ab.shells.Add(aa.GetType().Name + Messages.fU() + aa.Name + Messages.GX() + aa.Height + Messages.Gx() + aa.Controls.Count);
        }
        foreach (Control child in aa.Controls)
        {
            CollectShells(child, ref ab);
        }
    }

    /// <summary>
    /// Passed by ref through the recursion so every level adds to the list that CheckShells
    /// creates.
    /// </summary>
    private struct ShellCollector
    {
        public List<string> shells;
    }
}
