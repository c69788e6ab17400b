using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>Keeps a header label at least one text line (plus its padding) high as its font, padding and DPI change.</summary>
    private sealed class LabelSizer
    {
        public Label label;

        public void OnFontChanged(object sender, EventArgs e) => UpdateMinimumHeight();
        public void OnPaddingChanged(object sender, EventArgs e) => UpdateMinimumHeight();
        public void OnLayoutChanged(object sender, LayoutEventArgs e) => UpdateMinimumHeight();
        public void OnVisibleChanged2(object sender, EventArgs e) => UpdateMinimumHeight();

        public void UpdateMinimumHeight()
        {
            int height = Theme.MeasureLineHeight(label.Font) + label.Padding.Vertical;
            if (label.MinimumSize.Height != height) label.MinimumSize = new Size(0, height);
        }
    }
}
