/*
 * Supplies the sidebar's animation and drawing building blocks. AnimationSettings decides once per
 * process whether motion is allowed, from an environment variable, the non-interactive flag and
 * the Windows client-area animation setting, and supplies the duration constants and the easing
 * curve. FadeAnimator uses that decision and curve to move a 0 to 1 value over time on a UI timer,
 * invalidating its owning control at each step. SidebarItem owns one FadeAnimator for its hover
 * highlight, reads its Value in OnPaint, and takes colours and sizes from Theme and its rounded
 * tile path from ItemTile. IconPainter draws line icons scaled to any rectangle, and many members
 * swallow exceptions so painting and input handling do not propagate errors.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Licensing;

namespace App
{
    /// <summary>
    /// Animations-Grundlagen der Oberflaeche.
    /// Vertrag: 120 ms Hover, 180 ms Zustandswechsel, 240 ms Panel-Reveal.
    /// Ohne Animationen wird direkt auf den Endzustand gesetzt.
    /// </summary>
    internal static class AnimationSettings
    {
        /// <summary>
        /// Windows SystemParametersInfo action code that reads the client-area animation setting
        /// into an int; used only by IsSystemAnimationOn.
        /// </summary>
        private const int SPI_GETCLIENTAREAANIMATION = 0x1042;
        /// <summary>
        /// Cache for AnimationsEnabled: the first read computes the decision and every later read
        /// returns the stored value, so environment or system changes made after that are not
        /// picked up.
        /// </summary>
        private static int _enabled = -1; // -1 = noch nicht ermittelt, sonst 0/1

        /// <summary>
        /// Hover fade duration in milliseconds, which SidebarItem passes to FadeAnimator on mouse
        /// enter and leave.
        /// </summary>
        internal const int HoverMs = 120;
        internal const int StateMs = 180;
        internal const int PanelMs = 240;

        /// <summary>
        /// SetLastError is set, but callers only look at the bool result and treat a false return
        /// as "animations on".
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, ref int pvParam, int fWinIni);

        /// <summary>Ermittelt einmalig, ob Animationen erlaubt sind, und merkt sich das Ergebnis.</summary>
        internal static bool AnimationsEnabled
        {
            get
            {
                // Lazily resolves and stores 1 or 0; failures inside Compute fall back to
                // defaults, so the cache is always filled after the first read.
                if (_enabled < 0) _enabled = Compute() ? 1 : 0;
                return _enabled == 1;
            }
        }

        /// <summary>
        /// Reine Entscheidungslogik. Reihenfolge:
        ///  1) expliziter Schalter aus der Umgebung: Aus-Werte deaktivieren, An-Werte aktivieren;
        ///  2) nicht-interaktiver Lauf ohne expliziten Schalter = deaktiviert;
        ///  3) sonst die Systemeinstellung (true = Animationen erlaubt).
        /// </summary>
        internal static bool ResolveAnimationAllowed(string reducedMotionEnv, bool hardwareAnimations, bool nonInteractiveRun)
        {
            // A value that is present but matches neither group of four strings is ignored, and
            // the decision falls through to the non-interactive and system checks.
            if (!string.IsNullOrEmpty(reducedMotionEnv))
            {
                // Trimming and invariant lower-casing make the comparison ignore surrounding
                // spaces and letter case regardless of the user's locale.
                string v = reducedMotionEnv.Trim().ToLowerInvariant();
                // Aus-Werte deaktivieren Animationen, unabhaengig von der Systemeinstellung
                if (v == Resources.Messages.aO() || v == Resources.Messages.IF() || v == Resources.Messages.i() || v == Resources.Messages.Wn())
                    return false;
                // An-Werte aktivieren Animationen explizit, auch im nicht-interaktiven Lauf
                if (v == Resources.Messages.EX() || v == Resources.Messages.WO() || v == Resources.Messages.N() || v == Resources.Messages.Wo())
                    return true;
            }
            // Nicht-interaktiver Lauf ohne expliziten Schalter: Animationen deaktiviert
            if (nonInteractiveRun) return false;
            // Example: env null, hardwareAnimations false, nonInteractiveRun false gives false;
            // env null with nonInteractiveRun true gives false even when the system setting is on.
            return hardwareAnimations;
        }

        /// <summary>
        /// Gathers the three inputs, each in its own try, so one failing source only falls back to
        /// its default: no environment value, system animations on, interactive run.
        /// </summary>
        private static bool Compute()
        {
            string env = null;
            // The variable name comes from Resources.Messages; a null or empty result means no
            // explicit switch.
            try { env = Environment.GetEnvironmentVariable(Resources.Messages.WP()); } catch { }
            bool hw = true;
            try { hw = IsSystemAnimationOn(); } catch { }
            bool nonInteractive = false;
            try { nonInteractive = BridgeEnvironment.NonInteractiveRun; } catch { }
            // Keeping the decision in ResolveAnimationAllowed lets it be called with chosen inputs
            // without touching the environment or Win32.
            return ResolveAnimationAllowed(env, hw, nonInteractive);
        }

        /// <summary>Ease-out-Kurve 1-(1-t)^2, auf [0,1] begrenzt.</summary>
        internal static float EaseOutQuad(float t)
        {
            // Clamping first lets callers pass overshooting progress; t at or above 1 returns
            // exactly 1, so a fade lands on its target.
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            float u = 1f - t;
            // Example: t = 0.5 gives u = 0.5 and 1 - 0.25 = 0.75, so three quarters of the change
            // happens in the first half of the duration.
            return 1f - u * u;
        }

        /// <summary>Fragt die Windows-Einstellung fuer Animationen im Clientbereich ab.</summary>
        internal static bool IsSystemAnimationOn()
        {
            try
            {
                int on = 1;
                // If the call fails the method reports animations on; on success any nonzero value
                // written into on means enabled.
                if (!SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref on, 0)) return true;
                return on != 0;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Zeit-basierter Wert-Fader (16 ms Tick, Stopwatch-Fortschritt, ease-out). Setzt bei abgelaufener Dauer EXAKT den Zielwert.
    /// </summary>
    internal sealed class FadeAnimator
    {
        /// <summary>
        /// Control that is invalidated after each value change; if it is null, no repaint is
        /// requested.
        /// </summary>
        private readonly Control _owner;
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread and Step can touch the owner without
        /// marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Measures real elapsed time, so progress does not depend on how regularly the 16 ms ticks
        /// arrive.
        /// </summary>
        private readonly Stopwatch _sw = new Stopwatch();
        /// <summary>
        /// _from and _to bound the current run and _value is what painting reads through Value;
        /// after clamping in AnimateTo all three stay within 0 to 1.
        /// </summary>
        private float _from, _to, _value;
        private int _ms;

        internal float Value { get { return _value; } }

        internal FadeAnimator(Control owner)
        {
            _owner = owner;
            // A 16 ms interval gives roughly 60 steps per second; the timer only runs while a fade
            // is in progress.
            _timer = new System.Windows.Forms.Timer { Interval = 16 };
            _timer.Tick += (s, e) => Step();
        }

        /// <summary>Sanft zum Zielwert (clamped auf [0,1]); ohne Animationen exakt zum Endwert.</summary>
        internal void AnimateTo(float target, int ms)
        {
            try
            {
                if (target < 0f) target = 0f;
                if (target > 1f) target = 1f;
                // Starting from the current value rather than the previous target lets a new call
                // retarget a fade mid-flight without a jump, e.g. a mouse leave at value 0.6 fades
                // from 0.6 down to 0.
                _from = _value;
                _to = target;
                _ms = ms;
                // Jumps straight to the target when motion is disabled, the duration is not
                // positive, or the change is under 0.001, and stops any running timer so a stale
                // fade cannot overwrite the value.
                if (!AnimationSettings.AnimationsEnabled || ms <= 0 || Math.Abs(_to - _from) < 0.001f)
                {
                    _value = _to;
                    StopTimer();
                    Redraw();
                    return;
                }
                // Reset before Start makes the elapsed count begin at zero for the new run.
                _sw.Reset();
                _sw.Start();
                _timer.Start();
            }
            catch { }
        }

        private void Step()
        {
            try
            {
                // Example: _ms = 120 with 60 ms elapsed gives t = 0.5, so a fade from 0 to 1 is at
                // 0.75 via EaseOutQuad.
                float t = _ms <= 0 ? 1f : (float)_sw.Elapsed.TotalMilliseconds / _ms;
                if (t >= 1f)
                {
                    // Assigns the exact target rather than an eased value, so the final state is
                    // exact even if the last tick comes late.
                    _value = _to;
                    StopTimer();
                }
                else
                {
                    _value = _from + (_to - _from) * AnimationSettings.EaseOutQuad(t);
                }
                Redraw();
            }
            catch { }
        }

        private void StopTimer()
        {
            try { _timer.Stop(); _sw.Reset(); } catch { }
        }

        private void Redraw()
        {
            // Skips invalidation once the owner is disposed, since a tick can still arrive after
            // the control is gone.
            try { if (_owner != null && !_owner.IsDisposed) _owner.Invalidate(); } catch { }
        }

        /// <summary>
        /// Stops and disposes the timer that drives Step; the class never creates a replacement, so
        /// no further ticks follow.
        /// </summary>
        internal void ReleaseTimer()
        {
            try { _timer.Stop(); _timer.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Vektor-Linienicons fuer die Sidebar (Home, Aktivitaet, Sliders, Link, Store, Gauge, Swap, Deploy, Doc, Check, Book, Gear, UserPlus, Shield).
    /// </summary>
    internal static class IconPainter
    {
        /// <summary>
        /// Each of the fourteen values has its own case in DrawIcon; the order here differs from
        /// the list in the class summary.
        /// </summary>
        public enum IconKind
        {
            Gauge, Swap, Deploy, Doc, Check, Book, Gear, UserPlus, Shield,
            Home, Activity, Sliders, Link, Store
        }

        /// <summary>Zeichnet das Icon als Linienzeichnung in color innerhalb von rect; glatt gerendert.</summary>
        public static void DrawIcon(Graphics g, IconKind shape, RectangleF rect, Color color, float width)
        {
            // Saves the caller's smoothing mode so that finally can restore it even if drawing
            // throws.
            var oldSmoothing = g.SmoothingMode;
            try
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Round caps and joins soften the thin strokes at line ends and corners; the pen
                // is disposed after the switch.
                using (var pen = new Pen(color, width))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                    // All coordinates are fractions of rect, written as 24ths or decimals, so each
                    // icon scales with the rectangle and is stretched by a non-square one.
                    float x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;
                    switch (shape)
                    {
                        case IconKind.Home:
                            // Four squares of 7/24 size at 3/24 and 14/24 on each axis form a 2x2
                            // grid; in a 24-pixel rect that is squares at 3 and 14, each 7 wide,
                            // with a 4-pixel gap.
                            foreach (int cx in new[] { 3, 14 })
                                foreach (int cy in new[] { 3, 14 })
                                    g.DrawRectangle(pen, x + w * cx / 24f, y + h * cy / 24f, w * 7f / 24f, h * 7f / 24f);
                            break;
                        case IconKind.Activity:
                            // Three horizontal tracks, each crossed by a short vertical tick, at x
                            // positions 7, 17 and 10 in 24ths.
                            foreach (int ly in new[] { 6, 12, 18 })
                                g.DrawLine(pen, x + w * 3f / 24f, y + h * ly / 24f, x + w * 21f / 24f, y + h * ly / 24f);
                            g.DrawLine(pen, x + w * 7f / 24f, y + h * 3f / 24f, x + w * 7f / 24f, y + h * 9f / 24f);
                            g.DrawLine(pen, x + w * 17f / 24f, y + h * 9f / 24f, x + w * 17f / 24f, y + h * 15f / 24f);
                            g.DrawLine(pen, x + w * 10f / 24f, y + h * 15f / 24f, x + w * 10f / 24f, y + h * 21f / 24f);
                            break;
                        case IconKind.Sliders:
                            g.DrawLine(pen, x + w * 3f / 24f, y + h * 7f / 24f, x + w * 21f / 24f, y + h * 7f / 24f);
                            g.DrawLine(pen, x + w * 3f / 24f, y + h * 17f / 24f, x + w * 21f / 24f, y + h * 17f / 24f);
                            // The knobs are filled with the sidebar surface colour before their
                            // outlines are drawn, which hides the track line behind them.
                            using (var knobFill = new SolidBrush(Theme.Surface2()))
                            {
                                g.FillEllipse(knobFill, x + w * 5f / 24f, y + h * 4f / 24f, w * 6f / 24f, h * 6f / 24f);
                                g.FillEllipse(knobFill, x + w * 13f / 24f, y + h * 14f / 24f, w * 6f / 24f, h * 6f / 24f);
                            }
                            g.DrawEllipse(pen, x + w * 5f / 24f, y + h * 4f / 24f, w * 6f / 24f, h * 6f / 24f);
                            g.DrawEllipse(pen, x + w * 13f / 24f, y + h * 14f / 24f, w * 6f / 24f, h * 6f / 24f);
                            break;
                        case IconKind.Link:
                            // Two overlapping ellipses, the second starting at 0.46 while the
                            // first ends at 0.54, form the chain link.
                            g.DrawEllipse(pen, x + w * 0.08f, y + h * 0.30f, w * 0.46f, h * 0.40f);
                            g.DrawEllipse(pen, x + w * 0.46f, y + h * 0.30f, w * 0.46f, h * 0.40f);
                            break;
                        case IconKind.Store:
                            // Awning outline from left to right, then the counter line, the walls,
                            // the floor and a door between 0.40 and 0.60.
                            g.DrawLines(pen, new[] {
                                new PointF(x + w * 0.10f, y + h * 0.40f), new PointF(x + w * 0.20f, y + h * 0.16f),
                                new PointF(x + w * 0.80f, y + h * 0.16f), new PointF(x + w * 0.90f, y + h * 0.40f) });
                            g.DrawLine(pen, x + w * 0.10f, y + h * 0.40f, x + w * 0.90f, y + h * 0.40f);
                            g.DrawLine(pen, x + w * 0.16f, y + h * 0.44f, x + w * 0.16f, y + h * 0.86f);
                            g.DrawLine(pen, x + w * 0.84f, y + h * 0.44f, x + w * 0.84f, y + h * 0.86f);
                            g.DrawLine(pen, x + w * 0.16f, y + h * 0.86f, x + w * 0.84f, y + h * 0.86f);
                            g.DrawLine(pen, x + w * 0.40f, y + h * 0.86f, x + w * 0.40f, y + h * 0.62f);
                            g.DrawLine(pen, x + w * 0.60f, y + h * 0.86f, x + w * 0.60f, y + h * 0.62f);
                            g.DrawLine(pen, x + w * 0.40f, y + h * 0.62f, x + w * 0.60f, y + h * 0.62f);
                            break;
                        case IconKind.Gauge:
                            // Upper half of a circle, starting at 180 degrees and sweeping 180,
                            // with a needle from near the centre toward the upper right and a hub
                            // filled in the pen colour.
                            g.DrawArc(pen, x + w * 0.05f, y + h * 0.12f, w * 0.9f, h * 0.9f, 180f, 180f);
                            g.DrawLine(pen, x + w * 0.5f, y + h * 0.62f, x + w * 0.74f, y + h * 0.32f);
                            using (var gFill = new SolidBrush(color))
                                g.FillEllipse(gFill, x + w * 0.44f, y + h * 0.56f, w * 0.12f, h * 0.12f);
                            break;
                        case IconKind.Swap:
                            // The top arrow points right with its head at 0.86, the bottom arrow
                            // points left with its head at 0.14.
                            g.DrawLine(pen, x + w * 0.14f, y + h * 0.33f, x + w * 0.84f, y + h * 0.33f);
                            g.DrawLine(pen, x + w * 0.66f, y + h * 0.17f, x + w * 0.86f, y + h * 0.33f);
                            g.DrawLine(pen, x + w * 0.66f, y + h * 0.49f, x + w * 0.86f, y + h * 0.33f);
                            g.DrawLine(pen, x + w * 0.86f, y + h * 0.67f, x + w * 0.16f, y + h * 0.67f);
                            g.DrawLine(pen, x + w * 0.34f, y + h * 0.51f, x + w * 0.14f, y + h * 0.67f);
                            g.DrawLine(pen, x + w * 0.34f, y + h * 0.83f, x + w * 0.14f, y + h * 0.67f);
                            break;
                        case IconKind.Deploy:
                            // A downward arrow into an open tray drawn as a three-sided polyline.
                            g.DrawLine(pen, x + w * 0.5f, y + h * 0.08f, x + w * 0.5f, y + h * 0.62f);
                            g.DrawLine(pen, x + w * 0.28f, y + h * 0.4f, x + w * 0.5f, y + h * 0.62f);
                            g.DrawLine(pen, x + w * 0.72f, y + h * 0.4f, x + w * 0.5f, y + h * 0.62f);
                            g.DrawLines(pen, new[] {
                                new PointF(x + w * 4f / 24f, y + h * 15f / 24f),
                                new PointF(x + w * 4f / 24f, y + h * 20f / 24f),
                                new PointF(x + w * 20f / 24f, y + h * 20f / 24f),
                                new PointF(x + w * 20f / 24f, y + h * 15f / 24f) });
                            break;
                        case IconKind.Doc:
                            // Page outline with the top-right corner cut off, then the fold and
                            // three text lines, the last one shorter.
                            g.DrawLines(pen, new[] {
                                new PointF(x + w * 5f / 24f, y + h * 21f / 24f),
                                new PointF(x + w * 5f / 24f, y + h * 3f / 24f),
                                new PointF(x + w * 15f / 24f, y + h * 3f / 24f),
                                new PointF(x + w * 19f / 24f, y + h * 7f / 24f),
                                new PointF(x + w * 19f / 24f, y + h * 21f / 24f),
                                new PointF(x + w * 5f / 24f, y + h * 21f / 24f) });
                            g.DrawLines(pen, new[] {
                                new PointF(x + w * 15f / 24f, y + h * 3f / 24f),
                                new PointF(x + w * 15f / 24f, y + h * 8f / 24f),
                                new PointF(x + w * 19f / 24f, y + h * 8f / 24f) });
                            g.DrawLine(pen, x + w * 0.32f, y + h * 0.33f, x + w * 0.68f, y + h * 0.33f);
                            g.DrawLine(pen, x + w * 0.32f, y + h * 0.51f, x + w * 0.68f, y + h * 0.51f);
                            g.DrawLine(pen, x + w * 0.32f, y + h * 0.69f, x + w * 0.54f, y + h * 0.69f);
                            break;
                        case IconKind.Check:
                            // Circle with a two-segment check mark whose corner sits at 0.45,
                            // 0.67.
                            g.DrawEllipse(pen, x + w * 0.1f, y + h * 0.1f, w * 0.8f, h * 0.8f);
                            g.DrawLine(pen, x + w * 0.3f, y + h * 0.52f, x + w * 0.45f, y + h * 0.67f);
                            g.DrawLine(pen, x + w * 0.45f, y + h * 0.67f, x + w * 0.72f, y + h * 0.36f);
                            break;
                        case IconKind.Book:
                            // Cover rectangle, a spine line at 0.34 and two text lines.
                            g.DrawRectangle(pen, x + w * 0.16f, y + h * 0.12f, w * 0.68f, h * 0.76f);
                            g.DrawLine(pen, x + w * 0.34f, y + h * 0.12f, x + w * 0.34f, y + h * 0.88f);
                            g.DrawLine(pen, x + w * 0.46f, y + h * 0.34f, x + w * 0.72f, y + h * 0.34f);
                            g.DrawLine(pen, x + w * 0.46f, y + h * 0.52f, x + w * 0.72f, y + h * 0.52f);
                            break;
                        case IconKind.Gear:
                            float gcx = x + w * 0.5f, gcy = y + h * 0.5f;
                            g.DrawEllipse(pen, gcx - w * 0.2f, gcy - h * 0.2f, w * 0.4f, h * 0.4f);
                            // Eight teeth at 45-degree steps (PI * gi / 4), each a radial stroke
                            // from 0.3 to 0.44 of the size outside a ring of radius 0.2; gi = 2
                            // gives PI/2, a tooth pointing straight down because y grows downward.
                            for (int gi = 0; gi < 8; gi++)
                            {
                                double ga = Math.PI * gi / 4.0;
                                float gx = (float)Math.Cos(ga), gy = (float)Math.Sin(ga);
                                g.DrawLine(pen, gcx + gx * w * 0.3f, gcy + gy * h * 0.3f, gcx + gx * w * 0.44f, gcy + gy * h * 0.44f);
                            }
                            break;
                        case IconKind.UserPlus:
                            // Head circle, shoulders as an upper half arc, and a plus sign on the
                            // right.
                            g.DrawEllipse(pen, x + w * 0.22f, y + h * 0.16f, w * 0.3f, h * 0.3f);
                            g.DrawArc(pen, x + w * 0.14f, y + h * 0.5f, w * 0.5f, h * 0.4f, 180f, 180f);
                            g.DrawLine(pen, x + w * 0.76f, y + h * 0.18f, x + w * 0.76f, y + h * 0.44f);
                            g.DrawLine(pen, x + w * 0.63f, y + h * 0.31f, x + w * 0.89f, y + h * 0.31f);
                            break;
                        case IconKind.Shield:
                            // Six straight segments trace the shield clockwise from the top centre
                            // point.
                            g.DrawLine(pen, x + w * 0.5f, y + h * 0.1f, x + w * 0.86f, y + h * 0.24f);
                            g.DrawLine(pen, x + w * 0.86f, y + h * 0.24f, x + w * 0.84f, y + h * 0.54f);
                            g.DrawLine(pen, x + w * 0.84f, y + h * 0.54f, x + w * 0.5f, y + h * 0.9f);
                            g.DrawLine(pen, x + w * 0.5f, y + h * 0.9f, x + w * 0.16f, y + h * 0.54f);
                            g.DrawLine(pen, x + w * 0.16f, y + h * 0.54f, x + w * 0.14f, y + h * 0.24f);
                            g.DrawLine(pen, x + w * 0.14f, y + h * 0.24f, x + w * 0.5f, y + h * 0.1f);
                            break;
                    }
                }
            }
            catch { }
            finally
            {
                // The restore has its own try, so a failure there does not escape the paint
                // either.
                try { g.SmoothingMode = oldSmoothing; } catch { }
            }
        }
    }

    /// <summary>
    /// Eintrag der Sidebar-Navigation: zeichnet Titel, Detailzeile und Statuspunkt.
    /// Draws and manages mouse/focus state, animates the hover via FadeAnimator.
    /// </summary>
    internal sealed class SidebarItem : Control
    {
        /// <summary>
        /// True between a left-button press and the matching release or mouse leave; selects the
        /// pressed fill and decides whether MouseUp fires the click.
        /// </summary>
        private bool _pressed;
        private readonly FadeAnimator _fade;
        private readonly Action _onClick;
        /// <summary>
        /// Defaults come from Resources.Messages until SetContent supplies real text.
        /// </summary>
        private string _title = Resources.Messages.TH();
        private string _detail = Resources.Messages.c();
        /// <summary>
        /// Color.Empty means that no status dot is drawn.
        /// </summary>
        private Color _dot = Color.Empty;

        public SidebarItem(string label, Action onClick)
        {
            _onClick = onClick;
            // The height and the paint insets are scaled with Theme.ScaleForDpi, while the text
            // offsets in OnPaint are fixed pixel values.
            Height = Theme.ScaleForDpi(52);
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
            TabStop = true;
            BackColor = Theme.Surface2();
            Font = Theme.BodyFont();
            // Double buffering with user paint avoids flicker during the hover fade, ResizeRedraw
            // repaints on size changes, and Selectable lets the item take keyboard focus.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            // Each item owns its own fader, which invalidates this control on every step.
            _fade = new FadeAnimator(this);
            // A non-empty label is passed to Theme.ReservedHook; the class makes no other use of
            // it.
            if (!string.IsNullOrEmpty(label)) Theme.ReservedHook(this, label);
        }

        /// <summary>Mutates the visual state of this nav button.</summary>
        public void SetContent(string title, string detail, Color dot)
        {
            // The comparison runs before nulls are replaced, so the repaint is skipped only when
            // all three arguments equal the stored values.
            bool unchanged = _title == title && _detail == detail && _dot == dot;
            _title = title ?? Resources.Messages.c();
            _detail = detail ?? Resources.Messages.c();
            _dot = dot;
            if (!unchanged) { try { Invalidate(); } catch { } }
        }

        /// <summary>
        /// Never returns null, falling back to the same default text that SetContent uses.
        /// </summary>
        internal string Title { get { return _title ?? Resources.Messages.c(); } }

        /// <summary>
        /// Cuts the title at the first of two separator strings from Resources.Messages; for
        /// example, a separator found at index 5 returns the first five characters.
        /// </summary>
        private static string ShortLabel(string text)
        {
            if (string.IsNullOrEmpty(text)) return Resources.Messages.c();
            int cut = text.IndexOf(Resources.Messages.If(), StringComparison.Ordinal);
            // A separator at index 0 or a missing one counts as no cut, so the second separator is
            // tried; if both fail, the full text is returned.
            if (cut <= 0) cut = text.IndexOf(Resources.Messages.IA(), StringComparison.Ordinal);
            if (cut <= 0) return text;
            return text.Substring(0, cut);
        }

        /// <summary>Textplatz fuer die Titelzeile in der kompakten Spaltenbreite.</summary>
        internal int TextWidthLimit
        {
            get
            {
                try
                {
                    // Same inner width as the tile rectangle in OnPaint, minus the 34 pixels
                    // OnPaint keeps around the text; for example, Width 200 with a scaled inset of
                    // 16 gives 184 and then 150.
                    int inner = Math.Max(0, Width - Theme.ScaleForDpi(16));
                    return Math.Max(0, inner - 34);
                }
                catch { return 0; }
            }
        }

        /// <summary>Gemessene Textbreite der Titelzeile mit der gerenderten Control-Font.</summary>
        internal int MeasureTitleWidth
        {
            get
            {
                try
                {
                    // Measures the shortened label, the same text OnPaint draws, with no size
                    // limit and without ampersand prefix handling.
                    var size = TextRenderer.MeasureText(ShortLabel(_title), Font, Size.Empty,
                        (TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix));
                    return size.Width;
                }
                catch { return 0; }
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Fades the highlight in; the immediate Invalidate still repaints when animations are
            // off.
            _fade.AnimateTo(1f, AnimationSettings.HoverMs);
            try { Invalidate(); } catch { }
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving cancels a pending press, so a release outside the item cannot trigger the
            // click.
            _pressed = false;
            _fade.AnimateTo(0f, AnimationSettings.HoverMs);
            try { Invalidate(); } catch { }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A click fires only on a left release inside the client area that follows a left
            // press on this item.
            bool fire = _pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
            _pressed = false;
            try { Invalidate(); } catch { }
            base.OnMouseUp(e);
            // The callback runs after base.OnMouseUp, so MouseUp subscribers see the event first,
            // and any exception it throws is swallowed.
            if (fire && _onClick != null) { try { _onClick(); } catch { } }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys basic = keyData & Keys.KeyCode;
            // Claiming Space and Enter as input keys makes them reach OnKeyDown instead of being
            // consumed by dialog key processing.
            if (basic == Keys.Space || basic == Keys.Enter) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                // Keyboard activation fires on key down, without the pressed state or release
                // check used for the mouse.
                if (_onClick != null) { try { _onClick(); } catch { } }
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            try
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // The full background is painted first, so the area outside the rounded tile keeps
                // the surface colour.
                using (var back = new SolidBrush(Theme.Surface2()))
                    g.FillRectangle(back, ClientRectangle);

                // The tile rectangle is inset 8 scaled units left and right and 4 top and bottom;
                // the dot and text are positioned from it.
                var r = new Rectangle(
                    Theme.ScaleForDpi(8),
                    Theme.ScaleForDpi(4),
                    Math.Max(0, Width - Theme.ScaleForDpi(16)),
                    Math.Max(0, Height - Theme.ScaleForDpi(8)));
                float fade = _fade.Value;

                if (r.Width > 0 && r.Height > 0)
                {
                    // Skips the tile when the fade is nearly zero; pressed takes precedence over
                    // hover.
                    if (_pressed || fade > 0.01f)
                    {
                        // The hover fill blends from the surface colour toward the alternate
                        // surface by the fade value; at 0.75 it is three quarters of the way
                        // there.
                        Color fill = _pressed
                            ? Theme.Border2()
                            : Theme.BlendColors(Theme.Surface2(), Theme.SurfaceAlt2(), fade);
                        // ItemTile.MakeRoundedPath builds the outline with a 6-unit scaled radius;
                        // path and brush are disposed after filling.
                        using (var rounded = ItemTile.MakeRoundedPath(r, Theme.ScaleForDpi(6)))
                        using (var brush = new SolidBrush(fill))
                            g.FillPath(brush, rounded);
                    }
                }

                if (_dot != Color.Empty)
                {
                    // The dot sits 12 scaled units in from the tile's top-left corner and is 8
                    // units across.
                    using (var dotBrush = new SolidBrush(_dot))
                        g.FillEllipse(dotBrush, r.Left + Theme.ScaleForDpi(12), r.Top + Theme.ScaleForDpi(12), Theme.ScaleForDpi(8), Theme.ScaleForDpi(8));
                }

                string line1 = ShortLabel(_title);
                // Compact layout when the tile is narrower than 104 pixels or the control is
                // shorter than 46 scaled units: only the title, centred vertically in the tile.
                if (r.Width < 104 || Height < Theme.ScaleForDpi(46))
                {
                    // Text starts 28 pixels into the tile to clear the dot and leaves 6 on the
                    // right; all widths are clamped at zero.
                    var textEx = new Rectangle(r.Left + 28, r.Top + 4, Math.Max(0, r.Width - 34), Math.Max(0, r.Height - 8));
                    TextRenderer.DrawText(g, line1, Font, textEx, Theme.Text2(),
                        TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
                else
                {
                    // Two-line layout: the title in an 18-pixel band at top + 4 and the detail in
                    // a 16-pixel band at top + 22 in the fainter colour, each cut with an ellipsis
                    // when too long.
                    var line1Rect = new Rectangle(r.Left + 28, r.Top + 4, Math.Max(0, r.Width - 34), 18);
                    TextRenderer.DrawText(g, line1, Font, line1Rect, Theme.Text2(),
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                    var line2Rect = new Rectangle(r.Left + 28, r.Top + 22, Math.Max(0, r.Width - 34), 16);
                    TextRenderer.DrawText(g, _detail, Font, line2Rect, Theme.TextFaint2(),
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }

                // Draws the focus rectangle only when the item has focus and the control reports
                // that focus cues should be shown.
                if (Focused && ShowFocusCues)
                {
                    var focusRect = new Rectangle(r.Left, r.Top, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1));
                    ControlPaint.DrawFocusRectangle(g, focusRect, Theme.Text2(), Theme.Surface2());
                }
            }
            catch { }
        }
    }
}
