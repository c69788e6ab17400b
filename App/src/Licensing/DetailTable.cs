using System;
using System.Drawing;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// Key/value facts laid out in a number of columns: each cell shows the key small and muted
    /// over its value (bold when strongValues is set).
    /// </summary>
    internal sealed class DetailTable : TableLayoutPanel
    {
        public DetailTable(int columns, (string, string)[] facts, bool strongValues)
        {
            columns = Math.Max(1, columns);
            int count = facts == null ? 0 : facts.Length;
            ColumnCount = columns;
            RowCount = Math.Max(1, (count + columns - 1) / columns);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Dock = DockStyle.Top;
            BackColor = Theme.Background();
            Padding = Padding.Empty;
            Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(8));
            for (int c = 0; c < columns; c++) ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int r = 0; r < RowCount; r++) RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int i = 0; i < count; i++)
            {
                var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, Theme.ScaleForDpi(12), Theme.ScaleForDpi(6)), BackColor = Color.Transparent };
                cell.Controls.Add(new Label { Text = facts[i].Item1 ?? string.Empty, AutoSize = true, Font = Theme.CaptionFont(), ForeColor = Theme.TextMuted2(), Margin = new Padding(0), UseMnemonic = false });
                cell.Controls.Add(new Label { Text = facts[i].Item2 ?? string.Empty, AutoSize = true, Font = strongValues ? Theme.BodyStrongFont() : Theme.BodyFont(), ForeColor = Theme.Text2(), Margin = new Padding(0, Theme.ScaleForDpi(2), 0, 0), UseMnemonic = false });
                Controls.Add(cell, i % columns, i / columns);
            }
        }
    }
}
