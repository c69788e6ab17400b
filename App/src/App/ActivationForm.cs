/*
 * Builds a fixed-size license activation dialog with five visible rows: a status line with a
 * coloured dot and a copy button, a monospaced detail line, a key input row with an activate
 * button, a wrapping hint, and a footer with a close button. Pressing activate validates the key
 * on the UI thread, then runs the activation on a background thread through either the injected
 * handler or the shared LicenseManager. The worker posts its result back with BeginInvoke, which
 * sets the hint text and colour, re-enables the button and refreshes the status. FitHintHeight
 * resizes the window so the hint row fits its wrapped text, and the copy button, resizing and
 * initial layout all call it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace App;

internal sealed partial class ActivationForm : Form {

    /// <summary>
    /// Optional activation callback. When it is null, RunActivation falls back to
    /// LicenseManager.Instance().Activate.
    /// </summary>
    private readonly ActivationHandler _activate;
    private Panel _dot;
    private Label _status;
    private Label _detail;
    private Label _hint;
    private TextBox _input;
    private Button _activateBtn;
    private TableLayoutPanel _root;
    /// <summary>
    /// Total height of every row except the hint, plus padding and a small margin. BuildLayout
    /// computes it once, and FitHintHeight adds the measured hint height to it.
    /// </summary>
    private int _fixedHeight;
    /// <summary>
    /// Only the dot's Paint handler reads this, so a new value shows on the dot's next repaint.
    /// </summary>
    private Color _dotColor = global::Licensing.Theme.StatusIdle();
    /// <summary>
    /// Setting ClientSize here raises Resize before BuildLayout runs, which is why FitHintHeight
    /// checks for a null _root or _hint. RefreshStatus runs only after every control exists.
    /// </summary>
    public ActivationForm(ActivationHandler activate) {
        _activate = activate;
        this.Text = Resources.Messages.QZ();
        base.FormBorderStyle = FormBorderStyle.FixedDialog;
        base.MaximizeBox = false;
        base.MinimizeBox = false;
        base.StartPosition = FormStartPosition.CenterParent;
        base.ClientSize = new Size(global::Licensing.Theme.ScaleForDpi(620), global::Licensing.Theme.ScaleForDpi(288));
        base.ShowInTaskbar = false;
        base.Font = global::Licensing.Theme.BodyFont();
        this.BuildLayout();
        this.RefreshStatus();
    }

    // 构建独立窗口的视图结构。
    private void BuildLayout() {
        TableLayoutPanel tableLayoutPanel = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            BackColor = global::Licensing.Theme.Background(),
            Padding = new Padding(24, 24, 24, 8),
            Margin = new Padding(0)
        };
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _root = tableLayoutPanel;
        // Adds placeholder absolute styles for rows 0 to 5, which later lines overwrite by index,
        // so these six entries must exist first. Row 3 is the hint, sized by FitHintHeight, and
        // row 4 becomes a percent row that absorbs leftover space.
        for (int j = 0; j < 6; j++) {
            tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 1f));
        }
        // Shared control height for the input row, its caption and the activate button: the larger
        // of 38 scaled pixels or the body line height plus 16 scaled.
        int num = Math.Max(global::Licensing.Theme.ScaleForDpi(38), global::Licensing.Theme.MeasureLineHeight(global::Licensing.Theme.BodyFont()) + global::Licensing.Theme.ScaleForDpi(16));
        tableLayoutPanel.RowStyles[2].Height = num + global::Licensing.Theme.ScaleForDpi(12);
        tableLayoutPanel.RowStyles[4] = new RowStyle(SizeType.Percent, 100f);
        TableLayoutPanel tableLayoutPanel2 = global::Licensing.Theme.CreateDockedGrid(3, 1);
        tableLayoutPanel2.Dock = DockStyle.Fill;
        tableLayoutPanel2.Margin = new Padding(0);
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(18)));
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel2.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _dot = new Panel {
            Size = new Size(global::Licensing.Theme.ScaleForDpi(9), global::Licensing.Theme.ScaleForDpi(9)),
            Anchor = AnchorStyles.None,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        // Draws the dot as an anti-aliased circle filling the 9×9 scaled panel, in the current
        // _dotColor.
        _dot.Paint += delegate (object s, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush brush = new SolidBrush(_dotColor);
            e.Graphics.FillEllipse(brush, _dot.ClientRectangle);
        };
        _status = new Label {
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        // 复制按钮
        Button copyUrlBtn = global::Licensing.Theme.CreateButton(Resources.Messages.Qz(), 0, delegate (object s, EventArgs e) {
            // Copies the host identity to the clipboard and echoes it in the hint between two
            // message fragments. If anything throws, such as a clipboard failure, the hint is left
            // unchanged.
            try {
                System.Windows.Forms.Clipboard.SetText(global::Licensing.LicenseManager.Instance().GetHostIdentity());
                _hint.Text = Resources.Messages.BoG() + global::Licensing.LicenseManager.Instance().GetHostIdentity() + Resources.Messages.BtH();
                FitHintHeight();
            } catch { }
        });
        copyUrlBtn.Anchor = AnchorStyles.Left;
        copyUrlBtn.Margin = new Padding(global::Licensing.Theme.ScaleForDpi(12), 0, 0, 0);
        tableLayoutPanel2.Controls.Add(_dot, 0, 0);
        tableLayoutPanel2.Controls.Add(_status, 1, 0);
        tableLayoutPanel2.Controls.Add(copyUrlBtn, 2, 0);
        _detail = new Label {
            AutoSize = false,
            Dock = DockStyle.Fill,
            AutoEllipsis = false,
            UseMnemonic = false,
            ForeColor = global::Licensing.Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        // The font assignments are wrapped in try blocks so that a failure leaves the label on its
        // default font instead of aborting the layout.
        try {
            _detail.Font = global::Licensing.Theme.MonoFont();
        } catch { }
        TableLayoutPanel tableLayoutPanel3 = global::Licensing.Theme.CreateDockedGrid(3, 1);
        tableLayoutPanel3.Dock = DockStyle.Fill;
        tableLayoutPanel3.Margin = new Padding(0, global::Licensing.Theme.ScaleForDpi(12), 0, 0);
        tableLayoutPanel3.AutoSize = false;
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(56)));
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel3.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(104)));
        tableLayoutPanel3.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Label label = new Label {
            Text = Resources.Messages.qA(),
            AutoSize = false,
            UseMnemonic = false,
            ForeColor = global::Licensing.Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(0, 0, global::Licensing.Theme.ScaleForDpi(12), 0)
        };
        try {
            label.Font = global::Licensing.Theme.CaptionFont();
        } catch { }
        label.Size = new Size(global::Licensing.Theme.ScaleForDpi(56), num);
        label.Dock = DockStyle.Fill;
        _input = global::Licensing.Theme.CreateTextBox(Resources.Messages.c(), 0);
        global::Licensing.Theme.ApplyTextBoxInset(_input);
        // Wraps the text box in a frame, and the frame, not the raw text box, is what goes into
        // the grid.
        global::Licensing.Theme.InputFrame embeddedTextBox = new global::Licensing.Theme.InputFrame(_input, 10);
        embeddedTextBox.Dock = DockStyle.Fill;
        embeddedTextBox.Margin = new Padding(0, 0, global::Licensing.Theme.ScaleForDpi(10), 0);
        _activateBtn = global::Licensing.Theme.CreateTintedButton(Resources.Messages.qa(), 0, delegate (object s, EventArgs e) {
            StartActivation();
        });
        _activateBtn.AutoSize = false;
        _activateBtn.Dock = DockStyle.Fill;
        _activateBtn.MinimumSize = new Size(global::Licensing.Theme.ScaleForDpi(104), num);
        _activateBtn.Size = new Size(global::Licensing.Theme.ScaleForDpi(104), num);
        _activateBtn.Margin = new Padding(0);
        tableLayoutPanel3.Controls.Add(label, 0, 0);
        tableLayoutPanel3.Controls.Add(embeddedTextBox, 1, 0);
        tableLayoutPanel3.Controls.Add(_activateBtn, 2, 0);
        _hint = global::Licensing.Theme.CreateWrappedProse(Resources.Messages.c(), global::Licensing.Theme.MutedText());
        _hint.AutoSize = false;
        _hint.Dock = DockStyle.Fill;
        _hint.TextAlign = ContentAlignment.MiddleLeft;
        _hint.Margin = new Padding(0, global::Licensing.Theme.ScaleForDpi(10), 0, 0);
        TableLayoutPanel tableLayoutPanel4 = global::Licensing.Theme.CreateDockedGrid(2, 1);
        tableLayoutPanel4.Dock = DockStyle.Fill;
        tableLayoutPanel4.Margin = new Padding(0, global::Licensing.Theme.ScaleForDpi(18), 0, 0);
        tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tableLayoutPanel4.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // Draws a one-pixel border line along the top edge of the footer as a separator.
        tableLayoutPanel4.Paint += delegate (object s, PaintEventArgs e) {
            try {
                using Pen pen = new Pen(global::Licensing.Theme.Border2());
                e.Graphics.DrawLine(pen, 0, 0, tableLayoutPanel4.ClientSize.Width, 0);
            } catch { }
        };
        Label label2 = new Label {
            Text = Resources.Messages.qB(),
            AutoSize = false,
            Dock = DockStyle.Fill,
            UseMnemonic = false,
            ForeColor = global::Licensing.Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        Button closeBtn = global::Licensing.Theme.CreateButton(Resources.Messages.qb(), global::Licensing.Theme.ScaleForDpi(96), delegate (object s, EventArgs e) {
            Close();
        });
        closeBtn.Anchor = AnchorStyles.Right;
        closeBtn.Margin = new Padding(global::Licensing.Theme.ScaleForDpi(12), 0, 0, 0);
        tableLayoutPanel4.Controls.Add(label2, 0, 0);
        tableLayoutPanel4.Controls.Add(closeBtn, 1, 0);
        // The status row takes the taller of the copy button and one text line. The footer adds 18
        // scaled pixels, matching its 18-scaled top margin.
        int statusRowHeight = Math.Max(copyUrlBtn.PreferredSize.Height, global::Licensing.Theme.MeasureLineHeight(_status.Font));
        int detailRowHeight = global::Licensing.Theme.MeasureLineHeight(_detail.Font) + global::Licensing.Theme.ScaleForDpi(10);
        int num2 = Math.Max(closeBtn.PreferredSize.Height, global::Licensing.Theme.MeasureLineHeight(label2.Font)) + global::Licensing.Theme.ScaleForDpi(18);
        tableLayoutPanel.RowStyles[0].Height = statusRowHeight;
        tableLayoutPanel.RowStyles[1].Height = detailRowHeight;
        tableLayoutPanel.RowStyles[2].Height = num + global::Licensing.Theme.ScaleForDpi(12);
        tableLayoutPanel.RowStyles[5].Height = num2;
        // Padding is 24 top and 8 bottom, unscaled, so Padding.Vertical adds 32. For example, rows
        // of 30, 26, 50 and 52 plus 32 plus 4 give 194.
        _fixedHeight = statusRowHeight + detailRowHeight + num + global::Licensing.Theme.ScaleForDpi(12) + num2 + tableLayoutPanel.Padding.Vertical + global::Licensing.Theme.ScaleForDpi(4);
        tableLayoutPanel.Controls.Add(tableLayoutPanel2, 0, 0);
        tableLayoutPanel.Controls.Add(_detail, 0, 1);
        tableLayoutPanel.Controls.Add(tableLayoutPanel3, 0, 2);
        tableLayoutPanel.Controls.Add(_hint, 0, 3);
        tableLayoutPanel.Controls.Add(new Panel {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            BackColor = Color.Transparent
        }, 0, 4);
        tableLayoutPanel.Controls.Add(tableLayoutPanel4, 0, 5);
        Controls.Add(tableLayoutPanel);
        // Enter triggers activation and Escape clicks the close button.
        AcceptButton = _activateBtn;
        CancelButton = closeBtn;
        global::Licensing.Theme.ApplyThemeRecursive(this);
        // Must run after _root and _fixedHeight are set, or the window would not be sized to the
        // hint.
        FitHintHeight();
        try {
            ActiveControl = _input;
        } catch { }
    }

    // 根据提示文字自动调整窗口高度。
    private void FitHintHeight() {
        try {
            // Returns early during the Resize raised from the constructor, before BuildLayout has
            // created the rows.
            if (_root == null || _hint == null || _root.RowStyles.Count < 4) {
                return;
            }
            // The wrap width is the client width minus the unscaled 48 pixels of horizontal
            // padding, never less than 120 scaled. A client width of 620 gives 572.
            int num = Math.Max(global::Licensing.Theme.ScaleForDpi(120), base.ClientSize.Width - _root.Padding.Horizontal);
            Size proposedSize = new Size(num, int.MaxValue);
            // An unbounded height lets the text wrap only at the width. A null Text is replaced by
            // a fallback string before measuring.
            Size size = TextRenderer.MeasureText((_hint.Text ?? Resources.Messages.CK()), _hint.Font, proposedSize, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
            // The hint row is at least one line tall plus 10 scaled pixels, so an empty hint still
            // reserves a line.
            int num2 = Math.Max(global::Licensing.Theme.MeasureLineHeight(_hint.Font), size.Height) + global::Licensing.Theme.ScaleForDpi(10);
            _root.RowStyles[3].Height = num2;
            int num3 = _fixedHeight + num2 + global::Licensing.Theme.ScaleForDpi(24);
            // Setting ClientSize raises OnResize, which calls this method again. The width is
            // unchanged, so the second pass gets the same height and the inequality ends the loop.
            if (num3 > global::Licensing.Theme.ScaleForDpi(120) && base.ClientSize.Height != num3) {
                base.ClientSize = new Size(base.ClientSize.Width, num3);
            }
        } catch { }
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        FitHintHeight();
    }
    /// <summary>
    /// Runs on the UI thread. The key is read from the text box here, so the worker never touches a
    /// control.
    /// </summary>
    private void StartActivation() {
        string key = _input == null ? Resources.Messages.c() : _input.Text;
        // A blank or whitespace key only shows a hint, and no thread starts.
        if (string.IsNullOrWhiteSpace(key)) {
            _hint.Text = Resources.Messages.qE();
        } else {
            // The button stays disabled until RunActivation posts its result back.
            _activateBtn.Enabled = false;
            _hint.Text = Resources.Messages.qe();
            // A background thread does not keep the process alive if the dialog's application
            // exits mid-activation.
            new Thread(() => RunActivation(key)) {
                IsBackground = true,
                Name = Resources.Messages.qF()
            }.Start();
        }
    }

    /// <summary>
    /// Runs on the worker thread and must not touch controls directly.
    /// </summary>
    private void RunActivation(string key) {
        string message = Resources.Messages.c();
        bool ok = false;
        try {
            if (_activate != null) {
                ok = _activate(key, out message);
            } else {
                ok = global::Licensing.LicenseManager.Instance().Activate(key, out message);
            }
        } catch (Exception ex) {
            // On an exception, ok stays false and the hint shows a prefix followed by the
            // exception text.
            message = Resources.Messages.TS() + ex.Message;
        }
        try {
            // Marshals the result to the UI thread. If the form's handle is gone, for example
            // because the dialog was closed, BeginInvoke throws, the catch swallows it, and the
            // result is dropped.
            BeginInvoke(new Action(() => {
                _hint.Text = message;
                // Success uses the OK status colour and failure uses the bad status colour. The
                // hint keeps this colour for later messages.
                _hint.ForeColor = ok ? global::Licensing.Theme.StatusOk() : global::Licensing.Theme.StatusBad();
                _activateBtn.Enabled = true;
                RefreshStatus();
            }));
        } catch { }
    }
}
