using System;
using System.Windows.Forms;
using Licensing;

namespace DeployUi
{
    /// <summary>
    /// A scrolling page around one content control. On each relayout the content gets the height
    /// it needs; spare height below it is offered to FillHandler, which may grow the content.
    /// </summary>
    internal sealed class LayoutPage : UserControl
    {
        private readonly Control _content;
        private bool _relayouting;

        public LayoutPage(Control content)
        {
            _content = content;
            AutoScroll = true;
            BackColor = Theme.Background();
            Margin = new Padding(0);
            if (content != null)
            {
                content.Dock = DockStyle.Top;
                Controls.Add(content);
            }
        }

        /// <summary>Called with the spare height (0 or more) on each relayout.</summary>
        public Action<int> FillHandler { get; set; }

        /// <summary>Height the content needs at the current width.</summary>
        public int GetContentHeight()
        {
            if (_content == null) return 0;
            return Theme.MeasureContentHeight(_content) - _content.Margin.Vertical;
        }

        public void RequestRelayout()
        {
            if (_relayouting || _content == null) return;
            _relayouting = true;
            try
            {
                FillHandler?.Invoke(Math.Max(0, ClientSize.Height - GetContentHeight()));
                int need = GetContentHeight();
                if (need > 0 && _content.Height != need) _content.Height = need;
            }
            finally { _relayouting = false; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RequestRelayout();
        }
    }
}
