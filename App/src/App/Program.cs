/*
 * Runs a series of layout self-checks against the application's Windows Forms UI. Each check
 * builds a form or moves to a page, and pumps the message loop with Application.DoEvents so that
 * layout and painting happen. It then measures controls and compares them with fixed pixel or
 * count thresholds. Every check takes a shared failure counter by ref and adds to it once for each
 * condition that fails. It prints a pass or fail line built from Resources.Messages strings. Most
 * checks catch their own exceptions, count them as a failure and report them, so the remaining
 * checks still run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Licensing;

namespace App
{
    internal static partial class LayoutChecks
    {
        /// <summary>
        /// Opens the three forms from the factory array one at a time and gives each up to four
        /// separate verdicts: control count and client size, width against a DPI-scaled target,
        /// text overflow, and offscreen controls. One form can therefore add several failures. An
        /// exception adds one more failure and moves on to the next factory.
        /// </summary>
        private static void CheckFormSizing(ref int failures)
        {
            // Target client widths are keyed by form title and looked up through form.Text. A form
            // whose title is not a key skips only the width verdict. This initializer uses Add, so
            // two equal keys would throw here, before the try block and before any form opens.
            var expectedWidths = new Dictionary<string, int>
            {
                { Resources.Messages.QZ(), 620 },
                { Resources.Messages.sU(), 620 },
                { Resources.Messages.aHh(), 470 }
            };
            foreach (var factory in new Func<string, Form>[]
            {
                EventHandlerCache.Instance.CreateHelpForm,
                EventHandlerCache.Instance.CreateTrialForm,
                EventHandlerCache.Instance.CreateOptionsForm
            })
            {
                // Set before the factory runs so that the catch block has a title to print even if
                // the factory or the property setup throws.
                var title = Resources.Messages.c();
                try
                {
                    using var form = factory(Resources.Messages.c());
                    // The title is captured before anything else can throw. The form is placed
                    // manually, so it is positioned before it is ever shown.
                    title = form.Text; form.StartPosition = FormStartPosition.Manual; form.Location = GetStartupLocation(20, 20);
                    form.ShowInTaskbar = false;
                    // Forces the handle and child controls to be created so that CountControls and
                    // ClientSize reflect the built layout without showing the form yet.
                    form.CreateControl();
                    var controlCount = CountControls(form);
                    // All three bounds are strict. For example, 12 controls at 300x200 passes,
                    // while exactly 10 controls or a width of exactly 200 fails.
                    var sized = controlCount > 10 && form.ClientSize.Width > 200 && form.ClientSize.Height > 150;
                    if (!sized) failures++;
                    if (expectedWidths.TryGetValue(form.Text ?? Resources.Messages.c(), out var expected))
                    {
                        // The stored width is design-time pixels and must be scaled to the current
                        // DPI before comparing. If ScaleForDpi turns 620 into 775, any client
                        // width from 773 to 777 passes.
                        var scaled = Theme.ScaleForDpi(expected);
                        var widthOk = Math.Abs(form.ClientSize.Width - scaled) <= 2;
                        if (!widthOk) failures++;
                        Console.WriteLine((widthOk?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aHI()+form.Text+Resources.Messages.aHi() + form.ClientSize.Width + Resources.Messages.aHJ() + expected + Resources.Messages.aHj() + scaled + Resources.Messages.aHK() + Theme.CurrentDpi + Resources.Messages.bl());
                    }
                    Console.WriteLine((sized?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aHI()+title+Resources.Messages.aHk()+controlCount + Resources.Messages.aHL() + form.ClientSize.Width + Resources.Messages.Pr() + form.ClientSize.Height);
                    var overflow = new List<string>(); var overflowChecked = 0;
                    // The form must be shown and the queue pumped before overflow is measured,
                    // because hidden forms have not laid out or painted. A failure while showing
                    // is recorded as an overflow entry instead of abandoning the remaining checks
                    // for this form.
                    try { form.Show(); Application.DoEvents(); CollectTextOverflow(form, Resources.Messages.aHI()+title+Resources.Messages.abt(), overflow, ref overflowChecked); }
                    catch (Exception ex) { overflow.Add(Resources.Messages.aHl() + ex.GetType().Name); }
                    var overflowOk = overflow.Count == 0; if (!overflowOk) failures++;
                    Console.WriteLine((overflowOk?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aHI()+title+Resources.Messages.aHM()+overflowChecked+Resources.Messages.aHm()
                        + (overflowOk?Resources.Messages.c():Resources.Messages.aHN()+overflow.Count+Resources.Messages.aHn()));
                    // Only the first ten offenders are printed, but the count in the summary line
                    // above includes all of them.
                    for (var i=0;i<overflow.Count && i<10;i++) Console.WriteLine(Resources.Messages.aGu()+overflow[i]);

                    var offscreen = new List<string>(); var offscreenChecked = 0;
                    // Runs after the form was shown in the overflow step, so control bounds are
                    // post-layout.
                    CollectOffscreenControls(form, Resources.Messages.aHI()+title+Resources.Messages.abt(), offscreen, ref offscreenChecked);
                    var offscreenOk = offscreen.Count == 0; if (!offscreenOk) failures++;
                    Console.WriteLine((offscreenOk?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aHI()+title+Resources.Messages.aHO()+offscreenChecked+Resources.Messages.Lj()
                        + (offscreenOk?Resources.Messages.c():Resources.Messages.aHo()+offscreen.Count+Resources.Messages.aHn()));
                    for (var i = 0; i < offscreen.Count && i < 10; i++) Console.WriteLine(Resources.Messages.aGu()+offscreen[i]);
                }
                catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aHP()+title+Resources.Messages.aHp()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
            }
        }

        /// <summary>
        /// Shows a settings form and checks each page in turn. A page fails if any control's extent
        /// reaches past the page's client width, or overhangs it, by more than 6 px. For example,
        /// with a client width of 400, a widest extent of 406 and an overhang of 6 pass, while 407
        /// or an overhang of 7 fails.
        /// </summary>
        private static void CheckControlWidths(ref int failures)
        {
            try
            {
                using var settings = new SettingsForm(null);
                settings.Show(); Application.DoEvents();
                var pageCount = settings.PageCount();
                // Zero pages counts as a single failure. The using declaration still disposes the
                // form on this early return.
                if (pageCount <= 0) { failures++; Console.WriteLine(Resources.Messages.aHU()); return; }
                for (var i = 0; i < pageCount; i++)
                {
                    // Selecting the page and pumping messages before GetPage ensures the page is
                    // visible and laid out when it is measured.
                    settings.SelectPage(i);
                    Application.DoEvents();
                    var page = settings.GetPage(i);
                    // A missing page counts as one failure and the loop carries on with the next
                    // index instead of stopping.
                    if (page == null) { failures++; Console.WriteLine(Resources.Messages.aHu()+(i+1)+Resources.Messages.aHV()); continue; }
                    // Both extents start at 0 with null controls, and MeasureExtents updates them
                    // through ref as it walks the page's controls.
                    var clientWidth = page.ClientSize.Width; var (widest, overhang, widestControl, overhangControl) = (0, 0, (Control)null, (Control)null);
                    MeasureExtents(page, page, clientWidth, ref widest, ref widestControl, ref overhang, ref overhangControl);
                    var ok = widest <= clientWidth + 6 && overhang <= 6;
                    if (!ok) failures++;
                    Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI())
                        + Resources.Messages.aHv()+ settings.GetPageNavTitle(i) + Resources.Messages.aHW()+widest + Resources.Messages.aHw() + clientWidth + Resources.Messages.aHX() + overhang + Resources.Messages.PZ()
                        + (ok?Resources.Messages.c():Resources.Messages.aHx()+DescribeControl(widestControl)+Resources.Messages.aHY()+DescribeControl(overhangControl)));
                }
                // Reached only when no exception occurred. Otherwise the using declaration
                // disposes the form.
                settings.Close();
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aHy() + ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Moves the main form to the page holding the deploy panel and takes a single
        /// CapturePanelState snapshot. Seven independent verdicts are judged from that snapshot:
        /// counts, pill look, button texts, password masking, funds text, status text and button
        /// enablement. Two more come from running the connection test and the self test, so one
        /// call can add up to nine failures. The finally block passes the value read from
        /// IsParametersDialogOpen to SetLayoutHold; that value is false if the read was never
        /// reached.
        /// </summary>
        private static void CheckPanelFields(MainForm mainForm, ref int failures)
        {
            var saved = false;
            try
            {
                var panel = mainForm.DeployPage();
                if (panel == null) { failures++; Console.WriteLine(Resources.Messages.aHZ()); return; }
                // Navigates to the first section whose title contains the message string, then
                // stops. If no title matches, nothing is navigated here.
                for (var i = 0; i < mainForm.PageCount(); i++)
                    if (mainForm.GetSectionTitle(i).IndexOf(Resources.Messages.aHz(), StringComparison.Ordinal) >= 0) { mainForm.NavigateToIndex(i, false); Application.DoEvents(); break; }
                mainForm.NavigateToSection(Resources.Messages.sq(), false); Application.DoEvents();
                // Single throws when there is no named control or more than one. The catch below
                // turns that into one failure and skips every later verdict.
                LayoutChecker.GetDescendants(mainForm).Single(EventHandlerCache.Instance.IsNamedControl);
                saved = panel.IsParametersDialogOpen();
                var h = panel.CapturePanelState();
                // All four counts must match exactly: 5 fields, 6 inputs, 2 sub-id items and 2
                // buttons.
                var ok = h.FieldCount == 5 && h.InputCount == 6
                    && h.SubIdItems == 2 && h.ButtonCount == 2;
                if (!ok) failures++;
                Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahA()+h.FieldCount+Resources.Messages.aha()+h.InputCount+Resources.Messages.ahB()+h.SubIdItems+Resources.Messages.ahb()+h.ButtonCount+Resources.Messages.ahC());
                // Colors are compared through ToArgb because Color equality also compares names,
                // and a named color would not equal an identical ARGB value. An empty back color
                // also counts as a pass.
                var noCobrand = h.PillBack.IsEmpty || h.PillPainted.ToArgb() == h.PillBack.ToArgb();
                // The pill must be soft, must have non-empty text, and that text must differ from
                // one specific message string.
                var pillOk = h.PillSoft && h.PillText.Length > 0 && h.PillText != Resources.Messages.fL() && noCobrand;
                if (!pillOk) failures++;
                Console.WriteLine((pillOk?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahc()+h.PillText+Resources.Messages.ahD()+h.PillSoft+Resources.Messages.ahd()+ColorToHex(h.PillBack)
                    + Resources.Messages.ahE()+ColorToHex(h.PillPainted)+(noCobrand? Resources.Messages.c():Resources.Messages.ahe()));
                var buttonOk = h.ButtonTexts == Resources.Messages.ahF();
                if (!buttonOk) failures++;
                Console.WriteLine((buttonOk?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahf()+h.ButtonTexts);
                // The password box must be masked and must also hold no text at all.
                var pwOk = h.PasswordMasked && h.PasswordText.Length == 0;
                if (!pwOk) failures++;
                Console.WriteLine((pwOk?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.ahG()+h.PasswordMasked
                    +Resources.Messages.ahg()+ h.PasswordText.Length+Resources.Messages.ahH());
                var noDigits = true;
                // Only ASCII digits '0' to '9' clear the flag. Other numeric characters are not
                // checked.
                foreach (var ch in h.FundsText) if (ch >= '0' && ch <= '9') noDigits = false;
                // The equality test alone fixes the text. The contains test and the digit test
                // then hold for it, or fail together with it.
                var fundsOk = h.FundsText == Resources.Messages.ahh()
                    && h.FundsText.IndexOf(Resources.Messages.ahI(), StringComparison.Ordinal) >= 0
                    && noDigits;
                if (!fundsOk) failures++;
                Console.WriteLine((fundsOk?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahi()+ h.FundsText);
                // Either of two message substrings is enough, using an ordinal, case-sensitive
                // match.
                var statusOk = h.StatusText.IndexOf(Resources.Messages.sd(), StringComparison.Ordinal) >= 0
                    || h.StatusText.IndexOf(Resources.Messages.ahJ(), StringComparison.Ordinal) >= 0;
                if (!statusOk) failures++;
                Console.WriteLine((statusOk?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahj()+ h.StatusText);
                // Start must be enabled only when an adapter is present and nothing is running,
                // Stop only while running, and Test whenever an adapter is present. For example,
                // with an adapter present and running, the expected states are Start false, Stop
                // true and Test true.
                var btnOk = h.StartEnabled == (h.AdapterPresent && !h.Running)
                    && h.StopEnabled == h.Running
                    && h.TestEnabled == h.AdapterPresent;
                if (!btnOk) failures++;
                Console.WriteLine((btnOk?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahK()+h.AdapterPresent+Resources.Messages.ahk()+h.Running+Resources.Messages.ahL()
                    +h.StartEnabled+Resources.Messages.ahl()+h.StopEnabled+Resources.Messages.ahM()+h.TestEnabled+Resources.Messages.bl());
                var noWrap = panel.RunConnectionTest();
                if (!noWrap) failures++;
                Console.WriteLine((noWrap?Resources.Messages.bi():Resources.Messages.bI())+Resources.Messages.ahm());
                // A null self-test result passes. A non-null result passes only if it starts with
                // the message prefix, and its text after the first five characters is then
                // printed.
                var sc = panel.RunSelfTest();
                var started = sc != null && sc.StartsWith(Resources.Messages.ahN(), StringComparison.Ordinal);
                var scOk = sc == null || started;
                if (!scOk) failures++;
                Console.WriteLine((scOk?Resources.Messages.bi():Resources.Messages.bI())
                    +Resources.Messages.ahn()+(started?Resources.Messages.ahO()+sc.Substring(5).Trim()+Resources.Messages.bl():sc==null?Resources.Messages.c():Resources.Messages.Zg()+sc));
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aho()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
            finally { if (mainForm.DeployPage() != null) mainForm.DeployPage().SetLayoutHold(saved); }
        }

        /// <summary>
        /// Types a test value into the notification address box and clicks the test button. It
        /// expects the status label to start with a message prefix. The box's original text is
        /// restored in the inner finally block even if the click throws.
        /// </summary>
        private static void CheckButtonTextUpdate(ref int failures)
        {
            try
            {
                using var settings = new SettingsForm(null);
                settings.CreateControl();
                settings.Show(); Application.DoEvents();
                var addrBox = settings.NotifyUrlBox;
                var execBtn = settings.NotifyTestButton;
                var statusLabel = settings.NotifyTestState;
                // Any of the three controls missing counts as one failure, and the check stops
                // before changing any text.
                if (addrBox == null || execBtn == null || statusLabel == null) { failures++; Console.WriteLine(Resources.Messages.ahP()); return; }
                var original = addrBox.Text;
                try
                {
                    addrBox.Text = Resources.Messages.ahp();
                    execBtn.PerformClick();
                    Application.DoEvents();
                    var got = statusLabel.Text ?? Resources.Messages.c();
                    var ok = got.Length > 0 && got.StartsWith(Resources.Messages.ahQ(), StringComparison.Ordinal);
                    if (!ok) failures++;
                    Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.ahq() + got + Resources.Messages.cd());
                }
                finally { addrBox.Text = original; }
                settings.Close();
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.ahR() + ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Gathers every themed flat button on the main form and counts two kinds of sizing
        /// problem. A clipped button is a fixed-size visible button whose single-line, unpadded
        /// text is wider than its client area. A cramped button is a visible button more than 1 px
        /// narrower than its preferred size. The check also fails when no buttons are found.
        /// </summary>
        private static void CheckTextOverflow(MainForm mainForm, ref int failures)
        {
            try
            {
                var buttons = new List<Theme.FlatButton>();
                CollectTypedControls(mainForm, buttons);
                var clipped = 0; var cramped = 0;
                var firstCramped = Resources.Messages.c();
                foreach (var button in buttons)
                {
                    if (!button.AutoSize && button.Visible
                        && TextRenderer.MeasureText(button.Text, button.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width > button.ClientSize.Width)
                        clipped++;
                    // For example, a width of 99 with a preferred width of 101 gives 100 < 101,
                    // which is cramped. A width of 100 gives 101 < 101, which is not cramped.
                    if (button.Visible && button.Width + 1 < button.PreferredSize.Width)
                    {
                        cramped++;
                        if (firstCramped.Length == 0) firstCramped = button.Text;
                    }
                }
                var ok = buttons.Count > 0 && clipped == 0 && cramped == 0;
                if (!ok) failures++;
                Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.ahr() + buttons.Count + Resources.Messages.ahS() + clipped + Resources.Messages.ahs() + cramped
                    + (cramped > 0 ? Resources.Messages.ahT() + firstCramped + Resources.Messages.abt() : Resources.Messages.c()) + Resources.Messages.bl());
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aht()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Computes the expected minimum size by clamping MinimumClientSize to the largest working
        /// area. The form's MinimumSize must equal that value and fit within the working area. The
        /// DPI-scaled 1024x620 design size is not part of the verdict; it only chooses which of two
        /// message fragments is printed.
        /// </summary>
        private static void CheckMinimumSize(MainForm mainForm, ref int failures)
        {
            try
            {
                var designWidth = Theme.ScaleForDpi(1024);
                var designHeight = Theme.ScaleForDpi(620);
                var workArea = MainForm.LargestWorkingArea();
                var expected = MainForm.ClampSize(MainForm.MinimumClientSize(), workArea.Size);
                var ok = mainForm.MinimumSize == expected && mainForm.MinimumSize.Width <= workArea.Width
                    && mainForm.MinimumSize.Height <= workArea.Height;
                if (!ok) failures++;
                Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.ahU()
                    + mainForm.MinimumSize.Width + Resources.Messages.Pr() + mainForm.MinimumSize.Height
                    + Resources.Messages.ahu() + designWidth + Resources.Messages.Pr() + designHeight
                    + Resources.Messages.ahV() + workArea.Width + Resources.Messages.Pr() + workArea.Height
                    + Resources.Messages.aHj() + expected.Width + Resources.Messages.Pr() + expected.Height
                    + Resources.Messages.aHK() + Theme.CurrentDpi
                    + (expected.Width == designWidth && expected.Height == designHeight ? Resources.Messages.ahW() : Resources.Messages.ahv())
                    + Resources.Messages.ahw() + mainForm.Width + Resources.Messages.Pr() + mainForm.Height);
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.ahX()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Finds the segment bar on the logs page and sorts its buttons into tab buttons and one
        /// bundle button. It then measures two things: the gap between the rightmost tab's right
        /// edge and the bundle button's left edge, and the trailing space from the bundle button's
        /// right edge to the bar's client width.
        /// </summary>
        private static void CheckTabBundleLayout(MainForm mainForm, ref int failures)
        {
            try
            {
                mainForm.NavigateToSection(Resources.Messages.sr(), false); Application.DoEvents();
                BundleState state;
                Control f = mainForm.LogsPage()==null?null:mainForm.LogsPage().GetSegmentBar();
                if (f == null) { failures++; Console.WriteLine(Resources.Messages.ahx()); return; }
                // BundleState is a struct, so every field must be assigned before the local can be
                // passed by ref.
                state.tabs = 0;
                state.light = 0;
                state.bundleKind = Resources.Messages.ahY();
                state.bundleBtn = null;
                state.tabBtns = new List<Button>();
                CollectBundleButtons(f, ref state);
                // Stays at -1 when there is no bundle button, and a tGap of -1 then fails the tGap
                // >= 0 condition.
                var gap = -1; var tGap = -1;
                if (state.bundleBtn != null)
                {
                    // Positions are taken as screen-coordinate differences from the bar's origin,
                    // so buttons nested inside intermediate containers are still measured relative
                    // to the bar. For example, a bar at screen x 100 with a client width of 800,
                    // tabs ending at 300 and a 120 px bundle button at 770 gives gap 470 and tGap
                    // 10.
                    var panel = f.PointToScreen(Point.Empty);
                    var readL = state.bundleBtn.PointToScreen(Point.Empty).X - panel.X;
                    var readR = readL + state.bundleBtn.Width;
                    var titleR = 0;
                    foreach (var t in state.tabBtns) { var r = t.PointToScreen(Point.Empty).X - panel.X + t.Width; if (r > titleR) titleR = r; }
                    gap = readL - titleR;
                    tGap = f.ClientSize.Width - readR;
                }
                var gapMin = Theme.ScaleForDpi(60);
                var pillMax = Theme.ScaleForDpi(24);
                var ok = state.tabs == 2 && state.light >= 1
                    && state.bundleKind == Resources.Messages.ahy() && gap >= gapMin && tGap >= 0 && tGap <= pillMax;
                if (!ok) failures++;
                Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI())
                    + Resources.Messages.ahZ()+state.tabs+Resources.Messages.ahz()+state.light+Resources.Messages.aIA()+state.bundleKind
                    +Resources.Messages.aIa()+gap+Resources.Messages.agO()+gapMin+Resources.Messages.aIB()+tGap+Resources.Messages.aIb() + pillMax + Resources.Messages.bl());
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aIC()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Has two parts. First, each palette pair's foreground is passed through EnsureContrast
        /// and must reach a contrast ratio of at least 3 against its background. Second, painted
        /// buttons are audited on every section and every slot of each section. The palette result
        /// and the painted-button audit are reported together as one verdict.
        /// </summary>
        private static void CheckColorContrast(MainForm mainForm, ref int failures)
        {
            var paletteOk = true;
            foreach (var (back, fore) in new[]
            {
                (Theme.Background(), Theme.Text2()),
                (Theme.Surface2(), Theme.Text2()),
                (Theme.Accent2(), Theme.OnAccent2()),
                (Theme.AccentSoft2(), Theme.Accent2())
            })
                if (Theme.ContrastRatio(Theme.FlatButton.EnsureContrast(back, fore), back) < 3d) paletteOk = false;

            PaintAudit audit;
            audit.seen = 0;
            audit.painted = 0;
            audit.dSolidPrimary = -1;
            audit.dFaintOther = -1;
            audit.BadItems = new List<string>();
            try
            {
                for (var page = 0; page < mainForm.PageCount(); page++)
                {
                    mainForm.ShowSection(page);
                    Application.DoEvents();
                    var host = mainForm.GetSectionHost(page);
                    if (host == null) continue;
                    var slot = FindHostSlot(host);
                    // Runs once when the host has no slot control. When there is a slot control,
                    // it runs at least once even if SlotCount returns 0, in which case slot 0 is
                    // shown and the host is the fallback target.
                    for (int count = slot == null ? 1 : Math.Max(1, slot.SlotCount()), index = 0; index < count; index++)
                    {
                        if (slot != null) { slot.ShowSlot(index); Application.DoEvents(); }
                        // A null slot control falls back to auditing the whole host.
                        var target = slot != null ? slot.GetSlotControl(index) ?? host : host;
                        var source = slot==null?Resources.Messages.c():Resources.Messages.aID() + (index + 1);
                        AuditPaintedButtons(target, Resources.Messages.aDO() + (page + 1) + Resources.Messages.aIc() + source, ref audit);
                    }
                    // Reselects the first slot so that later checks begin each section from the
                    // same slot.
                    if (slot != null) { slot.SelectSlot(0); Application.DoEvents(); }
                }
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aId() + ex.GetType().Name + Resources.Messages.ad() + ex.Message); return; }

            // The distance rule applies only when both distances were recorded. For example, solid
            // 30 against faint 15 needs 30 ≥ 24 and passes, while solid 20 against faint 15 fails,
            // and so does any solid value under 18.
            var dOk = audit.dSolidPrimary < 0 || audit.dFaintOther < 0 || (audit.dSolidPrimary >= 18 && audit.dSolidPrimary >= audit.dFaintOther * 1.6);
            var ok = paletteOk && audit.BadItems.Count == 0 && dOk;
            if (!ok) failures++;
            Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aIE()+paletteOk+Resources.Messages.aIe()+audit.seen+Resources.Messages.aIF()+audit.painted+Resources.Messages.aIf()
                + dOk + Resources.Messages.aIG() + audit.dSolidPrimary + Resources.Messages.aIg() + audit.dFaintOther
                + Resources.Messages.bl() + (audit.BadItems.Count==0?Resources.Messages.c():Resources.Messages.If()+string.Join(Resources.Messages.IL(), audit.BadItems.ToArray())+Resources.Messages.bl()));
        }

        /// <summary>
        /// Walks every section and slot in the same way as the contrast audit, feeding
        /// AuditFlowRows. It passes only when at least 6 rows were seen and none offended. The
        /// collected facts are printed only when there are offenders. An exception returns after
        /// one failure without printing a summary.
        /// </summary>
        private static void CheckRowLayout(MainForm mainForm, ref int failures)
        {
            FactReport report;
            report.rows = 0;
            report.offenders = new List<string>();
            report.facts = new List<string>();
            try
            {
                for (var page = 0; page < mainForm.PageCount(); page++)
                {
                    mainForm.ShowSection(page);
                    Application.DoEvents();
                    var host = mainForm.GetSectionHost(page);
                    if (host == null) continue;
                    var slot = FindHostSlot(host);
                    for (int count = slot == null ? 1 : Math.Max(1, slot.SlotCount()), index = 0; index < count; index++)
                    {
                        if (slot != null) { slot.ShowSlot(index); Application.DoEvents(); }
                        var source = Resources.Messages.aDO() + (page + 1) + Resources.Messages.aIc() + (slot == null ? Resources.Messages.c() : Resources.Messages.aID() + (index + 1));
                        var target = slot != null ? slot.GetSlotControl(index) ?? host : host;
                        AuditFlowRows(target, source, ref report);
                    }
                    if (slot != null) { slot.SelectSlot(0); Application.DoEvents(); }
                }
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aIH() + ex.GetType().Name + Resources.Messages.ad() + ex.Message); return; }

            var ok = report.rows >= 6 && report.offenders.Count == 0;
            if (!ok) failures++;
            Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aIh() + report.rows + Resources.Messages.aII() + report.offenders.Count + Resources.Messages.Lj()
                + (report.offenders.Count==0?Resources.Messages.c():Resources.Messages.If()+string.Join(Resources.Messages.IL(), report.offenders.ToArray())+Resources.Messages.bl()));
            if (report.offenders.Count > 0)
                Console.WriteLine(Resources.Messages.aIi() + string.Join(Resources.Messages.CK(), report.facts.ToArray()));
        }

        /// <summary>
        /// Uses the same section and slot traversal with AuditFlowLabels. The pass rule is the
        /// same: at least 6 rows and no offenders.
        /// </summary>
        private static void CheckRowSpacing(MainForm mainForm, ref int failures)
        {
            FlowLabelAudit audit;
            audit.rows = 0;
            audit.offenders = new List<string>();
            try
            {
                for (var page = 0; page < mainForm.PageCount(); page++)
                {
                    mainForm.ShowSection(page);
                    Application.DoEvents();
                    var host = mainForm.GetSectionHost(page);
                    if (host == null) continue;
                    var slot = FindHostSlot(host);
                    for (int count = slot == null ? 1 : Math.Max(1, slot.SlotCount()), index = 0; index < count; index++)
                    {
                        if (slot != null) { slot.ShowSlot(index); Application.DoEvents(); }
                        var source = Resources.Messages.aDO() + (page + 1) + Resources.Messages.aIc() + (slot == null ? Resources.Messages.c() : Resources.Messages.aID() + (index + 1));
                        var target = slot != null ? slot.GetSlotControl(index) ?? host : host;
                        AuditFlowLabels(target, source, ref audit);
                    }
                    if (slot != null) { slot.SelectSlot(0); Application.DoEvents(); }
                }
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aIJ() + ex.GetType().Name + Resources.Messages.ad() + ex.Message); return; }

            var ok = audit.rows >= 6 && audit.offenders.Count == 0;
            if (!ok) failures++;
            Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aIj() + audit.rows + Resources.Messages.aIK() + audit.offenders.Count + Resources.Messages.QO()
                + (audit.offenders.Count==0?Resources.Messages.c():Resources.Messages.If()+string.Join(Resources.Messages.IL(), audit.offenders.ToArray())+Resources.Messages.bl()));
        }

        /// <summary>
        /// Collects the heavy buttons on the panel reached through that section. It requires
        /// exactly one heavy button, and the first heavy text must contain the message substring.
        /// Evaluation stops at the Count &gt; 0 test, which keeps index 0 from being read on an
        /// empty list.
        /// </summary>
        private static void CheckHeavyLabels(MainForm mainForm, ref int failures)
        {
            try
            {
                mainForm.NavigateToSection(Resources.Messages.ss(), false); Application.DoEvents();
                HeavyButtonState ki;
                var f = mainForm.RithmicPanel();
                if (f == null) { failures++; Console.WriteLine(Resources.Messages.aIk()); return; }
                ki.heavy = 0; ki.heavyTexts = new List<string>();
                CollectHeavyButtons(f, ref ki);

                var heavyOk = ki.heavyTexts.Count > 0
                    && ki.heavyTexts[0].IndexOf(Resources.Messages.aIL(), StringComparison.Ordinal) >= 0;
                var heavyRunOk = ki.heavy == 1 && heavyOk;
                if (!heavyRunOk) failures++;
                Console.WriteLine((heavyRunOk?Resources.Messages.bi():Resources.Messages.bI()) + Resources.Messages.aIl()
                    +ki.heavy+Resources.Messages.aIM()+heavyOk+Resources.Messages.aAj()
                    +string.Join(Resources.Messages.cl(), ki.heavyTexts.ToArray())+Resources.Messages.cd());
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aIm()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }

        /// <summary>
        /// Returns to the first section and refreshes the layout before building the run-button
        /// report. All three message substrings must appear in the report, matched ordinally and
        /// case-sensitively.
        /// </summary>
        private static void CheckStatusText2(MainForm mainForm, ref int failures)
        {
            try
            {
                mainForm.NavigateToIndex(0, false); Application.DoEvents();
                mainForm.RefreshLayoutSafe(); Application.DoEvents();
                var bodies = mainForm.BuildRunButtonReport();
                var sawInput = bodies.IndexOf(Resources.Messages.aIN(), StringComparison.Ordinal) >= 0;
                var sawFunds = bodies.IndexOf(Resources.Messages.aIn(), StringComparison.Ordinal) >= 0;
                var sawSelect = bodies.IndexOf(Resources.Messages.aIO(), StringComparison.Ordinal) >= 0;
                var ok = sawInput && sawFunds && sawSelect;
                if (!ok) failures++;
                Console.WriteLine((ok?Resources.Messages.bi():Resources.Messages.bI())+Resources.Messages.aIo()
                    +sawInput+Resources.Messages.aIP()+sawFunds+Resources.Messages.aIp()+sawSelect+Resources.Messages.uf() + bodies);
            }
            catch (Exception ex) { failures++; Console.WriteLine(Resources.Messages.aIQ()+ex.GetType().Name+Resources.Messages.ad()+ex.Message); }
        }
    }
}
