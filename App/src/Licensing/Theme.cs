using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// Theme of the desktop app: palette (light and dark), fonts, scaling from the 96-DPI baseline,
    /// text measuring and the counters the layout checks read. Factories and controls are in the
    /// other pieces of this class.
    /// </summary>
    internal static partial class Theme
    {
        private static bool _dark;

        /// <summary>DPI the sizes are scaled to; 96 is the baseline (100 %).</summary>
        public static int CurrentDpi { get; set; } = 96;
        /// <summary>How often a window recorded its DPI here.</summary>
        public static int CurrentDpiWrites { get; set; }
        /// <summary>Relayout passes done by RelayoutSection.</summary>
        public static int CallsForDiagnostics { get; private set; }
        /// <summary>Text measurements done by MeasureLineHeight/MeasureTextWidth.</summary>
        public static int LineMeasuresForDiagnostics { get; private set; }
        /// <summary>When set, helpers that would open a message box stay quiet.</summary>
        public static bool QuietDialogsForDiagnostics { get; set; }

        // ---- palette: first value light, second dark ----
        private static Color Pick(int light, int dark) { return Color.FromArgb(unchecked((int)0xFF000000) | (_dark ? dark : light)); }

        public static Color Background() { return Pick(0xF4F5F7, 0x202020); }
        public static Color Surface2() { return Pick(0xFFFFFF, 0x2B2B2B); }
        public static Color SurfaceAlt2() { return Pick(0xEEF0F3, 0x353535); }
        public static Color DefaultPanelColor() { return Pick(0xF8F9FA, 0x262626); }
        public static Color Border2() { return Pick(0xDDE1E6, 0x474747); }
        public static Color Text2() { return Pick(0x1C2026, 0xECECEC); }
        public static Color TextMuted2() { return Pick(0x5C6470, 0xAEAEAE); }
        public static Color MutedText() { return TextMuted2(); }
        public static Color TextFaint2() { return Pick(0x8A93A0, 0x858585); }
        public static Color Accent2() { return Pick(0x2563EB, 0x60A5FA); }
        public static Color AccentSoft2() { return Pick(0xDBEAFE, 0x1E3A5F); }
        public static Color AccentOnSoft2() { return Pick(0x1E40AF, 0xBFDBFE); }
        public static Color OnAccent2() { return Pick(0xFFFFFF, 0x0F172A); }
        public static Color SelectionBack2() { return Pick(0xCCDDFA, 0x264F78); }
        public static Color StatusOk() { return Pick(0x1F9D55, 0x4ADE80); }
        public static Color StatusOkSoft() { return Pick(0xDCF5E6, 0x173D27); }
        public static Color StatusWarn() { return Pick(0xC2410C, 0xFB923C); }
        public static Color StatusWarnSoft() { return Pick(0xFFEDD5, 0x45290F); }
        public static Color StatusBad() { return Pick(0xB91C1C, 0xF87171); }
        public static Color StatusBadSoft() { return Pick(0xFEE2E2, 0x4A1C1C); }
        public static Color StatusIdle() { return Pick(0x646E7D, 0xA0AAB4); }
        public static Color StatusIdleSoft() { return Pick(0xECEEF1, 0x373A3E); }

        public static bool IsDarkMode() { return _dark; }
        public static void SetDarkMode(bool darkMode) { _dark = darkMode; }
        public static string ThemeName() { return _dark ? Resources.Messages.acs() : Resources.Messages.acS(); }

        /// <summary>True for the soft fills of pills and banners.</summary>
        public static bool IsSoftTint(Color c)
        {
            int argb = c.ToArgb();
            foreach (Color soft in new[] { StatusOkSoft(), StatusWarnSoft(), StatusBadSoft(), StatusIdleSoft(), AccentSoft2() })
                if (soft.ToArgb() == argb) return true;
            return false;
        }

        /// <summary>Linear blend: fade 0 gives a, fade 1 gives b.</summary>
        public static Color BlendColors(Color a, Color b, float fade)
        {
            fade = Math.Max(0f, Math.Min(1f, fade));
            return Color.FromArgb(
                (int)Math.Round(a.R + (b.R - a.R) * fade),
                (int)Math.Round(a.G + (b.G - a.G) * fade),
                (int)Math.Round(a.B + (b.B - a.B) * fade));
        }

        private static double Luminance(Color c)
        {
            Func<int, double> lin = v => { double s = v / 255d; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); };
            return 0.2126 * lin(c.R) + 0.7152 * lin(c.G) + 0.0722 * lin(c.B);
        }

        /// <summary>WCAG contrast ratio, from 1 to 21.</summary>
        public static double ContrastRatio(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        /// <summary>The ink if it reads on bg (4.5:1), else the ink blended toward black or white until it does.</summary>
        public static Color ReadableTint(Color bg, Color ink)
        {
            Color toward = Luminance(bg) > 0.4 ? Color.Black : Color.White;
            Color c = ink;
            for (int i = 1; i <= 10 && ContrastRatio(c, bg) < 4.5; i++) c = BlendColors(ink, toward, i / 10f);
            return c;
        }

        // ---- DPI ----
        public static int ScaleForDpi(int value) { return (int)Math.Round(value * CurrentDpi / 96d); }
        public static float ScaleForDpi(float value) { return value * CurrentDpi / 96f; }
        public static int ScaleForDpi(double value) { return (int)Math.Round(value * CurrentDpi / 96d); }
        /// <summary>The font's line height at the baseline, scaled.</summary>
        public static int ScaleForDpi(Font font) { return ScaleForDpi(font == null ? 0 : font.Height); }

        /// <summary>Reads the desktop's DPI into CurrentDpi (stays 96 when it can't be read).</summary>
        public static void DetectSystemDpi()
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    if (g.DpiX > 0) CurrentDpi = (int)Math.Round(g.DpiX);
            }
            catch { }
        }

        // ---- fonts (points; 9 pt body) ----
        private const string UiFamily = "Segoe UI";
        private const string MonoFamily = "Consolas";
        private static readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();

        private static Font Cached(string family, float size, FontStyle style)
        {
            string key = family + "|" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)style;
            lock (_fonts)
            {
                if (!_fonts.TryGetValue(key, out Font f))
                {
                    f = new Font(family, Math.Max(1f, size), style, GraphicsUnit.Point);
                    _fonts[key] = f;
                }
                return f;
            }
        }

        public static Font BodyFont() { return Cached(UiFamily, 9f, FontStyle.Regular); }
        public static Font BodyStrongFont() { return Cached(UiFamily, 9f, FontStyle.Bold); }
        public static Font BodySmallFont() { return Cached(UiFamily, 8.25f, FontStyle.Regular); }
        public static Font BodySmallBoldFont() { return Cached(UiFamily, 8.25f, FontStyle.Bold); }
        public static Font CaptionFont() { return Cached(UiFamily, 8.25f, FontStyle.Regular); }
        public static Font SectionTitleFont() { return Cached(UiFamily, 11f, FontStyle.Bold); }
        public static Font HeroFont() { return Cached(UiFamily, 16f, FontStyle.Bold); }
        public static Font MonoFont() { return Cached(MonoFamily, 9f, FontStyle.Regular); }

        /// <summary>Body size plus delta points, one instance per (delta, style).</summary>
        public static Font GetSystemScaledFont(float delta, FontStyle style) { return Cached(UiFamily, BodyFont().Size + delta, style); }
        public static Font GetScaledFont(float delta, FontStyle style) { return GetSystemScaledFont(delta, style); }
        /// <summary>A font whose pixel size is the given points at dpi rather than at the baseline.</summary>
        public static Font GetFontAtDpi(float size, int dpi, FontStyle style) { return Cached(UiFamily, size * (dpi <= 0 ? 96 : dpi) / 96f, style); }
        public static int GetFontHeight(Font font) { return font == null ? 0 : font.Height; }

        // ---- measuring ----
        private const TextFormatFlags MeasureFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        public static int MeasureLineHeight(Font font)
        {
            LineMeasuresForDiagnostics++;
            return TextRenderer.MeasureText("Ag", font ?? BodyFont(), Size.Empty, MeasureFlags).Height;
        }

        public static int MeasureTextWidth(string text, Font font)
        {
            LineMeasuresForDiagnostics++;
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, font ?? BodyFont(), Size.Empty, MeasureFlags).Width;
        }

        /// <summary>Height the control needs at its current width, margins included.</summary>
        public static int MeasureContentHeight(Control c)
        {
            if (c == null || !c.Visible) return 0;
            int h;
            if (c is Label l && !l.AutoSize)
            {
                LineMeasuresForDiagnostics++;
                int w = Math.Max(1, l.Width - l.Padding.Horizontal);
                h = TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(w, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + l.Padding.Vertical;
                h = Math.Max(h, l.MinimumSize.Height);
            }
            else if (c is TableLayoutPanel || c is FlowLayoutPanel || c.AutoSize)
            {
                h = Math.Max(c.GetPreferredSize(new Size(Math.Max(1, c.Width), 0)).Height, c.MinimumSize.Height);
            }
            else h = c.Height;
            return h + c.Margin.Vertical;
        }

        // ---- marks the layout checks read ----
        private static readonly HashSet<Control> _mustFit = new HashSet<Control>();
        private static readonly HashSet<Control> _explain = new HashSet<Control>();
        private static readonly List<WeakReference> _toggles = new List<WeakReference>();

        public static void MarkMustFit(Control c) { if (c != null) { _mustFit.Add(c); c.Disposed += (_, _) => _mustFit.Remove(c); } }
        public static bool IsMustFit(Control c) { return c != null && _mustFit.Contains(c); }
        public static void MarkExplainBox(Control c) { if (c != null) { _explain.Add(c); c.Disposed += (_, _) => _explain.Remove(c); } }
        public static bool IsExplainBox(Control c) { return c != null && _explain.Contains(c); }
        public static bool IsSectionTitle(Label l) { return l != null && ReferenceEquals(l.Font, SectionTitleFont()); }
        public static bool IsProseLabel(Label l) { return l != null && _prose.Contains(l); }
        public static bool IsThemedSelector(LayoutAudit.ComboPanel c) { return c != null && c.BackColor == Surface2(); }

        /// <summary>Remembers a details toggle, so ExpandAllToggles can open it.</summary>
        public static void TrackExpandToggle(CheckBox toggle) { if (toggle != null) _toggles.Add(new WeakReference(toggle)); }

        public static void ExpandAllToggles()
        {
            foreach (WeakReference w in _toggles.ToArray())
            {
                if (w.Target is CheckBox cb && !cb.IsDisposed) cb.Checked = true;
                else _toggles.Remove(w);
            }
        }

        /// <summary>A hook kept for the controls that pass their label; the label is neither stored nor shown (see SidebarItem).</summary>
        public static void ReservedHook(Control c, string label) { }

        /// <summary>Which keyboard or mouse input came last, for focus outlines.</summary>
        public static class FocusTracker
        {
            private static bool _keyboardLast;
            private static bool _installed;
            public static bool KeyboardLast { get { return _keyboardLast; } }
            public static void SetKeyboardLast(bool keyboard) { _keyboardLast = keyboard; }

            public static void Install()
            {
                if (_installed) return;
                _installed = true;
                Application.AddMessageFilter(new Filter());
            }

            private sealed class Filter : IMessageFilter
            {
                public bool PreFilterMessage(ref Message m)
                {
                    if (m.Msg == 0x0100 || m.Msg == 0x0104) _keyboardLast = true;          // WM_KEYDOWN, WM_SYSKEYDOWN
                    else if (m.Msg == 0x0201 || m.Msg == 0x0204) _keyboardLast = false;    // WM_LBUTTONDOWN, WM_RBUTTONDOWN
                    return false;
                }
            }
        }

        /// <summary>A focus outline shows on a focused button when the keyboard moved there.</summary>
        public static bool HasFocusOutline(Button b) { return b != null && b.Focused && FocusTracker.KeyboardLast; }

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        /// <summary>The window style bits (GWL_STYLE) of the control's handle.</summary>
        public static long GetWindowStyle(Control c)
        {
            if (c == null || !c.IsHandleCreated) return 0;
            try { return (uint)GetWindowLong32(c.Handle, -16); } catch { return 0; }
        }
    }
}
