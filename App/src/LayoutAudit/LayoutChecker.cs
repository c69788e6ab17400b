/*
 * Runs pass/fail layout checks against a MainForm, prints one console line per check and adds each
 * failure to a counter the caller owns and passes by reference. CheckLayout first runs
 * CheckGhostButton. It then takes a layout snapshot from the form and checks control sizes and
 * positions in form client coordinates. It also steps through every section with ShowSection,
 * checking each one and how much the body height varies between sections. Every pixel threshold
 * goes through Theme.ScaleForDpi, so limits grow with display scaling.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using L = global::Resources.Messages;

namespace LayoutAudit
{
    internal static class LayoutChecker
    {
        /// <summary>The descendant walk of Licensing.LayoutChecker, which the LayoutAudit checks call by this name.</summary>
        internal static System.Collections.Generic.IEnumerable<Control> GetDescendants(Control root) => global::Licensing.LayoutChecker.GetDescendants(root);

        /// <summary>
        /// Never resets failures; each failed Report adds one, so a caller can sum several check
        /// runs into one counter.
        /// </summary>
        internal static void CheckLayout(global::App.MainForm form, ref int failures)
        {
            // CheckGhostButton ends with section 0 shown, so the snapshot below is taken with that
            // section active.
            CheckGhostButton(form, ref failures);

            var E = form.SnapshotLayoutState();
            // F is treated as a section index: the finally block shows it again, and only when it
            // lies in 0..SectionCount()-1.
            var F = E.Item1;

            try
            {
                var oTitleBar = E.Item2;

                var Body      = E.Item3;
                var Arrow     = E.Item4;
                var Act       = E.Item5;
                var Can       = E.Item6;
                var Sep       = E.Item7;
                // The snapshot tuple holds more than seven items, so the footer and the control
                // read later as Copy come from the nested pair in Rest.Item1.
                var Footer    = E.Rest.Item1.Item1;

                // The detail text falls back to 0 and L.gA() for a missing title bar, so a null
                // gives a failure line instead of an exception.
                Report(oTitleBar != null && oTitleBar.Height >= global::Licensing.Theme.ScaleForDpi(36) && oTitleBar.Height <= global::Licensing.Theme.ScaleForDpi(44) && string.IsNullOrEmpty(oTitleBar.PageTitle),
                  L.Gy(),
                  L.GZ() + (oTitleBar?.Height ?? 0).ToString() + L.Gz() + (oTitleBar?.PageTitle ?? L.gA()) + L.cd(),
                  ref failures);

                // Passes when the arrow is absent, detached, hidden or zero-height; any one of
                // these is enough.
                Report(Arrow == null || Arrow.Parent == null || !Arrow.Visible || Arrow.Height == 0,
                  L.ga(),
                  L.dc() + (Arrow != null && Arrow.Visible).ToString() + L.gB() + (Arrow?.Height ?? 0).ToString(),
                  ref failures);

                var oCard = FindByName((System.Windows.Forms.Control)form, L.gb());
                // Width must be strictly above ScaleForDpi(400), while the height range from
                // ScaleForDpi(64) to ScaleForDpi(104) is inclusive at both ends.
                Report(oCard != null && oCard.Visible && oCard.Width > global::Licensing.Theme.ScaleForDpi(400) && oCard.Height >= global::Licensing.Theme.ScaleForDpi(64) && oCard.Height <= global::Licensing.Theme.ScaleForDpi(104),
                  L.gC(),
                  L.gc() + (oCard == null ? L.gA() : BoundsIn(form, oCard).ToString()),
                  ref failures);

                // IsDescendantOf walks the whole Parent chain, so both buttons pass at any nesting
                // depth under the card, not only as direct children.
                Report(oCard != null && IsDescendantOf(Act, oCard) && IsDescendantOf(Can, oCard),
                  L.gD(),
                  L.gd() + (Act?.Parent?.GetType().Name ?? L.gA()) + L.gE() + (Can?.Parent?.GetType().Name ?? L.gA()),
                  ref failures);

                // Rectangle.Empty stands in for a missing control only so the detail text can
                // still be built; the pass condition itself requires both controls.
                var FrBound = Sep == null ? Rectangle.Empty : BoundsIn(form, Sep);
                var FooterBound = Footer == null ? Rectangle.Empty : BoundsIn(form, Footer);
                // The separator may overlap the footer by up to ScaleForDpi(2): if that is 2, a
                // separator bottom of 502 against a footer top of 500 passes and 503 fails.
                Report(Sep != null && Footer != null && Sep.Visible && Footer.Visible && FrBound.Bottom <= FooterBound.Top + global::Licensing.Theme.ScaleForDpi(2) && Footer.Height <= global::Licensing.Theme.ScaleForDpi(44),
                  L.ge(),
                  L.gF() + FrBound + L.gf() + FooterBound,
                  ref failures);

                // Starting at int.MaxValue and 0 lets the first recorded body height set both the
                // minimum and the maximum.
                var Small = int.MaxValue;
                var Big = 0;
                for (int Idx = 0; Idx < form.SectionCount(); Idx++)
                {
                    form.ShowSection(Idx);
                    // Pumping queued messages after switching sections lets the new layout take
                    // effect before any bounds are read.
                    Application.DoEvents();
                    // The control is looked up again on every pass, so each check uses whatever
                    // control carries that name after the switch.
                    oCard = FindByName((System.Windows.Forms.Control)form, L.gb());
                    var oTitle = oCard == null ? null : FindByName(oCard, L.gG()) as Label;
                    var oBad = oCard == null ? null : FindByName(oCard, L.gg()) as Label;
                    var CardB = oCard == null ? Rectangle.Empty : BoundsIn(form, oCard);
                    var BodyB = Body == null ? Rectangle.Empty : BoundsIn(form, Body);
                    // The label needs non-blank text, a width of at least ScaleForDpi(160) and a
                    // height of at least one line of its own font, and it must lie fully inside
                    // the card's client area.
                    var InBody = oTitle != null && !string.IsNullOrWhiteSpace(oTitle.Text) && oTitle.Width >= global::Licensing.Theme.ScaleForDpi(160) && oTitle.Height >= global::Licensing.Theme.MeasureLineHeight(oTitle.Font) && IsInsideClient(oTitle, oCard);
                    var BadInBody = oBad != null && !string.IsNullOrWhiteSpace(oBad.Text) && oBad.Height >= global::Licensing.Theme.MeasureLineHeight(oBad.Font) && IsInsideClient(oBad, oCard);
                    // The card must sit below the title bar and end no more than ScaleForDpi(2)
                    // below the top of the body.
                    var Above = oTitleBar != null && CardB.Top >= BoundsIn(form, oTitleBar).Bottom && CardB.Bottom <= BodyB.Top + global::Licensing.Theme.ScaleForDpi(2);
                    // On section 0 exactly one of the two buttons is visible (exclusive or); on
                    // every later section both must be hidden. A null button fails either way.
                    var OneButton = Idx == 0
                        ? Act != null && Can != null && Act.Visible ^ Can.Visible
                        : Act != null && Can != null && !Act.Visible && !Can.Visible;

                    Report(InBody && BadInBody && Above && OneButton,
                      L.GA() + Idx.ToString() + L.gH(),
                      L.gh() + CardB.ToString() + L.gI() + BodyB.ToString() + L.gi() + InBody.ToString() + L.gJ() + BadInBody.ToString() + L.cZ() + OneButton.ToString(),
                      ref failures);

                    if (Body != null)
                    {
                        // Example: heights 400, 401 and 402 across sections give Small 400 and a
                        // spread of 2, which passes when both scaled limits equal their unscaled
                        // values.
                        Small = Math.Min(Small, Body.Height);
                        Big = Math.Max(Big, Body.Height);
                    }
                }

                Report(Small > global::Licensing.Theme.ScaleForDpi(380) && Big - Small <= global::Licensing.Theme.ScaleForDpi(2),
                  L.gj(),
                  L.gK() + Small.ToString() + L.gk() + Big.ToString(),
                  ref failures);

                var Copy = E.Rest.Item1.Item2;
                var CtBound = Copy == null ? Rectangle.Empty : BoundsIn(form, Copy);
                var BodyBound = Body == null ? Rectangle.Empty : BoundsIn(form, Body);
                // The control's top must fall within ScaleForDpi(2) of the body bottom on either
                // side, and the control may be at most ScaleForDpi(32) tall.
                Report(Copy != null && Copy.Visible && Copy.Height <= global::Licensing.Theme.ScaleForDpi(32) && CtBound.Top >= BodyBound.Bottom - global::Licensing.Theme.ScaleForDpi(2) && CtBound.Top - BodyBound.Bottom <= global::Licensing.Theme.ScaleForDpi(2),
                  L.gL(),
                  L.gl() + BodyBound + L.gM() + CtBound,
                  ref failures);
            }
            catch (Exception Ite)
            {
                // The first exception ends the remaining checks and counts as one failure,
                // reported with its type name and message.
                Report(false, L.gm(), Ite.GetType().Name + L.ad() + Ite.Message, ref failures);
            }
            finally
            {
                // Runs even after an exception, so the form is left on the section recorded in the
                // snapshot whenever that index is valid.
                if (F >= 0 && F < form.SectionCount()) form.ShowSection(F);
            }
        }

        internal static void CheckGhostButton(global::App.MainForm form, ref int failures)
        {
            // Switching first limits the search below to what section 0 shows.
            form.ShowSection(0);

            // If no visible ghost button has text containing L.BsZ(), both live-button checks are
            // skipped and nothing is counted.
            var Btn = global::Licensing.LayoutChecker.GetDescendants((System.Windows.Forms.Control)form).OfType<global::Licensing.Theme.FlatButton>().FirstOrDefault(Y => Y.Visible && Y.IsGhost && Y.Text.Contains(L.BsZ()));
            if (Btn != null)
            {
                // Diagnostic output only; it does not affect the failure count.
                Console.WriteLine(L.gN() + Btn.Enabled.ToString()
                    + L.gn() + Btn.FlatStyle.ToString()
                    + L.gO() + Btn.FlatAppearance.BorderSize.ToString()
                    + L.go() + Btn.Tag?.ToString());

                Report(Btn.FlatStyle == FlatStyle.Flat && Btn.FlatAppearance.BorderSize == 0,
                  L.gP(), Btn.Text, ref failures);

                // TopMost is saved and restored in finally, so the form's own setting survives
                // even if the capture throws.
                var oTop = form.TopMost;
                try
                {
                    // CopyFromScreen reads whatever is on screen, so the form is raised, activated
                    // and repainted, with messages pumped before and after a 140 ms pause, before
                    // pixels are copied.
                    form.TopMost = true;
                    form.Activate();
                    form.Refresh();
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(140);
                    Application.DoEvents();

                    using (var oShot = new System.Drawing.Bitmap(Btn.Width, Btn.Height))
                    {
                        using (var oG = Graphics.FromImage(oShot)) oG.CopyFromScreen(Btn.PointToScreen(Point.Empty), Point.Empty, Btn.ClientSize);
                        var Bright = 0;
                        // The reference is the full ARGB value at the horizontal centre,
                        // ScaleForDpi(3) pixels above the bottom edge; every scanned pixel must
                        // equal it.
                        var InnerAlpha = oShot.GetPixel(oShot.Width / 2, oShot.Height - global::Licensing.Theme.ScaleForDpi(3)).ToArgb();
                        // Scans the top Max(2, ScaleForDpi(2)) rows and skips ScaleForDpi(8)
                        // columns at each side: for a 160-pixel-wide button with margin 8 and 2
                        // rows, x runs from 8 to 151, giving 288 pixels.
                        for (var X = global::Licensing.Theme.ScaleForDpi(8); X < oShot.Width - global::Licensing.Theme.ScaleForDpi(8); X++)
                            for (var Y = 0; Y < Math.Max(2, global::Licensing.Theme.ScaleForDpi(2)); Y++)
                                if (oShot.GetPixel(X, Y).ToArgb() != InnerAlpha) Bright++;
                        Report(Bright == 0, L.gp(), L.gQ() + Bright.ToString(), ref failures);
                    }
                }
                finally
                {
                    form.TopMost = oTop;
                }
            }

            // This check runs whether or not a live button was found, using a separate owned form
            // placed at the main form's location.
            using (var oF = new Form())
            {
                oF.BackColor = global::Licensing.Theme.Background();
                oF.ShowInTaskbar = false;
                oF.StartPosition = FormStartPosition.Manual;
                oF.Location = form.Location;
                oF.ClientSize = new System.Drawing.Size(global::Licensing.Theme.ScaleForDpi(300), global::Licensing.Theme.ScaleForDpi(140));

                using (var oG = global::Licensing.Theme.CreateGhostButton(L.gq(), null))
                {
                    oG.AutoSize = false;
                    oG.SetBounds(global::Licensing.Theme.ScaleForDpi(20), global::Licensing.Theme.ScaleForDpi(20), global::Licensing.Theme.ScaleForDpi(160), global::Licensing.Theme.ScaleForDpi(40));
                    // Hover and pressed colours match the background, so a pointer resting over
                    // the button cannot tint the capture.
                    oG.FlatAppearance.MouseOverBackColor = global::Licensing.Theme.Background();
                    oG.FlatAppearance.MouseDownBackColor = global::Licensing.Theme.Background();
                    oG.TabStop = false;
                    oF.Controls.Add(oG);

                    oF.Show(form);
                    Application.DoEvents();

                    using (var oSot = new System.Drawing.Bitmap(oG.Width, oG.Height))
                    {
                        // DrawToBitmap renders the control itself, so this result does not depend
                        // on screen contents; the top rows are compared directly with
                        // Theme.Background().
                        oG.DrawToBitmap(oSot, oG.ClientRectangle);
                        var oSot2 = 0;
                        for (var X = global::Licensing.Theme.ScaleForDpi(8); X < oSot.Width - global::Licensing.Theme.ScaleForDpi(8); X++) for (var Y = 0; Y < Math.Max(2, global::Licensing.Theme.ScaleForDpi(2)); Y++)
                                if (oSot.GetPixel(X, Y).ToArgb() != global::Licensing.Theme.Background().ToArgb()) oSot2++;
                        Report(oSot2 == 0, L.gR(), L.gQ() + oSot2.ToString() + L.gn() + oG.FlatStyle.ToString() + L.gr() + oG.FlatAppearance.BorderSize.ToString(), ref failures);
                    }

                    oF.Close();
                }
            }
        }

        /// <summary>
        /// Every check prints exactly one line; only failures change the counter.
        /// </summary>
        private static void Report(bool pass, string name, string detail, ref int failures)
        {
            if (!pass) failures++;
            Console.WriteLine((pass ? L.GP() : L.Go()) + L.gS() + name + L.CK() + detail);
        }

        /// <summary>
        /// Searches depth-first in pre-order and returns the root itself when it matches, so the
        /// first match in tree order wins. A null root gives null.
        /// </summary>
        private static System.Windows.Forms.Control FindByName(System.Windows.Forms.Control root, string name)
        {
            if (root == null) return null;
            if (root.Name == name) return root;
            foreach (System.Windows.Forms.Control child in root.Controls)
            {
                var found = FindByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Starts from the parent, so a control never counts as its own descendant; a null control
        /// gives false.
        /// </summary>
        private static bool IsDescendantOf(System.Windows.Forms.Control control, System.Windows.Forms.Control ancestor)
        {
            var parent = control?.Parent;
            while (parent != null) { if (parent == ancestor) return true; parent = parent.Parent; }
            return false;
        }

        /// <summary>
        /// Maps the child's client rectangle to screen coordinates and then into the parent's
        /// client coordinates. It passes only when the child is visible, its rectangle is non-empty
        /// and that rectangle lies entirely within the parent's client area.
        /// </summary>
        private static bool IsInsideClient(System.Windows.Forms.Control child, System.Windows.Forms.Control parent)
        {
            if (child == null || parent == null || !child.Visible) return false;
            var oR2 = parent.RectangleToClient(child.RectangleToScreen(child.ClientRectangle));
            return oR2.Width > 0 && oR2.Height > 0 && parent.ClientRectangle.Contains(oR2);
        }

        /// <summary>
        /// Uses the control's client rectangle, so any border of the control lies outside the
        /// bounds that are returned.
        /// </summary>
        private static System.Drawing.Rectangle BoundsIn(global::App.MainForm form, System.Windows.Forms.Control control)
            => ((System.Windows.Forms.Control)form).RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
    }
}
