using System.Windows.Forms;
using App;

namespace DeployUi
{
    /// <summary>
    /// The names the checks call on the deploy page, and the settings section's filler.
    /// </summary>
    internal sealed partial class SetupPanel
    {
        private void ApplyPanelStyle(TableLayoutPanel section)
        {
        }
    }
}
