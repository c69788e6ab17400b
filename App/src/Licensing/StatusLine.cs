using System.Drawing;

namespace Licensing
{
    /// <summary>One status line: its text and the colour it is shown in.</summary>
    internal sealed class StatusLine
    {
        public string Text { get; set; }
        public Color Color { get; set; }
    }
}
