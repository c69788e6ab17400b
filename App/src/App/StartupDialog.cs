using System;
using System.Drawing;
using System.Windows.Forms;
using Licensing;
using Messages = global::Resources.Messages;

namespace App
{
    /// <summary>
    /// Asks what closing the window does: to the tray (Enter), exit, or ask again (Esc), with a
    /// box to remember the choice.
    /// </summary>
    internal sealed class StartupDialog : Form
    {
        private readonly Button _tray;
        private readonly Button _exit;
        private readonly Button _ask;
        private readonly CheckBox _remember;
        private CloseAction _chosen = CloseAction.Ask;

        private StartupDialog(string message)
        {
            Text = Messages.HX();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Background();
            ForeColor = Theme.Text2();
            Font = Theme.BodyFont();
            ClientSize = new Size(Theme.ScaleForDpi(440), Theme.ScaleForDpi(170));

            TableLayoutPanel grid = Theme.CreateDockedGrid(1, 3);
            grid.Padding = new Padding(Theme.ScaleForDpi(16));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label text = Theme.CreateWrappedProse(message, Theme.Text2());
            text.Dock = DockStyle.Fill;
            grid.Controls.Add(text, 0, 0);
            _remember = Theme.CreateCheckBox(Messages.RememberCloseChoice(), false, null);
            grid.Controls.Add(_remember, 0, 1);
            FlowLayoutPanel buttons = Theme.CreateFlowPanel(FlowDirection.RightToLeft);
            buttons.Dock = DockStyle.Fill;
            _ask = Theme.CreateGhostButton(Messages.IZ(), (_, _) => Choose(CloseAction.Ask, DialogResult.Cancel));
            _exit = Theme.CreateButton(Messages.Iy(), (_, _) => Choose(CloseAction.Exit, DialogResult.OK));
            _tray = Theme.CreatePrimaryButton(Messages.IY(), 0, (_, _) => Choose(CloseAction.Tray, DialogResult.OK));
            buttons.Controls.Add(_ask);
            buttons.Controls.Add(_exit);
            buttons.Controls.Add(_tray);
            grid.Controls.Add(buttons, 0, 2);
            Controls.Add(grid);
            AcceptButton = _tray;
            CancelButton = _ask;
        }

        public static StartupDialog Create(string message) { return new StartupDialog(message); }

        private void Choose(CloseAction action, DialogResult result)
        {
            _chosen = action;
            DialogResult = result;
            Close();
        }

        public Button TrayButton() { return _tray; }
        public Button ExitButton() { return _exit; }
        public Button AskButton() { return _ask; }
        public CheckBox RememberCheckBox() { return _remember; }
        public CloseAction ChosenAction() { return _chosen; }
        public bool RememberChoice() { return _remember.Checked; }
    }
}
