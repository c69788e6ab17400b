/*
 * Builds a top-docked panel that turns a list of trade records into at most two clickable summary
 * rows. It also holds a caption shown when there are no rows, a caption shown when rows exist but
 * runtime is off, and a ghost button describing the latest problem record. UpdateRows rebuilds all
 * of this only when the record count, the last record's reference or the runtime flag changes.
 * LayoutRows stacks the visible controls top to bottom and sets the panel's Height, and
 * GetPreferredSize computes the same stack for a proposed width. Row clicks raise
 * ActivityRequested and the button raises IssueRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Licensing;

namespace App;

internal sealed class ActivityPanel : Panel
{
    private readonly Label _empty = Text(Resources.Messages.anX());
    private readonly Label _stopped = Text(Resources.Messages.anx());
    private readonly Button _issue;
    private TradeJournal.TradeRecord? _last;
    /// <summary>
    /// Starts at -1 so the first UpdateRows call never matches the cached count, even for an empty
    /// list.
    /// </summary>
    private int _count = -1;
    private bool _running;
    /// <summary>
    /// Re-entrancy guard: SetBounds on children and the Height assignment in LayoutRows can raise
    /// OnLayout, which would call LayoutRows again.
    /// </summary>
    private bool _arranging;
    internal event Action? ActivityRequested;
    internal event Action? IssueRequested;
    internal event Action? ContentChanged;
    /// <summary>
    /// These helpers subscribe handlers to the matching events; no removal counterparts exist here.
    /// </summary>
    internal void AddActivityRequested(Action handler) => ActivityRequested += handler;
    internal void AddIssueRequested(Action handler) => IssueRequested += handler;
    internal void AddContentChanged(Action handler) => ContentChanged += handler;
    /// <summary>
    /// Row controls currently in Controls; UpdateRows removes and disposes every one before
    /// building new ones.
    /// </summary>
    private readonly List<ActivityRow> _rows = [];

    internal ActivityPanel()
    {
        Name = Resources.Messages.anw();
        Dock = DockStyle.Top;
        Margin = new Padding(0);
        BackColor = Theme.Background();
        _issue = Theme.CreateGhostButton(Resources.Messages.c(), Issue);
        _issue.AutoSize = false;
        _issue.TextAlign = ContentAlignment.MiddleLeft;
        _issue.Margin = new Padding(0);
        _issue.Visible = false;
        Controls.AddRange([_empty, _stopped, _issue]);
    }

    /// <summary>
    /// AutoSize is off because LayoutRows sets each label's bounds itself, and UseMnemonic off
    /// keeps ampersands literal.
    /// </summary>
    private static Label Text(string value) =>
        new()
        {
            Text = value,
            Font = Theme.CaptionFont(),
            ForeColor = Theme.TextMuted2(),
            AutoSize = false,
            Margin = new Padding(0),
            UseMnemonic = false
        };

    /// <summary>
    /// The boxes are those recorded by each row's last OnPaint, so a row that has not painted yet
    /// reports empty rectangles.
    /// </summary>
    internal (Rectangle Symbol, Rectangle Detail, string Text, int Height)[] GetRowLayouts() =>
        _rows.Select(static r => (r.LastSymbolBox, r.LastDetailBox, r.GetDetail(), r.Height)).ToArray();

    internal void UpdateRows(List<TradeJournal.TradeRecord> ea, bool runtime)
    {
        var last = ea.LastOrDefault();
        // Cheap change check: a list with the same count, the same last object by reference and
        // the same runtime flag is treated as unchanged, so edits to earlier records alone do not
        // trigger a rebuild.
        if (_count == ea.Count && ReferenceEquals(last, _last) && _running == runtime)
            return;
        _count = ea.Count; _last = last; _running = runtime;
        foreach (var row in _rows) { Controls.Remove(row); row.Dispose(); }
        _rows.Clear();
        var groups = OrderChainBuilder.BuildChainsByOrder(ea);
        // Only the first two groups returned by BuildChainsByOrder become rows; the rest are not
        // shown.
        foreach (var group in groups.Take(2))
        {
            var row = new ActivityRow(group);
            row.Click += Activate;
            Controls.Add(row);
            _rows.Add(row);
        }
        _empty.Visible = _rows.Count == 0;
        // The stopped caption appears only alongside rows, never together with the empty caption.
        _stopped.Visible = _rows.Count > 0 && !runtime;
        // The issue is the last record that, for EA records, has a status other than two accepted
        // values, and for other records has one specific status.
        var issue = ea.LastOrDefault(static r =>
            r.FromEa ? r.Status != Resources.Messages.eD() && r.Status != Resources.Messages.OZ() : r.Status == Resources.Messages.Ez());
        _issue.Visible = issue != null;
        // With a blank ErrorMsg, a fallback message replaces the error text.
        _issue.Text = issue == null ? Resources.Messages.c()
            : Resources.Messages.anY() + issue.AtLocal.ToString(Resources.Messages.rJ()) + Resources.Messages.he() + (issue.FromEa ? TradeJournal.DescribeRecordOrigin(issue) : Resources.Messages.Js()) + Resources.Messages.he()
              + (string.IsNullOrWhiteSpace(issue.ErrorMsg) ? Resources.Messages.anZ() : issue.ErrorMsg + Resources.Messages.any());
        _issue.AccessibleName = _issue.Text;
        // Layout runs before ContentChanged so listeners already see the new Height.
        LayoutRows();
        ContentChanged?.Invoke();
        Invalidate(true);
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Width is clamped to at least 1 so text measurement never gets a zero or negative width.
        var width = Math.Max(1, proposedSize.Width);
        var height = _rows.Sum(r => r.MeasureHeight(width));
        if (_empty.Visible) height += MeasureText(_empty.Text, _empty.Font, width) + Theme.ScaleForDpi(24);
        if (_stopped.Visible) height += MeasureText(_stopped.Text, _stopped.Font, width) + Theme.ScaleForDpi(12);
        // The issue text is measured 16 scaled pixels narrower than the width, as in LayoutRows,
        // so both give the same height.
        if (_issue.Visible) height += MeasureText(_issue.Text, _issue.Font, width - Theme.ScaleForDpi(16)) + Theme.ScaleForDpi(24);
        return new Size(width, height);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        LayoutRows();
    }

    private void LayoutRows()
    {
        // Skips zero-width layouts and nested calls made while the stack is already being
        // arranged.
        if (_empty == null || _arranging || ClientSize.Width < 1) return;
        _arranging = true;
        try
        {
            var top = 0;
            var w = ClientSize.Width;
            foreach (var row in _rows)
            {
                var h = row.MeasureHeight(w);
                row.SetBounds(0, top, w, h);
                top += h;
            }
            if (_empty.Visible) { var h = MeasureText(_empty.Text, _empty.Font, w) + Theme.ScaleForDpi(24); _empty.SetBounds(0, top, w, h); top += h; }
            // The stopped caption is drawn 8 scaled pixels below the running top, and 12 are
            // reserved so a gap remains under it.
            if (_stopped.Visible) { var h = MeasureText(_stopped.Text, _stopped.Font, w); _stopped.SetBounds(0, top + Theme.ScaleForDpi(8), w, h); top += h + Theme.ScaleForDpi(12); }
            if (_issue.Visible) { var h = MeasureText(_issue.Text, _issue.Font, w - Theme.ScaleForDpi(16)) + Theme.ScaleForDpi(24); _issue.SetBounds(0, top, w, h); top += h; }
            // Sizing the panel to the stacked height lets a top-docked parent give it exactly its
            // content height.
            Height = top;
        }
        finally { _arranging = false; }
    }

    /// <summary>
    /// Returns at least one line height even for empty text; the flags match the row Draw helper so
    /// measured and drawn wrapping agree.
    /// </summary>
    private static int MeasureText(string text, Font font, int width) =>
        Math.Max(Theme.MeasureLineHeight(font), TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height);

    private void Issue(object? s, EventArgs e) => IssueRequested?.Invoke();

    private void Activate(object? s, EventArgs e) => ActivityRequested?.Invoke();

    /// <summary>
    /// Owner-drawn button summarising one group of trade events: time, symbol and detail on the
    /// left, then target, a coloured status dot with result text, and a trailing glyph.
    /// </summary>
    private sealed class ActivityRow : Button
    {
        private readonly string _time;
        private readonly string _symbol;
        private readonly string _detail;
        private readonly string _target;
        private readonly string _result;
        private readonly OrderJournalResult _state;
        private bool _hover;
        /// <summary>
        /// Set during OnPaint and read back through GetRowLayouts.
        /// </summary>
        internal Rectangle LastSymbolBox;
        internal Rectangle LastDetailBox;
        internal string GetDetail() => _detail;

        /// <summary>
        /// The action is the last event whose Row is not from the EA; when there is none, the first
        /// event stands in for it. An empty list throws at ea[0].
        /// </summary>
        internal ActivityRow(List<TradeEvent2> ea)
        {
            var leg = ea[0];
            var actionIndex = ea.FindLastIndex(static r => !r.Row.FromEa);
            var action = actionIndex < 0 ? leg : ea[actionIndex];
            // Keeps records from the action onward; the action itself always stays. Other records
            // from the EA stay only when their AckId is blank or equals the action's MsgId, or when
            // the action has no MsgId.
            var docs = ea.Skip(Math.Max(0, actionIndex))
                .Where((r, i) => i == 0 || !r.Row.FromEa || string.IsNullOrEmpty(action.Row.MsgId) ||
                            string.IsNullOrEmpty(r.Row.AckId) || r.Row.AckId == action.Row.MsgId)
                .ToList();
            // Rebuilds chains from the kept rows and uses the first element of the first chain as
            // the summary source.
            var eam = OrderChainBuilder.BuildChainsByOrder(docs.Select(static r => r.Row).ToList())[0][0];
            // The shown time comes from the kept event with the latest AtLocal, which need not be
            // the last in the list.
            var latest = docs.OrderByDescending(static r => r.Row.AtLocal).First();
            var detailRows = docs.Where(static r => r.Row.FromEa).ToArray();
            var symbol = eam.Row.AtasSymbol;
            if (string.IsNullOrWhiteSpace(symbol)) symbol = leg.Row.AtasSymbol;
            var symbols = string.Join(Resources.Messages.oD(), detailRows.Select(static r => r.Row.MtSymbol).Where(static s => !string.IsNullOrWhiteSpace(s)).Distinct());
            // With symbol X and EA symbols Y, the text is X, the separator and Y; if the EA
            // symbols are blank or equal X, just X; a blank X falls back to eam.Symbol.
            _symbol = string.IsNullOrWhiteSpace(symbol) ? eam.Symbol :
                string.IsNullOrWhiteSpace(symbols) || symbol == symbols ? symbol : symbol + Resources.Messages.Jv() + symbols;
            _time = latest.Time; _state = eam.Result;
            _result = eam.ResultText();
            // A specific action status overrides the target; otherwise a target equal to one
            // marker value is replaced by the record origin for EA rows, or by a fixed message for
            // other rows.
            _target = action.Row.Status == Resources.Messages.Ez() ? Resources.Messages.BUX()
                : eam.Target == Resources.Messages.fL() && eam.Row.FromEa ? TradeJournal.DescribeRecordOrigin(eam.Row) : eam.Target == Resources.Messages.fL() ? Resources.Messages.BQk() : eam.Target;
            // Several EA rows give a fixed message; a single one with an MtVolume gives that
            // volume plus a suffix; otherwise the action's Volume with a prefix, or Messages.c()
            // when it is blank.
            var volume = detailRows.Length > 1 ? Resources.Messages.eg() : detailRows.Length == 1 && !string.IsNullOrWhiteSpace(detailRows[0].Row.MtVolume) ? detailRows[0].Row.MtVolume + Resources.Messages.Bmo() : string.IsNullOrWhiteSpace(action.Row.Volume) ? Resources.Messages.c() : Resources.Messages.BUx() + action.Row.Volume;
            // Event values are checked before Action values, so a matching Event always decides
            // the label.
            var actionText = action.Row.Event == Resources.Messages.eJ() ? Resources.Messages.eQ()
                : action.Row.Event == Resources.Messages.Fq() ? Resources.Messages.cv()
                : action.Row.Event == Resources.Messages.Oz() ? Resources.Messages.cW()
                : action.Row.Action == Resources.Messages.Ex() ? Resources.Messages.oj()
                : action.Row.Action == Resources.Messages.oi() ? Resources.Messages.oJ() : Resources.Messages.cu();
            // The separator is added only when the volume text is non-empty.
            _detail = actionText + (volume.Length == 0 ? Resources.Messages.c() : Resources.Messages.IA() + volume);
            AccessibleRole = AccessibleRole.ListItem;
            AccessibleName = _symbol;
            AccessibleDescription = _time + Resources.Messages.IL() + _detail + Resources.Messages.IL() + _target + Resources.Messages.IL() + _result;
            AutoSize = false;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Margin = new Padding(0);
            Cursor = Cursors.Hand;
            // UserPaint makes OnPaint draw everything; double buffering avoids flicker on hover
            // repaints.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Height is the taller of the left stack (symbol, a 6 gap, then detail) and the right
        /// column (target at 110 wide, result at 88), plus 24 padding, but never under 60; in
        /// unscaled units a 30 symbol and 20 detail give 56 + 24 = 80.
        /// </summary>
        internal int MeasureHeight(int width)
        {
            var (_, columnWidth, targetLeft, _, rightEdge) = Columns(width);
            var leftHeight = ActivityPanel.MeasureText(_symbol, Theme.BodyStrongFont(), columnWidth) + Theme.ScaleForDpi(6) + ActivityPanel.MeasureText(_detail, Theme.CaptionFont(), columnWidth);
            var rightHeight = Math.Max(ActivityPanel.MeasureText(_target, Theme.CaptionFont(), Theme.ScaleForDpi(110)), ActivityPanel.MeasureText(_result, Theme.CaptionFont(), Theme.ScaleForDpi(88)));
            return Math.Max(Theme.ScaleForDpi(60), Math.Max(leftHeight, rightHeight) + Theme.ScaleForDpi(24));
        }

        /// <summary>
        /// In unscaled units a width of 400 gives left 64, right 376, resultLeft 276, targetLeft
        /// 150 and leftWidth 70; very narrow widths clamp leftWidth to 1.
        /// </summary>
        private static (int left, int leftWidth, int targetLeft, int resultLeft, int rightEdge) Columns(int width)
        {
            var left = Theme.ScaleForDpi(64); var right = width - Theme.ScaleForDpi(24);
            var resultLeft = right - Theme.ScaleForDpi(100);
            var targetLeft = resultLeft - Theme.ScaleForDpi(110) - Theme.ScaleForDpi(16);
            return (left, Math.Max(1, targetLeft - left - Theme.ScaleForDpi(16)), targetLeft, resultLeft, right);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(_hover ? Theme.Surface2() : Theme.Background());
            var (left, leftWidth, targetLeft, resultLeft, rightEdge) = Columns(Width);
            var pad = Theme.ScaleForDpi(12);
            var resultWidth = Theme.ScaleForDpi(100);
            var targetWidth = Theme.ScaleForDpi(110);
            // The trailing glyph sits in a 20-wide box starting at the right edge from Columns.
            var iconLeft = rightEdge;
            var symbolHeight = ActivityPanel.MeasureText(_symbol, Theme.BodyStrongFont(), leftWidth);
            LastSymbolBox = new Rectangle(left, pad, leftWidth, symbolHeight);
            // The detail box takes the space under the symbol down to the bottom padding.
            LastDetailBox = new Rectangle(left, pad + symbolHeight + Theme.ScaleForDpi(6), leftWidth, Height - 2 * pad - symbolHeight - Theme.ScaleForDpi(6));
            Draw(_time, Theme.GetScaledFont(-0.75f, FontStyle.Regular), new Rectangle(0, pad, Theme.ScaleForDpi(56), Height - pad), Theme.TextFaint2());
            Draw(_symbol, Theme.BodyStrongFont(), LastSymbolBox, Theme.Text2());
            Draw(_detail, Theme.CaptionFont(), LastDetailBox, Theme.TextMuted2());
            Draw(_target, Theme.CaptionFont(), new Rectangle(targetLeft, pad, targetWidth, Height - 2 * pad), Theme.TextFaint2());
            // Rejected maps to the bad colour, Pending to warn, the zero value or Ignored to idle,
            // and every other result to ok.
            using (var dot = new SolidBrush(_state == OrderJournalResult.Rejected ? Theme.StatusBad()
                : _state == OrderJournalResult.Pending ? Theme.StatusWarn() : (int)_state == 0 || _state == OrderJournalResult.Ignored ? Theme.StatusIdle() : Theme.StatusOk()))
            {
                g.FillEllipse(dot, resultLeft, pad + Theme.ScaleForDpi(5), Theme.ScaleForDpi(5), Theme.ScaleForDpi(5));
            }
            Draw(_result, Theme.CaptionFont(), new Rectangle(resultLeft + Theme.ScaleForDpi(12), pad, resultWidth - Theme.ScaleForDpi(12), Height - 2 * pad), Theme.Text2());
            Draw(Resources.Messages.ok(), Theme.BodyFont(), new Rectangle(iconLeft, pad, Theme.ScaleForDpi(20), Height - 2 * pad), Theme.TextFaint2());
            using (var pen = new Pen(Theme.Border2()))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            // The focus rectangle is drawn only when focused and when the system asks for focus
            // cues, such as after keyboard navigation.
            if (Focused && ShowFocusCues)
            {
                var focus = ClientRectangle; focus.Inflate(-Theme.ScaleForDpi(2), -Theme.ScaleForDpi(2));
                ControlPaint.DrawFocusRectangle(g, focus, Theme.Accent2(), Theme.Background());
            }

            void Draw(string text, Font font, Rectangle rect, Color color) =>
                TextRenderer.DrawText(g, text, font, rect, color,
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
        /// <summary>
        /// Hover changes only the background colour, so a repaint is enough.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
        /// <summary>
        /// Focus changes repaint so the focus rectangle appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
}
