/*
 * Shows trade journal records as a scrollable, filterable blotter, either as a column list or as
 * larger event cards, depending on EventCards. SetLines groups the records, counts them per filter
 * and rebuilds the flat _display list. OnPaint and the mouse and key handlers all work from
 * _display, with _top as the index of the first visible row. The row geometry comes from one set
 * of height properties, so painting, hit-testing and scrolling agree. Changing the selection
 * raises SelectionChanged with the chosen event and the EA events that acknowledge it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Licensing;

namespace App;

internal sealed class OrderBlotter : Control
{
    private OrderFilter _filter = OrderFilter.All;
    /// <summary>
    /// Index into _display of the first painted row. Wheel and list-mode key handlers may push it
    /// out of range, and VisibleTop clamps it back on the next read.
    /// </summary>
    private int _top;
    /// <summary>
    /// True while the scrollbar thumb is being dragged: from a press on the scrollbar column until
    /// the next mouse-up. While true, mouse moves drive _top and the thumb is drawn in the accent
    /// colour.
    /// </summary>
    private bool _dragBar;
    private bool _running;
    /// <summary>
    /// The selected event, matched by reference in card painting and by KeyOf when the display is
    /// rebuilt.
    /// </summary>
    private TradeEvent2 _selected;
    /// <summary>
    /// Chooses both the grouping used by SetLines and the card layout. Row heights and paint paths
    /// switch at once, but the groups only change on the next SetLines call.
    /// </summary>
    internal bool EventCards;
    internal event Action<TradeEvent2, IReadOnlyList<TradeEvent2>> SelectionChanged;
    internal void AddSelectionChanged(Action<TradeEvent2, IReadOnlyList<TradeEvent2>> handler) => SelectionChanged += handler;
    /// <summary>
    /// Filter counts cached by SetLines. In card mode they count only the first event of each
    /// group, and in list mode they count every event.
    /// </summary>
    private int _countAll;
    private int _countAccepted;
    private int _countRejected;
    /// <summary>
    /// Static diagnostics written during painting and shared by every instance. They record what
    /// the last paint showed.
    /// </summary>
    internal static int LastPaintedLinesForDiagnostics;
    internal static string LastEmptyTextForDiagnostics = Resources.Messages.EmptyTextReset();
    internal static string EmptyBaselineForDiagnostics = Resources.Messages.EmptyBaselineReset();
    internal static bool LastHeaderShownForDiagnostics;
    /// <summary>
    /// Kept in parallel with FilterLabels: index i in both arrays describes the same chip, and
    /// hit-testing relies on this order.
    /// </summary>
    private static readonly OrderFilter[] Filters =
    [
        OrderFilter.All,
        OrderFilter.NewOrders,
        OrderFilter.Rejected,
        OrderFilter.Closes,
        OrderFilter.Accepted
    ];
    private static readonly string[] FilterLabels =
    [
        Resources.Messages.FilterAllLabel(),
        Resources.Messages.NewOrdersLabel(),
        Resources.Messages.RejectedLabel(),
        Resources.Messages.ClosesLabel(),
        Resources.Messages.AcceptedLabel()
    ];

    public OrderBlotter()
    {
        // User-painted and double-buffered, with ResizeRedraw so the row layout is recomputed on
        // every resize. Selectable and TabStop let the control take focus for the keyboard
        // handlers.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Fill;
        BackColor = Theme.Surface2();
        Font = Theme.BodyFont();
        TabStop = true;
        Margin = new Padding(0);
    }

    private List<List<TradeEvent2>> _groups = [];
    private readonly List<TradeEvent2> _display = [];

    /// <summary>
    /// Rebuilds the groups, counts and display from fresh records. The counts must be set before
    /// the _top clamp below, because VisibleLines depends on _countAll through the summary strip
    /// and footer heights.
    /// </summary>
    internal void SetLines(List<TradeJournal.TradeRecord> lines)
    {
        _groups = EventCards ? OrderChainBuilder.BuildRelayLinked(lines) : OrderChainBuilder.BuildChainsByOrder(lines);
        _countAll = 0;
        _countAccepted = 0;
        _countRejected = 0;
        foreach (List<TradeEvent2> group in _groups)
        foreach (TradeEvent2 line in group)
        {
            // In card mode a group is one card, so only its head event is counted.
            if (EventCards && !ReferenceEquals(line, group[0]))
                continue;
            _countAll++;
            // Rejection is checked first, so a rejected final event counts as rejected and never
            // as accepted.
            if (line.IsRejected())
                _countRejected++;
            else if (line.IsFinal())
                _countAccepted++;
        }
        BuildDisplay();
        // The empty-state diagnostics are reset only once rows exist again; PaintEmpty sets them
        // again while the list stays empty.
        if (_display.Count > 0)
        {
            LastEmptyTextForDiagnostics = Resources.Messages.EmptyTextReset();
            EmptyBaselineForDiagnostics = Resources.Messages.EmptyBaselineReset();
        }
        // Keeps _top at most count minus visible rows. For example, with 40 rows, 10 visible and
        // _top at 35, _top becomes 30.
        if (_top > Math.Max(0, _display.Count - VisibleLines))
            _top = Math.Max(0, _display.Count - VisibleLines);
        Invalidate();
    }

    internal void SetRunning(bool running)
    {
        // Repaints only on a real change. The footer appears only when the blotter is not running
        // and holds at least one event.
        if (_running == running) return;
        _running = running;
        Invalidate();
    }

    internal int VisibleRowCount() => VisibleLines;
    internal int DisplayCount() => _display.Count;
    internal int TotalCount => _countAll;
    internal OrderFilter CurrentFilter => _filter;
    /// <summary>
    /// Accepted and Rejected use the cached counts. New orders and closes are counted over every
    /// event in every group, card mode or not, and events from the EA are left out.
    /// </summary>
    internal int CountFor(OrderFilter filter) => filter switch
    {
        OrderFilter.Accepted => _countAccepted,
        OrderFilter.Rejected => _countRejected,
        OrderFilter.NewOrders => _groups.SelectMany(x => x)
            .Count(x => !x.Row.FromEa && x.Row.Event == Resources.Messages.EventNewOrder()),
        OrderFilter.Closes => _groups.SelectMany(x => x)
            .Count(x => !x.Row.FromEa && x.Row.Event == Resources.Messages.EventClose()),
        _ => _countAll
    };

    internal void SetOrders(List<TradeJournal.TradeRecord> lines) => SetLines(lines);
    /// <summary>
    /// Switching filters scrolls to the top and rebuilds the display; BuildDisplay keeps the
    /// selection if the same event is still shown.
    /// </summary>
    internal void SetFilter(OrderFilter filter)
    {
        if (_filter == filter) return;
        _filter = filter;
        _top = 0;
        BuildDisplay();
        Invalidate();
    }

    /// <summary>
    /// Simulates a left click at the centre of the chip, so the same path as a real click runs. An
    /// unknown filter gets index -1, FilterRect returns an empty rectangle, and the method returns
    /// false.
    /// </summary>
    internal bool ClickFilter(OrderFilter filter)
    {
        int i = Array.IndexOf(Filters, filter);
        Rectangle rect = FilterRect(i);
        if (rect.IsEmpty) return false;
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, rect.X + rect.Width / 2, rect.Y + rect.Height / 2, 0));
        return true;
    }

    /// <summary>
    /// Flattens the visible groups into _display. Groups are first admitted by IsVisibleGroup, then
    /// single events are dropped for the new-order and close filters. Afterwards it reselects the
    /// previously selected event by key, or falls back to the first row, or to null when nothing is
    /// shown. SelectLine always runs, so SelectionChanged fires on every rebuild.
    /// </summary>
    private void BuildDisplay()
    {
        string selectedKey = KeyOf(_selected);
        _display.Clear();
        foreach (List<TradeEvent2> group in _groups)
        {
            if (!IsVisibleGroup(group)) continue;
            for (int i = 0; i < group.Count; i++)
            {
                // Card mode shows only the head event of each group.
                if (EventCards && i > 0)
                    continue;
                if (_filter == OrderFilter.NewOrders && (group[i].Row.FromEa || group[i].Row.Event != Resources.Messages.EventNewOrder()))
                    continue;
                if (_filter == OrderFilter.Closes && (group[i].Row.FromEa || group[i].Row.Event != Resources.Messages.EventClose()))
                    continue;
                _display.Add(group[i]);
            }
        }
        SelectLine(_display.FirstOrDefault(x => KeyOf(x) == selectedKey) ?? _display.FirstOrDefault());
    }

    /// <summary>
    /// Builds an identity string from source, message id, ack id, local time ticks, event, target
    /// and order id, so a selection can be found again among newly built event objects. A null line
    /// maps to the Empty message value, which no built key is compared against in BuildDisplay
    /// unless nothing was selected.
    /// </summary>
    internal static string KeyOf(TradeEvent2 line) => line is null
        ? Resources.Messages.Empty()
        : line.Row.Source + Resources.Messages.KeySeparator() + line.Row.MsgId + Resources.Messages.KeySeparator() + line.Row.AckId + Resources.Messages.KeySeparator()
            + line.Row.AtLocal.Ticks + Resources.Messages.KeySeparator() + line.Row.Event + Resources.Messages.KeySeparator() + line.Row.Target + Resources.Messages.KeySeparator()
            + line.Row.OrderId;

    /// <summary>
    /// Stores the selection and collects its correlated events: EA events whose AckId equals the
    /// selected line's MsgId under ordinal comparison. EA lines, lines without a MsgId and null get
    /// an empty list.
    /// </summary>
    private void SelectLine(TradeEvent2 line)
    {
        _selected = line;
        var correlated = new List<TradeEvent2>();
        if (line is not null && !line.Row.FromEa && !string.IsNullOrEmpty(line.Row.MsgId))
            correlated = _groups.SelectMany(x => x).Where(x => x.Row.FromEa
                && string.Equals(x.Row.AckId, line.Row.MsgId, StringComparison.Ordinal)).ToList();
        SelectionChanged?.Invoke(line, correlated);
        Invalidate();
    }

    private bool IsVisibleGroup(List<TradeEvent2> group)
    {
        // The Rejected filter keeps groups that have any rejected event. Accepted, the default
        // arm, keeps groups that have a final event and no rejected one. The other filters admit
        // every group and filter single events in BuildDisplay.
        return _filter switch
        {
            OrderFilter.All => true,
            OrderFilter.NewOrders or OrderFilter.Closes => true,
            OrderFilter.Rejected => group.Any(row => row.IsRejected()),
            _ => group.Any(row => row.IsFinal()) && !group.Any(row => row.IsRejected())
        };
    }

    /// <summary>
    /// Returns the log lines of the rows that are on screen now, joined by the line break message,
    /// using the same range as PaintLines.
    /// </summary>
    internal string VisibleText()
    {
        int skip = VisibleTop;
        var builder = new StringBuilder();
        for (int i = skip; i < _display.Count && i < skip + VisibleLines; i++)
        {
            if (builder.Length > 0) builder.Append(Resources.Messages.LineBreak());
            builder.Append(_display[i].ToLogLine());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Layout sizes in DPI-scaled pixels. Card mode uses taller rows, no column header and a
    /// narrower horizontal padding.
    /// </summary>
    private int SummaryH => Theme.ScaleForDpi(30);
    private int RowH => Theme.ScaleForDpi(EventCards ? 62 : 32);
    private int HeaderH => Theme.ScaleForDpi(EventCards ? 0 : 22);
    /// <summary>
    /// The scrollbar takes width only when the rows do not fit. A zero width also tells OnPaint and
    /// OnMouseDown that there is no scrollbar.
    /// </summary>
    private int ScrollbarW => _display.Count <= VisibleLines ? 0 : Theme.ScaleForDpi(8);
    private int PadX => Theme.ScaleForDpi(EventCards ? 4 : 12);
    private int ColGap => Theme.ScaleForDpi(EventCards ? 10 : 8);
    private bool ShowFooter => !_running && _countAll > 0;
    private int FooterH => ShowFooter ? Theme.ScaleForDpi(26) : 0;
    private bool EmptyState => _display.Count == 0;
    /// <summary>
    /// The summary strip with the filter chips is hidden while there are no events at all.
    /// </summary>
    private int SummaryStripH => _countAll == 0 ? 0 : SummaryH;
    private int HeaderStripH => SummaryStripH + HeaderH;
    /// <summary>
    /// Space left for rows between the top strips and the footer, never below 1. For example, a
    /// height of 400 with scaled strip heights of 30 and 22, a 26 footer and 32-pixel rows gives
    /// 322, which is 10 visible lines.
    /// </summary>
    private int BodyH => Math.Max(1, ClientSize.Height - HeaderStripH - FooterH);
    private int VisibleLines => Math.Max(1, BodyH / RowH);
    /// <summary>
    /// Right edge of the list columns, leaving room for the scrollbar and the padding.
    /// </summary>
    private int ScrollbarX => ClientSize.Width - ScrollbarW - PadX;
    private int VisibleTop
    {
        // Clamps _top into 0 to count minus visible rows and stores the clamped value, so any
        // out-of-range scroll is corrected on read.
        get
        {
            int visible = VisibleLines;
            int maximum = Math.Max(0, _display.Count - visible);
            if (_top > maximum) _top = maximum;
            if (_top < 0) _top = 0;
            return _top;
        }
    }

    /// <summary>
    /// Paints back to front: background, filter chips, column header, then rows or the empty state,
    /// then footer and scrollbar. The scrollbar is painted last so its thumb lies over the rows.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        using (var background = new SolidBrush(
            EventCards ? Theme.Background() : Theme.Surface2()))
            graphics.FillRectangle(background, ClientRectangle);
        LastEmptyTextForDiagnostics = Resources.Messages.EmptyTextReset();
        if (_countAll > 0) PaintFilters(graphics);
        // The column header appears only in list mode and only when there are rows.
        LastHeaderShownForDiagnostics = !EmptyState && !EventCards;
        if (!EmptyState && !EventCards) PaintHeader(graphics);
        int painted = 0;
        if (EmptyState) PaintEmpty(graphics);
        else painted = PaintLines(graphics);
        LastPaintedLinesForDiagnostics = painted;
        if (FooterH > 0) PaintFooter(graphics);
        if (ScrollbarW > 0) PaintScrollbar(graphics);
    }

    /// <summary>
    /// Lays out the list columns for a row at y. Order, target, volume, direction and symbol are
    /// placed leftward from ScrollbarX, and time sits at the left padding. The event column takes
    /// what is left between time and symbol, but never less than 60 scaled pixels, so on a narrow
    /// control it can overlap the symbol.
    /// </summary>
    private void RowColumns(int y, out Rectangle time, out Rectangle eventText,
        out Rectangle symbol, out Rectangle direction, out Rectangle volume,
        out Rectangle target, out Rectangle order)
    {
        int right = ScrollbarX;
        int orderW = Theme.ScaleForDpi(92);
        int targetW = Theme.ScaleForDpi(76);
        int volumeW = Theme.ScaleForDpi(62);
        int directionW = Theme.ScaleForDpi(48);
        int orderX = right - orderW;
        int targetX = orderX - ColGap - targetW;
        int directionX = targetX - ColGap - volumeW - ColGap - directionW;
        int symbolW = Theme.ScaleForDpi(80);
        int symbolX = directionX - ColGap - symbolW;
        int timeW = Theme.ScaleForDpi(58);
        int timeX = PadX;
        int eventX = timeX + timeW + ColGap;
        int eventW = Math.Max(Theme.ScaleForDpi(60), symbolX - ColGap - eventX);
        int rowH = RowH;
        time = new Rectangle(timeX, y, timeW, rowH);
        eventText = new Rectangle(eventX, y, eventW, rowH);
        symbol = new Rectangle(symbolX, y, symbolW, rowH);
        direction = new Rectangle(directionX, y, directionW, rowH);
        volume = new Rectangle(directionX + directionW + ColGap, y, volumeW, rowH);
        target = new Rectangle(targetX, y, targetW, rowH);
        order = new Rectangle(orderX, y, orderW, rowH);
    }

    /// <summary>
    /// The title and hint tell "no events at all" apart from "events exist but the filter hides
    /// them". The card and list hints differ only in the first case.
    /// </summary>
    private void PaintEmpty(Graphics graphics)
    {
        string title = _countAll == 0 ? Resources.Messages.EmptyTitleNoLines() : Resources.Messages.EmptyTitleFiltered();
        string hint = _countAll == 0
            ? EventCards ? Resources.Messages.EmptyHintCards() : Resources.Messages.EmptyHintList()
            : Resources.Messages.EmptyHintFiltered();
        Font titleFont = Theme.BodyStrongFont();
        Font hintFont = Theme.CaptionFont();
        // Centres a block about 52 scaled pixels tall in the body, but keeps it at least 8 scaled
        // pixels below the strips.
        int y = HeaderStripH + Math.Max(Theme.ScaleForDpi(8), (BodyH - Theme.ScaleForDpi(52)) / 2);
        int left = PadX;
        int width = Math.Max(Theme.ScaleForDpi(120), ScrollbarX - left);
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(graphics, title, titleFont, new Rectangle(left, y, width, Theme.ScaleForDpi(24)),
            Theme.Text2(), flags);
        TextRenderer.DrawText(graphics, hint, hintFont, new Rectangle(left, y + Theme.ScaleForDpi(26), width, Theme.ScaleForDpi(20)),
            Theme.TextMuted2(), flags);
        // Stores the shown text and its position relative to the body for diagnostics.
        LastEmptyTextForDiagnostics = title + Resources.Messages.TextSeparator() + hint;
        EmptyBaselineForDiagnostics = Resources.Messages.BaselineLeftLabel() + left + Resources.Messages.BaselinePadLabel() + PadX
            + Resources.Messages.BaselineTopLabel() + (y - HeaderStripH)
            + Resources.Messages.BaselineBodyLabel() + BodyH;
    }

    private void PaintHeader(Graphics graphics)
    {
        // The header sits directly under the summary strip, or at the top when that strip is
        // hidden.
        int y = SummaryStripH;
        var headerRect = new Rectangle(0, y, ClientSize.Width, HeaderH);
        using (var background = new SolidBrush(Theme.SurfaceAlt2()))
            graphics.FillRectangle(background, headerRect);
        using (var pen = new Pen(Theme.Border2())) graphics.DrawLine(pen, 0, headerRect.Bottom - 1, ClientSize.Width, headerRect.Bottom - 1);
        RowColumns(y, out Rectangle time, out Rectangle eventText, out Rectangle symbol,
            out Rectangle direction, out Rectangle volume, out Rectangle target, out Rectangle order);
        Font font = Theme.CaptionFont();
        Draw(graphics, Resources.Messages.ColumnTime(), font, Theme.TextMuted2(), time, false);
        Draw(graphics, Resources.Messages.ColumnEvent(), font, Theme.TextMuted2(), eventText, false);
        Draw(graphics, Resources.Messages.ColumnSymbol(), font, Theme.TextMuted2(), symbol, false);
        Draw(graphics, Resources.Messages.ColumnDirection(), font, Theme.TextMuted2(), direction, false);
        Draw(graphics, Resources.Messages.ColumnVolume(), font, Theme.TextMuted2(), volume, true);
        Draw(graphics, Resources.Messages.ColumnTarget(), font, Theme.TextMuted2(), target, false);
        Draw(graphics, Resources.Messages.ColumnOrder(), font, Theme.TextMuted2(), order, false);
    }

    /// <summary>
    /// Paints rows from VisibleTop down, at most VisibleLines of them, and returns how many were
    /// drawn. Each row's y comes from the paint counter rather than the display index, so the first
    /// visible row always starts right under the strips.
    /// </summary>
    private int PaintLines(Graphics graphics)
    {
        int rowH = RowH;
        int visible = VisibleLines;
        int first = VisibleTop;
        int right = ClientSize.Width - ScrollbarW;
        int painted = 0;
        using (var pen = new Pen(Theme.Border2()))
        for (int i = first; i < _display.Count && i < first + visible; i++)
        {
            int y = HeaderStripH + painted * rowH;
            TradeEvent2 line = _display[i];
            if (EventCards)
            {
                // In card mode the selected card is shown by a filled background, found by
                // reference.
                if (ReferenceEquals(line, _selected))
                    using (var background = new SolidBrush(Theme.SurfaceAlt2()))
                        graphics.FillRectangle(background, 0, y, right, rowH);
                int timeW = Theme.ScaleForDpi(45);
                int _right = Theme.ScaleForDpi(70);
                // Cards show only the first five characters of the time.
                Draw(graphics, line.Time[..5], Theme.GetScaledFont(-0.75f, FontStyle.Regular), Theme.TextFaint2(),
                    new Rectangle(PadX, y, timeW, rowH), false);
                var rightRect = new Rectangle(right - PadX - Theme.ScaleForDpi(30) - _right, y, _right, rowH);
                int mainLeft = PadX + timeW + ColGap;
                int mainW = Math.Max(1, rightRect.Left - mainLeft - ColGap);
                // Adds the distinct non-blank MtSymbol values of the child events after the
                // symbol, unless there are none or they equal the symbol itself.
                string protocols = string.Join(Resources.Messages.TextSeparator(), line.Children.Select(x => x.Row.MtSymbol)
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal));
                string symbol = line.Symbol + (protocols.Length == 0 || protocols == line.Symbol
                    ? Resources.Messages.Empty() : Resources.Messages.ProtocolSeparator() + protocols);
                Draw(graphics, symbol, Theme.GetScaledFont(.75f, FontStyle.Bold), Theme.Text2(),
                    new Rectangle(mainLeft, y + Theme.ScaleForDpi(10), mainW, Theme.ScaleForDpi(20)), false);
                // Maps the event to a card caption: close, modify and cancel get labels. A new
                // order shows buy or sell (or the raw direction) followed by its volume unless
                // there is no volume. Any other event uses its own EventText.
                string eventText = line.Row.Event == Resources.Messages.EventClose() ? Resources.Messages.ClosesLabel()
                    : line.Row.Event == Resources.Messages.EventModify() ? Resources.Messages.ModifyLabel()
                    : line.Row.Event == Resources.Messages.EventCancel() ? Resources.Messages.CancelLabel()
                    : line.Row.Event == Resources.Messages.EventNewOrder() ? (line.Direction == Resources.Messages.DirectionBuy() ? Resources.Messages.BuyLabel()
                        : line.Direction == Resources.Messages.DirectionSell() ? Resources.Messages.SellLabel() : line.Direction)
                        + (line.Volume == Resources.Messages.NoVolume() ? Resources.Messages.Empty() : Resources.Messages.VolumeSeparator() + line.Volume)
                    : line.EventText;
                Draw(graphics, eventText,
                    Theme.CaptionFont(), Theme.TextMuted2(), new Rectangle(mainLeft, y + Theme.ScaleForDpi(33), mainW, Theme.ScaleForDpi(18)), false);
                // Cards use only the text colour from StateColors, as a dot in front of the result
                // text.
                StateColors(line.Result, out Color stateFill, out Color stateText,
                    out bool stateFilled);
                using (var brush = new SolidBrush(stateText))
                    graphics.FillEllipse(brush, rightRect.Left, y + (rowH - Theme.ScaleForDpi(6)) / 2,
                        Theme.ScaleForDpi(6), Theme.ScaleForDpi(6));
                Draw(graphics, line.ResultText(), Theme.CaptionFont(), Theme.Text2(),
                    new Rectangle(rightRect.Left + Theme.ScaleForDpi(13), y, rightRect.Width - Theme.ScaleForDpi(13), rowH), false);
                Draw(graphics, Resources.Messages.CardChevron(), Theme.BodySmallFont(), Theme.TextFaint2(),
                    new Rectangle(right - PadX - Theme.ScaleForDpi(20), y, Theme.ScaleForDpi(20), rowH), false);
                graphics.DrawLine(pen, PadX, y + rowH - 1, right - PadX, y + rowH - 1);
                painted++;
                continue;
            }
            // List mode: columns come from RowColumns, and the order column holds the state pill
            // instead of the order id.
            RowColumns(y, out Rectangle time, out Rectangle eventRect, out Rectangle symbolRect,
                out Rectangle direction, out Rectangle volume, out Rectangle target, out Rectangle order);
            Font mono = Theme.MonoFont();
            Font body = Theme.BodyFont();
            Draw(graphics, line.Time, mono, Theme.TextMuted2(), time, false);
            PaintEvent(graphics, line, eventRect);
            Draw(graphics, line.Symbol, body, Theme.Text2(), symbolRect, false);
            Draw(graphics, line.Direction, body, Theme.TextMuted2(), direction, false);
            Draw(graphics, line.Volume, mono, Theme.Text2(), volume, true);
            Draw(graphics, line.Target, body, Theme.TextMuted2(), target, false);
            PaintState(graphics, line, order);
            graphics.DrawLine(pen, PadX, y + rowH - 1, right - PadX, y + rowH - 1);
            painted++;
        }
        return painted;
    }

    /// <summary>
    /// Child events get an elbow glyph and a 16 scaled pixel indent in muted colour. Parent events
    /// show their OrderIdText after the measured event text plus 6 pixels, but only when more than
    /// 20 scaled pixels remain.
    /// </summary>
    private void PaintEvent(Graphics graphics, TradeEvent2 line, Rectangle rect)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        if (line.Child)
        {
            var elbow = new Rectangle(rect.X, rect.Y, Theme.ScaleForDpi(16), rect.Height);
            TextRenderer.DrawText(graphics, Resources.Messages.ChildElbow(), Theme.BodyFont(), elbow, Theme.TextFaint2(), flags);
            rect = new Rectangle(rect.X + Theme.ScaleForDpi(16), rect.Y, rect.Width - Theme.ScaleForDpi(16), rect.Height);
        }
        int tagW = TextRenderer.MeasureText(line.EventText, Theme.BodyFont()).Width;
        TextRenderer.DrawText(graphics, line.EventText, Theme.BodyFont(),
            rect, line.Child ? Theme.TextMuted2() : Theme.Text2(), flags);
        if (!line.Child && line.OrderIdText.Length > 0)
        {
            int x = rect.X + tagW + Theme.ScaleForDpi(6);
            int w = rect.Right - x;
            if (w > Theme.ScaleForDpi(20))
                TextRenderer.DrawText(graphics, line.OrderIdText, Theme.BodyFont(),
                    new Rectangle(x, rect.Y, w, rect.Height), Theme.TextFaint2(), flags);
        }
    }

    /// <summary>
    /// Shared single-line text drawing: ellipsis at the end, no padding or mnemonic handling,
    /// vertically centred, optionally right-aligned.
    /// </summary>
    private static void Draw(Graphics graphics, string text, Font font, Color color,
        Rectangle rect, bool rightAligned)
    {
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
        if (rightAligned) flags |= TextFormatFlags.Right;
        TextRenderer.DrawText(graphics, text, font, rect, color, flags);
    }

    /// <summary>
    /// Draws a rounded status pill in the order column. Events without a result get nothing. The
    /// pill is the text width plus 30 scaled pixels but never wider than the column. The dot is
    /// filled or outlined by the flag from StateColors, and the caption colour comes from
    /// Theme.ReadableTint on the pill fill.
    /// </summary>
    private void PaintState(Graphics graphics, TradeEvent2 line, Rectangle rect)
    {
        if (line.Result == OrderJournalResult.None) return;
        StateColors(line.Result, out Color background, out Color text, out bool filled);
        Font font = Theme.CaptionFont();
        var baseFormat = TextFormatFlags.NoPadding;
        string label = line.ResultText();
        Size textSize = TextRenderer.MeasureText(label, font);
        int pillH = Theme.ScaleForDpi(22);
        int pillW = Math.Min(rect.Width, textSize.Width + Theme.ScaleForDpi(30));
        int pillY = rect.Y + (rect.Height - pillH) / 2;
        var pill = new Rectangle(rect.X, pillY, pillW, pillH);
        using (GraphicsPath path = ItemTile.MakeRoundedPath(pill, pillH / 2))
        using (var brush = new SolidBrush(background))
            graphics.FillPath(brush, path);
        int dotSize = Theme.ScaleForDpi(6);
        var dot = new Rectangle(pill.X + Theme.ScaleForDpi(9), pill.Y + (pillH - dotSize) / 2, dotSize, dotSize);
        if (filled)
            using (var brush = new SolidBrush(text))
                graphics.FillEllipse(brush, dot);
        else
            using (var pen = new Pen(text, Math.Max(1f, Theme.ScaleForDpi(1))))
                graphics.DrawEllipse(pen, dot);
        Color captionColor = Theme.ReadableTint(background, text);
        using (new SolidBrush(captionColor))
            TextRenderer.DrawText(graphics, label, font,
                new Rectangle(dot.Right + Theme.ScaleForDpi(5), pill.Y, pill.Width, pillH),
                captionColor, baseFormat | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Maps a result to fill, text colour and dot style. Pending, closed and rejected get a filled
    /// dot. Accepted, protected and cancelled share the ok colours with an outlined dot, ignored is
    /// idle and outlined, and any other value falls back to neutral colours.
    /// </summary>
    private static void StateColors(OrderJournalResult state, out Color fill, out Color text, out bool filled)
    {
        switch (state)
        {
            case OrderJournalResult.Pending:
                fill = Theme.StatusWarnSoft();
                text = Theme.StatusWarn();
                filled = true;
                break;
            case OrderJournalResult.Closed:
                fill = Theme.StatusOkSoft();
                text = Theme.StatusOk();
                filled = true;
                break;
            case OrderJournalResult.Accepted:
            case OrderJournalResult.Protected:
            case OrderJournalResult.Cancelled:
                fill = Theme.StatusOkSoft();
                text = Theme.StatusOk();
                filled = false;
                break;
            case OrderJournalResult.Rejected:
                fill = Theme.StatusBadSoft();
                text = Theme.StatusBad();
                filled = true;
                break;
            case OrderJournalResult.Ignored:
                fill = Theme.StatusIdleSoft();
                text = Theme.StatusIdle();
                filled = false;
                break;
            default:
                fill = Theme.SurfaceAlt2();
                text = Theme.TextFaint2();
                filled = false;
                break;
        }
    }

    /// <summary>
    /// Draws the chips left to right, each call returning the width to advance. The Rejected chip
    /// is flagged for attention whenever the rejected count is above zero.
    /// </summary>
    private void PaintFilters(Graphics graphics)
    {
        var strip = new Rectangle(0, 0, ClientSize.Width, SummaryH);
        using (var background = new SolidBrush(EventCards ? Theme.Background() : Theme.Surface2()))
            graphics.FillRectangle(background, strip);
        int x = PadX;
        for (int i = 0; i < Filters.Length; i++)
            x += PaintFilter(graphics, x, Filters[i], FilterLabels[i], CountFor(Filters[i]),
                Filters[i] == OrderFilter.Rejected && _countRejected > 0) ;
    }

    /// <summary>
    /// In card mode the geometry comes from FilterRect and the x and count arguments are not used.
    /// In list mode the width must match FilterRect's calculation exactly (label, separator, count,
    /// caption font, plus 20, then a ColGap step), because clicks are hit-tested against
    /// FilterRect.
    /// </summary>
    private int PaintFilter(Graphics graphics, int x, OrderFilter filter, string label,
        int count, bool attention)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
        if (EventCards)
        {
            var card = FilterRect(Array.IndexOf(Filters, filter));
            if (_filter == filter)
                using (var brush = new SolidBrush(Theme.SurfaceAlt2()))
                    graphics.FillRectangle(brush, card);
            TextRenderer.DrawText(graphics, label, Theme.BodyFont(), card,
                _filter == filter ? Theme.Text2() : Theme.TextMuted2(), flags);
            return card.Width + Theme.ScaleForDpi(8);
        }
        string text = label + Resources.Messages.CountSeparator() + count;
        Font font = Theme.CaptionFont();
        Size textSize = TextRenderer.MeasureText(text, font);
        int height = Theme.ScaleForDpi(22);
        int width = textSize.Width + Theme.ScaleForDpi(20);
        var rect = new Rectangle(x, (SummaryH - height) / 2, width, height);
        bool selected = _filter == filter;
        // Attention colours override the selected colours, so a selected Rejected chip with
        // rejections keeps the warning look and shows its selection only by the thicker border.
        Color back = attention ? Theme.StatusBadSoft() : selected ? Theme.AccentSoft2() : Theme.SurfaceAlt2();
        Color border = attention ? Theme.StatusBad() : selected ? Theme.Accent2() : Theme.Border2();
        Color textColor = attention ? Theme.ReadableTint(Theme.StatusBadSoft(), Theme.StatusBad())
            : selected ? Theme.Text2() : Theme.TextMuted2();
        using (GraphicsPath path = ItemTile.MakeRoundedPath(rect, height / 2))
        using (var brush = new SolidBrush(back))
        {
            graphics.FillPath(brush, path);
            using (var pen = new Pen(border, Math.Max(1f, Theme.ScaleForDpi(selected ? 2 : 1))))
                graphics.DrawPath(pen, path);
        }
        TextRenderer.DrawText(graphics, text, font, rect, textColor, flags);
        return width + ColGap;
    }

    /// <summary>
    /// Paints a one-line hint along the bottom, reserved by FooterH while the blotter is idle and
    /// has events.
    /// </summary>
    private void PaintFooter(Graphics graphics)
    {
        int y = ClientSize.Height - FooterH;
        var rect = new Rectangle(0, y, ClientSize.Width, FooterH);
        using (var background = new SolidBrush(Theme.StatusWarnSoft()))
            graphics.FillRectangle(background, rect);
        TextRenderer.DrawText(graphics, Resources.Messages.FooterHint(), Theme.CaptionFont(),
            new Rectangle(PadX, y, ClientSize.Width - PadX * 2, FooterH),
            Theme.ReadableTint(Theme.StatusWarnSoft(), Theme.StatusWarn()),
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// The thumb height is proportional to the visible share, at least 24 scaled pixels. Its travel
    /// maps VisibleTop from 0 to maximum. For example, a 320 high track, 10 of 40 rows and top 15
    /// gives an 80 high thumb at 240 * 15 / 30 = 120 below the track top.
    /// </summary>
    private void PaintScrollbar(Graphics graphics)
    {
        var rect = new Rectangle(ClientSize.Width - ScrollbarW, HeaderStripH, ScrollbarW, BodyH);
        using (var background = new SolidBrush(Theme.Border2()))
            graphics.FillRectangle(background, rect);
        int maximum = Math.Max(1, _display.Count - VisibleLines);
        int thumbH = Math.Max(Theme.ScaleForDpi(24), rect.Height * VisibleLines / Math.Max(1, _display.Count));
        int thumbY = rect.Top + (rect.Height - thumbH) * VisibleTop / maximum;
        var thumb = new Rectangle(rect.Left, thumbY, ScrollbarW, thumbH);
        using (var brush = new SolidBrush(_dragBar ? Theme.Accent2() : Theme.TextFaint2()))
            graphics.FillRectangle(brush, thumb);
    }

    /// <summary>
    /// Returns the chip rectangle for index, walking the chips in order and adding up their widths,
    /// or an empty rectangle for an index out of range. Card chips are 28 scaled pixels tall at the
    /// top, and list chips are 22 tall, centred in the summary strip.
    /// </summary>
    private Rectangle FilterRect(int index)
    {
        if (EventCards)
        {
            int cardX = PadX;
            for (int i = 0; i < Filters.Length; i++)
            {
                int cardW = TextRenderer.MeasureText(FilterLabels[i], Theme.BodyFont()).Width + Theme.ScaleForDpi(20);
                if (i == index) return new Rectangle(cardX, 0, cardW, Theme.ScaleForDpi(28));
                cardX += cardW + Theme.ScaleForDpi(8);
            }
            return Rectangle.Empty;
        }
        int x = PadX;
        for (int i = 0; i < Filters.Length; i++)
        {
            OrderFilter filter = Filters[i];
            int count = CountFor(filter);
            string label = FilterLabels[i] + Resources.Messages.CountSeparator() + count;
            int width = TextRenderer.MeasureText(label, Theme.CaptionFont()).Width + Theme.ScaleForDpi(20);
            int height = Theme.ScaleForDpi(22);
            var rect = new Rectangle(x, (SummaryH - height) / 2, width, height);
            if (i == index) return rect;
            x += width + ColGap;
        }
        return Rectangle.Empty;
    }

    /// <summary>
    /// Click order matters: filter chips first, then the scrollbar column, then rows. The early
    /// returns skip Focus.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        for (int i = 0; i < Filters.Length; i++)
            if (FilterRect(i).Contains(e.Location)) { SetFilter(Filters[i]); return; }
        if (ScrollbarW > 0 && e.X >= ClientSize.Width - ScrollbarW)
        {
            _dragBar = true;
            MoveTopFromThumb(e.Y);
            return;
        }
        if (e.Y >= HeaderStripH && e.Y < ClientSize.Height - FooterH)
        {
            // Maps y to a display index. For example, with strips 52 high, 32-pixel rows, y 120
            // and top 5 it selects 5 + 68 / 32 = 7.
            int index = VisibleTop + (e.Y - HeaderStripH) / RowH;
            if (index >= 0 && index < _display.Count) SelectLine(_display[index]);
        }
        Focus();
    }

    /// <summary>
    /// While dragging, the thumb follows the pointer; otherwise the cursor becomes a hand over any
    /// filter chip.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragBar) { MoveTopFromThumb(e.Y); return; }
        bool hot = false;
        for (int i = 0; i < Filters.Length; i++)
            if (FilterRect(i).Contains(e.Location)) hot = true;
        Cursor = hot ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Ends any drag and repaints so the thumb returns to its normal colour.
        _dragBar = false;
        Invalidate();
    }

    /// <summary>
    /// Inverts the PaintScrollbar mapping, centring the thumb on the pointer. For example, BodyH
    /// 300, 10 of 40 rows: thumb 75, travel 225, maximum 30. A pointer 150 below the strips gives
    /// thumbTop 113 and _top = round(30 * 113 / 225) = 15.
    /// </summary>
    private void MoveTopFromThumb(int y)
    {
        int visible = VisibleLines;
        int maximum = Math.Max(0, _display.Count - visible);
        if (maximum <= 0) { _top = 0; return; }
        int thumbH = Math.Max(Theme.ScaleForDpi(24), BodyH * visible / Math.Max(1, _display.Count));
        int travel = Math.Max(1, BodyH - thumbH);
        int thumbTop = Math.Max(0, Math.Min(travel, y - HeaderStripH - thumbH / 2));
        _top = (int)Math.Round((double)maximum * thumbTop / travel);
        Invalidate();
    }

    /// <summary>
    /// Each 120-unit wheel notch scrolls by the system line setting, with 3 used when that setting
    /// is not positive. Integer division means a delta below 120 scrolls nothing. VisibleTop clamps
    /// the result on the next paint.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_display.Count <= VisibleLines) return;
        int lines = SystemInformation.MouseWheelScrollLines;
        if (lines <= 0) lines = 3;
        _top += -e.Delta / 120 * lines;
        Invalidate();
    }

    /// <summary>
    /// Claims the arrow, page, Home and End keys, so they reach OnKeyDown instead of being used for
    /// focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Up:
            case Keys.Down:
            case Keys.PageUp:
            case Keys.PageDown:
            case Keys.Home:
            case Keys.End:
                return true;
            default:
                return base.IsInputKey(keyData);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int visible = VisibleLines;
        // Card mode moves the selection and then scrolls just enough to keep it visible. For
        // example, with 5 visible rows, _top 0 and target 7, _top becomes 3. If the selection is
        // not in the display, IndexOf returns -1 and the cursor starts from row 0.
        if (EventCards && _display.Count > 0)
        {
            int cur = Math.Max(0, _display.IndexOf(_selected));
            int target;
            switch (e.KeyCode)
            {
                case Keys.Up:
                    target = cur - 1;
                    break;
                case Keys.Down:
                    target = cur + 1;
                    break;
                case Keys.PageUp:
                    target = cur - visible;
                    break;
                case Keys.PageDown:
                    target = cur + visible;
                    break;
                case Keys.Home:
                    target = 0;
                    break;
                case Keys.End:
                    target = _display.Count - 1;
                    break;
                default:
                    return;
            }
            target = Math.Max(0, Math.Min(_display.Count - 1, target));
            if (target < _top) _top = target;
            if (target >= _top + visible) _top = target - visible + 1;
            SelectLine(_display[target]);
            e.Handled = true;
            return;
        }
        // List mode only scrolls and leaves the selection unchanged. Out-of-range values are
        // clamped later by VisibleTop.
        switch (e.KeyCode)
        {
            case Keys.Up:
                _top--;
                break;
            case Keys.Down:
                _top++;
                break;
            case Keys.PageUp:
                _top -= visible;
                break;
            case Keys.PageDown:
                _top += visible;
                break;
            case Keys.Home:
                _top = 0;
                break;
            case Keys.End:
                _top = Math.Max(0, _display.Count - visible);
                break;
            default:
                return;
        }
        Invalidate();
        e.Handled = true;
    }
}
