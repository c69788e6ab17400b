/*
 * Shows a top-docked banner with a bold heading, a wrapping detail line, an optional action
 * button, and a 4-unit coloured strip painted along its left edge. SetContent sets the texts,
 * colours and action handler, then requests a repaint. OnLayout measures the detail text at its
 * current width, resizes the inner rows and the banner so the wrapped text fits, and never lets
 * the height drop below a scaled 86. The _fittingText flag stops the height changes made during
 * layout from re-entering that fitting. DescribeLayout returns a diagnostic string of sizes and
 * row styles, and errors in painting, content setting and the action handler are swallowed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Licensing;
using Resources;

namespace App;

internal sealed class MessageBanner : Panel
{
    private readonly Label _head;

    private readonly Label _detail;

    private readonly Button _action;

    /// <summary>
    /// Holds the handler the button calls. SetContent replaces it each time, and null means there
    /// is no action.
    /// </summary>
    private EventHandler? _onAction;

    /// <summary>
    /// Re-entrancy guard that is true only while OnLayout is resizing rows and the banner.
    /// </summary>
    private bool _fittingText;

    /// <summary>
    /// Stays Color.Empty until SetContent supplies a colour, and while it is empty no strip is
    /// painted.
    /// </summary>
    private Color _ink = Color.Empty;

    internal MessageBanner()
    {
        Dock = DockStyle.Top;
        Height = Theme.ScaleForDpi(86);
        BackColor = Theme.Surface2();
        Margin = new Padding(0);
        Padding = new Padding(0);
        // User painting with double buffering lets OnPaint draw the strip without flicker.
        // ResizeRedraw repaints the whole banner when its height changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, value: true);
        // The left padding adds the scaled 4-unit strip width to 16, so the text starts clear of
        // the strip.
        TableLayoutPanel tableLayoutPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(Theme.ScaleForDpi(4) + 16, Theme.ScaleForDpi(8), 16, Theme.ScaleForDpi(8)),
            Margin = new Padding(0),
            BackColor = Color.Transparent
        };
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
        tableLayoutPanel.RowStyles.Add(new RowStyle());
        TableLayoutPanel tableLayoutPanel2 = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            BackColor = Color.Transparent
        };
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // These are the starting row heights, one line of each font plus 2. OnLayout recomputes
        // the detail row from the actual wrapped text.
        int num = Theme.MeasureLineHeight(Theme.GetSystemScaledFont(2f, FontStyle.Bold)) + Theme.ScaleForDpi(2);
        int num2 = Theme.MeasureLineHeight(Theme.BodyFont()) + Theme.ScaleForDpi(2);
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, num));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Absolute, num2));
        tableLayoutPanel2.Height = num + num2;
        _head = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = Theme.GetSystemScaledFont(2f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0),
            UseMnemonic = false,
            AutoEllipsis = false
        };
        _detail = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = Theme.BodyFont(),
            ForeColor = Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0),
            UseMnemonic = false,
            AutoEllipsis = false
        };
        tableLayoutPanel2.Controls.Add(_head, 0, 0);
        tableLayoutPanel2.Controls.Add(_detail, 0, 1);
        // The delegate reads _onAction when the button is clicked, so SetContent can swap handlers
        // without rewiring the button. Any exception from the handler is swallowed.
        _action = Theme.CreatePrimaryButton(Messages.c(), delegate
        {
            try
            {
                _onAction?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
            }
        });
        _action.Anchor = AnchorStyles.None;
        _action.Margin = new Padding(24, 0, 0, 0);
        // The button stays hidden until SetContent receives both button text and a handler.
        _action.Visible = false;
        tableLayoutPanel.Controls.Add(tableLayoutPanel2, 0, 0);
        tableLayoutPanel.Controls.Add(_action, 1, 0);
        base.Controls.Add(tableLayoutPanel);
        // For example, with unscaled line heights of 20 and 16, the rows are 22 and 18, and 22 +
        // 18 + 16 + 2 = 58, so the 86 floor wins.
        Height = Math.Max(Theme.ScaleForDpi(86), num + num2 + 2 * Theme.ScaleForDpi(8) + Theme.ScaleForDpi(2));
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // Skips fitting while a fit is already running, before the labels are assigned, and while
        // the banner is hidden.
        if (!_fittingText && !(_head == null) && !(_detail == null) && base.Visible)
        {
            _fittingText = true;
            try
            {
                // The heading's parent is the inner two-row grid created in the constructor.
                TableLayoutPanel tableLayoutPanel = (TableLayoutPanel)_head.Parent!;
                int num = Theme.MeasureLineHeight(_head.Font) + Theme.ScaleForDpi(2);
                int num2 = Theme.MeasureLineHeight(_detail.Font);
                string text = _detail.Text;
                Font font = _detail.Font;
                Size clientSize = _detail.ClientSize;
                // Clamping the width to at least 1 keeps a zero-width label measurable. The
                // unbounded height lets WordBreak report the full wrapped height.
                Size size = TextRenderer.MeasureText(text, font, new Size(Math.Max(1, clientSize.Width), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
                // The detail row is never shorter than one line. Three wrapped lines of 16 give 48
                // + 2 = 50.
                int num3 = Math.Max(num2, size.Height) + Theme.ScaleForDpi(2);
                tableLayoutPanel.RowStyles[0].Height = num;
                tableLayoutPanel.RowStyles[1].Height = num3;
                tableLayoutPanel.Height = num + num3;
                // Setting Height here raises another layout pass, which _fittingText turns into a
                // no-op instead of recursion.
                Height = Math.Max(Theme.ScaleForDpi(86), tableLayoutPanel.Height + tableLayoutPanel.Parent!.Padding.Vertical + Theme.ScaleForDpi(2));
            }
            finally
            {
                _fittingText = false;
            }
        }
    }

    internal string DescribeLayout()
    {
        try
        {
            // Walks from the outer grid to the inner grid, and -1 in the output marks a grid that
            // was not found.
            TableLayoutPanel? obj = ((base.Controls.Count > 0) ? (base.Controls[0] as TableLayoutPanel) : null);
            TableLayoutPanel? tableLayoutPanel = ((obj != null && obj.Controls.Count > 0) ? (obj.Controls[0] as TableLayoutPanel) : null);
            string text = Messages.c();
            if (tableLayoutPanel != null)
            {
                foreach (RowStyle rowStyle in tableLayoutPanel.RowStyles)
                {
                    text = text + Messages.PL() + rowStyle.SizeType.ToString() + Messages.an() + rowStyle.Height.ToString(Messages.aO()) + Messages.cg();
                }
            }
            // The font size uses the invariant culture, so the string reads the same under any
            // locale.
            return Messages.Pl() + Height.ToString() + Messages.PM() + Theme.GetSystemScaledFont(2f, FontStyle.Bold).SizeInPoints.ToString(Messages.Pm(), CultureInfo.InvariantCulture) + Messages.my() + Theme.MeasureLineHeight(Theme.GetSystemScaledFont(2f, FontStyle.Bold)).ToString() + Messages.oF() + Theme.MeasureLineHeight(Theme.BodyFont()).ToString() + Messages.dM() + text + Messages.PN() + ((tableLayoutPanel != null) ? tableLayoutPanel.PreferredSize.Height : (-1)).ToString() + Messages.Pn() + ((obj != null) ? obj.PreferredSize.Height : (-1)).ToString() + Messages.PO() + ((tableLayoutPanel != null) ? tableLayoutPanel.Height : (-1)).ToString();
        }
        catch (Exception ex)
        {
            // On failure it returns a prefix and the exception type name instead of throwing.
            return Messages.mJ() + ex.GetType().Name;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        try
        {
            base.OnPaint(e);
            // The strip is drawn only once SetContent has supplied a non-empty ink colour.
            if (_ink != Color.Empty)
            {
                using SolidBrush brush = new SolidBrush(_ink);
                e.Graphics.FillRectangle(brush, 0, 0, Theme.ScaleForDpi(4), base.ClientSize.Height);
            }
        }
        catch
        {
        }
    }

    internal void SetContent(string heading, string detail, Color ink, Color bg, string? actionText, EventHandler? onAction)
    {
        try
        {
            _head.Text = heading ?? Messages.c();
            // The heading colour comes from Theme.ReadableTint applied to the background and ink,
            // rather than from the ink directly.
            _head.ForeColor = Theme.ReadableTint(bg, ink);
            _detail.Text = detail ?? Messages.c();
            _ink = ink;
            BackColor = bg;
            _onAction = onAction;
            // Button text without a handler, or a handler without text, leaves the button hidden,
            // but the handler is still stored.
            bool flag = !string.IsNullOrEmpty(actionText) && onAction != null;
            _action.Text = (flag ? actionText : Messages.c());
            _action.Visible = flag;
            try
            {
                // A restyling failure is ignored so the rest of the update still happens.
                Theme.RestyleButton(_action);
            }
            catch
            {
            }
            // Passing true invalidates the child controls as well, so the labels and the strip all
            // repaint.
            Invalidate(true);
        }
        catch
        {
        }
    }
}
