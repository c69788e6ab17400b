using System.Windows.Forms;

namespace DeployUi
{
    /// <summary>
    /// The settings section's filler.
    /// </summary>
    internal sealed partial class SetupPanel
    {
        private void ApplyPanelStyle(TableLayoutPanel section)
        {
        }
    }
}
