using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Licensing;
using Messages = global::Resources.Messages;

namespace App
{
    /// <summary>
    /// Header above the page host: a large title over a subtitle at the left, the current page's
    /// action buttons at the right. Actions are kept per page and shown for one page at a time;
    /// a page whose actions are not allowed shows none.
    /// </summary>
    internal sealed class PageHeader : Control
    {
        private readonly Label _title;
        private readonly Label _subtitle;
        private readonly FlowLayoutPanel _actions;
        private readonly Dictionary<int, Control[]> _byPage = new Dictionary<int, Control[]>();
        private readonly Dictionary<int, bool> _allowed = new Dictionary<int, bool>();
        private int _shown = -1;

        public PageHeader()
        {
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            BackColor = Theme.Background();
            var grid = Theme.CreateDockedGrid(2, 2);
            grid.Padding = new Padding(Theme.ScaleForDpi(16), Theme.ScaleForDpi(10), Theme.ScaleForDpi(16), Theme.ScaleForDpi(6));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _title = new Label { Name = Messages.gG(), AutoSize = true, Font = Theme.GetSystemScaledFont(9f, FontStyle.Bold), ForeColor = Theme.Text2(), Margin = new Padding(0), UseMnemonic = false };
            _subtitle = new Label { Name = Messages.gg(), AutoSize = true, Font = Theme.GetSystemScaledFont(1f, FontStyle.Regular), ForeColor = Theme.TextMuted2(), Margin = new Padding(0, Theme.ScaleForDpi(4), 0, 0), UseMnemonic = false };
            _actions = Theme.CreateFlowPanel(FlowDirection.LeftToRight);
            _actions.Anchor = AnchorStyles.Right;
            grid.Controls.Add(_title, 0, 0);
            grid.Controls.Add(_subtitle, 0, 1);
            grid.Controls.Add(_actions, 1, 0);
            grid.SetRowSpan(_actions, 2);
            Controls.Add(grid);
        }

        /// <summary>Height of the header row.</summary>
        public static float PreferredHeight() { return Theme.ScaleForDpi(88); }

        public void SetText(string title, string subtitle)
        {
            _title.Text = title ?? string.Empty;
            _subtitle.Text = subtitle ?? string.Empty;
        }

        public void SetActions(int navIndex, Control[] actions)
        {
            _byPage[navIndex] = actions ?? new Control[0];
            if (navIndex == _shown) { _shown = -1; ShowActionsFor(navIndex); }
        }

        public void SetActionAllowed(int navIndex, bool allowed)
        {
            _allowed[navIndex] = allowed;
            if (navIndex == _shown) _actions.Visible = allowed;
        }

        public void ShowActionsFor(int navIndex)
        {
            _shown = navIndex;
            _actions.SuspendLayout();
            _actions.Controls.Clear();
            if (_byPage.TryGetValue(navIndex, out Control[] actions))
            {
                foreach (Control c in actions) _actions.Controls.Add(c);
            }
            _actions.Visible = !_allowed.TryGetValue(navIndex, out bool allowed) || allowed;
            _actions.ResumeLayout(true);
        }
    }
}
