using App;

namespace LayoutAudit;

/// <summary>Verification result of one deployed artifact.</summary>
public sealed class BridgeSnapshot
{
    public ArtifactFile Artifact { get; set; }
    public InstallState State { get; set; }
    /// <summary>Size of the file on disk; 0 when absent.</summary>
    public long DiskBytes { get; set; }
    public string Note { get; set; } = "";
}
