using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>Control factories and layout helpers of the theme.</summary>
    internal static partial class Theme
    {
        private static readonly HashSet<Control> _prose = new HashSet<Control>();
        private static readonly HashSet<Control> _helpBoxes = new HashSet<Control>();

        private static T Remember<T>(HashSet<Control> set, T c) where T : Control
        {
            set.Add(c);
            c.Disposed += (_, _) => set.Remove(c);
            return c;
        }

        // ---- buttons ----
        public static Button CreateButton(string text, EventHandler onClick) { return NewButton(text, 0, FlatButton.ButtonKind.Normal, onClick); }
        public static Button CreateButton(string text, int width, EventHandler onClick) { return NewButton(text, width, FlatButton.ButtonKind.Normal, onClick); }
        public static Button CreatePrimaryButton(string text, Action onClick) { return NewButton(text, 0, FlatButton.ButtonKind.Primary, onClick == null ? null : (EventHandler)((_, _) => onClick())); }
        public static Button CreatePrimaryButton(string text, int width, EventHandler onClick) { return NewButton(text, width, FlatButton.ButtonKind.Primary, onClick); }
        public static Button CreateGhostButton(string text, EventHandler onClick) { return NewButton(text, 0, FlatButton.ButtonKind.Ghost, onClick); }
        public static Button CreateLinkButton(string text, EventHandler onClick) { return NewButton(text, 0, FlatButton.ButtonKind.Link, onClick); }
        public static Button CreateTintedButton(string text, int width, EventHandler onClick) { return NewButton(text, width, FlatButton.ButtonKind.Tinted, onClick); }

        private static Button NewButton(string text, int width, FlatButton.ButtonKind kind, EventHandler onClick)
        {
            var b = new FlatButton(kind) { Text = text ?? "" };
            int natural = MeasureTextWidth(b.Text, b.Font) + ScaleForDpi(24);
            b.Size = new Size(Math.Max(natural, width > 0 ? ScaleForDpi(width) : 0), ScaleForDpi(32));
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>0 ghost, 1 link, 2 filled (normal, primary, tinted); -1 for a control the theme did not make.</summary>
        public static int GetButtonKind(Control c)
        {
            if (!(c is FlatButton f)) return -1;
            if (f.Kind == FlatButton.ButtonKind.Ghost) return 0;
            if (f.Kind == FlatButton.ButtonKind.Link) return 1;
            return 2;
        }

        /// <summary>Reapplies the colours of a theme button after its kind changed.</summary>
        public static void RestyleButton(Control c) { if (c is FlatButton f) f.ApplyColors(); else if (c != null) c.Invalidate(); }

        // ---- labels ----
        public static Label CreateLabel(string text, bool strong)
        {
            return new Label { Text = text ?? "", AutoSize = true, Font = strong ? BodyStrongFont() : BodyFont(), ForeColor = Text2(), BackColor = Color.Transparent, Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, ScaleForDpi(4), ScaleForDpi(8), ScaleForDpi(4)) };
        }

        public static Label CreateInlineLabel(string text, bool strong)
        {
            Label l = CreateLabel(text, strong);
            l.Margin = new Padding(0, 0, ScaleForDpi(6), 0);
            return l;
        }

        public static Label CreateBodyLabel(string text) { return CreateLabel(text, false); }

        public static Label CreateEllipsisLabel(string text)
        {
            Label l = CreateLabel(text, false);
            l.AutoSize = false;
            l.AutoEllipsis = true;
            l.Dock = DockStyle.Fill;
            l.Height = MeasureLineHeight(l.Font) + ScaleForDpi(4);
            return l;
        }

        /// <summary>A word-wrapping label that fills its cell; its height follows the text (MeasureContentHeight).</summary>
        public static Label CreateWrappedProse(string text, Color color)
        {
            var l = new Label { Text = text ?? "", AutoSize = false, Dock = DockStyle.Top, Font = BodyFont(), ForeColor = color, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, ScaleForDpi(6)) };
            l.Height = MeasureLineHeight(l.Font) + ScaleForDpi(2);
            l.SizeChanged += (_, _) => { int h = MeasureContentHeight(l) - l.Margin.Vertical; if (l.Width > 0 && h > 0 && h != l.Height) l.Height = h; };
            l.TextChanged += (_, _) => { int h = MeasureContentHeight(l) - l.Margin.Vertical; if (l.Width > 0 && h > 0) l.Height = h; };
            return Remember(_prose, l);
        }

        public static Label CreateProseLabel(string text, Color color) { return CreateWrappedProse(text, color); }

        /// <summary>A rounded status pill: text in fg on a bg fill.</summary>
        public static Label CreatePillLabel(string text, Color bg, Color fg)
        {
            var pill = new PillLabel { Text = text ?? "", Font = BodySmallBoldFont() };
            UpdatePillLabel(pill, text, bg, fg);
            return pill;
        }

        public static void UpdatePillLabel(Label label, string word, Color bg, Color fg)
        {
            if (label == null) return;
            label.Text = word ?? "";
            label.BackColor = bg;
            label.ForeColor = fg;
            if (label is PillLabel p) { p.Fill = bg; p.FitText(); }
            label.Invalidate();
        }

        /// <summary>
        /// A header (bold title and a details button) over a wrapped body text that the button shows and hides;
        /// callers move the header's one Button into their action rows. FindHelpBox finds it from any control inside.
        /// </summary>
        public static Control CreateHelpBlock(string title, string body)
        {
            TableLayoutPanel box = CreateGrid(1, 2);
            box.Dock = DockStyle.Top;
            box.BackColor = SurfaceAlt2();
            box.Padding = new Padding(ScaleForDpi(10), ScaleForDpi(8), ScaleForDpi(10), ScaleForDpi(8));
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label text = CreateWrappedProse(body, TextMuted2());
            text.Visible = false;
            TableLayoutPanel head = CreateGrid(2, 1);
            head.Controls.Add(CreateLabel(title, true), 0, 0);
            head.Controls.Add(CreateGhostButton(Resources.Messages.DetailsButtonText(), (_, _) => text.Visible = !text.Visible), 1, 0);
            box.Controls.Add(head, 0, 0);
            box.Controls.Add(text, 0, 1);
            MarkExplainBox(text);
            return Remember(_helpBoxes, box);
        }

        /// <summary>The help block holding c, or null.</summary>
        public static Control FindHelpBox(Control c)
        {
            for (Control p = c; p != null; p = p.Parent)
                if (_helpBoxes.Contains(p)) return p;
            return null;
        }

        // ---- inputs ----
        public static CheckBox CreateCheckBox(string text, bool isChecked, EventHandler onChanged)
        {
            var cb = new CheckBox { Text = text ?? "", Checked = isChecked, AutoSize = true, Font = BodyFont(), ForeColor = Text2(), BackColor = Color.Transparent };
            if (onChanged != null) cb.CheckedChanged += onChanged;
            return cb;
        }

        public static RadioButton CreateRadioButton(string text, bool isChecked, EventHandler onChanged)
        {
            var rb = new RadioButton { Text = text ?? "", Checked = isChecked, AutoSize = true, Font = BodyFont(), ForeColor = Text2(), BackColor = Color.Transparent };
            if (onChanged != null) rb.CheckedChanged += onChanged;
            return rb;
        }

        public static TextBox CreateTextBox(string text, int width)
        {
            return new TextBox { Text = text ?? "", Width = ScaleForDpi(width), Font = BodyFont(), BackColor = Surface2(), ForeColor = Text2(), BorderStyle = BorderStyle.FixedSingle };
        }

        /// <summary>A drop-down list of the items with the given one selected (none when absent).</summary>
        public static LayoutAudit.ComboPanel CreateDropdown(string[] items, string selected, int width)
        {
            var combo = new LayoutAudit.ComboPanel { DropDownStyle = ComboBoxStyle.DropDownList, Width = ScaleForDpi(width), Font = BodyFont(), BackColor = Surface2(), ForeColor = Text2(), FlatStyle = FlatStyle.Flat };
            combo.BeginUpdate();
            foreach (string item in items ?? new string[0]) combo.Items.Add(item);
            combo.EndUpdate();
            if (selected != null) combo.SelectedIndex = Array.IndexOf(items ?? new string[0], selected);
            return combo;
        }

        public static void StyleComboBox(ComboBox box)
        {
            if (box == null) return;
            box.FlatStyle = FlatStyle.Flat;
            box.BackColor = Surface2();
            box.ForeColor = Text2();
            box.Font = BodyFont();
        }

        /// <summary>Left inset for a text box sitting in an InputFrame.</summary>
        public static void ApplyTextBoxInset(TextBox box)
        {
            if (box == null) return;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Surface2();
            box.ForeColor = Text2();
        }

        public static RichTextBox CreateLogBox()
        {
            return new LogRichTextBox { ReadOnly = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = MonoFont(), BackColor = Surface2(), ForeColor = Text2(), DetectUrls = false, WordWrap = false, ScrollBars = RichTextBoxScrollBars.Both };
        }

        /// <summary>Appends one line in the colour (Text2 when empty) and trims the box to cap lines.</summary>
        public static void AppendLogLine(RichTextBox box, string line, Color color, int cap)
        {
            if (box == null || box.IsDisposed) return;
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = color.IsEmpty ? Text2() : color;
            box.AppendText((line ?? "") + Environment.NewLine);
            if (cap > 0) TrimLogLines(box, cap);
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }

        /// <summary>Drops the oldest lines beyond max; returns how many were dropped.</summary>
        public static int TrimLogLines(RichTextBox box, int max)
        {
            if (box == null) return 0;
            int lines = box.Lines.Length;
            if (box.TextLength > 0 && box.Text.EndsWith("\n")) lines--;
            int extra = lines - max;
            if (extra <= 0) return 0;
            int cut = box.GetFirstCharIndexFromLine(extra);
            if (cut <= 0) return 0;
            bool ro = box.ReadOnly;
            box.ReadOnly = false;
            box.Select(0, cut);
            box.SelectedText = "";
            box.ReadOnly = ro;
            return extra;
        }

        /// <summary>Copies text to the clipboard and says so in a message box (unless quiet); true when copied.</summary>
        public static bool CopyWithNotice(string text, IWin32Window owner, string title)
        {
            try
            {
                Clipboard.SetText(string.IsNullOrEmpty(text) ? " " : text);
            }
            catch { return false; }
            if (!QuietDialogsForDiagnostics)
                MessageBox.Show(owner, Resources.Messages.LogCopied(), title ?? Resources.Messages.Copy(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // ---- panels and grids ----
        public static TableLayoutPanel CreateGrid(int columns, int rows)
        {
            return new TableLayoutPanel { ColumnCount = columns, RowCount = rows, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
        }

        public static TableLayoutPanel CreateDockedGrid(int columns, int rows)
        {
            TableLayoutPanel grid = CreateGrid(columns, rows);
            grid.AutoSize = false;
            grid.Dock = DockStyle.Fill;
            return grid;
        }

        /// <summary>A one-column page grid at the top of a scrolling parent.</summary>
        public static TableLayoutPanel CreateScrollGrid(Control parent, int columns)
        {
            TableLayoutPanel grid = CreateGrid(columns, 0);
            grid.Dock = DockStyle.Top;
            grid.Padding = new Padding(ScaleForDpi(16), ScaleForDpi(12), ScaleForDpi(16), ScaleForDpi(12));
            for (int i = 0; i < columns; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            if (parent is ScrollableControl sc) sc.AutoScroll = true;
            parent?.Controls.Add(grid);
            return grid;
        }

        /// <summary>Adds c as a new auto-sized row (column 0) of root.</summary>
        public static void AddRow(TableLayoutPanel root, Control c)
        {
            if (root == null || c == null || c.Parent == root) return;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(c, 0, root.RowCount);
            root.RowCount++;
            if (root.ColumnCount > 1) root.SetColumnSpan(c, root.ColumnCount);
        }

        /// <summary>Adds c as a new row of fixed height (scaled from the baseline).</summary>
        public static void AddFixedRow(TableLayoutPanel root, Control c, int height)
        {
            if (root == null || c == null) return;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, ScaleForDpi(height)));
            root.Controls.Add(c, 0, root.RowCount);
            root.RowCount++;
            if (root.ColumnCount > 1) root.SetColumnSpan(c, root.ColumnCount);
            c.Dock = DockStyle.Fill;
        }

        /// <summary>Adds a row with a section title over the content; returns that row.</summary>
        public static Control AddLabeledRow(TableLayoutPanel parent, string title, Control content)
        {
            TableLayoutPanel row = CreateGrid(1, 2);
            row.Dock = DockStyle.Top;
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Label head = CreateLabel(title, true);
            head.Font = SectionTitleFont();
            row.Controls.Add(head, 0, 0);
            if (content != null) row.Controls.Add(content, 0, 1);
            AddRow(parent, row);
            return row;
        }

        /// <summary>A card with a title whose body grid is filled by build.</summary>
        public static Control CreateSection(string title, Action<TableLayoutPanel> build)
        {
            GroupBox card = CreateCardGroup(title);
            card.Dock = DockStyle.Top;
            card.AutoSize = true;
            card.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            TableLayoutPanel body = CreateGrid(1, 0);
            body.Dock = DockStyle.Top;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            card.Controls.Add(body);
            build?.Invoke(body);
            return card;
        }

        public static GroupBox CreateCardGroup(string title)
        {
            return new CardGroupBox { Text = title ?? "", Font = BodyFont(), ForeColor = Text2(), BackColor = Surface2(), Padding = new Padding(ScaleForDpi(12), ScaleForDpi(28), ScaleForDpi(12), ScaleForDpi(12)), Margin = new Padding(0, 0, 0, ScaleForDpi(12)) };
        }

        /// <summary>A panel of fixed height holding c docked to fill it.</summary>
        public static Control WrapWithHeight(Control c, int height)
        {
            var frame = new SurfacePanel { Height = ScaleForDpi(height), Dock = DockStyle.Fill, Padding = new Padding(1), Margin = new Padding(0) };
            if (c != null) { c.Dock = DockStyle.Fill; frame.Controls.Add(c); }
            return frame;
        }

        public static FlowLayoutPanel CreateFlowPanel(FlowDirection direction)
        {
            return new FlowLayoutPanel { FlowDirection = direction, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
        }

        public static FlowLayoutPanel CreateVerticalFlow() { return CreateFlowPanel(FlowDirection.TopDown); }

        /// <summary>A left-to-right row that wraps its buttons onto more lines when narrow.</summary>
        public static FlowLayoutPanel CreateWrapRow()
        {
            FlowLayoutPanel row = CreateFlowPanel(FlowDirection.LeftToRight);
            row.WrapContents = true;
            row.AutoSize = false;
            row.Dock = DockStyle.Top;
            row.Height = ScaleForDpi(40);
            row.SizeChanged += (_, _) => FitFlowHeight(row);
            return row;
        }

        /// <summary>Sets a flow panel's height to the bottom of its lowest visible child.</summary>
        public static void FitFlowHeight(FlowLayoutPanel flow)
        {
            if (flow == null) return;
            int bottom = 0;
            foreach (Control c in flow.Controls)
                if (c.Visible) bottom = Math.Max(bottom, c.Bottom + c.Margin.Bottom);
            int h = bottom + flow.Padding.Bottom;
            if (h > 0 && h != flow.Height) flow.Height = h;
        }

        /// <summary>Drops the left margin of the first button so the row lines up with the text above.</summary>
        public static void TrimFlowButtonPadding(FlowLayoutPanel flow)
        {
            if (flow == null) return;
            foreach (Control c in flow.Controls)
                if (c is Button) c.Margin = new Padding(0, c.Margin.Top, ScaleForDpi(8), c.Margin.Bottom);
        }

        /// <summary>Fixes width and the width limit of a control (scaled by the caller).</summary>
        public static void SetFixedWidth(Control c, int width)
        {
            if (c == null || width <= 0) return;
            c.MinimumSize = new Size(width, c.MinimumSize.Height);
            c.MaximumSize = new Size(width, c.MaximumSize.Height);
            c.Width = width;
        }

        /// <summary>Sizes each auto row of root to its content and root to the sum; returns the total height.</summary>
        public static int RelayoutSection(TableLayoutPanel root)
        {
            CallsForDiagnostics++;
            if (root == null) return 0;
            root.SuspendLayout();
            int total = root.Padding.Vertical;
            for (int r = 0; r < root.RowStyles.Count; r++)
            {
                RowStyle style = root.RowStyles[r];
                if (style.SizeType == SizeType.Absolute) { total += (int)style.Height; continue; }
                int h = 0;
                foreach (Control c in root.Controls)
                    if (c.Visible && root.GetRow(c) == r) h = Math.Max(h, MeasureContentHeight(c));
                total += h;
            }
            root.ResumeLayout(true);
            if (!root.AutoSize && root.Dock != DockStyle.Fill && root.Height != total) root.Height = total;
            return total;
        }

        public static void PerformLayoutDeep(Control c)
        {
            if (c == null) return;
            foreach (Control child in c.Controls) PerformLayoutDeep(child);
            c.PerformLayout();
        }

        public static void EnableDoubleBuffering(Control c)
        {
            if (c == null) return;
            typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(c, true, null);
        }

        // ---- applying the palette ----
        private static readonly Func<Color>[] Roles =
        {
            Background, Surface2, SurfaceAlt2, DefaultPanelColor, Border2, Text2, TextMuted2, TextFaint2,
            Accent2, AccentSoft2, AccentOnSoft2, OnAccent2, SelectionBack2,
            StatusOk, StatusOkSoft, StatusWarn, StatusWarnSoft, StatusBad, StatusBadSoft, StatusIdle, StatusIdleSoft
        };

        /// <summary>A palette colour of either mode becomes the same role's colour in the current mode; others stay.</summary>
        private static Color Remap(Color c)
        {
            if (c.A != 255) return c;
            int argb = c.ToArgb();
            bool was = _dark;
            try
            {
                foreach (bool mode in new[] { was, !was })
                {
                    _dark = mode;
                    foreach (Func<Color> role in Roles)
                        if (role().ToArgb() == argb) { _dark = was; return role(); }
                }
            }
            finally { _dark = was; }
            return c;
        }

        /// <summary>Sets the current palette on c and everything inside it: each palette colour in use becomes its role's colour now.</summary>
        public static void ApplyThemeRecursive(Control c)
        {
            if (c == null) return;
            if (c is Form f) { f.BackColor = Background(); f.ForeColor = Text2(); }
            if (c is FlatButton b) b.ApplyColors();
            else
            {
                Color back = Remap(c.BackColor), fore = Remap(c.ForeColor);
                if (back != c.BackColor) c.BackColor = back;
                if (fore != c.ForeColor) c.ForeColor = fore;
            }
            if (c is PillLabel pill && !pill.Fill.IsEmpty) pill.Fill = Remap(pill.Fill);
            if (c is DataGridView g) StyleDataGridView(g);
            if (c is ToolStrip ts) StyleToolStrip(ts);
            foreach (Control child in c.Controls) ApplyThemeRecursive(child);
            c.Invalidate();
        }

        public static void StyleToolStrip(ToolStrip strip)
        {
            if (strip == null) return;
            strip.BackColor = Surface2();
            strip.ForeColor = Text2();
            strip.RenderMode = ToolStripRenderMode.System;
            foreach (ToolStripItem item in strip.Items) { item.BackColor = Surface2(); item.ForeColor = Text2(); }
        }

        public static void StyleDataGridView(DataGridView grid)
        {
            if (grid == null) return;
            grid.BackgroundColor = Surface2();
            grid.GridColor = Border2();
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = Surface2();
            grid.DefaultCellStyle.ForeColor = Text2();
            grid.DefaultCellStyle.SelectionBackColor = SelectionBack2();
            grid.DefaultCellStyle.SelectionForeColor = Text2();
            grid.DefaultCellStyle.Font = BodyFont();
            grid.ColumnHeadersDefaultCellStyle.BackColor = SurfaceAlt2();
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TextMuted2();
            grid.ColumnHeadersDefaultCellStyle.Font = BodySmallBoldFont();
        }
    }
}
