using System;
using System.Drawing;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>One choice of a segmented selector: a radio button drawn as a flat toggle button.</summary>
    internal sealed class SegmentButton : RadioButton
    {
        public SegmentButton(string text, EventHandler onClick)
        {
            Text = text ?? string.Empty;
            Appearance = Appearance.Button;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            FlatAppearance.CheckedBackColor = Theme.AccentSoft2();
            TextAlign = ContentAlignment.MiddleCenter;
            Font = Theme.BodyFont();
            BackColor = Theme.Surface2();
            ForeColor = Theme.Text2();
            Size = new Size(Theme.ScaleForDpi(90), Theme.ScaleForDpi(28));
            Margin = new Padding(0);
            if (onClick != null) Click += onClick;
        }
    }
}
