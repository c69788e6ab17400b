using System;
using System.Windows.Forms;

namespace LayoutAudit
{
    /// <summary>The theme's drop-down list.</summary>
    internal sealed class ComboPanel : ComboBox
    {
        public ComboBox.ObjectCollection GetItems() { return Items; }
        public bool IsDroppedDown() { return DroppedDown; }
        public new string SelectedItem { get { return base.SelectedItem as string; } }
        public void AddSelectedIndexChanged(EventHandler handler) { SelectedIndexChanged += handler; }
        public void RemoveSelectedIndexChanged(EventHandler handler) { SelectedIndexChanged -= handler; }
    }
}
