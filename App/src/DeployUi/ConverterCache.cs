using App;
using Licensing;

namespace DeployUi;

internal sealed partial class SetupPanel
{
    /// <summary>The panel's shared target provider and target-kind test.</summary>
    private sealed class ConverterCache
    {
        public static readonly ConverterCache Instance = new ConverterCache();
        public static Func<List<InstallTarget>> ListProvider;

        /// <summary>Every install target, the bridge's config copy included.</summary>
        public List<InstallTarget> LoadIndicators() => BridgeEnvironment.BuildInstallItems(true);

        /// <summary>Targets that live in the trading platform's folders, so a running platform matters to them.</summary>
        public bool IsSupportedKind(InstallTarget t) =>
            t.Kind == TargetKind.AtasIndicator || t.Kind == TargetKind.AtasXIndicator || t.Kind == TargetKind.AtasBridge;
    }
}
