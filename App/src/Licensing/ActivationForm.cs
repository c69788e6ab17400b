/*
 * Modal license activation dialog. It lays out a title, a card with key entry, machine code,
 * status, support and result rows, and a bottom button row, then sizes the window to fit them.
 * Buttons call private handlers that write outcomes into the result label, and each change to that
 * label's text runs GrowResultRow, which can only enlarge the result row, the card row and the
 * window. Activation runs on a background thread and posts its outcome back with BeginInvoke.
 * ShowActivation is the entry point and skips the dialog when a license or trial is already in
 * effect.
 */
using System;


using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using global::AtasBridge.Licensing;
using LayoutAudit;
using Resources;

namespace Licensing
{
internal sealed partial class ActivationForm : Form
{
    private readonly Label _status;
    private readonly Label _result;
    private readonly Label _machine;
    private readonly Panel _dot;
    private readonly TextBox _key;
    private readonly Button _activate;
    /// <summary>
    /// Optional status given to the internal constructor; the public parameterless constructor
    /// passes null.
    /// </summary>
    private readonly TripleRecord? _diagStatus;

    public ActivationForm()
        : this(null)
    {
    }

    internal ActivationForm(TripleRecord? diagStatus)
    {
        _diagStatus = diagStatus;
        Text = Messages.ActivationTitle();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Only the width is final here; FitLayout later replaces the height with one computed from
        // the content.
        ClientSize = new Size(Theme.ScaleForDpi(470), Theme.ScaleForDpi(318));
        BackColor = Theme.Background();
        ForeColor = Theme.Text2();
        Font = Theme.BodyFont();
        Padding = new Padding(0);

        TableLayoutPanel surface = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(24, 24, 24, 16),
            Margin = new Padding(0)
        };
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Title, card and button rows; FitLayout later overwrites all three styles with absolute
        // heights it measures.
        surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        surface.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        surface.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

        Label title = new Label
        {
            Text = Messages.ActivationHeading(), Dock = DockStyle.Fill, AutoSize = false,
            Font = Theme.BodyStrongFont(), ForeColor = Theme.Accent2(), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Margin = new Padding(0)
        };

        GroupBox card = Theme.CreateCardGroup(Messages.LicenseCardTitle());
        card.Dock = DockStyle.Fill;
        TableLayoutPanel content = Theme.CreateDockedGrid(1, 5);
        content.Dock = DockStyle.Fill;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(35) + Theme.ScaleForDpi(12)));
        // The machine-code row is at least a scaled 38 and grows to the monospace line height plus
        // a scaled 16, so a taller monospace font still fits.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(Theme.ScaleForDpi(38), Theme.MeasureLineHeight(Theme.MonoFont()) + Theme.ScaleForDpi(16))));
        // Row 2 holds the status, row 3 the auto-sized support row, and row 4 the result text,
        // which takes the remainder until FitLayout gives it an absolute height.
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        TableLayoutPanel keyRow = Theme.CreateDockedGrid(2, 1);
        keyRow.Dock = DockStyle.Fill;
        keyRow.Margin = new Padding(0);
        keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The button gets a fixed scaled 130 column and the key box takes the rest of the width.
        keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(130)));
        keyRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _key = Theme.CreateTextBox(Messages.EmptyText(), 260);
        _key.Dock = DockStyle.Fill;
        _key.Margin = new Padding(0, 5, 8, 5);
        _key.Font = Theme.MonoFont();
        _activate = Theme.CreateTintedButton(Messages.ActivateLabel(), 120, OnActivateClick);
        _activate.Dock = DockStyle.Fill;
        keyRow.Controls.Add(_key, 0, 0);
        keyRow.Controls.Add(_activate, 1, 0);

        TableLayoutPanel machineRow = Theme.CreateDockedGrid(2, 1);
        machineRow.Dock = DockStyle.Fill;
        machineRow.Margin = new Padding(0);
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(130)));
        machineRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // UseMnemonic is off so an '&' in the code is shown literally, and AutoEllipsis is off so
        // the code is not trimmed.
        _machine = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = false,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted2(),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        Button copy = Theme.CreateButton(Messages.CopyLabel(), 120, OnCopyClick);
        copy.Dock = DockStyle.Fill;
        machineRow.Controls.Add(_machine, 0, 0);
        machineRow.Controls.Add(copy, 1, 0);

        TableLayoutPanel statusRow = Theme.CreateDockedGrid(2, 1);
        statusRow.Dock = DockStyle.Fill;
        statusRow.Margin = new Padding(0);
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(20)));
        statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        statusRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // An 8x8 colored dot, centered in its fixed column by Anchor None, that starts in the idle
        // status color.
        _dot = new Panel { Size = new Size(8, 8), Anchor = AnchorStyles.None, BackColor = Theme.StatusIdle(), Margin = new Padding(0) };
        _status = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        statusRow.Controls.Add(_dot, 0, 0);
        statusRow.Controls.Add(_status, 1, 0);

        _result = Theme.CreateWrappedProse(Messages.EmptyText(), Theme.MutedText());
        // With AutoSize off, the label's height comes only from the row height that FitLayout and
        // GrowResultRow set.
        _result.AutoSize = false;
        _result.Dock = DockStyle.Fill;

        // GrowAndShrink auto-sizing lets FitLayout ask this row for its preferred height at the
        // card's width.
        FlowLayoutPanel purchaseRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = new Padding(0, 6, 0, 0)
        };
        purchaseRow.Controls.Add(new Label
        {
            Text = Messages.SupportPrefix() + SupportContact.SupportWeChat(),
            AutoSize = true,
            MaximumSize = new Size(300, 0),
            ForeColor = Theme.TextMuted2(),
            UseMnemonic = false,
            Margin = new Padding(0, 10, 8, 0)
        });
        purchaseRow.Controls.Add(Theme.CreateButton(Messages.SupportButtonLabel(), 110, OnPurchaseClick));

        content.Controls.Add(keyRow, 0, 0);
        content.Controls.Add(machineRow, 0, 1);
        content.Controls.Add(statusRow, 0, 2);
        content.Controls.Add(purchaseRow, 0, 3);
        content.Controls.Add(_result, 0, 4);
        card.Controls.Add(content);

        // RightToLeft flow puts the first added button at the right edge, so the later button is
        // rightmost and the recovery button sits to its left.
        FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent, Margin = new Padding(0), Padding = new Padding(0) };
        Button trial = Theme.CreateButton(Messages.LaterLabel(), 110, OnCloseClick);
        Button close = Theme.CreateButton(Messages.RecoveryLabel(), 100, OnRecoveryClick);
        buttons.Controls.Add(trial);
        buttons.Controls.Add(close);

        surface.Controls.Add(title, 0, 0);
        surface.Controls.Add(card, 0, 1);
        surface.Controls.Add(buttons, 0, 2);
        Controls.Add(surface);
        // Enter runs activation and Escape triggers the later button, whose handler only closes
        // the form.
        AcceptButton = _activate;
        CancelButton = trial;
        // Theming and the first status refresh come before FitLayout, so the sizes it measures use
        // the final fonts and texts.
        Theme.ApplyThemeRecursive(this);
        RefreshStatus();
        FitLayout(surface, content, card, title, buttons);
    }

    /// <summary>
    /// Turns the card and its content into absolute row heights and sets the window height to their
    /// sum. It reads content's position inside the card and the control in each grid cell, so it
    /// must run after every control has been added.
    /// </summary>
    private void FitLayout(TableLayoutPanel surface, TableLayoutPanel content, Control card, Control title, Control buttons)
    {
        int clientWidth = ClientSize.Width;
        // Reserves top padding for the group box caption: the bold font height plus a scaled 6 and
        // 2, applied only when that is larger than the existing top padding.
        int captionHeight = Theme.GetFontHeight(Theme.BodyStrongFont()) + Theme.ScaleForDpi(6) + Theme.ScaleForDpi(2);
        card.Padding = new Padding(card.Padding.Left, Math.Max(card.Padding.Top, captionHeight), card.Padding.Right, card.Padding.Bottom);
        // The card's own height is the gap above content plus the gap below it. Before the first
        // layout these can add up to zero or less, and then the card's vertical padding is used
        // instead.
        int cardHeight = content.Top + (card.ClientSize.Height - content.Bottom);
        if (cardHeight <= 0)
        {
            cardHeight = card.Padding.Vertical;
        }
        int contentHeight = 0;
        // Rows 0 to 2 have fixed styles, so each adds its style height plus its control's vertical
        // margin; an empty cell adds nothing.
        for (int row = 0; row <= 2; row++)
        {
            Control control = content.GetControlFromPosition(0, row);
            if (control != null)
            {
                contentHeight += (int)content.RowStyles[row].Height + control.Margin.Vertical;
            }
        }
        // Row 3 is auto-sized, so its control is asked for a height at the content width. That
        // width is floored at 120 in case the grid has not been laid out yet.
        Control statusControl = content.GetControlFromPosition(0, 3);
        int layoutWidth = Math.Max(120, content.ClientSize.Width);
        if (statusControl != null)
        {
            contentHeight += statusControl.GetPreferredSize(new Size(layoutWidth - statusControl.Margin.Horizontal, 0)).Height + statusControl.Margin.Vertical;
        }
        // The result row gets at least a scaled 34, or more when the wrapped text needs it at the
        // width left after margins and 8 spare pixels. For empty text MeasureTextHeight returns 0,
        // so the minimum applies.
        int resultWidth = Math.Max(120, layoutWidth - _result.Margin.Horizontal - 8);
        int resultHeight = Math.Max(Theme.ScaleForDpi(34), MeasureTextHeight(_result.Text, _result.Font, resultWidth)) + _result.Margin.Vertical + Theme.ScaleForDpi(2);
        content.RowStyles[4] = new RowStyle(SizeType.Absolute, resultHeight);
        int titleHeight = Math.Max(Theme.ScaleForDpi(30), Theme.MeasureLineHeight(Theme.BodyStrongFont()) + Theme.ScaleForDpi(8));
        int resultSurfaceHeight = Math.Max(Theme.ScaleForDpi(44), buttons.GetPreferredSize(new Size(clientWidth, 0)).Height);
        int cardTopMargin = card.Margin.Vertical;
        // Example: a card height of 40, fixed rows totalling 120, a support row of 30, a result
        // row of 40 and a margin of 6 give a card row of 236.
        int desiredCardHeight = cardHeight + contentHeight + resultHeight + cardTopMargin;
        surface.RowStyles[0] = new RowStyle(SizeType.Absolute, titleHeight);
        surface.RowStyles[1] = new RowStyle(SizeType.Absolute, desiredCardHeight);
        surface.RowStyles[2] = new RowStyle(SizeType.Absolute, resultSurfaceHeight);
        // The window height is the surface padding plus the three rows and a scaled 2 of slack;
        // the width stays unchanged.
        ClientSize = new Size(clientWidth, surface.Padding.Vertical + titleHeight + desiredCardHeight + resultSurfaceHeight + Theme.ScaleForDpi(2));
        PerformLayout();

        // Recompute the result row once Windows Forms has applied the real
        // content width.
        for (int i = 0; i < 3; i++)
        {
            // Each pass measures at the label's actual laid-out width and only grows. It adds the
            // shortfall to the result row, the card row and the window, and stops once the text
            // fits or after three passes. For example, a row of 40 with a request of 60 adds 20 to
            // all three.
            int requestedHeight = Math.Max(Theme.ScaleForDpi(34), MeasureTextHeight(_result.Text, _result.Font, _result.Width)) + Theme.ScaleForDpi(2);
            int currentHeight = (int)content.RowStyles[4].Height;
            if (requestedHeight <= currentHeight)
            {
                break;
            }
            content.RowStyles[4].Height = requestedHeight;
            surface.RowStyles[1].Height += requestedHeight - currentHeight;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + (requestedHeight - currentHeight));
            PerformLayout();
        }
        PerformLayout();
        // Removing the handler before adding it leaves exactly one subscription if FitLayout runs
        // again.
        _result.TextChanged -= OnResultTextChanged;
        _result.TextChanged += OnResultTextChanged;
    }

    /// <summary>
    /// Returns the height the text needs when word-wrapped at the given width, with the width
    /// floored at 40 and no height limit. NoPrefix matches the labels' UseMnemonic false, so
    /// '&amp;' is measured as a character. Returns 0 for empty text, a null font or any exception.
    /// </summary>
    private static int MeasureTextHeight(string text, Font font, int width)
    {
        try
        {
            if (string.IsNullOrEmpty(text) || font == null)
            {
                return 0;
            }
            Size bounds = TextRenderer.MeasureText(text, font, new Size(Math.Max(40, width), int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
            return bounds.Height;
        }
        catch
        {
            return 0;
        }
    }

    private void OnResultTextChanged(object sender, EventArgs e)
    {
        GrowResultRow();
    }

    /// <summary>
    /// Grows the result row when its text changes or when the handle is created. It measures at the
    /// content width minus margins and 8, and if that exceeds the row's current height it adds the
    /// difference to that row, to the surface's card row and to the window height. It never shrinks
    /// anything, does nothing unless the label sits in a grid with at least five rows, and swallows
    /// exceptions.
    /// </summary>
    private void GrowResultRow()
    {
        try
        {
            if (!(_result.Parent is TableLayoutPanel content) || content.RowStyles.Count < 5)
            {
                return;
            }
            int width = Math.Max(120, content.ClientSize.Width - _result.Margin.Horizontal - 8);
            int textHeight = MeasureTextHeight(_result.Text, _result.Font, width);
            int desired = Math.Max(Theme.ScaleForDpi(34), textHeight) + _result.Margin.Vertical + Theme.ScaleForDpi(2);
            int current = (int)content.RowStyles[4].Height;
            if (desired <= current)
            {
                return;
            }
            content.RowStyles[4].Height = desired;
            // The content grid's parent is the card, and the card's parent is the surface grid.
            TableLayoutPanel surface = content.Parent == null ? null : content.Parent.Parent as TableLayoutPanel;
            if (surface != null && surface.RowStyles.Count > 1)
            {
                surface.RowStyles[1].Height += desired - current;
            }
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + (desired - current));
            PerformLayout();
        }
        catch
        {
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Measures again once a window handle exists and the controls have real sizes.
        GrowResultRow();
    }

    /// <summary>
    /// Read-only accessors for the result text and the label height, where -1 means there is no
    /// label.
    /// </summary>
    internal string GetResultText() => _result?.Text ?? Messages.EmptyText();
    internal int GetResultHeight() => _result?.Height ?? -1;
    /// <summary>
    /// Builds one string of layout measurements, with -1 for anything it cannot find. The local
    /// named content holds the card at surface cell (0,1), and purchase holds the card's first
    /// child, the content grid. Any exception gives the unavailable message.
    /// </summary>
    internal string GetDiagnosticReport()
    {
        try
        {
            TableLayoutPanel surface = Controls.Count > 0 ? Controls[0] as TableLayoutPanel : null;
            Control content = surface == null ? null : surface.GetControlFromPosition(0, 1);
            Control purchase = content == null || content.Controls.Count <= 0 ? null : content.Controls[0];
            return Messages.DiagClientHeight() + ClientSize.Height
                + Messages.DiagSurfacePadding() + (surface == null ? -1 : surface.Padding.Vertical)
                + Messages.DiagCardRowHeight() + (surface == null ? -1 : (int)surface.RowStyles[1].Height)
                + Messages.DiagCardHeight() + (content == null ? -1 : content.Height)
                + Messages.DiagCardPadding() + (content == null ? -1 : content.Padding.Vertical)
                + Messages.DiagCardMargin() + (content == null ? -1 : content.Margin.Vertical)
                + Messages.DiagContentHeight() + (purchase == null ? -1 : purchase.Height)
                + Messages.DiagContentTop() + (purchase == null ? -1 : purchase.Top)
                + Messages.DiagResultHeight() + (_result == null ? -1 : _result.Height)
                + Messages.DiagResultFontSize() + (_result == null ? -1f : _result.Font.SizeInPoints)
                + Messages.DiagResultWidth() + (_result == null ? -1 : _result.Width)
                + Messages.DiagResultTextHeight() + (_result == null ? -1 : MeasureTextHeight(_result.Text, _result.Font, _result.Width));
        }
        catch
        {
            return Messages.DiagUnavailable();
        }
    }

    /// <summary>
    /// Copies the host identity to the clipboard and shows it in the result area. A clipboard
    /// failure is shown in the bad-status color instead of leaving the click handler as an
    /// exception.
    /// </summary>
    private void CopyMachineCode()
    {
        try
        {
            Clipboard.SetText(LicenseManager.Instance().GetHostIdentity());
            _result.ForeColor = Theme.StatusOk();
            _result.Text = Messages.MachineCodeCopied() + LicenseManager.Instance().GetHostIdentity();
        }
        catch (Exception ex)
        {
            _result.ForeColor = Theme.StatusBad();
            _result.Text = Messages.CopyFailedPrefix() + ex.Message;
        }
    }

    private void ShowRecoveryNotice()
    {
        _result.ForeColor = Theme.MutedText();
        _result.Text = Messages.RecoveryNotice();
    }

    private void StartActivation()
    {
        // The key is read on the UI thread before the worker starts; an empty or whitespace key
        // stops here with a message.
        string key = _key == null ? Messages.EmptyText() : _key.Text;
        if (string.IsNullOrWhiteSpace(key))
        {
            _result.ForeColor = Theme.StatusBad();
            _result.Text = Messages.KeyMissing();
            return;
        }
        // Disabling the button prevents a second activation while one is running. The posted
        // callback turns it back on after both success and failure.
        _activate.Enabled = false;
        _result.ForeColor = Theme.MutedText();
        _result.Text = Messages.ActivatingPrefix() + LicenseManager.Instance().GetServerBaseUrl() + Messages.ActivatingSuffix();
        // Activate runs on a background thread so a slow call does not block the dialog, and
        // IsBackground lets the process exit without waiting for it.
        new Thread(delegate()
        {
            bool ok;
            string message;
            try
            {
                ok = LicenseManager.Instance().Activate(key, out message);
            }
            catch (Exception ex)
            {
                // An exception is turned into a failed result carrying its message, so the
                // callback still reports something.
                ok = false;
                message = Messages.ActivationErrorPrefix() + ex.Message;
            }
            try
            {
                // UI updates are posted back to the form's thread with BeginInvoke. If posting
                // throws, for example because the form is gone, the exception is swallowed.
                BeginInvoke(new Action(delegate()
                {
                    _result.ForeColor = ok ? Theme.StatusOk() : Theme.StatusBad();
                    _result.Text = message;
                    _activate.Enabled = true;
                    RefreshStatus();
                    // Success alone does not close the dialog: it closes with OK only if the
                    // refreshed status is Licensed or Trial, and otherwise stays open showing the
                    // message.
                    if (ok && (LicenseManager.Instance().GetStatus() == TripleRecord.Licensed || LicenseManager.Instance().GetStatus() == TripleRecord.Trial))
                    {
                        DialogResult = System.Windows.Forms.DialogResult.OK;
                        Close();
                    }
                }));
            }
            catch
            {
            }
        })
        { IsBackground = true, Name = Messages.ActivationThreadName() }.Start();
    }

    /// <summary>
    /// Refreshes the license state first and returns without showing anything when a license or
    /// trial is in effect; otherwise it shows the dialog modally and disposes it. Every exception,
    /// including one from the dialog, is swallowed, so the caller sees no failure.
    /// </summary>
    public static void ShowActivation(IWin32Window owner)
    {
        try
        {
            LicenseManager svc = LicenseManager.Instance();
            svc.Refresh();
            if (svc.GetStatus() == TripleRecord.Licensed || svc.GetStatus() == TripleRecord.Trial)
            {
                return;
            }
            using (ActivationForm form = new ActivationForm())
            {
                form.ShowDialog(owner);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Thin event adapters; the support button opens the support contact dialog with this form as
    /// owner.
    /// </summary>
    private void OnActivateClick(object s, EventArgs z) { StartActivation(); }
    private void OnCopyClick(object s, EventArgs z) { CopyMachineCode(); }
    private void OnPurchaseClick(object z, EventArgs aa) { SupportContact.ShowWeChatDialog(this); }
    private void OnCloseClick(object s, EventArgs z) { Close(); }
    private void OnRecoveryClick(object s, EventArgs z) { ShowRecoveryNotice(); }
}
}
