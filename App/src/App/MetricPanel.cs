using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Licensing;

namespace App
{
    /// <summary>
    /// A metric tile: a caption over a large value, or, compact, the two side by side on one
    /// line. Both labels sit in one table inside the tile.
    /// </summary>
    internal sealed class MetricPanel : Control
    {
        private readonly bool _compact;
        private readonly TableLayoutPanel _grid;
        private readonly Label _caption;
        private readonly Label _value;

        public MetricPanel(string caption, bool compact)
        {
            _compact = compact;
            BackColor = Theme.Surface2();
            _grid = Theme.CreateDockedGrid(compact ? 2 : 1, compact ? 1 : 2);
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            if (compact) _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (!compact) _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _caption = new Label { Text = caption ?? string.Empty, AutoSize = true, Font = Theme.CaptionFont(), ForeColor = Theme.TextMuted2(), Anchor = AnchorStyles.Left, UseMnemonic = false, Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0) };
            _value = new Label { Text = string.Empty, AutoSize = true, ForeColor = Theme.Text2(), Anchor = AnchorStyles.Left, UseMnemonic = false, Margin = new Padding(0) };
            _grid.Controls.Add(_caption, 0, 0);
            if (compact) _grid.Controls.Add(_value, 1, 0); else _grid.Controls.Add(_value, 0, 1);
            Controls.Add(_grid);
            ApplyMetrics();
        }

        private void ApplyMetrics()
        {
            _value.Font = _compact ? Theme.BodyStrongFont() : Theme.GetSystemScaledFont(19f, FontStyle.Bold);
            int captionH = Theme.MeasureLineHeight(_caption.Font);
            int valueH = Theme.MeasureLineHeight(_value.Font);
            Padding = new Padding(Theme.ScaleForDpi(8), Theme.ScaleForDpi(4), Theme.ScaleForDpi(8), Theme.ScaleForDpi(4));
            Height = Padding.Vertical + (_compact ? Math.Max(captionH, valueH) : captionH + valueH);
            if (Width == 0) Width = Padding.Horizontal + Math.Max(Theme.ScaleForDpi(120), Theme.MeasureTextWidth(_caption.Text, _caption.Font) + _caption.Margin.Horizontal);
            MinimumSize = new Size(0, Height);
        }

        /// <summary>Sizes every metric tile under root for the current DPI.</summary>
        public static void RefreshMetricsRecursive(Control root)
        {
            if (root == null) return;
            if (root is MetricPanel m) m.ApplyMetrics();
            foreach (Control c in root.Controls) RefreshMetricsRecursive(c);
        }

        public string GetCaption() { return _caption.Text; }
        public string GetValue() { return _value.Text; }
        public bool IsCompact() { return _compact; }
        public bool IsValueEmpty() { return string.IsNullOrEmpty(_value.Text); }
        public bool IsValueFontLarger() { return _value.Font.SizeInPoints > _caption.Font.SizeInPoints; }
        public void SetCaption(string caption) { _caption.Text = caption ?? string.Empty; }

        public void SetValue(string value, Color color)
        {
            _value.Text = value ?? string.Empty;
            _value.ForeColor = color;
        }

        /// <summary>Caption, value, value font size, height and compact flag, for the layout logs.</summary>
        public string Describe()
        {
            return string.Join("|", GetCaption(), GetValue(), _value.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture), Height.ToString(CultureInfo.InvariantCulture), _compact.ToString());
        }
    }
}
