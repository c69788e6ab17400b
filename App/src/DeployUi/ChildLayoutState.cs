using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>One child of the rows panel, matched against the platform groups' roots.</summary>
    private sealed class ChildLayoutState
    {
        public Control child;

        public bool MatchesRoot(PlatformGroup g) => ReferenceEquals(g.Root, child);
    }
}
