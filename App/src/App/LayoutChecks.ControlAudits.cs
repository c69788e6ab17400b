/*
 * Diagnostic checks that drive the main form and audit its control trees, each adding to a shared
 * failure count passed by ref and printing a pass or fail line to the console. Most audits walk
 * the tree recursively and skip hidden subtrees, passing their accumulator by ref so each level
 * updates the caller's variable. The accept-orders check points the relay's static settings at a
 * throwaway file and restores them in a finally block. It then steps a panel through mode
 * switches, reloads and file rewrites, and the result is the AND of many separate flags. The theme
 * check flips the theme and back, and restores cached theme bytes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Licensing;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Builds the text from the ci() prefix followed by the red, green and blue channels, each
    /// formatted with pi(). Alpha is ignored, so two colors that differ only in transparency give
    /// the same string.
    /// </summary>
    internal static string ColorToHex2(Color color)
    {
        return Resources.Messages.ci()
            + color.R.ToString(Resources.Messages.pi())
            + color.G.ToString(Resources.Messages.pi())
            + color.B.ToString(Resources.Messages.pi());
    }

    private static string _startupNotice = Resources.Messages.c();

    /// <summary>
    /// Keys are file paths compared ordinal case-insensitively, so paths that differ only in letter
    /// case share one entry. The accept-orders check removes its temp path's entry when it
    /// finishes.
    /// </summary>
    private static readonly Dictionary<string, DateTime> TempStampBase = new(StringComparer.OrdinalIgnoreCase);

    // ---- DPI -----------------------------------------------------------------

    private sealed class FreezeTracker
    {
        /// <summary>
        /// Holds counters filled in by the code that uses the tracker. Frames keeps each recorded
        /// frame time so MaxFrame can report the worst one.
        /// </summary>
        public int Relayouts;
        public readonly List<long> Frames = new();
        public int FreezeCount;
        public int SizesDuringFreeze;
        /// <summary>
        /// Stays -1 until something records an unfreeze time.
        /// </summary>
        public long UnfreezeMs = -1;

        /// <summary>
        /// Linear scan starting from zero, so an empty list or one with only negative entries
        /// returns 0.
        /// </summary>
        public long MaxFrame()
        {
            var max = 0L;
            foreach (var t in Frames) if (t > max) max = t;
            return max;
        }
    }

    // ---- Accept Orders rebuild check -----------------------------------------

    private static void VerifyAcceptOrdersReload(MainForm form, ref int failures)
    {
        var tp = form.RunPanel();
        // Without the run panel there is nothing to drive, so this counts as one failure and the
        // check stops before any relay setting is touched.
        if (tp == null)
        {
            failures++;
            Console.WriteLine(Resources.Messages.aNj());
            return;
        }

        // Both relay settings are static and shared, so they are saved here and put back in the
        // finally block whatever happens.
        var savedPersistOverride = AtasBridgeRelay.Relay.PersistAcceptOrders;
        var savedPathOverride = AtasBridgeRelay.Relay.AcceptOrdersPathOverride;
        string? testPath = null;
        try
        {
            // The random eight characters from a fresh GUID string keep repeated or parallel runs
            // from sharing one file.
            testPath = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Resources.Messages.aNK() + Guid.NewGuid().ToString(Resources.Messages.gT()).Substring(0, 8) + Resources.Messages.gt());
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = testPath;
            AtasBridgeRelay.Relay.PersistAcceptOrders = true;

            tp.ReloadAcceptOrders();
            var initial = tp.DescribeState2();
            var somePushed = initial.Contains(Resources.Messages.aNk()) && initial.Contains(Resources.Messages.aNL()) && !initial.Contains(Resources.Messages.aNl());
            var bothOther = !initial.Contains(Resources.Messages.aNN());
            var closeShown = initial.Contains(Resources.Messages.aNd());

            // This single baseline is what firstUnchanged, secondUnchanged, relayouts and
            // loadDidNotRelayout are all measured against. A full relayout anywhere between here
            // and the end therefore fails several flags at once.
            var firstStamp = tp.AcceptSyncRelayoutCount();
            var firstSw = Stopwatch.StartNew();
            tp.SelectAcceptMode(Resources.Messages.ED());
            firstSw.Stop();
            // The elapsed time is only printed; it plays no part in pass.
            var firstMs = (int)firstSw.ElapsedMilliseconds;
            var firstUnchanged = tp.AcceptSyncRelayoutCount() == firstStamp;

            var pushedText = tp.DescribeState2();
            var pushedShown = pushedText.Contains(Resources.Messages.aNm()) && pushedText.Contains(Resources.Messages.aNn()) && pushedText.Contains(Resources.Messages.aNO()) && !pushedText.Contains(Resources.Messages.aNo());
            var pushedOther = pushedText.Contains(Resources.Messages.aNP()) && pushedText.Contains(Resources.Messages.aNp()) && pushedText.Contains(Resources.Messages.aNQ()) && pushedText.Contains(Resources.Messages.aNq());
            var pushedState = MatchesBracketFilter(pushedText, new[] { Resources.Messages.bc() }, new[] { Resources.Messages.bB(), Resources.Messages.By() });

            // PersistAcceptOrders is on, so selecting a mode is expected to have written the
            // override file. middleCorrect requires four keys, with the hy() key true and the
            // other three false.
            var middle = AtasBridgeRelay.Relay.ParseAcceptOrders(AtasBridgeRelay.Relay.ReadAcceptOrdersFile(testPath));
            var middleCorrect = middle.ContainsKey(Resources.Messages.hy()) && middle[Resources.Messages.hy()]
                && middle.ContainsKey(Resources.Messages.dy()) && !middle[Resources.Messages.dy()]
                && middle.ContainsKey(Resources.Messages.EK()) && !middle[Resources.Messages.EK()]
                && middle.ContainsKey(Resources.Messages.hZ()) && !middle[Resources.Messages.hZ()];

            tp.SelectAcceptMode(Resources.Messages.dz());
            // Still compared to firstStamp, not to the count after the first switch, so neither
            // switch may add a relayout.
            var secondUnchanged = tp.AcceptSyncRelayoutCount() == firstStamp;

            var changedText = tp.DescribeState2();
            var changedShown = changedText.Contains(Resources.Messages.aNM()) && changedText.Contains(Resources.Messages.aNR()) && changedText.Contains(Resources.Messages.aNr());
            var changedOther = changedText.Contains(Resources.Messages.aNS()) && changedText.Contains(Resources.Messages.aNs()) && changedText.Contains(Resources.Messages.aNT()) && changedText.Contains(Resources.Messages.aNt());
            var changedState = MatchesBracketFilter(changedText, new[] { Resources.Messages.bB(), Resources.Messages.By() }, new[] { Resources.Messages.bc() });

            var viaCard = AtasBridgeRelay.Relay.ParseAcceptOrders(AtasBridgeRelay.Relay.ReadAcceptOrdersFile(testPath));
            var viaCardCorrect = viaCard.ContainsKey(Resources.Messages.hy()) && !viaCard[Resources.Messages.hy()]
                && viaCard.ContainsKey(Resources.Messages.dy()) && viaCard[Resources.Messages.dy()];

            // The three extra switches below end on the same mode as before. The card height must
            // come back to exactly the first reading, and a zero first height never passes.
            var noMessageShown = tp.AcceptCardCheckBoxCount() == 0;
            var firstHeight = tp.AcceptCardHeight();
            tp.SelectAcceptMode(Resources.Messages.dz());
            tp.SelectAcceptMode(Resources.Messages.ED());
            tp.SelectAcceptMode(Resources.Messages.dz());
            var heightSettled = firstHeight > 0 && tp.AcceptCardHeight() == firstHeight;

            var bottomGap = tp.AcceptTableHeight();
            // This sub-check adds its own failure and prints its own line, separate from pass. One
            // run can therefore raise failures by two.
            var tileBottomInCard = firstHeight > 0 && bottomGap > 0 && firstHeight >= bottomGap;

            if (!tileBottomInCard) failures++;
            Console.WriteLine((tileBottomInCard ? Resources.Messages.bi() : Resources.Messages.bI())
                + Resources.Messages.aNU()
                + firstHeight + Resources.Messages.aNu()
                + bottomGap + Resources.Messages.bl());

            // The file is rewritten directly and reloaded, so acceptingNow and loadNotJson reflect
            // what the panel makes of that text rather than any mode selection.
            File.WriteAllText(testPath, Resources.Messages.aNV(), new UTF8Encoding(false));
            tp.ReloadAcceptOrders();
            var reverted = tp.DescribeState2();
            var acceptingNow = !reverted.Contains(Resources.Messages.aNo()) && reverted.Contains(Resources.Messages.aNr()) && reverted.Contains(Resources.Messages.aNO());
            var loadNotJson = reverted.Contains(Resources.Messages.aNv());

            // Starting the relay gives a live host whose reload counter and stamp can be read. The
            // finally block below calls ReleaseRelayIfStopped even if a step throws.
            tp.StartRelay(null);

            bool reloadBody;
            try
            {
                var host = tp.GetRelay();

                File.WriteAllText(testPath, Resources.Messages.aNW(), new UTF8Encoding(false));
                // Each write is followed by TouchFileTimestamp before a refresh. The checks expect
                // a refresh to reload when the file stamp has changed, and coldStampStored
                // compares the stored stamp with the file's current one.
                TouchFileTimestamp(testPath);
                tp.RefreshOrdersView();
                var cold = host.TargetAcceptsOrders(Resources.Messages.EK());

                File.WriteAllText(testPath, Resources.Messages.aNV(), new UTF8Encoding(false));
                TouchFileTimestamp(testPath);
                var coldCount = host.AcceptOrdersReloadCount;
                tp.RefreshOrdersView();
                var primaryApplied = !host.TargetAcceptsOrders(Resources.Messages.EK());
                // The count must grow by exactly one, so a refresh that reloads twice fails as
                // well as one that does not reload.
                var coldCountIncreased = host.AcceptOrdersReloadCount == coldCount + 1;
                var coldStampStored = host.AcceptOrdersReloadStamp == AtasBridgeRelay.Relay.AcceptOrdersFileStamp(testPath);

                File.WriteAllText(testPath, Resources.Messages.aNw(), new UTF8Encoding(false));
                TouchFileTimestamp(testPath);
                tp.RefreshOrdersView();
                var warmApplied = host.TargetAcceptsOrders(Resources.Messages.hy()) && !host.TargetAcceptsOrders(Resources.Messages.dy());

                var warmCount = host.AcceptOrdersReloadCount;
                // Two refreshes with no write in between must leave the reload count unchanged, so
                // reloading is expected to depend on the file changing.
                tp.RefreshOrdersView();
                tp.RefreshOrdersView();
                var switchesReload = host.AcceptOrdersReloadCount == warmCount;

                reloadBody = cold && primaryApplied && coldCountIncreased && coldStampStored
                    && warmApplied && switchesReload;
            }
            finally
            {
                tp.ReleaseRelayIfStopped();
            }

            // Reset through the targets themselves, then check the resulting file.
            foreach (var key in AtasBridgeRelay.Relay.TargetKeys) { tp.SetAcceptOrders(key, false); }

            var resetText = tp.DescribeState2();
            var noticePersists = resetText.Contains(Resources.Messages.amx()) || resetText.Contains(Resources.Messages.amY());
            var emailNotReset = resetText.Contains(Resources.Messages.aNX());
            var reverted2 = !resetText.Contains(Resources.Messages.aNo()) && resetText.Contains(Resources.Messages.aNr()) && resetText.Contains(Resources.Messages.aNO());

            tp.SelectAcceptMode(Resources.Messages.dz());
            var afterReset = tp.DescribeState2();
            var resetFileContents = AtasBridgeRelay.Relay.ParseAcceptOrders(AtasBridgeRelay.Relay.ReadAcceptOrdersFile(testPath));
            var fileSaysAcceptCloseOnly = afterReset.Contains(Resources.Messages.aNM()) && afterReset.Contains(Resources.Messages.aNs()) && afterReset.Contains(Resources.Messages.aNS()) && !afterReset.Contains(Resources.Messages.aNo());
            // The parsed file must hold exactly four entries, with the hy() key false and the dy()
            // key true after the reset and the final mode selection.
            var fileIsCloseOnly = resetFileContents.Count == 4 && resetFileContents.ContainsKey(Resources.Messages.hy())
                && !resetFileContents[Resources.Messages.hy()] && resetFileContents.ContainsKey(Resources.Messages.dy()) && resetFileContents[Resources.Messages.dy()];

            // frozenNow and frozenEver are only printed. relayouts must be zero, and
            // AcceptLocalReflowCount must be above zero, so mode changes have to reflow locally
            // without a full relayout.
            var relayouts = tp.AcceptSyncRelayoutCount() - firstStamp;
            var frozenNow = tp.MeasureRefreshMilliseconds();
            var frozenEver = tp.MeasureLayoutMilliseconds();
            var loadDidNotRelayout = tp.AcceptSyncRelayoutCount() == firstStamp;

            var pass = somePushed && bothOther && closeShown && firstUnchanged && secondUnchanged && pushedShown && pushedOther && pushedState && middleCorrect && changedShown && changedOther && changedState && viaCardCorrect && noMessageShown && heightSettled && relayouts == 0
                && loadDidNotRelayout && tp.AcceptLocalReflowCount() > 0
                && noticePersists && emailNotReset && reverted2
                && acceptingNow && loadNotJson && reloadBody
                && fileSaysAcceptCloseOnly && fileIsCloseOnly;
            if (!pass) failures++;

            // Prints every flag and measurement on one line whether or not the check passed, so a
            // failure can be read against the values that held.
            Console.WriteLine((pass ? Resources.Messages.bi() : Resources.Messages.bI())
                + Resources.Messages.aNx() + somePushed
                + Resources.Messages.aNY() + bothOther
                + Resources.Messages.aNy() + closeShown
                + Resources.Messages.aNZ() + pushedShown
                + Resources.Messages.an() + pushedOther
                + Resources.Messages.an() + pushedState
                + Resources.Messages.an() + middleCorrect
                + Resources.Messages.aNz() + changedShown
                + Resources.Messages.an() + changedOther
                + Resources.Messages.an() + changedState
                + Resources.Messages.an() + viaCardCorrect
                + Resources.Messages.anA() + tp.AcceptCardCheckBoxCount()
                + Resources.Messages.ana() + heightSettled
                + Resources.Messages.PL() + firstHeight
                + Resources.Messages.anB() + noticePersists
                + Resources.Messages.an() + emailNotReset
                + Resources.Messages.an() + reverted2
                + Resources.Messages.anb() + acceptingNow
                + Resources.Messages.anC() + loadNotJson
                + Resources.Messages.anc() + fileSaysAcceptCloseOnly
                + Resources.Messages.an() + fileIsCloseOnly
                + Resources.Messages.anD() + relayouts
                + Resources.Messages.@and() + loadDidNotRelayout
                + Resources.Messages.anE() + tp.AcceptLocalReflowCount()
                + Resources.Messages.ane() + firstMs
                + Resources.Messages.anF() + frozenNow
                + Resources.Messages.anf() + frozenEver
                + Resources.Messages.anG());

            // On failure the five state snapshots are dumped in the order they were taken.
            if (!pass)
            {
                Console.WriteLine(Resources.Messages.ang() + initial);
                Console.WriteLine(Resources.Messages.anH() + pushedText);
                Console.WriteLine(Resources.Messages.anh() + changedText);
                Console.WriteLine(Resources.Messages.anI() + resetText);
                Console.WriteLine(Resources.Messages.ani() + afterReset);
            }
        }
        catch (Exception e)
        {
            // Any exception counts as one failure and prints its type name and message. The
            // finally block still restores the relay settings.
            failures++;
            Console.WriteLine(Resources.Messages.anJ() + e.GetType().Name + Resources.Messages.ad() + e.Message);
        }
        finally
        {
            // Leaving these set would leak the throwaway path into the real store.
            AtasBridgeRelay.Relay.PersistAcceptOrders = savedPersistOverride;
            AtasBridgeRelay.Relay.AcceptOrdersPathOverride = savedPathOverride;
            if (testPath != null)
            {
                TempStampBase.Remove(testPath);
            }
            // Errors while deleting the temp file are swallowed so cleanup cannot add a failure or
            // hide an earlier exception.
            try { if (testPath != null && File.Exists(testPath)) File.Delete(testPath); } catch { }
        }
    }

    // ---- Theme Contrast Check ------------------------------------------------

    private static void MeasureToggleContrast(MainForm form, ref int failures)
    {
        // Flipping the theme below may change cached theme state, so the saved bytes are written
        // back in the finally block on every path, including the early return.
        var savedTheme = LoadCachedBytes();
        try
        {
            var profileTexts = new List<Control>(form.GetVitalsCells());

            // The averages below divide by the count, and the check needs exactly four cells. Any
            // other number is reported and counted as one failure.
            if (profileTexts.Count != 4)
            {
                failures++;
                Console.WriteLine(Resources.Messages.anj() + profileTexts.Count + Resources.Messages.Lj());
                return;
            }

            var firstPaint = Theme.IsDarkMode();
            var firstInk = 0.0;
            foreach (var t in profileTexts) firstInk += ComputeBrightness(t);
            firstInk /= profileTexts.Count;

            form.ApplyTheme(!firstPaint);
            var inactiveInk = 0.0;
            foreach (var t in profileTexts) inactiveInk += ComputeBrightness(t);
            inactiveInk /= profileTexts.Count;
            form.ApplyTheme(firstPaint);

            var restoredInk = 0.0;
            foreach (var t in profileTexts) restoredInk += ComputeBrightness(t);
            restoredInk /= profileTexts.Count;

            // The flipped theme must move the average brightness by more than 0.25, and restoring
            // must land within 0.05 of the start. For example, 0.20 to 0.80 and back to 0.22
            // passes, since the moves are 0.60 and 0.02.
            var markedSeparately = Math.Abs(inactiveInk - firstInk) > 0.25;
            var derived = Math.Abs(restoredInk - firstInk) < 0.05;
            var pass = markedSeparately && derived;

            if (!pass) failures++;
            Console.WriteLine((pass ? Resources.Messages.bi() : Resources.Messages.bI())
                + Resources.Messages.anK() + firstInk.ToString(Resources.Messages.ank())
                + Resources.Messages.anL() + inactiveInk.ToString(Resources.Messages.ank())
                + Resources.Messages.anl() + restoredInk.ToString(Resources.Messages.ank()));
        }
        catch (Exception e)
        {
            failures++;
            Console.WriteLine(Resources.Messages.anM() + e.GetType().Name + Resources.Messages.ad() + e.Message);
        }
        finally
        {
            SaveCachedBytes(savedTheme);
        }
    }

    /// <summary>
    /// Counts visible buttons whose text equals either of two fixed strings, and keeps at most the
    /// first four matching texts. A hidden control hides its whole subtree.
    /// </summary>
    private static void CollectToggleButtons(Control control, ref ToggleState state)
    {
        if (control == null || !control.Visible) return;

        if (control is Button b)
        {
            var t = b.Text ?? Resources.Messages.c();
            if (t == Resources.Messages.aeR() || t == Resources.Messages.mb())
            {
                state.toggles++;
                if (state.texts.Count < 4) state.texts.Add(t);
            }
        }

        foreach (Control c in control.Controls) CollectToggleButtons(c, ref state);
    }

    /// <summary>
    /// Only buttons with a kind of zero or more count. A button whose text contains anm()
    /// overwrites bundleKind and bundleBtn, so the last match in walk order wins, while light
    /// counts every match of kind 0. Other buttons count as tabs only when their parent's name
    /// matches ann().
    /// </summary>
    private static void CollectBundleButtons(Control control, ref BundleState state)
    {
        if (control == null || !control.Visible) return;

        if (control is Button b)
        {
            var ty = Theme.GetButtonKind(b);
            if (ty >= 0)
            {
                var text = b.Text ?? Resources.Messages.c();
                if (text.IndexOf(Resources.Messages.anm(), StringComparison.Ordinal) >= 0)
                {
                    state.bundleKind = Resources.Messages.anN() + ty;
                    state.bundleBtn = b;
                    if (ty == 0) state.light++;
                }
                else if (b.Parent?.Name == Resources.Messages.ann())
                {
                    state.tabs++;
                    state.tabBtns.Add(b);
                }
            }
        }

        foreach (Control c in control.Controls) CollectBundleButtons(c, ref state);
    }

    // ---- On-paint render checks ----------------------------------------------

    private static void AuditPaintedButtons(Control control, string path, ref PaintAudit audit)
    {
        if (control == null || !control.Visible) return;

        // Only visible, disabled flat buttons are audited. Drawing into a throwaway bitmap and
        // pumping messages forces a paint, so the last fill and ink recorded by the button are
        // current. Paint errors are swallowed.
        if (control is Theme.FlatButton b && b.Visible && !b.Enabled)
        {
            audit.seen++;

            try
            {
                if (b.Width > 0 && b.Height > 0)
                {
                    using var bm = new Bitmap(b.Width, b.Height);
                    b.DrawToBitmap(bm, new Rectangle(0, 0, b.Width, b.Height));
                }
                Application.DoEvents();
            }
            catch { }

            // The largest fill distance from the theme background is tracked separately for
            // primary or tinted buttons and for all others.
            var fill = ColorDistance(b.LastPaintFillForDiagnostics, Theme.Background());
            if (b.IsPrimary || b.Tint)
            {
                if (fill > audit.dSolidPrimary) audit.dSolidPrimary = fill;
            }
            else if (fill > audit.dFaintOther)
            {
                audit.dFaintOther = fill;
            }

            var ratio = Theme.ContrastRatio(b.LastPaintInkForDiagnostics, b.LastPaintFillForDiagnostics);
            // An empty ink color means no ink was recorded and is reported before the ratio is
            // considered. Otherwise a contrast ratio below 3.0 is reported, and only buttons
            // passing both tests count as painted.
            if (b.LastPaintInkForDiagnostics == Color.Empty)
            {
                audit.BadItems.Add(path + Resources.Messages.aeC() + TruncateText(b.Text) + Resources.Messages.anO());
            }
            else if (ratio < 3.0)
            {
                audit.BadItems.Add(path + Resources.Messages.aeC() + TruncateText(b.Text) + Resources.Messages.ano() + ratio.ToString(Resources.Messages.xD()) + Resources.Messages.anP());
            }
            else
            {
                audit.painted++;
            }
        }
        // The same path string is passed to every child, so all items found under one call share
        // one path prefix.
        foreach (Control c in control.Controls) AuditPaintedButtons(c, path, ref audit);
    }

    // ---- Button-row text check -------------------------------------------------

    private static void AuditFlowRows(Control control, string path, ref FactReport report)
    {
        if (control == null || !control.Visible) return;

        if (control is FlowLayoutPanel fl)
        {
            // A row is matched by either its name or its string Tag equalling anp().
            if (fl.Name == Resources.Messages.anp() || fl.Tag as string == Resources.Messages.anp())
            {
                if (fl.Visible)
                {
                    report.rows++;
                    int btns = 0, txt = 0, other = 0;
                    foreach (Control cc in fl.Controls)
                    {
                        if (!cc.Visible) continue;
                        int kind = Theme.GetButtonKind(cc);
                        if (kind == 2) btns++;
                        else if (kind == 1) txt++;
                        else if (kind == 0) other++;
                    }
                    // A row is flagged when it has more than one kind-2 button, or more than three
                    // kind-2 and kind-1 controls together. For example, one kind-2 and three
                    // kind-1 gives 4 > 3 and is flagged.
                    if (btns > 1 || btns + txt > 3)
                        report.offenders.Add(path + Resources.Messages.anQ() + btns + Resources.Messages.anq() + txt + Resources.Messages.anR() + other);

                    // Every strip's shape, so a miss can be read against the strips
                    // that pass instead of against a threshold.
                    if (report.facts.Count < 8) report.facts.Add(path + Resources.Messages.cJ() + btns + Resources.Messages.an() + txt + Resources.Messages.an() + other);
                }
            }
        }
        // Recursion continues into each matched row's children, so rows nested inside rows are
        // audited too.
        foreach (Control c in control.Controls) AuditFlowRows(c, path, ref report);
    }

    private static void AuditFlowLabels(Control control, string path, ref FlowLabelAudit audit)
    {
        if (control == null || !control.Visible) return;

        if (control is FlowLayoutPanel fl)
        {
            if (fl.Name == Resources.Messages.anp() || fl.Tag as string == Resources.Messages.anp())
            {
                if (fl.Visible)
                {
                    audit.rows++;
                    foreach (Control cc in fl.Controls)
                    {
                        if (!cc.Visible) continue;
                        if (cc is Label l)
                        {
                            var t = l.Text ?? Resources.Messages.c();
                            // Labels over twelve characters are flagged. A 13-character label is
                            // reported, a 12-character one is not.
                            if (t.Length > 12)
                                audit.offenders.Add(path + Resources.Messages.aeC() + TruncateText(t) + Resources.Messages.abt() + t.Length + Resources.Messages.anr());
                        }
                    }
                }
            }
        }
        foreach (Control c in control.Controls) AuditFlowLabels(c, path, ref audit);
    }

    private static void CollectHeavyButtons(Control control, ref HeavyButtonState state)
    {
        if (control == null || !control.Visible) return;
        // Counts visible kind-2 buttons and keeps the first three texts, with null text replaced
        // by c().
        if (control is Button b && b.Visible && Theme.GetButtonKind(b) == 2)
        {
            state.heavy++;
            if (state.heavyTexts.Count < 3) state.heavyTexts.Add(b.Text ?? Resources.Messages.c());
        }
        foreach (Control c in control.Controls) CollectHeavyButtons(c, ref state);
    }

    /// <summary>
    /// No visibility filter is applied here, so hidden boxes are counted and checked too.
    /// </summary>
    private static void AuditRichTextBoxes(Control control, string path, ref BadReport report)
    {
        if (control == null) return;
        if (control is RichTextBox rb)
        {
            report.Count++;
            int lines = 0;
            // A failure reading Lines leaves the count at 0 so the box is still reported.
            try { lines = rb.Lines.Length; } catch { }
            // ScrollBars must be exactly Vertical, so Both or ForcedVertical is also reported.
            if (!rb.WordWrap || rb.ScrollBars != RichTextBoxScrollBars.Vertical)
                report.BadItems.Add(path + Resources.Messages.anS() + rb.WordWrap + Resources.Messages.ans() + rb.ScrollBars + Resources.Messages.anT() + lines);
        }
        foreach (Control c in control.Controls) AuditRichTextBoxes(c, path, ref report);
    }

    private static void AuditNumberedLabels(Control control, string path, ref NumberedLabelAudit audit)
    {
        if (control == null) return;
        // Hidden labels are included. A section title counts as numbered when its first character
        // falls in the Unicode range U+2460 to U+2468, the circled digits one to nine.
        if (control is Label l && !string.IsNullOrEmpty(l.Text) && Theme.IsSectionTitle(l))
        {
            audit.total++;
            var first = l.Text[0];
            if (first >= '\u2460' && first <= '\u2468')
            {
                audit.numbered++;
                // The numbered count keeps growing past eight, but only the first eight offenders
                // are listed.
                if (audit.offenders.Count < 8)
                    audit.offenders.Add(path + Resources.Messages.ant() + l.Text + Resources.Messages.abt());
            }
        }
        foreach (Control c in control.Controls) AuditNumberedLabels(c, path, ref audit);
    }

    private static void AuditCardAlignment(Control control, ref AlignmentReport report)
    {
        if (control == null || !control.Visible) return;

        if (control is Theme.CardGroupBox card && card.Visible && !string.IsNullOrEmpty(card.Text))
        {
            report.expectedCards++;
            try
            {
                // Refreshing and pumping messages lets the card paint, which sets the title
                // position it records.
                card.Refresh();
                Application.DoEvents();
            }
            catch { }

            var titleLeft = card.LastTitleLeftForDiagnostics;
            // A negative title position means none was recorded. Such a card counts in
            // expectedCards but not in cards, and its children are not walked.
            if (titleLeft < 0) return;

            report.cards++;
            // Left padding passes when it is 12 unscaled or 12 scaled for DPI, so either layout
            // path is accepted.
            var paddingOk = card.Padding.Left == 12 || card.Padding.Left == Theme.ScaleForDpi(12);
            if (titleLeft == card.Padding.Left && paddingOk) report.aligned++;

            // Stays int.MaxValue when no child is visible, and both the logging condition and the
            // content check below then skip the content comparison.
            var contentLeft = int.MaxValue;
            foreach (Control child in card.Controls)
            {
                if (child.Visible && child.Left < contentLeft) contentLeft = child.Left;
            }

            // && binds tighter than ||, so the content distance is only tested when some child is
            // visible. Anything more than 2 pixels off is logged with the card's padding, DPI,
            // bounds and visible children.
            if (titleLeft != card.Padding.Left || !paddingOk || contentLeft != int.MaxValue && Math.Abs(titleLeft - contentLeft) > 2)
            {
                Console.WriteLine(Resources.Messages.anU() + titleLeft
                    + Resources.Messages.Ci() + card.Padding
                    + Resources.Messages.aIV() + contentLeft
                    + Resources.Messages.Bo() + Compat.DeviceDpi(card)
                    + Resources.Messages.fV() + card.Bounds
                    + Resources.Messages.anu()
                    + string.Join(Resources.Messages.BE(), card.Controls.Cast<Control>()
                        .Where(EventHandlerCache.Instance.IsControlVisible)
                        .Select(EventHandlerCache.Instance.DescribeControl))
                    + Resources.Messages.cd());
            }

            if (contentLeft != int.MaxValue)
            {
                var delta = titleLeft - contentLeft;
                if (Math.Abs(delta) <= 2) report.contentOk++;
                // Keeps the signed delta with the largest magnitude, and ties keep the earlier
                // card. For example, a title at 12 and content at 16 give -4, which replaces a
                // worst of 3.
                if (Math.Abs(delta) > Math.Abs(report.worstDelta))
                {
                    report.worstDelta = delta;
                    report.worst = card.Text + Resources.Messages.anV() + titleLeft + Resources.Messages.anv() + contentLeft + Resources.Messages.bl();
                }
            }
        }
        foreach (Control c in control.Controls) AuditCardAlignment(c, ref report);
    }

    private static void MeasureLabelLengths(Control control, ref LabelLengthAudit audit)
    {
        if (control == null) return;
        if (control is Label l && l.Visible && Theme.IsProseLabel(l))
        {
            var text = l.Text ?? Resources.Messages.c();
            // Sums the lengths of visible prose labels and tracks the longest one. Labels of 30 or
            // more characters are listed, shortened past 46 characters, so a 50-character label
            // shows its first 46 followed by Ps().
            audit.total += text.Length;
            if (text.Length > audit.longest)
            {
                audit.longest = text.Length;
                audit.longestText = text;
            }
            if (text.Length >= 30)
                audit.longOnes.Add(text.Length + Resources.Messages.anW() + (text.Length > 46 ? text.Substring(0, 46) + Resources.Messages.Ps() : text));
        }
        foreach (Control c in control.Controls) MeasureLabelLengths(c, ref audit);
    }

    private static void ScanFormControls(string suffix, bool full, ref FormScan scan)
    {
        for (var i = 0; i < scan.form.PageCount(); i++)
        {
            // Showing the section and pumping messages comes before reading the host, so the host
            // is read after the section change has been processed.
            scan.form.ShowSection(i);
            Application.DoEvents();
            var tab = scan.form.GetSectionHost(i);
            if (tab == null) continue;

            var caps = FindHostSlot(tab);
            // A page without a slot, or whose slot reports no sub-pages, is still scanned once.
            var folds = caps == null ? 1 : Math.Max(1, caps.SubPageCount());
            for (var fold = 0; fold < folds; fold++)
            {
                var label = Resources.Messages.aDO() + (i + 1) + Resources.Messages.aIc() + (caps == null ? Resources.Messages.c() : Resources.Messages.aID() + (fold + 1)) + suffix;
                var mount = tab;
                if (caps != null)
                {
                    caps.ShowSubPage(fold);
                    Application.DoEvents();
                    // Falls back to the page itself when the sub-page lookup returns null.
                    mount = caps.GetSubPage(fold) ?? tab;
                }
                CollectTextOverflow(mount, label, scan.BadItems, ref scan.scanned);

                // Off-screen and empty-container scans run only when full is set; the
                // text-overflow scan always runs.
                if (full) CollectOffscreenControls(mount, label, scan.OtherBad, ref scan.obScanned);

                if (full) CollectEmptyContainers(mount, label, scan.OtherBad);
            }
            // Each page's slot is put back on its first sub-page after scanning.
            if (caps != null) { caps.SelectSubPage(0); Application.DoEvents(); }
        }
    }
}
