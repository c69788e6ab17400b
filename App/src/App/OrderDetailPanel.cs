/*
 * Shows the chosen order, its fields and its receipts as custom-painted text in a scrolling
 * control whose native scrollbars are removed. SetSelection stores the order and receipts, builds
 * the accessible text and calls RefitContent. RefitContent runs FitContentHeight without a
 * Graphics to measure the content height and set AutoScrollMinSize. OnPaint runs the same method
 * with a translated Graphics to draw it, so measuring and drawing share one layout path. Keys move
 * AutoScrollPosition, and EnforceCleanHost runs after handle creation, layout, scrolling and some
 * window messages to hide any scrollbar the base class brings back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Licensing;

namespace App;

/// <summary>
/// Detail view for the selected order: summary lines, the lifecycle receipts and a raw IPC footer.
/// Native scrollbars are suppressed; the content scrolls through AutoScrollPosition and the keyboard.
/// </summary>
internal sealed class OrderDetailPanel : ScrollableControl
{
    /// <summary>
    /// Null means no order is chosen; painting and the accessible text then switch to placeholder
    /// content.
    /// </summary>
    private TradeEvent2? _selected;
    /// <summary>
    /// Never null, because SetSelection swaps a null list for an empty one; FitContentHeight
    /// therefore reads Count and loops over it without a check.
    /// </summary>
    private IReadOnlyList<TradeEvent2> _receipts = Array.Empty<TradeEvent2>();
    /// <summary>
    /// Window style bits for the two scrollbars, cleared both when the window is created and later
    /// on the live window.
    /// </summary>
    private const int WS_VSCROLL = 0x0020_0000;
    private const int WS_HSCROLL = 0x0010_0000;
    private const int GWL_STYLE = -16;
    private const int SB_VERT = 1;
    private const int SB_HORZ = 0;
    [DllImport("user32.dll")]
    private static extern bool ShowScrollBar(IntPtr hWnd, int bar, bool show);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll", SetLastError = false)]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    /// <summary>
    /// Guards against re-entry: setting AutoScrollMinSize can raise layout or resize work that
    /// calls RefitContent again, and the flag makes that inner call return at once.
    /// </summary>
    private bool _fitting;
    /// <summary>
    /// Same text that SetSelection sets for a null selection, so the state before any selection
    /// matches the cleared state.
    /// </summary>
    private string _accessibleText = "No open order receipt.";

    internal string GetAccessibleText() => _accessibleText;

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // Removes the scrollbar styles before the handle exists, so the window starts without
            // bars even though AutoScroll is on.
            p.Style &= ~(WS_HSCROLL | WS_VSCROLL);
            return p;
        }
    }
    /// <summary>
    /// Hides both bars and clears their style bits on the live window, because the base class can
    /// show them again when it recalculates scrolling. Each native step has its own try block, so a
    /// failed call neither stops the other step nor escapes into layout, scroll or paint handlers.
    /// </summary>
    private void EnforceCleanHost()
    {
        // Reading Handle without a handle would create one, so the method waits until the window
        // exists.
        if (!IsHandleCreated) return;
        try { ShowScrollBar(Handle, SB_VERT, false); ShowScrollBar(Handle, SB_HORZ, false); }
        catch { }
        try
        {
            int s = GetWindowLong(Handle, GWL_STYLE);
            // Writes the style only when one of the bits is actually set, so most calls make no
            // write.
            if ((s & (WS_HSCROLL | WS_VSCROLL)) != 0) SetWindowLong(Handle, GWL_STYLE, s & ~(WS_HSCROLL | WS_VSCROLL));
        }
        catch { }
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        EnforceCleanHost();
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        // Clamps the minimum before base layout, for the reason given in WndProc.
        if (HorizontalScroll.Minimum < 0) HorizontalScroll.Minimum = 0; // see WndProc
        base.OnLayout(e);
        EnforceCleanHost();
    }
    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        EnforceCleanHost();
    }
    protected override void WndProc(ref Message m)
    {
        // Mono's scroll recalculation leaves the unused horizontal bar at -1..-1 once the client is narrower
        // than a scrollbar (the hidden page's 1x1), and then throws on every later layout; Windows never does.
        if (HorizontalScroll.Minimum < 0) HorizontalScroll.Minimum = 0;
        base.WndProc(ref m);
        // After the base class handles one of these message codes, the bars are hidden again,
        // since base processing can show them.
        if (m.Msg == 0x0115 || m.Msg == 0x0114 || m.Msg == 0x020A || m.Msg == 0x0100 || m.Msg == 0x0018)
            EnforceCleanHost();
    }
    internal OrderDetailPanel()
    {
        Name = "atas-order-detail-board";
        Dock = DockStyle.Fill;
        Margin = new Padding(Theme.ScaleForDpi(22), 0, 0, 0);
        // UserPaint with double buffering puts all drawing in OnPaint. Selectable together with
        // TabStop lets the panel take focus for key scrolling. ResizeRedraw repaints because text
        // wrapping depends on the width.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        // AutoScroll stays on so AutoScrollPosition and AutoScrollMinSize keep working even though
        // the bars are hidden.
        AutoScroll = true;
        BackColor = Theme.Background();
        AccessibleName = "Order ticket";
    }

    internal void SetSelection(TradeEvent2 selected, IReadOnlyList<TradeEvent2> receipts)
    {
        // Compares keys before _selected is overwritten, so only a different order resets the
        // scroll position; refreshing the same order's receipts keeps where the reader was.
        bool changed = OrderBlotter.KeyOf(_selected) != OrderBlotter.KeyOf(selected);
        _selected = selected;
        _receipts = receipts ?? Array.Empty<TradeEvent2>();
        // Puts the order's log line, detail and error on separate lines, then each receipt on its
        // own line as log line, code and error joined by " · ".
        _accessibleText = selected == null
            ? "No open order receipt."
            : selected.ToLogLine() + "\n" + selected.Row.Detail + "\n" + selected.Row.ErrorMsg + "\n"
              + string.Join("\n", _receipts.Select(r => r.ToLogLine() + " · " + r.Row.Code + " · " + r.Row.ErrorMsg));
        AccessibleDescription = _accessibleText;
        // Refits before the scroll reset so the new content height bounds the position.
        RefitContent();
        if (changed) AutoScrollPosition = Point.Empty;
        Invalidate();
    }

    private void RefitContent()
    {
        // Skipped while the control has no width, since there is no layout yet; OnResize calls it
        // again once a width exists.
        if (_fitting || Width <= 0) return;
        _fitting = true;
        try
        {
            // A width of 0 rules out horizontal scrolling; 12 scaled pixels of bottom padding are
            // added to the measured height.
            AutoScrollMinSize = new Size(0, FitContentHeight(null) + Theme.ScaleForDpi(12));
        }
        finally
        {
            _fitting = false;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        RefitContent();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Masks off modifier bits so Shift+Down and similar combinations also count as navigation
        // keys.
        Keys k = keyData & Keys.KeyCode;
        // Declaring these as input keys keeps them from being used for focus navigation, so
        // OnKeyDown receives them.
        return k is Keys.PageDown or Keys.PageUp or Keys.Home or Keys.End or Keys.Down or Keys.Up
               || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // AutoScrollPosition.Y is negative when scrolled down; a value of -450 means the view
        // starts 450 pixels into the content.
        int y = -AutoScrollPosition.Y;
        // Furthest offset. Content 900 high in a 400-high client gives 500; content shorter than
        // the client gives 0.
        int max = Math.Max(0, AutoScrollMinSize.Height - ClientSize.Height);
        // A page is the client height minus a 24-pixel overlap, and at least 1. At 100% scale a
        // 400-high client gives 376.
        int page = Math.Max(1, ClientSize.Height - Theme.ScaleForDpi(24));
        int target;
        switch (e.KeyCode)
        {
            case Keys.PageDown: target = y + page; break;
            case Keys.PageUp: target = y - page; break;
            case Keys.Home: target = 0; break;
            case Keys.End: target = max; break;
            case Keys.Down: target = y + Theme.ScaleForDpi(24); break;
            case Keys.Up: target = y - Theme.ScaleForDpi(24); break;
            // Any other key goes to the base handler without scrolling.
            default: base.OnKeyDown(e); return;
        }
        // Clamps into the range 0..max. From offset 450, PageDown gives 826, which is clamped to
        // 500.
        AutoScrollPosition = new Point(0, Math.Clamp(target, 0, max));
        EnforceCleanHost();
        Invalidate();
        // SuppressKeyPress stops the matching KeyPress so the key has no further effect.
        e.Handled = e.SuppressKeyPress = true;
    }

    /// <summary>
    /// A click takes keyboard focus so the scroll keys work right away.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }

    /// <summary>
    /// Repaints so the focus rectangle appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Background());
        using var left = new Pen(Theme.Border2());
        g.DrawLine(left, 0, 0, 0, Height);
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(Theme.Accent2(), Theme.ScaleForDpi(2));
            // Drawn before the translate, so the focus rectangle stays fixed to the viewport while
            // content scrolls beneath it.
            g.DrawRectangle(focus, Theme.ScaleForDpi(3), Theme.ScaleForDpi(3), Math.Max(1, Width - Theme.ScaleForDpi(7)), Math.Max(1, Height - Theme.ScaleForDpi(7)));
        }
        // Shifts drawing by the negative scroll offset; the PreserveGraphicsTranslateTransform
        // flag in DrawLine makes text rendering honour this shift.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        // Draws the content; the returned height is only needed by RefitContent.
        FitContentHeight(g);
    }

    /// <summary>Measures the detail content at the current viewport width and, given a
    /// Graphics, draws it; returns the content height.</summary>
    int FitContentHeight(Graphics? g)
    {
        int pad = Theme.ScaleForDpi(20);
        int y = Theme.ScaleForDpi(10);
        // Text width is the client width minus the 20-pixel left pad and 8 pixels on the right,
        // never below 1.
        int width = Math.Max(1, ClientSize.Width - pad - Theme.ScaleForDpi(8));
        // Local helper that skips blank segments completely (no height, no gap), measures wrapped
        // height, draws only when a Graphics is given, and advances y by height plus gap. Because
        // y moves the same way in both passes, the measured height equals the painted height.
        void DrawLine(string segment, Font font, Color color, int gap = 12)
        {
            if (string.IsNullOrWhiteSpace(segment)) return;
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;
            // An unbounded height lets the text wrap over as many lines as it needs without
            // clipping the measurement.
            int height = TextRenderer.MeasureText(segment, font, new Size(width, int.MaxValue), flags).Height;
            if (g != null) TextRenderer.DrawText(g, segment, font,
                new Rectangle(pad, y, width, height), color, flags);
            y += height + Theme.ScaleForDpi(gap);
        }
        DrawLine(_selected == null ? "Order ticket" : "Order ticket · " + _selected.Time, Theme.BodySmallFont(), Theme.TextFaint2());
        // With no selection, draws only the placeholder lines and returns early.
        if (_selected == null) { DrawLine("No order selected", Theme.BodySmallFont(), Theme.TextMuted2()); DrawLine("Choose a failed, rejected, cancelled, or invalid row to inspect its receipt.", Theme.BodyFont(), Theme.TextFaint2()); return y; }
        DrawLine(_selected.EventText + " · " + _selected.Symbol, Theme.SectionTitleFont(), Theme.Text2());
        // An empty Volume leaves only the direction, with no trailing separator.
        DrawLine(_selected.Direction + (_selected.Volume.Length > 0 ? " · " + _selected.Volume : ""), Theme.BodySmallFont(), Theme.TextMuted2());
        DrawLine("Order: " + _selected.Row.OrderId, Theme.MonoFont(), Theme.TextFaint2());
        DrawLine(_selected.Row.Detail, Theme.BodySmallFont(), Theme.TextMuted2());
        DrawLine(_selected.Row.ErrorMsg, Theme.BodySmallFont(), Theme.StatusBad());
        // The divider is drawn only when painting, but y still advances next, so measure and paint
        // stay equal.
        if (g != null) using (var lp = new Pen(Theme.Border2()))
            g.DrawLine(lp, pad, y, Width - Theme.ScaleForDpi(8), y);
        y += Theme.ScaleForDpi(16);
        DrawLine("Lifecycle", Theme.BodySmallBoldFont(), Theme.Text2());
        // With no receipts, the message depends on the selected row's FromEa flag.
        if (_receipts.Count == 0) DrawLine(_selected.Row.FromEa ? "No receipt." : "MT5 bridge unavailable.", Theme.BodySmallFont(), Theme.TextMuted2());
        foreach (TradeEvent2 r in _receipts)
        {
            // A blank Target falls back to "event"; rejected receipts use the bad-status colour.
            DrawLine((string.IsNullOrWhiteSpace(r.Target) ? "event" : r.Target) + " · " + r.ResultText(), Theme.BodySmallBoldFont(), r.IsRejected() ? Theme.StatusBad() : Theme.Text2());
            // Joins only the non-blank code, error and detail; if all three are blank the result
            // is empty and DrawLine skips it.
            DrawLine(string.Join(" · ", new[] { r.Row.Code, r.Row.ErrorMsg, r.Row.Detail }.Where(s => !string.IsNullOrWhiteSpace(s))), Theme.BodyFont(), Theme.TextMuted2());
        }
        // Last heading uses a gap of 0, so the returned height ends at its bottom edge.
        DrawLine("Raw IPC", Theme.BodyFont(), Theme.TextFaint2(), 0);
        return y;
    }
}
