namespace App;

/// <summary>An install destination (indicator folder, bridge cache, one MT4/MT5 terminal) with its artifacts.</summary>
public sealed class InstallTarget
{
    public string Id { get; set; } = "";
    public TargetKind Kind { get; set; }
    public string DisplayName { get; set; } = "";
    /// <summary>How the target was found (detection evidence).</summary>
    public string Detail { get; set; } = "";
    public string Root { get; set; } = "";
    public string TargetDir { get; set; } = "";
    public bool Available { get; set; }
    /// <summary>Targets start selected; detection deselects the ones it cannot use.</summary>
    public bool Selected { get; set; } = true;
    /// <summary>Why the target is unavailable, shown instead of the folder.</summary>
    public string GroupNote { get; set; }
    public List<ArtifactFile> Artifacts { get; set; } = new List<ArtifactFile>();

    public string GetKindLabel() => Kind.ToString();
}
