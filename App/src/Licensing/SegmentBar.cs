global using HostSlot = Licensing.SegmentBar;
global using PagedHost = Licensing.SegmentBar;
global using SectionTabStrip = Licensing.SegmentBar;
global using SubTabHost = Licensing.SegmentBar;
using System;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// A row of segment buttons, one per page; the selected segment's page is shown and the
    /// others hidden. The layout checks reach it under several names (slot, page, tab, sub-page,
    /// mode); they all select or read the same segments.
    /// </summary>
    internal sealed class SegmentBar : FlowLayoutPanel
    {
        private readonly string[] _labels;
        private readonly Control[] _pages;
        private readonly Button[] _buttons;
        private int _selected = -1;

        public SegmentBar(string[] labels, Control[] pages)
        {
            _labels = labels ?? new string[0];
            _pages = pages ?? new Control[0];
            FlowDirection = FlowDirection.LeftToRight;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Dock = DockStyle.Top;
            Margin = new Padding(0);
            Padding = new Padding(0, 0, 0, Theme.ScaleForDpi(6));
            _buttons = new Button[_labels.Length];
            for (int i = 0; i < _labels.Length; i++)
            {
                int index = i;
                _buttons[i] = Theme.CreateGhostButton(_labels[i], (_, _) => ClickSegment(index));
                Controls.Add(_buttons[i]);
            }
            if (_labels.Length > 0) SelectTab(0);
        }

        /// <summary>Raised with the new index after the selection changed.</summary>
        public event Action<int> SelectionChanged;

        public int GetSegmentCount() { return _labels.Length; }
        public int GetSelectedIndex() { return _selected; }
        public string GetTabTitle(int i) { return i >= 0 && i < _labels.Length ? _labels[i] : null; }
        public Control GetSlotControl(int i) { return i >= 0 && i < _pages.Length ? _pages[i] : null; }

        /// <summary>Selects segment i; false when there is no such segment.</summary>
        public bool TrySelectTab(int i)
        {
            if (i < 0 || i >= _labels.Length) return false;
            bool changed = i != _selected;
            _selected = i;
            for (int k = 0; k < _buttons.Length; k++)
                if (_buttons[k] is Theme.FlatButton f) { f.Kind = k == i ? Theme.FlatButton.ButtonKind.Tinted : Theme.FlatButton.ButtonKind.Ghost; f.ApplyColors(); }
            for (int k = 0; k < _pages.Length; k++)
                if (_pages[k] != null) _pages[k].Visible = k == i;
            if (changed) SelectionChanged?.Invoke(i);
            return true;
        }

        public void SelectTab(int i) { TrySelectTab(i); }
        public void ClickSegment(int i) { TrySelectTab(i); }

        public int SlotCount() { return GetSegmentCount(); }
        public int SubPageCount() { return GetSegmentCount(); }
        public int PageCount() { return GetSegmentCount(); }
        public int TabCount() { return GetSegmentCount(); }
        public Control GetSubPage(int i) { return GetSlotControl(i); }
        public Control GetPage(int i) { return GetSlotControl(i); }
        public Control GetTabContent(int i) { return GetSlotControl(i); }
        public Control GetTabPage(int i) { return GetSlotControl(i); }
        public void SelectSlot(int i) { TrySelectTab(i); }
        public void ShowSlot(int i) { TrySelectTab(i); }
        public void SelectSubPage(int i) { TrySelectTab(i); }
        public void ShowSubPage(int i) { TrySelectTab(i); }
        public void SelectPage(int i) { TrySelectTab(i); }
        public void ResetPage(int i) { TrySelectTab(i); }
        public void ResetSelection(int i) { TrySelectTab(i); }
        public void SetMode(int i) { TrySelectTab(i); }
    }
}
