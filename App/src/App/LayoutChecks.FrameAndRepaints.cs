/*
 * Runs a group of self-checks against a live MainForm and adds to a failures counter passed by
 * ref, so a caller can total failures across checks. Each check writes one or more result lines to
 * the console. The checks cover custom title bar geometry and hit-testing, and the setup page's
 * control order and summary. They also cover the order-acceptance status and counters kept by
 * panels for list rebuilds, scroll range changes, window style changes and relayouts. Most UI
 * actions are followed by Application.DoEvents, so queued messages are handled before a counter or
 * state is read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeployUi;
using LayoutAudit;
using Licensing;
using LayoutChecker = Licensing.LayoutChecker;
using Messages = Resources.Messages;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Checks the custom title bar geometry, caption button hit-testing, cursor shapes,
    /// DPI bookkeeping, resize edges and the maximize/restore round trip.
    /// </summary>
    private static void CheckWindowGeometry(MainForm form, ref int failures)
    {
        // A missing title bar counts as a single failure and ends the check, since every later
        // step measures against it.
        TitleBar? titleBar = form.CaptionBand();
        if (titleBar == null)
        {
            failures++;
            Console.WriteLine(Messages.aMH());
            return;
        }

        // Problems are collected instead of returning early, so one run reports every breach in a
        // single line and adds at most one to failures.
        List<string> breaches = new List<string>();
        // The form's client area must equal its outer size, so the window has no non-client border
        // of its own.
        if (form.ClientSize.Height != form.Height || form.ClientSize.Width != form.Width)
        {
            breaches.Add(string.Concat(Messages.aMh(), form.ClientSize.Width.ToString(), Messages.dE(), form.ClientSize.Height.ToString(), Messages.aMI(), form.Width.ToString(), Messages.dE(), form.Height.ToString(), Messages.aMi()));
        }
        // The title bar must span the full client width and be exactly as tall as its own
        // TitleHeight.
        if (titleBar.Width != form.ClientSize.Width)
        {
            breaches.Add(string.Concat(Messages.aMJ(), titleBar.Width.ToString(), Messages.aMj(), form.ClientSize.Width.ToString(), Messages.aMK()));
        }
        if (titleBar.Height != titleBar.TitleHeight())
        {
            breaches.Add(string.Concat(Messages.aMk(), titleBar.Height.ToString(), Messages.aML(), titleBar.TitleHeight().ToString()));
        }
        if (titleBar.BackColor != Theme.Surface2())
        {
            breaches.Add(string.Concat(Messages.aMl(), ColorToHex(titleBar.BackColor), Messages.aMM(), ColorToHex(Theme.Surface2())));
        }

        CaptionButton[] captions = new CaptionButton[]
        {
            CaptionButton.Minimize,
            CaptionButton.Maximize,
            CaptionButton.Close
        };
        Rectangle[] regions = new Rectangle[captions.Length];
        // Caption buttons must scale with the title height by 46/40, rounded: a 40-pixel title
        // gives 46, a 60-pixel title gives 69.
        int captionWidth = (int)Math.Round(titleBar.TitleHeight() * 46d / 40d);
        for (int index = 0; index < captions.Length; index++)
        {
            Rectangle region = titleBar.GetButtonBounds(captions[index]);
            regions[index] = region;
            if (region.Width != captionWidth || region.Height != titleBar.TitleHeight())
            {
                breaches.Add(string.Concat(captions[index].ToString(), Messages.aMm(), region.Width.ToString(), Messages.dE(), region.Height.ToString(), Messages.aMN(), captionWidth.ToString(), Messages.dE(), titleBar.TitleHeight().ToString()));
            }
            if (region.Top != 0)
            {
                breaches.Add(string.Concat(captions[index].ToString(), Messages.aMn(), region.Top.ToString(), Messages.bl()));
            }
            // The centre of each button must hit-test back to that same button; a region at Left
            // 100 with Width 46 is probed at x = 123.
            Point midpoint = new Point(region.Left + region.Width / 2, region.Top + region.Height / 2);
            CaptionButton actual = titleBar.HitTest(midpoint);
            if (actual != captions[index])
            {
                breaches.Add(string.Concat(captions[index].ToString(), Messages.aMO(), actual.ToString()));
            }
        }
        // Minimize, maximize and close must sit left to right without overlapping, and close must
        // end flush with the title bar's right edge.
        if (regions[0].Right > regions[1].Left || regions[1].Right > regions[2].Left)
        {
            breaches.Add(Messages.aMo());
        }
        if (regions[2].Right != titleBar.Width)
        {
            breaches.Add(string.Concat(Messages.aMP(), regions[2].Right.ToString(), Messages.aMp(), titleBar.Width.ToString(), Messages.bl()));
        }

        // Cursor probes use the title bar's vertical middle. They sit 2 pixels inside each
        // button's left edge so the point falls within that button, and at x = 30 for a caption
        // spot. Further probes sit at x = 1 and width - 2 for the side edges, and 20 pixels below
        // the caption for the body.
        int captionMid = titleBar.Height / 2;
        string cursorOnCaption = form.CursorNameAt(30, captionMid);
        if (cursorOnCaption != Messages.Sr())
        {
            breaches.Add(string.Concat(Messages.aMQ(), cursorOnCaption, Messages.aMq()));
        }
        string cursorOnMinimize = form.CursorNameAt(regions[0].Left + 2, captionMid);
        if (cursorOnMinimize != Messages.SS())
        {
            breaches.Add(string.Concat(Messages.aMR(), cursorOnMinimize));
        }
        string cursorOnMaximize = form.CursorNameAt(regions[1].Left + 2, captionMid);
        if (cursorOnMaximize != Messages.Ss())
        {
            breaches.Add(string.Concat(Messages.aMr(), cursorOnMaximize, Messages.aMS()));
        }
        string cursorOnClose = form.CursorNameAt(regions[2].Left + 2, captionMid);
        if (cursorOnClose != Messages.ST())
        {
            breaches.Add(string.Concat(Messages.aMs(), cursorOnClose));
        }
        string cursorOnLeftEdge = form.CursorNameAt(1, form.ClientSize.Height / 2);
        if (cursorOnLeftEdge != Messages.St())
        {
            breaches.Add(string.Concat(Messages.aij(), cursorOnLeftEdge, Messages.aMT()));
        }
        string cursorOnRightEdge = form.CursorNameAt(form.ClientSize.Width - 2, form.ClientSize.Height / 2);
        if (cursorOnRightEdge != Messages.SU())
        {
            breaches.Add(string.Concat(Messages.aik(), cursorOnRightEdge));
        }
        string cursorBelowCaption = form.CursorNameAt(30, titleBar.Height + 20);
        if (cursorBelowCaption != Messages.Sx())
        {
            breaches.Add(string.Concat(Messages.aMt(), cursorBelowCaption, Messages.aMU()));
        }

        // The same caption spot is hit-tested at three levels: the title bar, the root layout and
        // the form. Each level must return its own expected code.
        int captionHit = HitTestCode(titleBar, new Point(30, captionMid));
        if (captionHit != -1)
        {
            breaches.Add(string.Concat(Messages.aMu(), captionHit.ToString(), Messages.aMV()));
        }
        int minimizeHit = HitTestCode(titleBar, new Point(regions[0].Left + 2, captionMid));
        if (minimizeHit != 1)
        {
            breaches.Add(string.Concat(Messages.aMv(), minimizeHit.ToString(), Messages.aMW()));
        }
        Control? root = form.RootLayout();
        if (root != null)
        {
            // The root layout is probed at the title bar's Left and Top offsets plus the caption
            // spot, so the point lands on the same place.
            int rootHit = HitTestCode(root, new Point(titleBar.Left + 30, titleBar.Top + captionMid));
            if (rootHit != -1)
            {
                breaches.Add(string.Concat(Messages.aMw(), rootHit.ToString(), Messages.aMX()));
            }
        }
        int formHit = HitTestCode(form, new Point(30, captionMid));
        if (formHit != 2)
        {
            breaches.Add(string.Concat(Messages.aMx(), formHit.ToString(), Messages.aMY()));
        }

        // The theme must have recorded at least one DPI write, and its current DPI must match the
        // form's device DPI.
        if (Theme.CurrentDpiWrites <= 0)
        {
            breaches.Add(Messages.aMy());
        }
        if (Theme.CurrentDpi != Compat.DeviceDpi(form))
        {
            breaches.Add(string.Concat(Messages.aMZ(), Theme.CurrentDpi.ToString(), Messages.aMz(), Compat.DeviceDpi(form).ToString(), Messages.amA()));
        }
        // The expected scaled title height is 40 at 96 DPI and otherwise 40 × DPI / 96, rounded.
        // For example, 120 DPI gives 50, 144 DPI gives 60, and 100 DPI gives 41.67, which rounds
        // to 42.
        int expectedTitleHeight = Compat.DeviceDpi(form) == 96 ? 40 : (int)Math.Round(40 * Compat.DeviceDpi(form) / 96d);
        if (Theme.ScaleForDpi(40) != expectedTitleHeight)
        {
            breaches.Add(string.Concat(Messages.ama(), Compat.DeviceDpi(form).ToString(), Messages.amB()));
        }

        // Any exception from the screen lookup is swallowed so the diagnostic line below still
        // prints, keeping the default message string as the device name.
        string screenName = Messages.IG();
        try
        {
            screenName = Screen.FromControl(form).DeviceName;
        }
        catch
        {
        }
        Console.WriteLine(string.Concat(Messages.amb(), Theme.CurrentDpi.ToString(), Messages.Cb(), Compat.DeviceDpi(form).ToString(), Messages.amC(), Theme.CurrentDpiWrites.ToString(), Messages.Hv(), screenName, Messages.amc(), form.Location.X.ToString(), Messages.BE(), form.Location.Y.ToString()));

        // Three resize probes are used: 3 pixels inside the left edge, 4 inside the right edge
        // (both at mid height), and 4 above the bottom at mid width. Each has its own expected
        // code. The path string returned through the out parameter goes into a failure message and
        // is printed for all three.
        int middleY = form.ClientSize.Height / 2;
        int middleX = form.ClientSize.Width / 2;
        string[] edgeNames = new string[] { Messages.amD(), Messages.amd(), Messages.amE() };
        int[] edgeX = new int[] { 3, form.ClientSize.Width - 4, middleX };
        int[] edgeY = new int[] { middleY, middleY, form.ClientSize.Height - 4 };
        int[] expectedCodes = new int[] { 10, 11, 15 };
        string[] edgePaths = new string[3];
        for (int edge = 0; edge < 3; edge++)
        {
            int code = HitTestWithPath(form, new Point(edgeX[edge], edgeY[edge]), out edgePaths[edge]);
            if (code != expectedCodes[edge])
            {
                breaches.Add(string.Concat(Messages.ame(), edgeNames[edge], Messages.amF(), code.ToString(), Messages.amf(), expectedCodes[edge].ToString(), Messages.amG(), edgePaths[edge], Messages.cd()));
            }
        }
        Console.WriteLine(string.Concat(Messages.amg(), edgePaths[0], Messages.amH(), edgePaths[1], Messages.amh(), edgePaths[2], Messages.cd()));

        // Maximize is invoked through the caption button. A second press must leave the maximized
        // state, and bounds are given time to settle after each press.
        FormWindowState originalState = form.WindowState;
        form.ExecuteCaptionButton(CaptionButton.Maximize);
        WaitForStableBounds(form, 40);
        bool maximized = form.WindowState == FormWindowState.Maximized;
        if (!maximized)
        {
            breaches.Add(string.Concat(Messages.amI(), form.WindowState.ToString()));
        }
        else
        {
            // When maximized, the client rectangle in screen coordinates must equal the monitor's
            // working area exactly. A bottom edge past the working area is also reported on its
            // own, with both values.
            Rectangle workArea = Screen.FromHandle(form.Handle).WorkingArea;
            Rectangle clientOnScreen = form.RectangleToScreen(form.ClientRectangle);
            if (clientOnScreen.Left != workArea.Left || clientOnScreen.Top != workArea.Top || clientOnScreen.Width != workArea.Width || clientOnScreen.Height != workArea.Height)
            {
                breaches.Add(string.Concat(Messages.ami(), clientOnScreen.ToString(), Messages.amJ(), workArea.ToString(), Messages.amj()));
            }
            if (clientOnScreen.Bottom > workArea.Bottom)
            {
                breaches.Add(string.Concat(Messages.amK(), clientOnScreen.Bottom.ToString(), Messages.amk(), workArea.Bottom.ToString(), Messages.bl()));
            }
        }
        form.ExecuteCaptionButton(CaptionButton.Maximize);
        WaitForStableBounds(form, 40);
        if (form.WindowState == FormWindowState.Maximized)
        {
            breaches.Add(Messages.amL());
        }
        // The second maximize press is expected to leave the window Normal, so the starting state
        // is reapplied only when it was something else.
        if (originalState != FormWindowState.Normal)
        {
            form.WindowState = originalState;
            WaitForStableBounds(form, 40);
        }

        // Any number of breaches adds exactly one failure. The result line lists all breaches
        // joined by a separator, or else a single success message.
        if (breaches.Count > 0)
        {
            failures++;
        }
        Console.WriteLine(string.Concat(
            breaches.Count == 0 ? Messages.bi() : Messages.bI(),
            Messages.aml(),
            breaches.Count == 0 ? Messages.amM() : string.Concat(Messages.uf(), string.Join(Messages.IL(), breaches.ToArray()))));
    }

    /// <summary>
    /// Checks the order of the setup page controls, its button states, table layout and summary.
    /// </summary>
    private static void CheckPanelText(MainForm form, ref int failures)
    {
        SetupPanel? setup = form.DeployPage();
        if (setup == null)
        {
            failures++;
            Console.WriteLine(Messages.amm());
            return;
        }

        // The setup section is navigated to and messages are pumped first, so the describe calls
        // read the page after it is shown.
        form.NavigateToSection(Messages.sq(), false);
        Application.DoEvents();

        string pageControls = setup.DescribePageControls();
        // The first two named controls must be adjacent (second index exactly first + 1), the
        // third must directly follow the second, and the fourth may come anywhere later. Indices
        // 2, 3, 4, 7 pass. A missing name gives -1, which fails every comparison it takes part in.
        string[] controlNames = pageControls.Split(',', StringSplitOptions.None);
        int first = Array.IndexOf(controlNames, Messages.amN());
        int second = Array.IndexOf(controlNames, Messages.amn());
        int third = Array.IndexOf(controlNames, Messages.amO());
        int fourth = Array.IndexOf(controlNames, Messages.amo());
        bool orderOk = first >= 0 && second > first && second - first <= 1 && third == second + 1 && fourth > third;

        string buttonState = setup.DescribeButtonState();
        // The numbers after the two labels in the button-state text must give at least three
        // buttons and a primaryCount of exactly 1.
        int buttonCount = ExtractNumberAfter(buttonState, Messages.Cj());
        int primaryCount = ExtractNumberAfter(buttonState, Messages.amP());
        bool buttonsOk = buttonCount >= 3 && primaryCount == 1;

        string tableControls = setup.DescribeMainTableControls();
        // The three table entries are found by ordinal substring search and must appear in first,
        // middle, last order, whatever else sits between them.
        int tableLast = tableControls.IndexOf(Messages.amp(), StringComparison.Ordinal);
        int tableFirst = tableControls.IndexOf(Messages.amQ(), StringComparison.Ordinal);
        int tableMiddle = tableControls.IndexOf(Messages.amq(), StringComparison.Ordinal);
        bool tableOk = tableFirst >= 0 && tableMiddle > tableFirst && tableLast > tableMiddle;

        string summary = setup.SummarizePageControls();
        // The summary must differ from one message string and must not contain another. It is then
        // read as comma-separated name=count entries, and each count must parse and be no greater
        // than 1: "a=1,b=0" passes, while "a=2" or "a=x" fails. Entries without '=' or starting
        // with '=' are skipped.
        bool summaryOk = summary != Messages.amR() && summary.IndexOf(Messages.mJ(), StringComparison.Ordinal) < 0;
        foreach (string entry in summary.Split(',', StringSplitOptions.None))
        {
            int equals = entry.IndexOf('=');
            if (equals > 0)
            {
                if (!int.TryParse(entry.Substring(equals + 1), out int count) || count > 1)
                {
                    summaryOk = false;
                }
            }
        }

        string summaryState = setup.DescribeSummaryState();
        // All four markers must appear somewhere in the summary state text; their order is not
        // checked.
        bool summaryStateOk = summaryState.Contains(Messages.amr())
            && summaryState.Contains(Messages.amS())
            && summaryState.Contains(Messages.ams())
            && summaryState.Contains(Messages.amT());

        bool passed = orderOk && buttonsOk && tableOk && summaryOk && summaryStateOk;
        if (!passed)
        {
            failures++;
        }
        // Every description gathered above is printed after the pass or fail prefix, so a failure
        // can be diagnosed from the console line alone.
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.amt() + pageControls + Messages.NS() + buttonState + Messages.amU() + tableControls + Messages.amu() + summary + Messages.NS() + summaryState + Messages.bl());
    }

    /// <summary>
    /// Checks that the order-acceptance status summary carries the expected flag and no error flag.
    /// </summary>
    private static void CheckStatusFlags(MainForm form, ref int failures)
    {
        // The whole check runs inside a try. Any exception from the panel is logged with its type
        // name and message and counted as one failure instead of ending the run.
        try
        {
            AcceptOrdersPanel? panel = form.RunPanel();
            if (panel == null)
            {
                failures++;
                Console.WriteLine(Messages.amV());
                return;
            }

            string status = panel.BuildStatusSummary();
            // Both flags are found by ordinal substring search. The check passes only if the
            // expected flag is present and the error flag is absent.
            bool hasError = status.IndexOf(Messages.sd(), StringComparison.Ordinal) >= 0;
            bool hasExpected = status.IndexOf(Messages.vS(), StringComparison.Ordinal) >= 0;
            bool passed = !hasError && hasExpected;
            if (!passed)
            {
                failures++;
            }
            Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.amv() + status);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.amW() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Counts how often the channel list is rebuilt by a plain refresh and by toggling every target,
    /// using a temporary accept-orders file that is removed afterwards.
    /// </summary>
    private static void MeasureOrderAcceptance(MainForm form, ref int failures)
    {
        AcceptOrdersPanel? panel = form.RunPanel();
        // A missing panel and a panel without a mirror list fail the same way. When mirror is
        // non-null the panel is non-null too, which is why panel! is used below.
        ChannelListPanel? mirror = panel == null ? null : panel.GetMirror();
        if (mirror == null)
        {
            failures++;
            Console.WriteLine(Messages.amw());
            return;
        }

        // The relay's persist flag and path override are shared static settings. They are captured
        // here and restored in finally even when a step throws.
        bool persistBefore = AtasBridgeRelay.Relay.PersistAcceptOrders;
        string pathBefore = AtasBridgeRelay.Relay.AcceptOrdersPathOverride;
        string? tempPath = null;
        try
        {
            // The temporary file name takes the first 8 characters of a new GUID, so each run gets
            // a newly generated name inside the temp work directory.
            tempPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Messages.amX() + Guid.NewGuid().ToString(Messages.gT()).Substring(0, 8) + Messages.gt());
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = tempPath;
            AtasBridgeRelay.Relay.PersistAcceptOrders = true;
            panel!.SelectAcceptMode(Messages.dz());
            Application.DoEvents();

            // Rebuilds are measured as the change in the mirror's revision number around an
            // action: a revision of 12 before and 12 after a refresh gives 0.
            int lineCount = mirror.GetLineCount();
            int revisionBeforeRefresh = mirror.GetRevision();
            // A plain refresh must cause no rebuild at all.
            panel.RefreshMirror();
            Application.DoEvents();
            int refreshRebuilds = mirror.GetRevision() - revisionBeforeRefresh;

            int revisionBeforeToggle = mirror.GetRevision();
            // Setting accept on every target key may rebuild the list at most once in total.
            // Per-key rebuilds would show up as a count above 1.
            foreach (string key in AtasBridgeRelay.Relay.TargetKeys)
            {
                panel.SetAcceptOrders(key, true);
            }
            Application.DoEvents();
            int toggleRebuilds = mirror.GetRevision() - revisionBeforeToggle;
            int lineCountAfter = mirror.GetLineCount();
            string state = panel.DescribeState2();

            bool refreshOk = refreshRebuilds == 0;
            bool toggleOk = toggleRebuilds <= 1;
            bool stateOk = state.Contains(Messages.amx()) || state.Contains(Messages.amY()) || state.Contains(Messages.amy());
            // The three outcomes are counted separately, so this measurement can add up to three
            // failures, and each gets its own console line.
            if (!refreshOk)
            {
                failures++;
            }
            if (!toggleOk)
            {
                failures++;
            }
            if (!stateOk)
            {
                failures++;
            }
            Console.WriteLine((refreshOk ? Messages.bi() : Messages.bI()) + Messages.amZ() + refreshRebuilds.ToString() + Messages.dM() + lineCount.ToString() + Messages.bl());
            Console.WriteLine((toggleOk ? Messages.bi() : Messages.bI()) + Messages.amz() + toggleRebuilds.ToString() + Messages.aNA() + lineCount.ToString() + Messages.um() + lineCountAfter.ToString() + Messages.bl());
            Console.WriteLine((stateOk ? Messages.bi() : Messages.bI()) + Messages.aNa() + lineCount.ToString() + Messages.um() + lineCountAfter.ToString());
        }
        finally
        {
            // Cleanup restores the override and the persist flag and ignores any error deleting
            // the temporary file, so a delete problem cannot replace the check's own outcome.
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = pathBefore;
            AtasBridgeRelay.Relay.PersistAcceptOrders = persistBefore;
            try
            {
                if (tempPath != null && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Switches the accept mode back and forth at a fixed window size and counts the scroll range
    /// changes, then checks that each mode blocks or accepts orders as expected.
    /// </summary>
    private static void MeasureResizeRepaints(MainForm form, ref int failures)
    {
        AcceptOrdersPanel? panel = form.RunPanel();
        if (panel == null)
        {
            failures++;
            Console.WriteLine(Messages.aNB());
            return;
        }

        // The first section is shown before the search, because a control's Visible reads false
        // while any parent is hidden.
        form.ShowSection(0);
        Application.DoEvents();
        Size originalClientSize = form.ClientSize;
        // The outer window is sized to the DPI-scaled 1109 × 720 by subtracting the frame
        // difference from each dimension. With a zero frame difference, the client size equals the
        // scaled values.
        form.ClientSize = new Size(
            Theme.ScaleForDpi(1109) - (form.Width - form.ClientSize.Width),
            Theme.ScaleForDpi(720) - (form.Height - form.ClientSize.Height));
        Application.DoEvents();

        ScrollBarHidingPanel? scrollPanel = FindVisibleToolbarItem(form, 0);
        if (scrollPanel == null)
        {
            failures++;
            Console.WriteLine(Messages.aNb());
            return;
        }

        bool persistBefore = AtasBridgeRelay.Relay.PersistAcceptOrders;
        string pathBefore = AtasBridgeRelay.Relay.AcceptOrdersPathOverride;
        string? tempPath = null;
        StringBuilder perMode = new StringBuilder();
        int maxRangeChanges = 0;
        try
        {
            tempPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Messages.aNC() + Guid.NewGuid().ToString(Messages.gT()).Substring(0, 8) + Messages.gt());
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = tempPath;
            AtasBridgeRelay.Relay.PersistAcceptOrders = true;
            // The two modes are alternated twice. Tracking is reset before each switch so every
            // count covers only that one switch, and only the largest count is judged.
            foreach (string mode in new string[] { Messages.dz(), Messages.ED(), Messages.dz(), Messages.ED() })
            {
                scrollPanel.ResetRangeTracking();
                panel.SelectAcceptMode(mode);
                Application.DoEvents();
                int rangeChanges = scrollPanel.GetRangeChangeCount();
                if (rangeChanges > maxRangeChanges)
                {
                    maxRangeChanges = rangeChanges;
                }
                // perMode collects space-separated mode=count entries, and the trailing space is
                // trimmed before printing.
                perMode.Append(mode).Append('=').Append(rangeChanges).Append(' ');
            }
        }
        finally
        {
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = pathBefore;
            AtasBridgeRelay.Relay.PersistAcceptOrders = persistBefore;
            try
            {
                if (tempPath != null && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
            }
            // Restoring the client size is wrapped on its own so it cannot throw out of the
            // finally block.
            try
            {
                form.ClientSize = originalClientSize;
                Application.DoEvents();
            }
            catch
            {
            }
        }

        // A single mode switch may change the scroll range at most once.
        bool rangeOk = maxRangeChanges <= 1;
        if (!rangeOk)
        {
            failures++;
        }
        Console.WriteLine((rangeOk ? Messages.bi() : Messages.bI()) + Messages.aNc() + maxRangeChanges.ToString() + Messages.aND() + perMode.ToString().Trim() + Messages.bl());

        try
        {
            // This part runs after the relay's earlier path and persist flag are back in place.
            // Within it, the first mode must make TryShouldAccept false and the second must make
            // it true.
            panel.ReloadAcceptOrders();
            Application.DoEvents();
            string state = panel.DescribeState2();
            bool stateOk = state.Contains(Messages.aNd()) && state.Contains(Messages.aNE());
            panel.SelectAcceptMode(Messages.dz());
            Application.DoEvents();
            bool firstModeBlocks = !panel.TryShouldAccept();
            panel.SelectAcceptMode(Messages.ED());
            Application.DoEvents();
            bool secondModeAccepts = panel.TryShouldAccept();
            // The panel is left in the first mode after the probe.
            panel.SelectAcceptMode(Messages.dz());
            Application.DoEvents();
            if (!stateOk || !firstModeBlocks || !secondModeAccepts)
            {
                failures++;
            }
            Console.WriteLine((stateOk && firstModeBlocks && secondModeAccepts ? Messages.bi() : Messages.bI()) + Messages.aNe() + firstModeBlocks.ToString() + Messages.aNF() + secondModeAccepts.ToString() + Messages.aNf() + stateOk.ToString() + Messages.aNG() + state);
        }
        catch (Exception ex)
        {
            failures++;
            Console.WriteLine(Messages.aNg() + ex.GetType().Name + Messages.ad() + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first visible ScrollBarHidingPanel among a section host's descendants, or null
    /// when the host is missing or none is visible. The section must already be shown for Visible
    /// to be true.
    /// </summary>
    private static ScrollBarHidingPanel? FindVisibleToolbarItem(MainForm form, int section)
    {
        Control? host = form.GetSectionHost(section);
        if (host == null)
        {
            return null;
        }
        foreach (Control control in LayoutChecker.GetDescendants(host))
        {
            if (control is ScrollBarHidingPanel panel && panel.Visible)
            {
                return panel;
            }
        }
        return null;
    }

    /// <summary>
    /// Switches away from and back to every page that hosts scroll panels and counts the window
    /// style changes this causes; any change is a failure.
    /// </summary>
    private static void CountToolbarRepaints(MainForm form, ref int failures)
    {
        // Style changes are summed over all pages. perPage labels pages 1-based, so the page at
        // index 2 is written with 3=count.
        int totalStyleChanges = 0;
        StringBuilder perPage = new StringBuilder();
        for (int page = 0; page < form.PageCount(); page++)
        {
            Control? host = form.GetSectionHost(page);
            if (host == null)
            {
                continue;
            }

            // Panels are collected by their visibility after the page is shown. Pages with no
            // visible panels are skipped entirely.
            form.ShowSection(page);
            Application.DoEvents();
            List<ScrollBarHidingPanel> panels = new List<ScrollBarHidingPanel>();
            foreach (Control control in LayoutChecker.GetDescendants(host))
            {
                if (control is ScrollBarHidingPanel panel && panel.Visible)
                {
                    panels.Add(panel);
                }
            }
            if (panels.Count == 0)
            {
                continue;
            }

            // Counters are reset only after the panels are found, so only the switching below is
            // counted.
            foreach (ScrollBarHidingPanel panel in panels)
            {
                panel.ResetStyleCounter();
            }
            // The page is shown again while already current, then another page (1 for page 0,
            // otherwise 0), then this page again. This covers both a repeated show and a full
            // round trip.
            form.ShowSection(page);
            Application.DoEvents();
            form.ShowSection(page == 0 ? 1 : 0);
            Application.DoEvents();
            form.ShowSection(page);
            Application.DoEvents();

            int pageStyleChanges = 0;
            foreach (ScrollBarHidingPanel panel in panels)
            {
                pageStyleChanges += panel.GetStyleChangeCount();
            }
            totalStyleChanges += pageStyleChanges;
            perPage.Append(Messages.aiy()).Append(page + 1).Append('=').Append(pageStyleChanges).Append(' ');
        }

        bool passed = totalStyleChanges == 0;
        if (!passed)
        {
            failures++;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aNH() + totalStyleChanges.ToString() + Messages.aNh() + perPage.ToString().Trim() + Messages.bl());
    }

    /// <summary>
    /// Checks that holding and releasing the setup page layout triggers at most one relayout.
    /// </summary>
    private static void CheckFocusReturn(MainForm form, ref int failures)
    {
        SetupPanel? setup = form.DeployPage();
        if (setup == null)
        {
            failures++;
            Console.WriteLine(Messages.aNI());
            return;
        }

        // Section 3 is shown and messages are pumped six times with 30 ms sleeps, about 180 ms, so
        // pending layout settles before the counter is reset.
        form.ShowSection(3);
        for (int pump = 0; pump < 6; pump++)
        {
            Application.DoEvents();
            Thread.Sleep(30);
        }
        // The first call passes true with a reason and the second passes false with null. The
        // counter covers both calls, and the reset keeps earlier work out of the count.
        setup.ResetRelayoutCount();
        setup.RelayoutWithReason(true, Messages.aNi());
        Application.DoEvents();
        setup.RelayoutWithReason(false, null);
        Application.DoEvents();

        int relayouts = setup.GetRelayoutCount();
        bool passed = relayouts <= 1;
        if (!passed)
        {
            failures++;
        }
        Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.aNJ() + relayouts.ToString());
    }
}
