/*
 * Builds a fill-docked control that shows one status card: a thin accent strip on the left, a
 * 40-unit badge with a store icon, a title, a status pill and a wrapped line of prose. The
 * constructor docks the control, sets its background and calls BuildLayout. BuildLayout puts the
 * card in the top row of a grid, and that row's height is fixed to the scaled CardHeight.
 * PreferredHeight reports that same scaled height plus two scaled 8-unit gaps, and the control
 * exposes it through IDeployHost. The nested RoundedBadge panel paints only the icon, inset from
 * its edges, and swallows any drawing error.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Licensing;
using Resources;

namespace App.Cards;

internal sealed class SummaryCard : UserControl, IDeployHost
{
    /// <summary>
    /// Unscaled card height. Both the grid row in BuildLayout and PreferredHeight scale it, so the
    /// two stay in step.
    /// </summary>
    private const int CardHeight = 104;

    public SummaryCard()
    {
        base.Dock = DockStyle.Fill;
        base.Margin = new Padding(0);
        BackColor = Theme.Background();
        BuildLayout();
    }

    public int PreferredHeight()
	{
        // If ScaleForDpi returned its input unchanged, this would be 104 + 8 * 2 = 120.
        return Theme.ScaleForDpi(CardHeight) + Theme.ScaleForDpi(8) * 2;
    }

    int IDeployHost.GetPreferredHeight() => PreferredHeight();

    private void BuildLayout()
    {
        TableLayoutPanel tableLayoutPanel = Theme.CreateDockedGrid(1, 2);
        tableLayoutPanel.Dock = DockStyle.Fill;
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The first row is fixed at the scaled card height, and the percent row below it takes any
        // extra height the docked control receives. Only cell (0,0) is filled, so that lower row
        // stays empty.
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(CardHeight)));
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tableLayoutPanel.Controls.Add(BuildStatusCard(), 0, 0);
        base.Controls.Add(tableLayoutPanel);
    }

    private static Control BuildStatusCard()
    {
        TableLayoutPanel tableLayoutPanel = Theme.CreateDockedGrid(2, 1);
        tableLayoutPanel.Dock = DockStyle.Fill;
        tableLayoutPanel.BackColor = Theme.Surface2();
        // Column 0 is a fixed 3-unit strip that holds the accent panel, and column 1 takes the
        // remaining width for the content.
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(3)));
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Panel panel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Accent2(),
            Margin = new Padding(0)
        };
        TableLayoutPanel tableLayoutPanel2 = Theme.CreateDockedGrid(2, 1);
        tableLayoutPanel2.Dock = DockStyle.Fill;
        // The 64-unit column holds the badge and the percent column holds the text grid. The
        // 16-unit padding on every side keeps both clear of the card edges.
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(64)));
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        tableLayoutPanel2.Padding = new Padding(Theme.ScaleForDpi(16), Theme.ScaleForDpi(16), Theme.ScaleForDpi(16), Theme.ScaleForDpi(16));
        // With Anchor set to None, the 40 by 40 badge is centred in its 64-unit cell rather than
        // stretched to fill it.
        RoundedBadge p = new RoundedBadge
        {
            Anchor = AnchorStyles.None,
            Size = new Size(Theme.ScaleForDpi(40), Theme.ScaleForDpi(40)),
            Margin = new Padding(0)
        };
        // The title goes in (0,0) and the pill in the fixed 92-unit column at (1,0). The prose
        // sits on row 1, and the percent third row absorbs any leftover height.
        TableLayoutPanel tableLayoutPanel3 = Theme.CreateDockedGrid(2, 3);
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(92)));
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle());
        tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Label label2 = new Label
        {
            Text = Messages.Btf(),
            Font = Theme.SectionTitleFont(),
            ForeColor = Theme.Text2(),
            AutoSize = true,
            Margin = new Padding(0)
        };
        Label label3 = Theme.CreateWrappedProse(Messages.BtG(), Theme.TextMuted2());
        Label label4 = Theme.CreatePillLabel(Messages.Btg(), Theme.StatusIdleSoft(), Theme.StatusIdle());
        // Pinning the pill to the top right keeps it level with the title instead of stretching
        // across its cell.
        label4.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        tableLayoutPanel3.Controls.Add(label2, 0, 0);
        tableLayoutPanel3.Controls.Add(label4, 1, 0);
        tableLayoutPanel3.Controls.Add(label3, 0, 1);
        // Spanning both columns lets the prose wrap across the full width beneath the title and
        // pill.
        tableLayoutPanel3.SetColumnSpan(label3, 2);
        tableLayoutPanel2.Controls.Add(p, 0, 0);
        tableLayoutPanel2.Controls.Add(tableLayoutPanel3, 1, 0);
        tableLayoutPanel.Controls.Add(panel, 0, 0);
        tableLayoutPanel.Controls.Add(tableLayoutPanel2, 1, 0);
        return tableLayoutPanel;
    }

    private sealed class RoundedBadge : Panel
    {
        public RoundedBadge()
        {
            // Double buffering keeps the icon from flickering while it is repainted.
            DoubleBuffered = true;
            BackColor = Theme.Background();
            Margin = new Padding(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            try
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The inset is applied on all four sides. An unscaled 40-unit badge with a 10-unit
                // inset gives a 20 by 20 area for the icon.
                int num = Theme.ScaleForDpi(10);
                IconPainter.DrawIcon(e.Graphics, IconPainter.IconKind.Store, new RectangleF(num, num, base.Width - num * 2, base.Height - num * 2), Theme.Accent2(), Theme.ScaleForDpi(1.4f));
            }
            catch
            {
            }
        }
    }
}
