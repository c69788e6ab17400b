using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>The layout pass's view of one platform group.</summary>
    private sealed class GroupLayoutState
    {
        public PlatformGroup group;
        public bool expanded;
        public int itemsHeight;

        /// <summary>Diagnostic line: the group's key, whether it is expanded and its items' height.</summary>
        public string BuildStateKey() => string.Join(Resources.Messages.Bwf(), group.Key, expanded, itemsHeight);
    }
}
