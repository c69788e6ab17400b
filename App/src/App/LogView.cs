/*
 * Draws log text as a custom-painted, scrollable list of rows, one per input line, each split into
 * time, level and body columns. Setting Text parses the lines into rows; EnsureLayout then
 * computes wrapped lines, row heights and cumulative row offsets, cached per client width and DPI.
 * Painting, visible-row queries and scrolling all read the offsets, and ResolveTopRow clamps the
 * scroll position and finds the first row at the top of the viewport. `_tail` keeps the view
 * pinned to the end until the wheel, keyboard or scrollbar moves it. Static fields record facts
 * about the last paint for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using AtasBridgeRelay;
using Licensing;
using Resources;
namespace App
{
    internal sealed class LogView : Control
    {
        // Mono's WinForms has no LogicalToDeviceUnits (see Compat); the view's calls bind to this one.
        private new int LogicalToDeviceUnits(int value) => Compat.LogicalToDeviceUnits(this, value);
        /// <summary>
        /// `_rows` and `_offsets` are parallel: `_offsets[i]` is the pixel y of row i's top within
        /// the full content. EnsureLayout rebuilds it whenever the layout cache is invalidated.
        /// </summary>
        private readonly List < LogRow > _rows = new List<LogRow>();
        private int _top;
        /// <summary>
        /// When true, ResolveTopRow forces the scroll position to the bottom, so newly set text
        /// shows its last rows.
        /// </summary>
        private bool _tail = true;
        private bool _dragBar;
        /// <summary>
        /// The width and DPI at which `_offsets` were last computed; -1 forces the next
        /// EnsureLayout to recompute.
        /// </summary>
        private int _layoutWidth = -1;
        private int _scrollY;
        private int _contentHeight;
        private int _layoutDpi = -1;
        private readonly List < int > _offsets = new List<int >();
        private string _sourceText = Messages.c();
        internal static int LastPaintedLinesForDiagnostics = 0;
        private int _revision = 0;
        internal int GetVisibleRows()
        {
            return CountVisibleRows ( );
        }
        internal int RowCount()
        {
            return _rows.Count;
        }
        public LogView()
        {
            SetStyle ( ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true );
            Dock = DockStyle.Fill;
            BackColor = Theme.Surface2 ( );
            Font = Theme.MonoFont ( );
            TabStop = true;
            Margin = new Padding ( 0 );
        }
        internal static Font SmallFont()
        {
            return Theme.GetScaledFont(0.75f, FontStyle.Regular);
        }
        private Font RowFont()
        {
            return Theme.GetFontAtDpi(9f, Compat.DeviceDpi(this), FontStyle.Regular);
        }
        /// <summary>
        /// Row text line height is the measured font height times 1.9, rounded up and at least 1.
        /// Example: a measured 15 pixels gives ceil(28.5) = 29.
        /// </summary>
        private int LineHeight()
        {
            int font = Math.Max(1, Theme.MeasureLineHeight(RowFont()));
            return Math.Max(1, (int) Math.Ceiling(font * 1.9));
        }
        private int RowPadding()
        {
            return LogicalToDeviceUnits(16);
        }
        private int BarWidth()
        {
            return Math.Max(1, LogicalToDeviceUnits(2));
        }
        internal string DescribeMetrics()
        {
            return Messages.ri() + BarWidth ( ) + Messages.mM() + MinRowHeight ( ) + Messages.my() + LineHeight ( );
        }
        /// <summary>
        /// Height of a row with a single wrapped line: padding above and below, one line, and a
        /// 1-pixel separator.
        /// </summary>
        private int MinRowHeight()
        {
            return RowPadding() * 2 + LineHeight() + 1;
        }
        /// <summary>
        /// Counts rows from the top row whose top edge is above the viewport's bottom, including a
        /// partly visible last row. The result is at least 1 even when there are no rows.
        /// </summary>
        private int CountVisibleRows()
        {
            int top = ResolveTopRow();
            int count = 0;
            for ( int i = top; i < _rows.Count; i++ )
            {
                if ( _offsets [ i ] >= _scrollY + ClientSize.Height )
                {
                    break;
                }
                count++;
            }
            return Math.Max(1, count );
        }
        /// <summary>
        /// A scrollbar strip of 8 device units is reserved only when the content is taller than the
        /// client area; otherwise the strip is 0.
        /// </summary>
        private int ScrollBarWidth()
        {
            EnsureLayout();
            return _contentHeight <= ClientSize.Height ? 0 : LogicalToDeviceUnits(8);
        }
        public override string Text
        {
            get
            {
                return _sourceText;
            }
            // Null becomes the default text. Reparsing replaces all rows, and resetting
            // `_layoutWidth` forces re-layout. `_tail` is turned back on so the new content is
            // shown from its end.
            set
            {
                _sourceText = value ?? Messages.c();
                ParseRows ( _sourceText );
                _layoutWidth = -1;
                _tail = true;
                Invalidate ( );
            }
        }
        public int TextLength()
        {
            return Text.Length;
        }
        [DesignerSerializationVisibility ( DesignerSerializationVisibility.Hidden )]
        public int Revision
        {
            get
            {
                return _revision;
            }
            set
            {
                _revision = value;
            }
        }
        /// <summary>
        /// Re-enables tail mode and sets the scroll position directly to the maximum so the last
        /// row sits at the bottom.
        /// </summary>
        public void ScrollToEnd()
        {
            _tail = true;
            EnsureLayout();
            _scrollY = Math.Max(0, _contentHeight - ClientSize.Height);
            Invalidate();
        }
        public void Reset()
        {
            _rows.Clear();
            _sourceText = Messages.c();
            _layoutWidth = -1;
            _scrollY = 0;
            _top = 0;
            Invalidate();
        }
        /// <summary>
        /// Joins the text of the same rows CountVisibleRows counts, from the top row to the last
        /// one starting above the viewport bottom, with a separator between them.
        /// </summary>
        internal string GetVisibleText()
        {
            int top = ResolveTopRow();
            StringBuilder builder = new StringBuilder();
            for ( int i = top; i < _rows.Count; i++ )
            {
                if ( _offsets [ i ] >= _scrollY + ClientSize.Height )
                {
                    break;
                }
                if ( builder.Length > 0 )
                {
                    builder.Append ( Messages.aJ() );
                }
                builder.Append ( _rows [ i ].Text );
            }
            return builder.ToString ( );
        }
        /// <summary>
        /// Splits text into one row per line. A message-defined sequence is replaced first, then
        /// any remaining carriage return becomes '\n', so every '\n' ends a row. Text ending in a
        /// newline produces a final empty row; empty text produces no rows.
        /// </summary>
        private void ParseRows(string text)
        {
            _rows.Clear();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string normalized = text.Replace(Messages.bn(), Messages.aJ()).Replace('\r', '\n');
            int start = 0;
            while (true)
            {
                int line = normalized.IndexOf('\n', start);
                string original = ((line < 0) ? normalized.Substring(start) : normalized.Substring(start, line - start));
                ClassifyLineWithBarInk(original, out var prefix, out var level, out var body, out var levelInk, out var problem, out var barInk);
                _rows.Add(new LogRow
                {
                    Text = original,
                    Prefix = prefix,
                    Level = level,
                    Body = body,
                    LevelInk = levelInk,
                    BarInk = barInk,
                    Problem = problem
                });
                if (line < 0)
                {
                    break;
                }
                start = line + 1;
            }
        }
        internal static void ClassifyLine(string line, out string prefix, out string level, out string body, out Color levelInk, out bool problem)
        {
            ClassifyLineWithBarInk ( line, out prefix, out level, out body, out levelInk, out problem, out Color barInk );
        }
        /// <summary>
        /// Defaults treat the whole line as body, with no level, not a problem, and a faint bar.
        /// When LogLevels finds a level token, the line is split around it into prefix, level and
        /// body. Severity 2 and above marks a problem row; severity 3 and above gets the bad status
        /// bar colour, and severity 2 gets the warning colour. Only problem rows have their bar
        /// drawn.
        /// </summary>
        internal static void ClassifyLineWithBarInk(string line, out string prefix, out string level, out string body, out Color levelInk, out bool problem, out Color barInk)
        {
            prefix = Messages.c();
            level = Messages.c();
            body = line ?? Messages.c();
            levelInk = Color.Empty;
            problem = false;
            barInk = Theme.TextFaint2();
            if (string.IsNullOrEmpty(line))
            {
                return;
            }
            bool located = LogLevels.TryLocateLevel(line, out int levelStart, out int levelLength, out int severity);
            if (!located)
            {
                return;
            }
            prefix = line.Substring(0, levelStart);
            level = line.Substring(levelStart, levelLength);
            body = line.Substring(levelStart + levelLength);
            problem = severity >= 2;
            levelInk = Theme.TextFaint2();
            if (severity >= 3)
            {
                barInk = Theme.StatusBad();
                return;
            }
            if (severity >= 2)
            {
                barInk = Theme.StatusWarn();
                return;
            }
            barInk = Theme.TextFaint2();
        }
        private static string ToHex(Color ink)
        {
            return Messages.ci() + ink.R.ToString(Messages.pi()) + ink.G.ToString(Messages.pi()) + ink.B.ToString(Messages.pi());
        }
        /// <summary>
        /// Clamps `_scrollY` into [0, content height − client height], or pins it to that maximum
        /// in tail mode. The top row is the last row whose offset is at or above `_scrollY`.
        /// Example: offsets [0, 61, 122] and `_scrollY` 70: BinarySearch returns ~2, and ~index − 1
        /// gives row 1. With no rows, the top row is 0.
        /// </summary>
        private int ResolveTopRow()
        {
            EnsureLayout();
            int maximum = Math.Max(0, _contentHeight - ClientSize.Height);
            _scrollY = _tail ? maximum : Math.Max(0, Math.Min(_scrollY, maximum));
            int index = _offsets.BinarySearch(_scrollY);
            _top = _rows.Count == 0 ? 0 : Math.Max(0, Math.Min((index >= 0 ? index : ~index - 1), _rows.Count - 1));
            return _top;
        }
        /// <summary>
        /// Recomputes only when the client width or DPI changed since the last run, or after
        /// `_layoutWidth` was reset to -1.
        /// </summary>
        private void EnsureLayout()
        {
            if (_layoutWidth == ClientSize.Width && _layoutDpi == Compat.DeviceDpi(this))
            {
                return;
            }
            _layoutWidth = ClientSize.Width;
            _layoutDpi = Compat.DeviceDpi(this);
            _offsets.Clear();
            _contentHeight = 0;
            // 176 matches the paint geometry: body x at 12 + 75 + 69 = 156, plus a 12-unit right
            // margin and the 8-unit scrollbar.
            int bodyWidth = Math.Max(1, ClientSize.Width - LogicalToDeviceUnits(176));
            foreach (LogRow row in _rows)
            {
                string body = row.Prefix.Trim();
                row.DisplayTime = Messages.c();
                // If the first 19 characters of the trimmed prefix parse as a date-time (the
                // length of "yyyy-MM-dd HH:mm:ss"), the timestamp moves to the time column. Any
                // fractional-seconds part (a dot followed by digits) is dropped, and the rest of
                // the prefix stays in front of the body.
                if (body.Length >= 19 && DateTime.TryParse(body.Substring(0, 19), out var timestamp))
                {
                    row.DisplayTime = timestamp.ToString(Messages.rJ());
                    int remove = 19;
                    if (remove < body.Length && body[remove] == '.')
                    {
                        remove += 1;
                        while (remove < body.Length && char.IsDigit(body[remove]))
                        {
                            remove += 1;
                        }
                    }
                    body = body.Substring(remove).TrimStart();
                }
                row.DisplayBody = (body.Length == 0) ? row.Body : (body + Messages.CK() + row.Body);
                row.Lines = WrapText(row.DisplayBody, bodyWidth);
                // Row height grows with the number of wrapped lines: 2 × padding + lines × line
                // height + 1 separator pixel.
                row.Height = RowPadding() * 2 + Math.Max(1, row.Lines.Length) * LineHeight() + 1;
                _offsets.Add(_contentHeight);
                _contentHeight += row.Height;
            }
        }
        /// <summary>
        /// Greedily wraps text by text elements (grapheme cluster starts), so combining sequences
        /// are never split. For each line, a binary search finds the most elements whose measured
        /// width fits. `best` starts at line + 1, so a line always takes at least one element even
        /// if that element is wider than `width`, and the loop always advances. Empty text yields
        /// one empty line.
        /// </summary>
        private string [ ] WrapText(string text, int width)
        {
            if ( string.IsNullOrEmpty ( text ) )
            {
                return new string [ ] { Messages.c() };
            }
            int [ ] offsets = StringInfo.ParseCombiningCharacters ( text );
            List < string > lines = new List<string>();
            int line = 0;
            while (line < offsets.Length)
            {
                int lo = line + 1;
                int hi = offsets.Length;
                int best = lo;
                while (lo <= hi)
                {
                    int candidate = lo + (hi - lo) / 2;
                    int candidateEnd = ((candidate == offsets.Length) ? text.Length : offsets[candidate]);
                    // Example: for "abcde" with room for three characters, the search tries 3
                    // elements ("abc" fits) and then 4 ("abcd" does not), so the line is "abc" and
                    // the next line starts at element 3.
                    if (TextRenderer.MeasureText(text.Substring(offsets[line], candidateEnd - offsets[line]), RowFont(), Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width <= width)
                    {
                        best = candidate;
                        lo = candidate + 1;
                    }
                    else
                    {
                        hi = candidate - 1;
                    }
                }
                int end = ((best == offsets.Length) ? text.Length : offsets[best]);
                lines.Add(text.Substring(offsets[line], end - offsets[line]));
                int nextLine = best;
                line = nextLine;
            }
            return lines.ToArray ( );
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            using (SolidBrush background = new SolidBrush(Theme.Surface2()))
            {
                graphics.FillRectangle(background, base.ClientRectangle);
            }
            int top = ResolveTopRow();
            int visibleCount = CountVisibleRows();
            int timeX = LogicalToDeviceUnits(12);
            int levelX = timeX + LogicalToDeviceUnits(75);
            int bodyX = levelX + LogicalToDeviceUnits(69);
            int textRight = ClientSize.Width - ScrollBarWidth() - LogicalToDeviceUnits(12);
            int painted = 0;
            int barCount = 0;
            int barWrites = 0;
            Color levelPaint = Color.Empty;
            Color bodyPaint = Color.Empty;
            TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            // The first row starts at its offset minus the scroll position. This is negative when
            // the top row is partly scrolled off, so rows are drawn from above the client area.
            int y = ((_rows.Count == 0) ? 0 : (_offsets[top] - _scrollY));
            for (int i = top; i < _rows.Count && y < ClientSize.Height; i++)
            {
                LogRow row = _rows[i];
                int rowHeight = row.Height;
                // Problem rows get a thin coloured bar at the left edge, inset two scaled units
                // top and bottom. An empty bar colour falls back to the warning colour.
                if (row.Problem)
                {
                    barCount += 1;
                    try
                    {
                        using SolidBrush barBrush = new SolidBrush((row.BarInk == Color.Empty) ? Theme.StatusWarn() : row.BarInk);
                        graphics.FillRectangle(barBrush, new Rectangle(LogicalToDeviceUnits(1), y + Theme.ScaleForDpi(2), BarWidth(), Math.Max(1, rowHeight - Theme.ScaleForDpi(4))));
                        barWrites += 1;
                    }
                    catch
                    {
                    }
                }
                if (row.DisplayTime.Length > 0)
                {
                    TextRenderer.DrawText(graphics, row.DisplayTime, RowFont(), new Rectangle(timeX, y + RowPadding(), LogicalToDeviceUnits(60), LineHeight()), Theme.TextFaint2(), flags);
                }
                if (row.Level.Length > 0)
                {
                    TextRenderer.DrawText(graphics, row.Level.Trim('[', ']'), RowFont(), new Rectangle(levelX, y + RowPadding(), LogicalToDeviceUnits(54), LineHeight()), row.LevelInk, flags);
                    levelPaint = row.LevelInk;
                }
                if (row.DisplayBody.Length > 0 && bodyX < textRight)
                {
                    for (int part = 0; part < row.Lines.Length; part++)
                    {
                        int lineY = y + RowPadding() + part * LineHeight();
                        // Wrapped lines are drawn only if some part of them falls within the
                        // client area.
                        if (lineY + LineHeight() >= 0 && lineY < ClientSize.Height)
                        {
                            TextRenderer.DrawText(graphics, row.Lines[part], RowFont(), new Rectangle(bodyX, lineY, Math.Max(1, textRight - bodyX), LineHeight()), Theme.TextMuted2(), flags);
                        }
                    }
                    bodyPaint = Theme.TextMuted2();
                }
                using (Pen separator = new Pen(Theme.Border2()))
                {
                    graphics.DrawLine(separator, 0, y + rowHeight - 1, textRight, y + rowHeight - 1);
                }
                y += rowHeight;
                painted++;
            }
            // Records the row count and the colours last used for the diagnostics static fields.
            // `levelPaint` and `bodyPaint` hold the last colours drawn during this paint, or
            // Color.Empty if none were drawn.
            LastPaintedLinesForDiagnostics = painted;
            LastPaintFactsForDiagnostics = Messages.rj() + painted + Messages.rK() + barCount + Messages.rk() + barWrites + Messages.rL() + ToHex ( bodyPaint ) + Messages.rl() + ToHex ( levelPaint ) + Messages.rM() + ToHex ( Theme.TextFaint2 ( ) ) + Messages.rm() + RowFont ( ).SizeInPoints.ToString ( Messages.Pm(), CultureInfo.InvariantCulture ) + Messages.rN();
            if (ScrollBarWidth() > 0)
            {
                DrawScrollBar(graphics, visibleCount, top);
            }
        }
        private void DrawScrollBar(Graphics graphics, int visibleCount, int top)
        {
            int width = ScrollBarWidth();
            Rectangle track = new Rectangle(base.ClientSize.Width - width, 0, width, base.ClientSize.Height);
            using (SolidBrush background = new SolidBrush(Theme.Border2()))
            {
                graphics.FillRectangle(background, track);
            }
            int maximum = Math.Max(1, _contentHeight - base.ClientSize.Height);
            // Thumb height is the track height scaled by the visible fraction, at least 24 units
            // and at most the track. Example: client 300 and content 1200 give 75. The thumb top
            // then maps `_scrollY` over the 900-pixel scroll range onto the 225 pixels of free
            // track.
            int thumbHeight = Math.Min(track.Height, Math.Max(LogicalToDeviceUnits(24), (int) ((long) track.Height * base.ClientSize.Height / Math.Max(1, _contentHeight))));
            int thumbTop = (int) ((long) (track.Height - thumbHeight) * _scrollY / maximum);
            Rectangle thumb = new Rectangle(track.Left, thumbTop, width, thumbHeight);
            using (SolidBrush scrollBrush = new SolidBrush(_dragBar ? Theme.Accent2() : Theme.TextFaint2()))
            {
                graphics.FillRectangle(scrollBrush, thumb);
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            EnsureLayout();
            if (_contentHeight <= ClientSize.Height)
            {
                return;
            }
            int linesPerTick = SystemInformation.MouseWheelScrollLines;
            if (linesPerTick <= 0)
            {
                linesPerTick = 3;
            }
            // A standard 120-unit notch scrolls linesPerTick text lines. Example: a delta of −120
            // with 3 lines of 29 pixels gives +87, which scrolls down. `_scrollY` may overshoot
            // here; the next ResolveTopRow clamps it.
            int pixels = -e.Delta * linesPerTick * LineHeight() / 120;
            if (pixels == 0)
            {
                return;
            }
            _tail = false;
            _scrollY += pixels;
            Invalidate();
        }
        /// <summary>
        /// A press in the scrollbar strip starts a thumb drag and leaves tail mode. Focus is taken
        /// on any press so the scrolling keys reach this control.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (ScrollBarWidth() > 0 && e.X >= ClientSize.Width - ScrollBarWidth())
            {
                _dragBar = true;
                _tail = false;
                ScrollToThumb(e.Y);
            }
            Focus();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragBar)
            {
                ScrollToThumb(e.Y);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragBar = false;
            Invalidate();
        }
        /// <summary>
        /// Centres the thumb on the mouse y and converts the thumb position back to a scroll
        /// offset. Example: client 300 and content 1200 give a thumb of 75 and travel of 225. A y
        /// of 150 gives a thumb top of 113, so `_scrollY` = round(900 × 113 / 225) = 452.
        /// </summary>
        private void ScrollToThumb(int y)
        {
            EnsureLayout();
            int maximum = Math.Max(0, _contentHeight - ClientSize.Height);
            if (maximum <= 0)
            {
                _scrollY = 0;
                return;
            }
            int thumbHeight = Math.Max(LogicalToDeviceUnits(24), (int) ((long) ClientSize.Height * ClientSize.Height / Math.Max(1, _contentHeight)));
            int travel = Math.Max(1, ClientSize.Height - thumbHeight);
            int desiredTop = Math.Max(0, Math.Min(travel, y - thumbHeight / 2));
            _scrollY = (int) Math.Round((double) maximum * desiredTop / travel);
            Invalidate();
        }
        /// <summary>
        /// Claiming these keys as input stops WinForms from using them for focus navigation, so
        /// OnKeyDown receives them.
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
            }
            return base.IsInputKey(keyData);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A page moves by the client height minus one line, keeping one line of overlap, and
            // is never less than one line.
            int jump = Math.Max(LineHeight(), base.ClientSize.Height - LineHeight());
            switch ( e.KeyCode )
            {
                case Keys.Up:
                    _tail = false;
                    _scrollY -= LineHeight();
                    break;
                case Keys.Down:
                    _tail = false;
                    _scrollY += LineHeight();
                    break;
                case Keys.PageUp:
                    _tail = false;
                    _scrollY -= jump;
                    break;
                case Keys.PageDown:
                    _tail = false;
                    _scrollY += jump;
                    break;
                case Keys.Home:
                    _tail = false;
                    _scrollY = 0;
                    break;
                // End goes through ScrollToEnd so tail mode is restored; unhandled keys return
                // without repainting or marking the event handled.
                case Keys.End:
                    ScrollToEnd();
                    return;
                default:
                    return;
            }
            Invalidate();
            e.Handled = true;
        }
        internal static string LastPaintFactsForDiagnostics = Messages.c();
        /// <summary>
        /// Text, Prefix, Level, Body, the colours and Problem are filled by ParseRows. DisplayTime,
        /// DisplayBody, Lines and Height are recomputed by each EnsureLayout pass.
        /// </summary>
        private sealed class LogRow
        {
            public string Text = Messages.c();
            public string Prefix = Messages.c();
            public string Level = Messages.c();
            public string Body = Messages.c();
            public Color LevelInk = Color.Empty;
            public Color BarInk = Color.Empty;
            public bool Problem;
            public int Height;
            public string DisplayTime = Messages.c();
            public string DisplayBody = Messages.c();
            public string[] Lines = Array.Empty<string>();
        }
    }
}
