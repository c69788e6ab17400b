using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>The copy button of one artifact row, copying that row's path.</summary>
    private sealed class ArtifactClosure
    {
        public SetupPanel Panel;
        public string CapturedPath;

        public void OnCopyClicked(object sender, EventArgs e) => Theme.CopyWithNotice(CapturedPath, Panel, null);
    }
}
