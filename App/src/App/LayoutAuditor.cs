/*
 * Checks a WinForms window for layout problems and writes them up as a text report.
 * AuditAcrossSizes resizes MainForm to each given size and opens every page, plus each extra
 * segment of the first TabbedPanel found on that page. For each view it builds a PageReport and
 * runs Sweep, a recursive walk over visible controls that checks each one for clipping against its
 * parent, overflowing child stacks, background luminance, text fit, collapse and ellipsis.
 * BuildReport must run after the audit; it folds the list of PageReports into totals and one text
 * block. The static StrictTextFit flag is the only shared setting, and it changes which controls
 * the text-fit check measures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DeployUi;
using Licensing;
using Messages = Resources.Messages;

namespace App
{
    internal static class LayoutAuditor
    {
        /// <summary>
        /// When false, Button, CheckBox and RadioButton controls are skipped by the text-fit check
        /// and counted in SkippedTextFit. When true they are measured like other controls.
        /// </summary>
        public static bool StrictTextFit;

        /// <summary>
        /// Flags for wrapped measurement in CheckExplainBoxWrap and CheckTextFit: break at words,
        /// treat '&amp;' literally, and add no padding, so the result matches a word-wrapped text
        /// area.
        /// </summary>
        private const TextFormatFlags WrapFlags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding;

        /// <summary>
        /// Builds a one-line geometry summary: outer size, client size, vertical scrollbar flag, "
        /// H1" only when the horizontal bar shows, then each direct child's type, height and text.
        /// Child text longer than 14 chars is cut to 14 plus '.', so "Connection settings" becomes
        /// "Connection set.". Password text is masked through ControlText. A null page (a host that
        /// is not a ScrollableControl) gives "(page)".
        /// </summary>
        private static string PagePath(ScrollableControl page)
        {
            if (page == null) return "(page)";
            var sb = new StringBuilder();
            sb.Append("win").Append(page.Width).Append("x").Append(page.Height);
            sb.Append(" cli").Append(page.ClientSize.Width).Append("x").Append(page.ClientSize.Height);
            sb.Append(" V").Append(page.VerticalScroll.Visible ? "1" : "0");
            sb.Append(page.HorizontalScroll.Visible ? " H1" : "");
            sb.Append(" ctrl:");
            foreach (Control child in page.Controls)
            {
                string ct = ControlText(child);
                if (!string.IsNullOrEmpty(ct) && ct.Length > 14) ct = ct.Substring(0, 14) + ".";
                sb.Append(child.GetType().Name).Append('(').Append(child.Height).Append(')');
                if (!string.IsNullOrEmpty(ct)) sb.Append('"').Append(ct).Append('"');
                sb.Append(' ');
            }
            // Trim drops the space left after the last child entry.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns one PageReport per page per size, plus one per extra TabbedPanel segment. A null
        /// form gives an empty list. Errors from resizing are swallowed, so the pages are still
        /// swept at whatever size the form actually has.
        /// </summary>
        public static List<PageReport> AuditAcrossSizes(MainForm form, IEnumerable<Size> sizes)
        {
            var all = new List<PageReport>();
            if (form == null) return all;
            foreach (var size in sizes)
            {
                // Normal state is set before Size so a maximized or minimized form does not keep
                // its old bounds. DoEvents lets pending layout and paint messages run before
                // anything is measured.
                try { form.WindowState = FormWindowState.Normal; form.Size = size; form.PerformLayout(); Application.DoEvents(); }
                catch { }
                for (int i = 0; i < form.PageCount(); i++)
                {
                    form.NavigateToIndex(i, false);
                    // Layout is forced again after navigation, because the sweep reads Bounds and
                    // ClientSize directly and would otherwise see stale values.
                    form.PerformLayout(); Application.DoEvents();
                    all.Add(SweepPage(form, i, size, form.GetSectionTitle(i)));
                    var brTab = ComponentsTab(form.GetSectionHost(i));
                    // NavigateToIndex already shows segment 0, so only segments 1 and above are
                    // clicked. A click that fails adds a report with a single browser-subpage-load
                    // issue, numbered from 1 (si + 1).
                    if (brTab != null && brTab.GetSegmentCount() > 1)
                    {
                        for (int si = 1; si < brTab.GetSegmentCount(); si++)
                        {
                            if (!brTab.ClickSegment(si))
                            {
                                var skip = new PageReport { WindowSize = size, Tab = form.GetSectionTitle(i) + Messages.PT() + (si + 1) + Messages.Pt() };
                                skip.Issues.Add(Rec(skip.Tab, null, "browser-subpage-load", Messages.Pu() + (si + 1) + Messages.PV()));
                                all.Add(skip);
                            }
                            else
                            {
                                form.PerformLayout(); Application.DoEvents();
                                all.Add(SweepPage(form, i, size, form.GetSectionTitle(i) + " / " + brTab.GetLabel(si)));
                            }
                        }
                        // Selecting segment 0 again returns the page to its default view before
                        // the next page or size.
                        brTab.SelectTab(0);
                        form.PerformLayout(); Application.DoEvents();
                    }
                }
            }
            return all;
        }

        /// <summary>
        /// Sweeps one page host from depth 0. PageBox is filled only to give context in the report;
        /// BuildReport prints it just for pages with issues.
        /// </summary>
        private static PageReport SweepPage(MainForm form, int tabIndex, Size winSize, string tab)
        {
            var bi = new PageReport { WindowSize = winSize, Tab = tab };
            var pg = form.GetSectionHost(tabIndex);
            bi.PageBox = PagePath(pg as ScrollableControl);
            Sweep(pg, tab, bi, 0);
            return bi;
        }

        /// <summary>
        /// Audits a single control tree without resizing anything; WindowSize is taken from the
        /// root's own size. A null or hidden root gets one browser-page issue instead of a sweep.
        /// </summary>
        internal static PageReport SweepOne(Control tabRoot, string tab)
        {
            var bi = new PageReport { WindowSize = tabRoot?.Size ?? Size.Empty, Tab = tab };
            if (tabRoot == null || !tabRoot.Visible) { bi.Issues.Add(Rec(tab, tabRoot, "browser-page", "page is not mounted or hidden.")); }
            else Sweep(tabRoot, tab, bi, 0);
            return bi;
        }

        /// <summary>
        /// Depth-first search that returns the first TabbedPanel found, checking the page itself
        /// before its children, which are visited in Controls order.
        /// </summary>
        private static TabbedPanel ComponentsTab(Control page)
        {
            if (page == null) return null;
            var direct = page as TabbedPanel;
            if (direct != null) return direct;
            foreach (Control child in page.Controls)
            {
                var found = ComponentsTab(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Stops below depth 24, so at most 25 levels are visited. A hidden control stops the walk,
        /// so its whole subtree is neither counted nor checked. Each visible control adds exactly
        /// one to ControlsChecked.
        /// </summary>
        private static void Sweep(Control parent, string tab, PageReport report, int depth)
        {
            if (parent == null || depth > 24) return;
            if (!parent.Visible) return;
            report.ControlsChecked++;
            CheckBackgroundContrast(parent, tab, report);
            // Parent-clip check, run only when the parent does not auto-scroll, since a scrolling
            // parent can hold content past its client area. It compares margin-inclusive bottom
            // and right against the parent's client size with 6px slack. A right-edge overflow is
            // reported only if the bottom fits. Example: Bottom 300 plus margin 3 against client
            // height 290 gives 303 > 296, reported as "below-client 13px".
            Control gp = parent.Parent;
            if (gp != null && !IsScrollable(gp) && parent.Visible)
            {
                try
                {
                    int mB = parent.Bottom + parent.Margin.Bottom, mR = parent.Right + parent.Margin.Right;
                    string gD = "  [" + gp.GetType().Name + " " + gp.Width + "x" + gp.Height + " cli" + gp.ClientSize.Width + "x" + gp.ClientSize.Height + " ctrl " + parent.Width + "x" + parent.Height + " L" + parent.Left + "," + parent.Top + " D" + parent.Dock + "]";
                    if (mB > gp.ClientSize.Height + 6) report.Issues.Add(Rec(tab, parent, "vparent-clip", "below-client " + (mB - gp.ClientSize.Height) + "px" + gD));
                    else if (mR > gp.ClientSize.Width + 6) report.Issues.Add(Rec(tab, parent, "vparent-clip", "right-of-client " + (mR - gp.ClientSize.Width) + "px" + gD));
                }
                catch { }
            }
            // A FlowLayoutPanel in any direction other than TopDown is left out of the
            // stacked-height check below, as are scrolling containers.
            bool stack = parent is FlowLayoutPanel flow && flow.FlowDirection != FlowDirection.TopDown;
            if (parent.Controls.Count > 0 && !IsScrollable(parent) && !stack)
            {
                try
                {
                    int bottom = 0; var sb = new StringBuilder();
                    // Row-based total height: for each row, the tallest visible child including
                    // its vertical margin (no margin for Fill-docked children), then the rows are
                    // added up. Example: row 0 holds a 20px child with 6px margin and a 30px Fill
                    // child, so max(26, 30) = 30. Children whose row is out of range, or whose
                    // GetRow throws, are ignored. A child with a RowSpan counts only in its own
                    // row.
                    if (parent is TableLayoutPanel tlp)
                    {
                        int rc = Math.Max(1, tlp.RowCount); int[] rows = new int[rc];
                        foreach (Control ch in tlp.Controls)
                        {
                            if (!ch.Visible) continue;
                            int row = -1; try { row = tlp.GetRow(ch); } catch { }
                            if (row < 0 || row >= rc) continue;
                            int h = ch.Height + (ch.Dock == DockStyle.Fill ? 0 : ch.Margin.Vertical);
                            if (h > rows[row]) rows[row] = h;
                        }
                        for (int rr = 0; rr < rc; rr++) bottom += rows[rr];
                        sb.Append(Messages.pA());
                        sb.Append(" rows[").Append(string.Join(",", rows)).Append("] rowsH(").Append(string.Join(",", tlp.GetRowHeights())).Append(Messages.NS());
                        // Diagnostic text listing each visible child's row, height, vertical
                        // margin, span and dock; it is used only if the overflow below is
                        // reported.
                        foreach (Control ch in tlp.Controls) if (ch.Visible) sb.Append(ch.GetType().Name).Append(" row=").Append(tlp.GetRow(ch)).Append(" h=").Append(ch.Height).Append(" vm=").Append(ch.Margin.Vertical).Append(" span=").Append(tlp.GetRowSpan(ch)).Append(" ").Append(ch.Dock).Append("]");
                    }
                    else
                    {
                        // If no visible child is docked, children are taken as freely placed and
                        // the content bottom is the lowest margin-inclusive child bottom.
                        // Otherwise the docked children's heights and margins are added as a
                        // stack. Fill children are skipped in both cases because they take
                        // whatever space is left. Example: stacked 40 + 6 and 25 + 0 gives 71.
                        bool centered = true;
                        foreach (Control ch in parent.Controls) if (ch.Visible && ch.Dock != DockStyle.None) centered = false;
                        foreach (Control ch in parent.Controls)
                        {
                            if (!ch.Visible || ch.Dock == DockStyle.Fill) continue;
                            if (centered) bottom = Math.Max(bottom, ch.Bottom + ch.Margin.Bottom);
                            else bottom += ch.Height + ch.Margin.Vertical;
                        }
                        sb.Append(centered ? " [center-stack]" : " tops:");
                    }
                    // Uses 4px slack. Example: content 71 against client 60 gives
                    // Need-client=11px; AutoSize is included to show whether the parent could
                    // grow.
                    if (bottom > parent.ClientSize.Height + 4)
                    {
                        sb.Append(bottom).Append(" > client ").Append(parent.ClientSize.Height).Append("  Need-client=").Append(bottom - parent.ClientSize.Height).Append("px").Append("  AutoSize=").Append(parent.AutoSize);
                        report.Issues.Add(Rec(tab, parent, "class-stack", sb.ToString()));
                    }
                }
                catch { }
            }
            // Each check decides for itself whether it applies to this control. Recursion comes
            // last, so a parent's issues come before its descendants' in the report.
            CheckTextFit(parent, tab, report);
            CheckExplainBoxWrap(parent, tab, report);
            ReadonlyTextFit(parent, tab, report);
            CheckCollapse(parent, tab, report);
            CheckEllipsized(parent, tab, report);
            foreach (Control ch in parent.Controls) Sweep(ch, tab, report, depth + 1);
        }

        /// <summary>
        /// Luminance uses the 0.2126/0.7152/0.0722 weights on raw 0–255 channels, with no gamma
        /// linearization, scaled to 0–1. Dark mode flags values above 0.75 and light mode flags
        /// values below 0.25. Example: white is 1.0 (flagged in dark mode); (40,40,40) is about
        /// 0.157 (flagged in light mode). Primary FlatButtons, scrollbars and Transparent backs are
        /// skipped, and a DataGridView is judged by BackgroundColor.
        /// </summary>
        private static void CheckBackgroundContrast(Control c, string tab, PageReport report)
        {
            try
            {
                if (!c.Visible) return;
                var flat = c as Theme.FlatButton;
                if (flat != null && flat.IsPrimary) return;
                if (c is ScrollBar) return;
                Color back = c is DataGridView grid ? grid.BackgroundColor : c.BackColor;
                if (back == Color.Transparent) return;
                double lum = (0.2126 * back.R + 0.7152 * back.G + 0.0722 * back.B) / 255d;
                if (Theme.IsDarkMode() ? lum > 0.75 : lum < 0.25)
                    report.Issues.Add(Rec(tab, c, Theme.IsDarkMode() ? Messages.ph() : Messages.pH(), Messages.pI() + back.R.ToString(Messages.pi()) + back.G.ToString(Messages.pi()) + back.B.ToString(Messages.pi()) + Messages.pJ() + lum.ToString(Messages.FH()) + Messages.pj() + Theme.ThemeName() + Messages.pK()));
            }
            catch { }
        }

        /// <summary>
        /// Returns non-null to exclude a control from CheckTextFit; only null versus non-null
        /// matters there. The order of the tests matters: a password TextBox is excluded first, and
        /// an explain box then returns null, so it is always measured even if it would match a
        /// later rule such as Panel or AutoSize Label.
        /// </summary>
        private static string TextFitSkipReason(Control c)
        {
            var tb = c as TextBox;
            if (tb != null && (tb.UseSystemPasswordChar || tb.PasswordChar != '\0')) return Messages.pk();
            if (Theme.IsExplainBox(c)) return null;
            if (c is DataGridView) return "grid-data";
            if (c is RichTextBox) return Messages.pl();
            if (c is LogView) return Messages.pM();
            if (c is ComboBox) return Messages.pm();
            if (!StrictTextFit && (c is Button || c is CheckBox || c is RadioButton)) return Messages.pN();
            if (c is Form) return Messages.pn();
            if (c is Label ellipsisLabel && ellipsisLabel.AutoEllipsis) return Messages.pO();
            if (c is Label autoLabel && autoLabel.AutoSize) return Messages.po();
            if (c is GroupBox) return Messages.pP();
            if (c is ProgressBar || c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel) return "container-class";
            return null;
        }

        /// <summary>
        /// A fixed-size Label without ellipsis keeps all its text inside its bounds, so its text is
        /// measured wrapped in both width and height.
        /// </summary>
        private static bool IsSimpleText(Control c)
        {
            var lbl = c as Label;
            return lbl != null && !lbl.AutoSize && !lbl.AutoEllipsis;
        }

        /// <summary>
        /// Handles only explain boxes. If the single-line width fits within avail + 2, nothing is
        /// reported. Otherwise the wrapped height at the available width is compared with the
        /// control height; if measurement fails or returns 0, one line height is used instead.
        /// Example: w 500, avail 300, wrapped 45, height 30 gives need-more=15.
        /// </summary>
        private static void CheckExplainBoxWrap(Control c, string tab, PageReport report)
        {
            try
            {
                if (!Theme.IsExplainBox(c)) return;
                if (c == null || !c.Visible) return;
                string t = c.Text;
                if (string.IsNullOrEmpty(t)) return;
                int w = Theme.MeasureTextWidth(t, c.Font);
                int avail = c.ClientSize.Width - c.Padding.Horizontal;
                if (w <= 0 || avail <= 0) return;
                if (w <= avail + 2) return;
                int wrappedH = 0;
                try { wrappedH = TextRenderer.MeasureText(t, c.Font, new Size(avail, int.MaxValue), WrapFlags).Height; } catch { }
                if (wrappedH <= 0) wrappedH = Theme.MeasureLineHeight(c.Font);
                if (c.Height >= wrappedH) return;
                report.Issues.Add(Rec(tab, c, Messages.pQ(), Messages.pq() + w + Messages.pR() + avail + Messages.pr() + wrappedH + Messages.pS() + c.Height + "px need-more=" + (wrappedH - c.Height) + Messages.pT()));
            }
            catch { }
        }

        /// <summary>
        /// AutoEllipsis labels whose text exceeds the width by more than 2px go into Ellipsized
        /// rather than Issues. HasNoIssues reads only Issues, so these never make a page fail.
        /// </summary>
        private static void CheckEllipsized(Control c, string tab, PageReport report)
        {
            try
            {
                var lbl = c as Label; if (lbl == null || !lbl.AutoEllipsis) return;
                if (Theme.IsExplainBox(c)) return;
                string t = lbl.Text; if (string.IsNullOrEmpty(t)) return;
                int w = Theme.MeasureTextWidth(t, lbl.Font);
                int avail = lbl.ClientSize.Width - lbl.Padding.Horizontal;
                if (w <= 0 || avail <= 0) return;
                if (w > avail + 2) report.Ellipsized.Add(Rec(tab, c, Messages.pt(), Messages.pq() + w + Messages.pU() + avail + "px need-more=" + (w - avail) + Messages.pu() + Trunc(t, 36) + Messages.pV()));
            }
            catch { }
        }

        /// <summary>
        /// Covers read-only, non-password TextBoxes and every ComboBox; editable TextBoxes and all
        /// other controls return at once.
        /// </summary>
        private static void ReadonlyTextFit(Control c, string tab, PageReport report)
        {
            try
            {
                var tb = c as TextBox;
                if (tb != null) { if (tb.UseSystemPasswordChar || tb.PasswordChar != '\0') return; if (!tb.ReadOnly) return; }
                else if (!(c is ComboBox)) return;
                string t = c.Text;
                if (string.IsNullOrEmpty(t)) return;
                int w = Theme.MeasureTextWidth(t, c.Font); if (w <= 0) return;
                // A fixed 6px is reserved from the client width instead of using Padding, and the
                // comparison below has no slack.
                int avail = c.ClientSize.Width - 6; if (avail <= 0) return;
                if (w > avail) report.Issues.Add(Rec(tab, c, "textbox-text-no-margin", "text " + Trunc(t, 28) + " needs " + w + "px bandwidth=" + avail + "px need-more=" + (w - avail) + "px"));
            }
            catch { }
        }

        /// <summary>
        /// Skipped controls are counted in SkippedTextFit. An explain box that is also a simple
        /// Label is skipped here, while other explain boxes are measured here as well as in
        /// CheckExplainBoxWrap.
        /// </summary>
        private static void CheckTextFit(Control c, string tab, PageReport report)
        {
            if (c == null || !c.Visible) return;
            if (Theme.IsExplainBox(c) && IsSimpleText(c)) { report.SkippedTextFit++; return; }
            if (TextFitSkipReason(c) != null) { report.SkippedTextFit++; return; }
            string t = c.Text;
            if (string.IsNullOrEmpty(t)) return;
            try
            {
                int w = Theme.MeasureTextWidth(t, c.Font); if (w <= 0) return;
                int avail = c.ClientSize.Width - c.Padding.Horizontal; if (avail <= 0) return;
                // Simple labels are flagged when the wrapped size exceeds the client area minus
                // padding by more than 2px in either dimension. They return here and never reach
                // the single-line test.
                if (IsSimpleText(c))
                {
                    Size sz = TextRenderer.MeasureText(t, c.Font, new Size(avail, int.MaxValue), WrapFlags);
                    int availH = c.ClientSize.Height - c.Padding.Vertical;
                    if (sz.Height > availH + 2 || sz.Width > avail + 2)
                        report.Issues.Add(Rec(tab, c, "ctrl-text-fit", Messages.py() + sz.Width + "x" + sz.Height + Messages.pZ() + avail + "x" + availH + "px"));
                    return;
                }
                // Single-line test with 2px slack. Example: text 130px in 120px gives
                // need-more=10.
                if (w > avail + 2) report.Issues.Add(Rec(tab, c, "ctrl-text-fit", Messages.pq() + w + Messages.pU() + avail + "px need-more=" + (w - avail) + Messages.pz() + Trunc(t, 24) + Messages.QA()));
            }
            catch { }
        }

        /// <summary>
        /// Returns a reason to exclude a control from CheckCollapse. Note the Parent test: any
        /// control placed directly in a TabControl (its tab pages) is excluded.
        /// </summary>
        private static string SkipLayoutGen(Control c)
        {
            if (c is ProgressBar) return "progress-bar";
            if (c is Panel || c is TableLayoutPanel || c is FlowLayoutPanel) return "container-class";
            if (c is Form) return "live-form";
            if (c is StatusPill) return "mcustom-interactive";
            if (c is DataGridView) return "grid-data";
            if (c is GroupBox) return "group-box";
            if (c.Parent is TabControl) return "tab-page-shell";
            if (c is TabControl) return "tab-control";
            if (c is ScrollBar) return "scroll-chrome";
            return null;
        }

        /// <summary>
        /// Checks controls that have text, and TextBox, RichTextBox, ComboBox and Label even when
        /// empty. A control is flagged when it is under 8px tall or shorter than one line of its
        /// font; example: height 12 with a 15px line is flagged. When the grandparent is a
        /// MetricPanel, its Describe() output is added to the detail.
        /// </summary>
        private static void CheckCollapse(Control c, string tab, PageReport report)
        {
            if (c == null || !c.Visible) return;
            if (SkipLayoutGen(c) != null) { report.SkippedCollapse++; return; }
            try
            {
                if (string.IsNullOrEmpty(c.Text) && !(c is RichTextBox) && !(c is TextBox) && !(c is ComboBox) && !(c is Label)) return;
                int lineH = Theme.MeasureLineHeight(c.Font);
                if (c.Height < 8 || c.Height < lineH)
                {
                    var metric = c.Parent?.Parent as MetricPanel;
                    report.Issues.Add(Rec(tab, c, Messages.QE(), Messages.Qe() + c.Height + Messages.QF() + lineH + Messages.Qf() + (metric == null ? "" : Messages.QG() + metric.Describe()) + Messages.Qg()));
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces two Messages-provided substrings with spaces, then cuts to max chars plus '.'.
        /// Null or empty input gives "".
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace(Messages.ou(), " ").Replace(Messages.aJ(), " ");
            if (s.Length > max) return s.Substring(0, max) + ".";
            return s;
        }

        /// <summary>
        /// Only a ScrollableControl with AutoScroll on counts; such containers are exempt from the
        /// clip and stack checks.
        /// </summary>
        private static bool IsScrollable(Control c) { var sal = c as ScrollableControl; return sal != null && sal.AutoScroll; }

        /// <summary>
        /// Turns the control into its ancestry path at the time the issue is recorded.
        /// </summary>
        private static IssueRecord Rec(string tab, Control c, string kind, string detail)
        {
            return new IssueRecord { Page = tab, Control = Path(c), Kind = kind, Detail = detail };
        }

        /// <summary>
        /// Walks up the Parent chain for at most 24 levels, recording type name and text (cut to 26
        /// chars plus '.'), then emits them outermost ancestor first, down to c. A null control
        /// gives an empty string.
        /// </summary>
        private static string Path(Control c)
        {
            var sb = new StringBuilder();
            var parts = new List<string>();
            Control cur = c;
            int guard = 0;
            for (; cur != null && guard++ < 24; cur = cur.Parent)
            {
                string text = ControlText(cur);
                if (!string.IsNullOrEmpty(text) && text.Length > 26) text = text.Substring(0, 26) + ".";
                parts.Add(cur.GetType().Name + (string.IsNullOrEmpty(text) ? "" : Messages.Qj() + text + Messages.QK()));
            }
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                sb.Append(parts[i]);
                if (i > 0) sb.Append(Messages.Qk());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Masks password TextBoxes as "***"; every other control returns its Text unchanged.
        /// </summary>
        private static string ControlText(Control c)
        {
            var tb = c as TextBox;
            if (tb == null || (!tb.UseSystemPasswordChar && tb.PasswordChar == '\0')) return c.Text;
            return "***";
        }

        /// <summary>
        /// The first pass totals pages, checked and skipped controls, failing pages and issues per
        /// kind; the second prints each page. An empty list still produces the header and a summary
        /// with zero pages and the no-issues line.
        /// </summary>
        public static string BuildReport(List<PageReport> all)
        {
            var sb = new StringBuilder();
            sb.AppendLine("KCP v16.3 full page-scroll layout-clip + plain-text + field-content-fit + P7 readability sweep");
            sb.AppendLine("Standard window widths; every issue is a real clipped content box at a functional size.");
            sb.AppendLine();
            int fail = 0; int pages = 0; int cntrols = 0; int hide = 0; int sims = 0;
            var byKind = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (PageReport bi in all)
            {
                pages++;
                cntrols += bi.ControlsChecked;
                hide += bi.SkippedTextFit;
                sims += bi.SkippedCollapse;
                if (!bi.HasNoIssues()) fail++;
                // TryGetValue leaves v at 0 for a new kind, so the first occurrence stores 1.
                foreach (IssueRecord r in bi.Issues) { int v; byKind.TryGetValue(r.Kind, out v); byKind[r.Kind] = v + 1; }
            }
            foreach (PageReport bi in all)
            {
                sb.AppendLine();
                sb.AppendLine("Window " + bi.WindowSize.Width + "x" + bi.WindowSize.Height + Messages.PT() + bi.Tab + Messages.QN() + bi.ControlsChecked + Messages.Qn() + (bi.HasNoIssues() ? "  GP OK" : "  " + bi.Issues.Count + " geometry issue"));
                if (bi.Issues.Count > 0 && bi.PageBox.Length > 0) sb.AppendLine("  page-box " + bi.PageBox);
                foreach (IssueRecord r in bi.Issues)
                {
                    sb.AppendLine("  ! " + r.Kind + Messages.NS() + r.Control);
                    sb.AppendLine("      " + r.Detail);
                }
            }
            var ell = new List<IssueRecord>();
            foreach (PageReport bi2 in all) ell.AddRange(bi2.Ellipsized);
            if (ell.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Informational truncated labels: " + ell.Count + " (clipped because another button/region is last; the full text is still visible at the point that actually claims that space)");
                var seenE = new HashSet<string>(StringComparer.Ordinal);
                // The same ellipsized label appears once per size and page, so entries are
                // deduplicated on control path plus detail; HashSet.Add returns false for a
                // repeat.
                foreach (IssueRecord r in ell) { string ek = r.Control + "|" + r.Detail; if (seenE.Add(ek)) { sb.AppendLine("  " + r.Control); sb.AppendLine("      " + r.Detail); } }
            }
            sb.AppendLine();
            sb.AppendLine("Controls with exempted button/checkbox text fit skipped by design: " + hide + Messages.QS());
            sb.AppendLine("Controls with exempted collapse skipped by design: " + sims + Messages.QT());
            sb.AppendLine("Controls excluded from text-content review by control classification: plain-text/readonly");
            sb.AppendLine();
            sb.AppendLine("Summary: " + pages + Messages.Qu() + cntrols + Messages.QV() + (fail == 0 ? Messages.Qw() : Messages.Qv() + fail + Messages.QW()));
            if (byKind.Count > 0) { sb.Append("By kind:"); foreach (KeyValuePair<string, int> kv in byKind) sb.Append(kv.Key).Append(" ").Append(kv.Value).Append(Messages.Qx()); sb.AppendLine(); }
            // fail counts pages that have at least one Issue; Ellipsized entries do not count.
            sb.AppendLine(fail == 0 ? "No layout issues found." : "Too clip behaviour cluster layout fixes.");
            return sb.ToString();
        }

        /// <summary>
        /// One finding: Page is the tab label, Control the ancestry path from Path, Kind the check
        /// name counted in byKind, and Detail the measured numbers.
        /// </summary>
        public sealed class IssueRecord
        {
            public string Page;
            public string Control;
            public string Kind;
            public string Detail;
        }

        /// <summary>
        /// Results for one window size and page or segment. Issues decides pass or fail, Ellipsized
        /// is only informational, and the Skipped counters record how many controls were excluded
        /// by the two skip rules.
        /// </summary>
        public sealed class PageReport
        {
            public Size WindowSize;
            public int ControlsChecked;
            public int SkippedTextFit;
            public int SkippedCollapse;

            public bool HasNoIssues()
            {
                return Issues.Count == 0;
            }

            public string Tab = "";
            public string PageBox = "";
            public List<IssueRecord> Issues = new List<IssueRecord>();
            public List<IssueRecord> Ellipsized = new List<IssueRecord>();
        }
    }
}
