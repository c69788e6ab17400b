/*
 * Runs a headless WinForms UI test suite and provides the helpers its checks use. RunAllChecks
 * sets the theme and color mode, builds the main form in headless mode and shows it. It then runs
 * either one suite chosen by an environment variable or a long fixed sequence of checks. All
 * checks share a failure counter passed by reference and print HEADLESS_OK or HEADLESS_FAIL
 * console lines; the exit result is 0 or 1. Helpers walk control trees, describe layout context as
 * text, hit-test with WM_NCHITTEST, sample brightness and filter report lines. Several checks open
 * segment 1 of the segment bar under section host 4, parse the logs report, then reselect tab 0 so
 * later checks start from the same state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace App
{
    internal static partial class LayoutChecks
    {
        // Collects visible containers whose children are all hidden.
        private static void CollectEmptyContainers(Control control, string prefix, List<string> results)
        {
            // A null or invisible control ends recursion here, so nothing beneath it is reported.
            if (control == null || !control.Visible) return;
            // Only controls that have at least one child can be flagged; a childless panel is
            // never counted as an empty container.
            if (control.Controls.Count > 0)
            {
                bool anyVisible = false;
                foreach (Control child in control.Controls)
                {
                    if (child.Visible) { anyVisible = true; break; }
                }
                // Containers already collapsed to height 0 are skipped, as are Label, TextBoxBase
                // and Button instances, which show their own content whatever their children do.
                if (!anyVisible && control.Height > 0 && !(control is System.Windows.Forms.Label) && !(control is System.Windows.Forms.TextBoxBase) && !(control is System.Windows.Forms.Button))
                {
                    // Entry example: prefix "x:" with a Panel named body inside a Form named main
                    // gives "x:leaf=Form:main>Panel:body:height=40;".
                    results.Add(prefix + "leaf=" + DescribeParentChain(control) + ":height=" + control.Height + ";");
                }
            }
            // Recursion continues into every child even after this control was reported, so nested
            // empty containers each add their own entry.
            foreach (Control child in control.Controls)
                CollectEmptyContainers(child, prefix, results);
        }

        /// <summary>
        /// Builds a one-line layout description. If the parent is a TableLayoutPanel, it first adds
        /// the control's row, that row's style, the sum of all row-style heights and a sorted
        /// row/top/height list of every cell. It then adds ancestors with bounds, client size,
        /// AutoSize, Dock and any non-default Anchor.
        /// </summary>
        private static string DescribeTableContext(Control control)
        {
            var parts = new List<string>();
            var table = control.Parent as TableLayoutPanel;
            if (table != null)
            {
                // The sum adds raw Height values whatever their SizeType, so an Absolute 30 row
                // plus a Percent 100 row prints sum=130.
                float total = 0f; foreach (RowStyle style in table.RowStyles) total += style.Height;
                parts.Add("localRow="
                    + control.GetType().Name + (string.IsNullOrEmpty(control.Name) ? "" : ":" + control.Name)
                    + (string.IsNullOrEmpty(control.Text) ? "" : ":text=" + TruncateText(control.Text) + ";")
                    + ":row=" + table.GetRow(control) + "/" + table.RowCount
                    + ":" + (table.GetRow(control) >= 0 && table.GetRow(control) < table.RowStyles.Count ? table.RowStyles[table.GetRow(control)].SizeType + "=" + table.RowStyles[table.GetRow(control)].Height : "")
                    + ":sum=" + total
                    + ":panelAuto=" + table.AutoSize + ":dock=" + table.Dock);
                var rows = new List<string>();
                foreach (Control cell in table.Controls)
                {
                    int row = table.GetRow(cell);
                    // Each cell entry looks like "2:Label:title@48+20", with "!vis" appended for
                    // hidden cells.
                    rows.Add(row + ":" + cell.GetType().Name + (string.IsNullOrEmpty(cell.Name) ? "" : ":" + cell.Name) + "@" + cell.Top + "+" + cell.Height + (cell.Visible ? "" : "!vis"));
                }
                // Ordinal sorting makes the output independent of Controls order; rows sort as
                // text, so "10:" comes before "2:".
                rows.Sort(StringComparer.Ordinal);
                parts.Add("tableRows=" + string.Join("||", rows.ToArray()) + ";");
            }
            // The five-part cap includes the two table parts, so a control inside a table gets at
            // most three ancestor entries.
            for (Control parent = control.Parent; parent != null && parts.Count < 5; parent = parent.Parent)
            {
                string label = string.IsNullOrEmpty(parent.Name) ? parent.GetType().Name : parent.GetType().Name + ":" + parent.Name;
                parts.Add(label + "@" + parent.Left + "," + parent.Top + "," + parent.Width + "," + parent.Height + ",client=" + parent.ClientSize.Width + "x" + parent.ClientSize.Height
                    + (parent.AutoSize ? ",autoSize" : "") + (parent.Dock != DockStyle.None ? ",dock=" + parent.Dock : "") + (parent.Anchor != (AnchorStyles.Top | AnchorStyles.Left) ? ",anchor=" + parent.Anchor : ""));
                var scrollable = parent as ScrollableControl;
                // The first AutoScroll ancestor adds a "scroll" marker and ends the walk; the
                // marker is added after the cap check, so it can make a sixth part.
                if (scrollable != null && scrollable.AutoScroll) { parts.Add("scroll"); break; }
            }
            // Returns an empty string only for a parentless control that is not in a table.
            return parts.Count == 0 ? "" : "layout:" + string.Join("->", parts.ToArray());
        }

        /// <summary>
        /// Names up to four controls, from the control upward, then reverses them so the outermost
        /// comes first, e.g. "Form:main&gt;Panel&gt;Button:ok"; unnamed controls show their type
        /// only.
        /// </summary>
        private static string DescribeParentChain(Control control)
        {
            var parts = new List<string>();
            Control current = control;
            for (int depth = 0; depth < 4 && current != null; current = current.Parent, depth++)
            {
                string name = current.Name; string typeName = current.GetType().Name;
                parts.Add(string.IsNullOrEmpty(name) ? typeName : typeName + ":" + name);
            }
            parts.Reverse();
            return string.Join(">", parts.ToArray());
        }

        private static string TruncateText(string text)
        {
            // Null becomes empty, and CR/LF become spaces so the result stays on one console line.
            text = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // A 30-character text becomes its first 26 characters plus "...".
            return text.Length <= 26 ? text : text.Substring(0, 26) + "...";
        }

        // First segment bar found depth-first under the control.
        private static global::Licensing.SegmentBar FindHostSlot(Control control)
        {
            if (control == null) return null;
            var bar = control as global::Licensing.SegmentBar;
            if (bar != null) return bar;
            // The control itself is tested before its children, and children are searched in
            // Controls order, so the first match along that order wins.
            foreach (Control child in control.Controls)
            {
                var found = FindHostSlot(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// True when the ancestor is the control itself or one of its parents.
        /// </summary>
        private static bool IsWithinControl(Control ancestor, Control control)
        {
            int depth = 0;
            // The post-increment allows at most 64 links to be examined, including the control
            // itself.
            for (Control current = control; current != null && depth++ < 64; current = current.Parent)
                if (current == ancestor) return true;
            return false;
        }

        // First Button anywhere under the control labeled "+".
        private static Button FindConfirmButton(Control control)
        {
            if (control == null) return null;
            var button = control as Button;
            if (button != null)
            {
                string text = button.Text ?? "";
                // Only exact captions match: "+" or the one other literal shown; there is no
                // trimming or case folding, so " + " is not found.
                if (text == "+" || text == "К+З") return button;
            }
            foreach (Control child in control.Controls)
            {
                Button found = FindConfirmButton(child);
                if (found != null) return found;
            }
            return null;
        }

        // Topmost TableLayoutPanel strictly between the control and its scroll container or root, else null.
        private static Control FindEnclosingTable(Control control)
        {
            // Overwritten on every table met while climbing, so the last one seen, the outermost
            // below a stop marker, is returned.
            TableLayoutPanel outermost = null;
            int depth = 0;
            // Starts from the parent, so a table passed in is not returned for itself; the climb
            // is limited to 24 levels.
            for (Control current = control == null ? null : control.Parent; current != null && depth++ < 24; current = current.Parent)
            {
                var scrollable = current as ScrollableControl;
                // Stops at the main form, at any AutoScroll container and at the two page types;
                // tables above these are ignored.
                if (current is MainForm || (scrollable != null && scrollable.AutoScroll) || current is global::DeployUi.LayoutPage || current is global::DeployUi.TabbedPanel) break;
                var table = current as TableLayoutPanel;
                if (table != null) outermost = table;
            }
            return outermost;
        }

        // First GroupBox parent, if any.
        private static Control FindGroupBox(Control control)
        {
            // Starts from the parent and climbs at most 24 levels.
            int depth = 0;
            for (Control current = control == null ? null : control.Parent; current != null && depth++ < 24; current = current.Parent)
            {
                if (current is GroupBox) return current;
                var scrollable = current as ScrollableControl;
                // An AutoScroll container reached before any GroupBox ends the search with null,
                // so group boxes outside the scroll area are not returned.
                if (scrollable != null && scrollable.AutoScroll) return null;
            }
            return null;
        }

        // WM_NCHITTEST (132) in the control's client coords; Win32 HT codes (1 = HTCLIENT).
        private static int HitTestCode(Control control, Point point)
        {
            // A null control yields 0.
            if (control == null) return 0;
            Point screen = control.PointToScreen(point);
            // Packs screen coordinates as in a Win32 lParam: low word X, high word Y, each masked
            // to 16 bits. Example: X=100, Y=200 gives 0x00C80064.
            long lParam = ((long)(screen.Y & 0xffff) << 16) | (screen.X & 0xffff);
            return (int)SendMessage(control.Handle, 132, global::System.IntPtr.Zero, (nint)lParam);
        }

        // Deepest visible control under the point (control-local coords); null if none.
        private static Control FindControlAt(Control control, Point point)
        {
            if (control == null) return null;
            // Walks Controls from the highest index down, so where siblings overlap the one with
            // the highest index is chosen.
            for (int index = control.Controls.Count - 1; index >= 0; index--)
            {
                Control child = control.Controls[index];
                // Hidden children and children whose window handle does not exist yet are skipped.
                if (child == null || !child.Visible || !child.IsHandleCreated) continue;
                if (!child.Bounds.Contains(point)) continue;
                // Converts the point into the child's coordinates by subtracting Left and Top,
                // e.g. (50,30) over a child at (40,10) becomes (10,20). The child itself is
                // returned when no deeper control contains the point.
                return FindControlAt(child, new Point(point.X - child.Left, point.Y - child.Top)) ?? child;
            }
            return null;
        }

        // WM_NCHITTEST along every control containing the point, then the root control.
        private static int HitTestWithPath(Control control, Point point, out string path)
        {
            // The path lists each tested control as name (or type), "#" and handle, then "=" and
            // its code, joined by ">". ";form=" is appended when the root is tested.
            path = "";
            try
            {
                Point screen = control.PointToScreen(point);
                long lParam = ((long)(screen.Y & 0xffff) << 16) | (screen.X & 0xffff);
                Control current = FindControlAt(control, point);
                // Climbs from the deepest control under the point up to, but not including, the
                // root, for at most 24 steps.
                for (int step = 0; step < 24 && current != null && current != control; current = current.Parent, step++)
                {
                    path += (path.Length == 0 ? "" : ">") + (current.Name.Length == 0 ? current.GetType().Name : current.Name)
                        + "#" + current.Handle.ToInt64();
                    int code = (int)SendMessage(current.Handle, 132, global::System.IntPtr.Zero, (nint)lParam);
                    path += "=" + code;
                    if (code != -1) return code;   // first child that is not transparent is the verdict
                }
                // The root is tested only when no child contains the point, or every control on
                // the path returned -1 (HTTRANSPARENT).
                int hit = (int)SendMessage(control.Handle, 132, global::System.IntPtr.Zero, (nint)lParam);
                path += ";form=" + hit;
                return hit;
            }
            catch { }
            // -1000 marks an exception during the probe, distinct from any hit-test code; the path
            // keeps whatever was built before the throw.
            return -1000;
        }

        private static string ColorToHex(Color color)
        {
            // Alpha is dropped: an opaque color with R=16, G=32, B=255 gives "#1020FF".
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        // Pumps messages until the form's bounds stop changing or the budget runs out.
        private static void WaitForStableBounds(Form form, int budget)
        {
            Rectangle previous = Rectangle.Empty;
            // Each attempt pumps messages and sleeps 20 ms, so a budget of 200 allows roughly four
            // seconds plus pumping time.
            for (int attempt = 0; attempt < budget; attempt++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                Rectangle current = form.Bounds;
                // Returns once two consecutive samples are equal. The first sample is compared
                // with Rectangle.Empty, so a non-empty form needs at least two attempts.
                if (current == previous) return;
                previous = current;
            }
        }

        /// <summary>
        /// Takes the text between " first=[" and the next "]". It must contain every required
        /// string, no forbidden string, and ",ERR", and neither listed number as a whole word. A
        /// missing marker returns false. Example: "x first=[a,ERR]" with required {"a"} and no
        /// forbidden strings returns true.
        /// </summary>
        internal static bool MatchesBracketFilter(string line, string[] required, string[] forbidden)
        {
            int start = line.IndexOf(" first=[", StringComparison.Ordinal);
            if (start < 0) return false;
            start += " first=[".Length;
            int end = line.IndexOf(']', start);
            if (end < 0) return false;
            string section = line.Substring(start, end - start);
            // The word boundaries mean a longer digit run such as 121130 does not count as a match
            // for 12113.
            return required.All(section.Contains) && !forbidden.Any(section.Contains)
                && section.Contains(",ERR") && !Regex.IsMatch(section, "\\b(12113|12016)\\b");
        }

        // Mean luminance of a sparse pixel grid of the rendered control (0 = black, 1 = white).
        private static double ComputeBrightness(Control control)
        {
            try
            {
                // Zero or negative size returns 0.0 before any bitmap is allocated.
                if (control == null || control.Width <= 0 || control.Height <= 0) return 0.0;
                using (var bitmap = new Bitmap(control.Width, control.Height))
                {
                    control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
                    double sum = 0.0; int samples = 0;
                    // Samples every second pixel from 1 and skips the outer one-pixel border; a
                    // 10x10 control samples x and y in {1,3,5,7}, giving 16 samples.
                    for (int x = 1; x < control.Width - 1; x += 2)
                    {
                        for (int y = 1; y < control.Height - 1; y += 2)
                        {
                            Color pixel = bitmap.GetPixel(x, y);
                            // Rec. 709 luma weights, scaled by 255 so each sample is between 0 and
                            // 1.
                            sum += (0.2126 * pixel.R + 0.7152 * pixel.G + 0.0722 * pixel.B) / 255.0;
                            samples++;
                        }
                    }
                    // A control 2 pixels wide or high yields no samples and returns 0.0, the same
                    // value as black or a failed render.
                    return samples == 0 ? 0.0 : sum / samples;
                }
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Returns the bytes at ThemePrefPath, or null when the file is absent or cannot be read.
        /// </summary>
        internal static byte[] LoadCachedBytes()
        {
            try { return File.Exists(ThemePrefPath()) ? File.ReadAllBytes(ThemePrefPath()) : null; } catch { return null; }
        }
        internal static void SaveCachedBytes(byte[] data)
        {
            try
            {
                // Non-null data overwrites the file; null deletes it. Any I/O error is swallowed
                // in both cases.
                if (data != null)
                {
                    File.WriteAllBytes(ThemePrefPath(), data);
                    return;
                }
                if (File.Exists(ThemePrefPath())) File.Delete(ThemePrefPath());
            }
            catch { }
        }

        // Runs every UI check. Returns 0 on success, 1 on any failure.
        private static int RunAllChecks()
        {
            // Catch mode routes UI-thread exceptions to Application.ThreadException instead of
            // letting them propagate as unhandled.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Console.WriteLine("HEADLESS_WINFORMS_TEST_START");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // One boolean sets both the library theme and the application color mode. SetColorMode
            // is guarded so a failure there does not stop the run.
            bool appDark = ThemePrefNeedsWrite();
            global::Licensing.Theme.SetDarkMode(appDark);
            try { Application.SetColorMode(appDark ? SystemColorMode.Dark : SystemColorMode.Classic); } catch { }
            MainForm mainForm = null;
            int failures = 0;
            try
            {
                // Set before the form is constructed so the constructor already sees headless
                // mode.
                global::App.MainForm.HeadlessMode = true;
                mainForm = new MainForm();
                Console.WriteLine("HEADLESS_FORM_CREATED title=" + mainForm.Text);
                int uiZoom = mainForm.HostControlCount();
                // Passes only when HostControlCount returns exactly 1; the printed "/100" is fixed
                // text.
                bool zoomOk = uiZoom == 1;
                if (!zoomOk) failures++;
                Console.WriteLine((zoomOk ? "HEADLESS_OK " : "HEADLESS_FAIL ") + "uiZoom sampled before form show..." + uiZoom + "/100");
                mainForm.StartPosition = FormStartPosition.Manual;
                // Manual StartPosition makes the Location assigned here take effect when the form
                // is shown.
                mainForm.Location = GetStartupLocation(20, 20);
                mainForm.CreateControl();
                mainForm.Show();
                Application.DoEvents();
                // Two suite names are recognized, ignoring case; any other non-blank value prints
                // a failure and returns 1 without running any check.
                string filter = Environment.GetEnvironmentVariable("ATAS_HEADLESS_TEST_FILTER");
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    if (string.Equals(filter, "WindowActivationFocusTest", StringComparison.OrdinalIgnoreCase))
                    {
                        global::LayoutAudit.UiChecks.RunSuite(mainForm, ref failures);
                        Console.WriteLine(failures == 0 ? "HEADLESS_FILTERED_SUITE_OK" : "HEADLESS_FILTERED_SUITE_FAILED");
                        Console.WriteLine("HEADLESS_WINFORMS_TEST_END");
                        // The finally block below still closes and disposes the form after these
                        // early returns.
                        return failures == 0 ? 0 : 1;
                    }
                    if (string.Equals(filter, "CloverUiClarityLayoutTest", StringComparison.OrdinalIgnoreCase))
                    {
                        global::LayoutAudit.LayoutVerifier.RunSizeSweep(mainForm, ref failures);
                        global::LayoutAudit.LayoutVerifier2.RunLayoutChecks(mainForm, ref failures);
                        global::LayoutAudit.SettingsDialogChecks.RunOpenSettingsCancel(mainForm, ref failures);
                        Console.WriteLine(failures == 0 ? "HEADLESS_FILTERED_SUITE_OK" : "HEADLESS_FILTERED_SUITE_FAILED");
                        Console.WriteLine("HEADLESS_WINFORMS_TEST_END");
                        return failures == 0 ? 0 : 1;
                    }
                    Console.WriteLine("HEADLESS_FAIL unknown_test_filter=");
                    return 1;
                }
                // These checks run in a fixed order on one shared form, so each sees the
                // navigation and layout state left by the ones before it.
                VerifyControlTiming(mainForm, ref failures);
                global::Licensing.LayoutVerifier.VerifyTexts(mainForm, ref failures);
                global::App.ColorProbe.RunColorCheck(mainForm, ref failures);
                global::App.FieldChecker.RunCheck(mainForm, ref failures);
                global::LayoutAudit.UiScenarios.RunIsolated(mainForm, ref failures);
                global::LayoutAudit.LayoutVerifier2.RunLayoutChecks(mainForm, ref failures);
                global::LayoutAudit.UiChecks.RunSuite(mainForm, ref failures);
                CheckMinimumSize(mainForm, ref failures);
                CheckStatusFlags(mainForm, ref failures);
                CheckNamedPanels(mainForm, ref failures);
                CheckNumberedControls(mainForm, ref failures);
                VerifyButtonRows(mainForm, ref failures);
                CheckFieldLayout(mainForm, ref failures);
                CheckNonInteractiveMode(ref failures);
                CheckTradeEventMatching(ref failures);
                CheckDisplayToggle(mainForm, ref failures);
                VerifyFirstMessage(mainForm, ref failures);
                CheckCounterReset(mainForm, ref failures);
                CheckZoomLevel(mainForm, ref failures);
                CheckNotificationText(mainForm, ref failures);
                VerifyNamedControls(mainForm, ref failures);
                VerifyResizeBounds(mainForm, ref failures);
                CheckHeaderWidths(mainForm, ref failures);
                CheckFooterLayout(mainForm, ref failures);
                CheckColumnBounds(mainForm, ref failures);
                CheckWindowResize(mainForm, ref failures);
                VerifyScaleStability(mainForm, ref failures);
                VerifyTitleRoundTrip(mainForm, ref failures);
                CheckSpinnerNavigation(mainForm, ref failures);
                CheckDialogProbe(mainForm, ref failures);
                VerifyTradeEvents(mainForm, ref failures);
                CheckOrderReport(mainForm, ref failures);
                CheckBulkTradeEvents(mainForm, ref failures);
                CheckTextOverflow(mainForm, ref failures);
                CheckPersistedTrades(mainForm, ref failures);
                CheckTradeGate(mainForm, ref failures);
                CheckLabelsAndControls(mainForm, ref failures);
                VerifyAcceptOrdersReload(mainForm, ref failures);
                MeasureOrderAcceptance(mainForm, ref failures);
                CheckFocusReturn(mainForm, ref failures);
                MeasureResizeRepaints(mainForm, ref failures);
                CountToolbarRepaints(mainForm, ref failures);
                CheckWindowSizes(mainForm, ref failures);
                CheckFormSizing(ref failures);
                CheckButtonTextUpdate(ref failures);
                CheckControlWidths(ref failures);
                CheckPanelFields(mainForm, ref failures);
                CheckStandaloneState(ref failures);
                MeasureToggleContrast(mainForm, ref failures);
                VerifyControlRecreation(mainForm, ref failures);
                int tab, pass;
                // Visits every page once, pumping messages after each, and prints its title; tab
                // and pass are declared outside the loops that use them.
                for (tab = 0; tab < mainForm.PageCount(); tab++)
                {
                    mainForm.NavigateToIndex(tab, false);
                    Application.DoEvents();
                    Console.WriteLine("HEADLESS_TAB " + (tab + 1) + " visible=" + mainForm.GetSectionTitle(tab));
                }
                mainForm.RefreshAllData();
                Application.DoEvents();
                Console.WriteLine("HEADLESS_INITIAL_LAYOUT_SETTLE_START");
                // Three rounds of pump, 350 ms sleep and pump, about one second in total, let
                // deferred layout finish before client size is read.
                for (pass = 0; pass < 3; pass++)
                {
                    Application.DoEvents();
                    Thread.Sleep(350);
                    Application.DoEvents();
                }
                Console.WriteLine("HEADLESS_INITIAL_LAYOUT_SETTLE_DONE");
                int formW = mainForm.ClientSize.Width;
                int formH = mainForm.ClientSize.Height;
                // A client area below 400x200 triggers recovery: restore Normal state, set a
                // scaled 1150x772 size, wait for stable bounds and measure again.
                if (formW < 400 || formH < 200)
                {
                    Console.WriteLine("HEADLESS_UNMANAGED_MAXIMIZED_WINDOW_RESTORE_DIAG clientWidth=" + formW + " height=" + formH + ";recovering_from_foreign_window_manager_maximize");
                    try
                    {
                        mainForm.WindowState = FormWindowState.Normal;
                        mainForm.Size = ScaleSize(1150, 772, mainForm);
                        Application.DoEvents();
                        WaitForStableBounds(mainForm, 200);
                    }
                    catch { }
                    formW = mainForm.ClientSize.Width;
                    formH = mainForm.ClientSize.Height;
                }
                // A failure is counted only if the size is still too small after the recovery
                // attempt.
                bool startupSizeOk = formW >= 400 && formH >= 200;
                if (!startupSizeOk) failures++;
                Console.WriteLine((startupSizeOk ? "HEADLESS_OK " : "HEADLESS_FAIL ") + "startupWindowSize width=" + formW + " height=" + formH + (startupSizeOk ? "" : ";fixedUnmanagedDriver=if_frame_stays_maximized_run_from_developer_workstation"));
                CheckPanelText(mainForm, ref failures);
                CheckStatusText(mainForm, ref failures);
                VerifyTextAutoSize(mainForm, ref failures);
                CheckItemHeights(mainForm, ref failures);
                CheckWindowGeometry(mainForm, ref failures);
                CheckTextOverflow2(mainForm, ref failures);
                CheckControlLayout(mainForm, ref failures);
                CheckLanguageStrings(mainForm, ref failures);
                CheckAccessibilityColors(mainForm, ref failures);
                CheckRowSpacing(mainForm, ref failures);
                CheckTabBundleLayout(mainForm, ref failures);
                CheckColorContrast(mainForm, ref failures);
                CheckTitleBarLayout(mainForm, ref failures);
                CheckRowLayout(mainForm, ref failures);
                CheckNumericOrder(mainForm, ref failures);
                CheckReportRows(mainForm, ref failures);
                CountToggleControls(mainForm, ref failures);
                CheckTextCounts(mainForm, ref failures);
                LogPanelScrollState(mainForm);
                // RunPanel is called again for the value, and "<missing>" is printed when it
                // returns null.
                Console.WriteLine("HEADLESS_OK materialized_layout=" + (mainForm.RunPanel() == null ? "<missing>" : mainForm.RunPanel().DescribeLayout2()));
                Console.WriteLine("HEADLESS_OK materialized_latency=" + (mainForm.RunPanel() == null ? "<missing>" : mainForm.RunPanel().HeroSummary()));
                CheckColumnWidths(mainForm, ref failures);
                CheckRatingDistribution(mainForm, ref failures);
                CheckStatusText2(mainForm, ref failures);
                CheckHeavyLabels(mainForm, ref failures);
                CheckTextScaling(mainForm, ref failures);
                CheckSplitterPosition(mainForm, ref failures);
                CheckSizeSettings(mainForm, ref failures);
                CheckTabNavigation(mainForm, ref failures);
                CheckPathPrefixes(mainForm, ref failures);
                CheckPageTitle(mainForm, ref failures);
                // The same check runs twice with different labels, before and after
                // RunLayoutPasses(2), so both layout states are checked.
                CheckResponsiveLayouts(mainForm, ref failures, "EDiR after configCarrierReady maxCommits=2:");
                global::Licensing.LayoutChecker.RunAllChecks(mainForm, ref failures);
                CheckDetailButton(mainForm, ref failures);
                CheckTextRefresh(mainForm, ref failures);
                mainForm.RunLayoutPasses(2);
                Application.DoEvents();
                CheckResponsiveLayouts(mainForm, ref failures, "EDiR second aEDiR dispatch maxCommits=3:");
                global::LayoutAudit.UiScenarios.RunCloseCheck(mainForm, ref failures);
            }
            catch (Exception bodyEx)
            {
                // An exception escaping any check counts as one failure and skips all remaining
                // checks; type, message and stack trace are printed.
                failures++;
                Console.WriteLine("HEADLESS_UNEXPECTED_FAIL " + bodyEx.GetType().Name + ":" + bodyEx.Message);
                Console.WriteLine(bodyEx.StackTrace);
            }
            finally
            {
                // Close and Dispose are guarded so cleanup errors cannot change the result or mask
                // the summary line.
                try { if (mainForm != null) { mainForm.Close(); mainForm.Dispose(); } } catch { }
            }
            Console.WriteLine(failures == 0 ? "HEADLESS_SUITE_OK" : "HEADLESS_SUITE_FAILED failures=" + failures);
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Opens segment 1 and switches the diagnostics view to 8, then parses the logs report. The
        /// gap after "first=[ 2] gapX=[" must be at least min(header, 720, 340) - 8 and at most
        /// 720, and the report must contain "EDitAD". After a refresh, the same gap must be between
        /// 1 and 110. Example: header 600 gives cap 600 and a threshold of 332, so a gap of 350
        /// passes.
        /// </summary>
        private static void CheckHeaderWidths(MainForm form, ref int failures)
        {
            try
            {
                form.NavigateToSection("1", false);
                Application.DoEvents();
                global::Licensing.SegmentBar tabs = FindHostSlot(form.GetSectionHost(4));
                // A missing bar or fewer than two segments counts one failure and returns before
                // any segment is clicked.
                if (tabs == null || tabs.GetSegmentCount() < 2)
                {
                    failures++;
                    Console.WriteLine("HEADLESS_FAIL StartStopToggleLeak_setup tabs_missing");
                    return;
                }
                tabs.ClickSegment(1);
                Application.DoEvents();
                form.LogsPage().SetDiagnosticsView(8);
                Application.DoEvents();
                string summary = form.GetLogsReport();
                int topGap = ExtractNumberAfter(summary, "first=[ 2] gapX=[");
                int header = ExtractNumberAfter(summary, "topHdr=[");
                int cap = Math.Min(720, header);
                // cap caps the header at 720, and the extra min with 340 keeps the lower bound at
                // or below 332.
                bool widthOk = topGap >= Math.Min(cap, 340) - 8 && !(topGap > 720);
                bool mutationOk = summary.IndexOf("EDitAD", StringComparison.Ordinal) >= 0;
                bool firstOk = widthOk & mutationOk;
                form.LogsPage().RefreshDiagnostics();
                Application.DoEvents();
                // The second report is read only after RefreshDiagnostics, so it measures the
                // refreshed state.
                int afterGap = ExtractNumberAfter(form.GetLogsReport(), "first=[ 2] gapX=[");
                bool afterOk = afterGap > 0 && !(afterGap > 110);
                bool passed = firstOk & afterOk;
                if (!passed) failures++;
                Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ")
                    + "StartStopToggleLeak_guards topSlivers=[" + topGap + "/" + header + "/" + cap + "] postInvokeSlivers=" + afterGap + " summary=" + summary);
                // Restores the first tab for later checks; an exception skips this and goes
                // straight to the catch.
                tabs.SelectTab(0);
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                failures++;
                Console.WriteLine("HEADLESS_FAIL StartStopToggleLeak_check " + ex.GetType().Name + ":" + ex.Message);
            }
        }

        /// <summary>
        /// After opening segment 1 and refreshing diagnostics, requires two exact report
        /// substrings. It also requires these sliver values: "first=[ 0]" gives 0, "first=[ 1]"
        /// gives at most 4 and "first=[ 3]" gives at most 2. The scroll bar plus pane must fit the
        /// fill width and the child layout text must still be present.
        /// </summary>
        private static void CheckFooterLayout(MainForm form, ref int failures)
        {
            try
            {
                form.NavigateToSection("1", false);
                Application.DoEvents();
                global::Licensing.SegmentBar tabs = FindHostSlot(form.GetSectionHost(4));
                if (tabs == null || tabs.GetSegmentCount() < 2)
                {
                    failures++;
                    Console.WriteLine("HEADLESS_FAIL HideEdgeSliverLeak_setup tabs_missing");
                    return;
                }
                tabs.ClickSegment(1);
                Application.DoEvents();
                form.LogsPage().RefreshDiagnostics();
                Application.DoEvents();
                string summary = form.GetLogsReport();
                bool hidden = summary.IndexOf("EDi edgeHidden=[1 2] active=[2:2]", StringComparison.Ordinal) >= 0;
                bool headers = summary.IndexOf("EDi hdrs=[", StringComparison.Ordinal) >= 0;
                bool zeroSlivers = ExtractNumberAfter(summary, "first=[ 0]") == 0 && ExtractNumberAfter(summary, "first=[ 1]") <= 4
                    && !(ExtractNumberAfter(summary, "first=[ 3]") > 2);
                int fillWidth = ExtractNumberAfter(summary, "fillW=[");
                int scrollWidth = ExtractNumberAfter(summary, "vScroll=[");
                int paneWidth = ExtractNumberAfter(summary, "paneW=[");
                // Pane width is floored at 12 and 2 pixels of slack are allowed. Example: fill
                // 300, scroll 17, pane 10 gives 17 + 12 = 29, which is at most 302, so it passes.
                bool scrollOk = fillWidth > 0 && scrollWidth >= 0 && !(scrollWidth + Math.Max(12, paneWidth) > fillWidth + 2);
                bool stillFilling = summary.IndexOf("physChildren=[top>N>1;N=2]", StringComparison.Ordinal) >= 0;
                bool passed = hidden & headers & zeroSlivers & scrollOk & stillFilling;
                if (!passed) failures++;
                Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ")
                    + "HideEdgeSliverLeak_guards hidden=" + hidden + " headers=" + headers + " zeroSlivers=" + zeroSlivers
                    + " stillFilling=" + stillFilling + " scroll=" + (scrollWidth + Math.Max(12, paneWidth)) + "/" + fillWidth + " summary=" + summary);
                tabs.SelectTab(0);
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                failures++;
                Console.WriteLine("HEADLESS_FAIL HideEdgeSliverLeak_check " + ex.GetType().Name + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Derives minPitch as max(panes, max(3, gap) * max(12, divider) + 22 + max(0, addFloor)).
        /// The gapX value must be at least panes, at most maxGapX and at most minPitch + 2.
        /// </summary>
        private static void CheckColumnBounds(MainForm form, ref int failures)
        {
            try
            {
                form.NavigateToSection("1", false);
                Application.DoEvents();
                global::Licensing.SegmentBar tabs = FindHostSlot(form.GetSectionHost(4));
                if (tabs == null || tabs.GetSegmentCount() < 2)
                {
                    failures++;
                    Console.WriteLine("HEADLESS_FAIL DividerRepaintLeak_setup tabs_missing");
                    return;
                }
                tabs.ClickSegment(1);
                Application.DoEvents();
                // Unlike the two previous checks, the report is read without a RefreshDiagnostics
                // call, so it reflects the state after the click.
                string summary = form.GetLogsReport();
                int gap = ExtractNumberAfter(summary, "divW=[2]");
                int pitch = ExtractNumberAfter(summary, "gapX=[");
                int divider = ExtractNumberAfter(summary, "dvX=[");
                int addFloor = ExtractNumberAfter(summary, "addX=[");
                int panes = ExtractNumberAfter(summary, "panes=[");
                int maxPitch = ExtractNumberAfter(summary, "maxGapX=[");
                int gapCount = Math.Max(3, gap);
                // Example: gap 2 becomes 3, divider 10 becomes 12 and addFloor 5 gives 3*12+22+5 =
                // 63. With panes 40, gapX may range from 40 to 65 if maxGapX allows.
                int minPitch = Math.Max(panes, gapCount * Math.Max(12, divider) + 22 + Math.Max(0, addFloor));
                bool passed = pitch >= panes && pitch <= maxPitch && !(pitch > minPitch + 2);
                if (!passed) failures++;
                Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ")
                    + "DividerRepaintLeak_guards gap=" + gap + " pitch=" + pitch + " minPitch=" + minPitch
                    + " summary=" + summary);
                tabs.SelectTab(0);
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                failures++;
                Console.WriteLine("HEADLESS_FAIL DividerRepaintLeak_check " + ex.GetType().Name + ":" + ex.Message);
            }
        }

        /// <summary>
        /// After NavigateTo("GFD") the diagnostics view must not be in front,
        /// RefreshLogsPage(false) must bring it in front, and ShowLogs must put the logs back.
        /// There is no try/catch here, so an exception goes to RunAllChecks and ends the run.
        /// </summary>
        private static void CheckDisplayToggle(MainForm form, ref int failures)
        {
            global::App.Cards.LogDiagnosticsPanel panel = form.LogsPage();
            // Without the logs page, a failure is counted and nothing is navigated.
            if (panel == null) { failures++; Console.WriteLine("HEADLESS_FAIL InstrumentsLiveApplyLeak_setup inner_missing"); return; }
            form.NavigateTo("GFD");
            Application.DoEvents();
            bool unchanged = !panel.IsDiagnosticsFront();
            form.RefreshLogsPage(false);
            Application.DoEvents();
            bool finished = panel.IsDiagnosticsFront();
            panel.ShowLogs();
            Application.DoEvents();
            bool restored = !panel.IsDiagnosticsFront();
            bool passed = unchanged & finished & restored;
            if (!passed) failures++;
            Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ") + "InstrumentsLiveApplyLeak_guards stillHeaderUnchangedInstrument=" + unchanged + " itemFinishWithoutReopenChanges=" + finished + " mouseLeaveRestores=" + restored);
        }

        /// <summary>
        /// Calls TryGetBlockedOrder with five synthetic events. Only the first (trade, SENT, code
        /// 404AD) must return true, with a reason containing "server=ATD2a". The bare ATD2a code,
        /// ERROR status with empty code, a non-trade event and a FromEa event must each return
        /// false.
        /// </summary>
        private static void CheckTradeEventMatching(ref int failures)
        {
            bool success = global::Licensing.AcceptOrdersPanel.TryGetBlockedOrder(new global::AtasBridgeRelay.TradeEvent { Event = "trade", Status = "SENT", Code = "404AD" }, out string _, out string reason);
            bool exact = success && (reason ?? "").IndexOf("server=ATD2a", StringComparison.Ordinal) >= 0;
            bool spoof = global::Licensing.AcceptOrdersPanel.TryGetBlockedOrder(new global::AtasBridgeRelay.TradeEvent { Event = "trade", Status = "SENT", Code = "ATD2a" }, out _, out _);
            bool local = global::Licensing.AcceptOrdersPanel.TryGetBlockedOrder(new global::AtasBridgeRelay.TradeEvent { Event = "trade", Status = "ERROR", Code = "" }, out _, out _);
            bool query = global::Licensing.AcceptOrdersPanel.TryGetBlockedOrder(new global::AtasBridgeRelay.TradeEvent { Event = "EDit", Status = "SENT", Code = "404AD" }, out _, out _);
            bool fromEa = global::Licensing.AcceptOrdersPanel.TryGetBlockedOrder(new global::AtasBridgeRelay.TradeEvent { FromEa = true, Event = "trade", Status = "SENT", Code = "404AD" }, out _, out _);
            // & binds tighter than &&, so this reads (success & exact) && all four negations;
            // every condition must hold.
            bool passed = success & exact && !spoof && !local && !query && !fromEa;
            if (!passed) failures++;
            Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ") + "v1.0.2254/v1.0.1342 + v113 B2: bare ATD2a is denied, prefixed Adapter accepted, non-write and EA trade echo ignored. success=" + success + " spoof=" + spoof + " local=" + local + " query=" + query + " fromEa=" + fromEa);
        }

        /// <summary>
        /// Saves NonInteractiveRun and the current log path, then forces the flag false and records
        /// ResolveLogDir. Between BeginLogCapture and EndLogCapture, the flag must turn true and
        /// ResolveLogDir must contain "feedback:failed". Afterwards the flag must be false again
        /// and ResolveLogDir must equal the recorded value, ignoring case.
        /// </summary>
        private static void CheckNonInteractiveMode(ref int failures)
        {
            bool wasNonInteractive = global::App.BridgeEnvironment.NonInteractiveRun;
            string logPath = global::App.AppLogger.GetCurrentLogPath();
            bool passed;
            string detail;
            try
            {
                global::App.BridgeEnvironment.NonInteractiveRun = false; // force the modal (interactive) branch
                string initialDest = global::App.BridgeEnvironment.ResolveLogDir();
                global::LayoutAudit.DiagnosticsPanel.BeginLogCapture();
                bool fellBack = global::App.BridgeEnvironment.NonInteractiveRun && global::App.BridgeEnvironment.ResolveLogDir().IndexOf("feedback:failed", StringComparison.OrdinalIgnoreCase) >= 0;
                global::LayoutAudit.DiagnosticsPanel.EndLogCapture();
                bool modalSuppressed = !global::App.BridgeEnvironment.NonInteractiveRun;
                bool locked = string.Equals(global::App.BridgeEnvironment.ResolveLogDir(), initialDest, StringComparison.OrdinalIgnoreCase);
                passed = fellBack & modalSuppressed & locked;
                detail = " finalDest=" + initialDest + " dest=" + global::App.BridgeEnvironment.ResolveLogDir() + " eaLocked=" + (locked ? "YES" : "NO") + " modalSuppressed=" + (modalSuppressed ? "YES" : "NO");
            }
            catch (Exception ex)
            {
                passed = false;
                detail = "LineageWriteFail_check " + ex.GetType().Name + ":" + ex.Message;
            }
            finally
            {
                // Restores the flag and the logger directory even when an exception occurred, so
                // later checks run with the original settings; the directory is reset only when a
                // log path was known.
                global::App.BridgeEnvironment.NonInteractiveRun = wasNonInteractive;
                try { if (!string.IsNullOrEmpty(logPath)) global::App.AppLogger.SetLogDirectory(Path.GetDirectoryName(logPath)); } catch { }
            }
            // The failure is counted after the finally block, so state is restored before the
            // result is reported.
            if (!passed) failures++;
            Console.WriteLine((passed ? "HEADLESS_OK " : "HEADLESS_FAIL ")
                + "v1.0.3528 R.1 + v1.0.1235/v1.0.2446 ECHO/FEEDBACK/[+]EA self-filter: lineage write fail -> auto-fallback to dest, no modal, no feedback/+EA tag, loop terminates." + detail);
        }
    }
}
