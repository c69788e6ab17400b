using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// A scrolling panel whose native scroll bars are kept hidden (it scrolls by wheel and by
    /// AutoScrollPosition). It counts changes of its scroll range and of its window style, so the
    /// layout checks can see needless relayouts.
    /// </summary>
    internal sealed class ScrollBarHidingPanel : Panel
    {
        private const int WM_STYLECHANGED = 0x7D;
        private const long WS_HSCROLL = 0x00100000;
        private const long WS_VSCROLL = 0x00200000;
        private const int SB_BOTH = 3;

        private int _rangeChanges;
        private int _styleChanges;
        private Size _lastRange = Size.Empty;

        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, bool bShow);

        public ScrollBarHidingPanel()
        {
            AutoScroll = true;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background();
        }

        public int GetRangeChangeCount() { return _rangeChanges; }
        public int GetStyleChangeCount() { return _styleChanges; }
        public void ResetRangeTracking() { _rangeChanges = 0; _lastRange = DisplayRectangle.Size; }
        public void ResetStyleCounter() { _styleChanges = 0; }

        /// <summary>True while a native scroll bar style is on the window.</summary>
        public bool IsScrollStyleSet() { return (Theme.GetWindowStyle(this) & (WS_HSCROLL | WS_VSCROLL)) != 0; }

        /// <summary>Pixels the content is wider than the visible area.</summary>
        public int HorizontalOverflow() { return Math.Max(0, DisplayRectangle.Width - ClientSize.Width); }

        public void HideScrollBarsNow()
        {
            if (!IsHandleCreated) return;
            try { ShowScrollBar(Handle, SB_BOTH, false); } catch (Exception) { }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Size range = DisplayRectangle.Size;
            if (range != _lastRange) { _lastRange = range; _rangeChanges++; }
            HideScrollBarsNow();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_STYLECHANGED) _styleChanges++;
            base.WndProc(ref m);
        }

        /// <summary>Counts a failure for each visible panel under root that shows a native scroll bar, and names it after the label.</summary>
        public static void ReportScrollableControls(Control root, ref int failures, string label)
        {
            if (root == null) return;
            if (root is ScrollBarHidingPanel p && p.Visible && p.IsScrollStyleSet())
            {
                failures++;
                Console.WriteLine(label + " " + p.Name + " " + Theme.GetWindowStyle(p).ToString("X8"));
            }
            foreach (Control c in root.Controls) ReportScrollableControls(c, ref failures, label);
        }
    }
}
