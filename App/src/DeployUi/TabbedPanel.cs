using System;
using System.Windows.Forms;
using Licensing;

namespace DeployUi
{
    /// <summary>A page with a segment bar over a body showing one of its pages at a time.</summary>
    internal sealed class TabbedPanel : UserControl, App.IDeployHost
    {
        private readonly string[] _labels;
        private readonly UserControl[] _bodies;
        private readonly SegmentBar _bar;

        public TabbedPanel(string[] labels, UserControl[] bodies)
        {
            _labels = labels ?? new string[0];
            _bodies = bodies ?? new UserControl[0];
            Dock = DockStyle.Fill;
            BackColor = Theme.Background();
            var body = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), BackColor = Theme.Background() };
            foreach (UserControl b in _bodies)
                if (b != null) { b.Dock = DockStyle.Fill; body.Controls.Add(b); }
            _bar = new SegmentBar(_labels, _bodies);
            Controls.Add(body);
            Controls.Add(_bar);
        }

        public int GetSegmentCount() { return _labels.Length; }
        public int GetSelectedIndex() { return _bar.GetSelectedIndex(); }
        public string GetLabel(int i) { return _bar.GetTabTitle(i); }
        public Control GetBody(int i) { return i >= 0 && i < _bodies.Length ? _bodies[i] : null; }

        /// <summary>Shows segment i; false when there is no such segment.</summary>
        public bool ClickSegment(int i) { return _bar.TrySelectTab(i); }
        public void SelectTab(int i) { _bar.TrySelectTab(i); }

        /// <summary>Bar height plus what the shown page needs.</summary>
        public int GetPreferredHeight()
        {
            Control shown = GetBody(GetSelectedIndex());
            int body = shown is LayoutPage page ? page.GetContentHeight() : shown == null ? 0 : shown.Height;
            return _bar.Height + body;
        }
    }
}
