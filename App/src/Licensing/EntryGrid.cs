using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LayoutAudit;

namespace Licensing
{
    /// <summary>
    /// Editable list of symbol mapping lines (VolumeRule). One table row per line: enabled box
    /// (column 0), platform symbol (1), a spacer (2), terminal symbol (3), ratio (4), and in
    /// advanced mode suffix (5) and minimum volume (6); column 7 is spare width. The note of a
    /// line is kept as it was set.
    /// </summary>
    internal sealed class EntryGrid : Panel
    {
        private const int Columns = 8;
        private readonly TableLayoutPanel _table;
        private readonly List<Line> _lines = new List<Line>();
        private Action _edited;
        private bool _advanced;
        private bool _filling;

        private sealed class Line
        {
            public CheckBox Enabled;
            public TextBox Atas, Infix, Ratio, Suffix, VolumeMin;
            public Label Arrow;
            public string Note = "";
            public IEnumerable<Control> All() { return new Control[] { Enabled, Atas, Arrow, Infix, Ratio, Suffix, VolumeMin }; }
        }

        public EntryGrid()
        {
            AutoScroll = false;
            BackColor = Theme.Surface2();
            _table = new TableLayoutPanel { ColumnCount = Columns, RowCount = 0, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
            int[] widths = { 28, 140, 24, 180, 96, 160, 160 };
            foreach (int w in widths) _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(w)));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(_table);
            ApplyAdvanced();
        }

        /// <summary>Called after the user edits a line.</summary>
        public void AddEntriesEdited(Action handler) { _edited += handler; }

        /// <summary>Called when the grid's needed height changes.</summary>
        public Action HeightChanged { get; set; }

        public bool AdvancedMode
        {
            get { return _advanced; }
            set { if (_advanced == value) return; _advanced = value; ApplyAdvanced(); }
        }

        private void ApplyAdvanced()
        {
            _table.ColumnStyles[5].Width = _advanced ? Theme.ScaleForDpi(160) : 0;
            _table.ColumnStyles[6].Width = _advanced ? Theme.ScaleForDpi(160) : 0;
            foreach (Line l in _lines) { l.Suffix.Visible = _advanced; l.VolumeMin.Visible = _advanced; }
        }

        private TextBox Box(int minWidth, Font font)
        {
            var box = new TextBox { Font = font, Dock = DockStyle.Fill, MinimumSize = new Size(Theme.ScaleForDpi(minWidth), 0), BackColor = Theme.Surface2(), ForeColor = Theme.Text2(), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, Theme.ScaleForDpi(3), Theme.ScaleForDpi(6), Theme.ScaleForDpi(3)) };
            box.TextChanged += (_, _) => OnEdited();
            return box;
        }

        private void OnEdited() { if (!_filling) _edited?.Invoke(); }

        private static string Number(decimal d) { return d.ToString(CultureInfo.InvariantCulture); }

        private void AddLine(VolumeRule rule)
        {
            Font strong = Theme.GetSystemScaledFont(4.25f, FontStyle.Bold);
            Font plain = Theme.GetSystemScaledFont(1.25f, FontStyle.Regular);
            var line = new Line
            {
                Enabled = new CheckBox { Checked = rule.Enabled, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0) },
                Atas = Box(140, strong),
                Arrow = new Label { Text = string.Empty, AutoSize = true, Anchor = AnchorStyles.None, ForeColor = Theme.TextFaint2(), Margin = new Padding(0) },
                Infix = Box(180, strong),
                Ratio = Box(96, plain),
                Suffix = Box(160, plain),
                VolumeMin = Box(160, plain),
                Note = rule.Note ?? ""
            };
            line.Enabled.CheckedChanged += (_, _) => OnEdited();
            line.Atas.Text = rule.Atas ?? "";
            line.Infix.Text = rule.Infix ?? "";
            line.Ratio.Text = Number(rule.Ratio);
            line.Suffix.Text = rule.Suffix ?? "";
            line.VolumeMin.Text = Number(rule.VolumeMin);
            line.Suffix.Visible = _advanced;
            line.VolumeMin.Visible = _advanced;
            int row = _lines.Count;
            _table.RowCount = row + 1;
            _table.RowStyles.Add(new RowStyle(SizeType.Absolute, RowPitch()));
            int col = 0;
            foreach (Control c in line.All()) _table.Controls.Add(c, col++, row);
            _lines.Add(line);
        }

        private void Changed()
        {
            Height = TotalHeight();
            HeightChanged?.Invoke();
        }

        /// <summary>Replaces all lines with the given rules.</summary>
        public void SetEntries(IEnumerable<VolumeRule> entries)
        {
            _filling = true;
            _table.SuspendLayout();
            try
            {
                foreach (Line l in _lines) foreach (Control c in l.All()) c.Dispose();
                _lines.Clear();
                _table.Controls.Clear();
                _table.RowStyles.Clear();
                _table.RowCount = 0;
                foreach (VolumeRule rule in entries ?? Enumerable.Empty<VolumeRule>()) AddLine(rule);
            }
            finally
            {
                _table.ResumeLayout(true);
                _filling = false;
            }
            Changed();
        }

        /// <summary>The lines as rules; a number that does not parse keeps the rule's default.</summary>
        public List<VolumeRule> GetEntries()
        {
            var list = new List<VolumeRule>();
            foreach (Line l in _lines)
            {
                var rule = new VolumeRule { Enabled = l.Enabled.Checked, Atas = l.Atas.Text.Trim(), Infix = l.Infix.Text.Trim(), Suffix = l.Suffix.Text.Trim(), Note = l.Note };
                if (decimal.TryParse(l.Ratio.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal ratio)) rule.Ratio = ratio;
                if (decimal.TryParse(l.VolumeMin.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal min)) rule.VolumeMin = min;
                list.Add(rule);
            }
            return list;
        }

        public void AppendBlankLine()
        {
            _filling = true;
            try { AddLine(new VolumeRule { Atas = "", Infix = "", Note = "" }); }
            finally { _filling = false; }
            Changed();
            _edited?.Invoke();
        }

        public void DeleteLastLine()
        {
            if (_lines.Count == 0) return;
            Line last = _lines[_lines.Count - 1];
            _lines.RemoveAt(_lines.Count - 1);
            foreach (Control c in last.All()) { _table.Controls.Remove(c); c.Dispose(); }
            _table.RowStyles.RemoveAt(_table.RowStyles.Count - 1);
            _table.RowCount = _lines.Count;
            Changed();
            _edited?.Invoke();
        }

        public void SelectLastLine()
        {
            if (_lines.Count == 0) return;
            TextBox box = _lines[_lines.Count - 1].Atas;
            box.Focus();
            box.SelectAll();
        }

        public int LineCount() { return _lines.Count; }
        public int EnabledLineCount() { return _lines.Count(l => l.Enabled.Checked); }
        public int ColumnCount() { return Columns; }

        /// <summary>Height of one line.</summary>
        public int RowPitch() { return Theme.MeasureLineHeight(Theme.GetSystemScaledFont(4.25f, FontStyle.Bold)) + Theme.ScaleForDpi(14); }

        /// <summary>Height all lines need.</summary>
        public int TotalHeight() { return _lines.Count * RowPitch() + Padding.Vertical; }

        public string DescribeColumnWidths()
        {
            int[] widths = _table.GetColumnWidths();
            return string.Join(",", widths.Select(w => w.ToString(CultureInfo.InvariantCulture))) + "=" + widths.Sum().ToString(CultureInfo.InvariantCulture);
        }

        public string DescribeFonts()
        {
            if (_lines.Count == 0) return string.Empty;
            Line l = _lines[0];
            return string.Join(",", new[] { l.Atas, l.Infix, l.Ratio }.Select(b => b.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture) + " " + b.Font.Style));
        }
    }
}
