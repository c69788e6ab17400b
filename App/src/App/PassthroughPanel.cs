using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// The window's root table. Points the CaptionPassthrough callback calls caption, and the outer
    /// EdgePad pixels (resize border), are transparent to hit-testing, so the form answers them.
    /// </summary>
    internal sealed class PassthroughPanel : TableLayoutPanel
    {
        private const int WM_NCHITTEST = 0x84;
        private const int HTTRANSPARENT = -1;

        public Func<Point, bool> CaptionPassthrough { get; set; }
        public int EdgePad { get; set; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCHITTEST)
            {
                long lp = m.LParam.ToInt64();
                Point p = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                bool edge = EdgePad > 0 && (p.X < EdgePad || p.Y >= Height - EdgePad || p.X >= Width - EdgePad);
                if (edge || (CaptionPassthrough != null && CaptionPassthrough(p)))
                {
                    m.Result = (IntPtr)HTTRANSPARENT;
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
