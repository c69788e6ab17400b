namespace App;

/// <summary>
/// One file an install target places: either an embedded resource (looked up by FileName) or the
/// output of Generator, written to Destination.
/// </summary>
public sealed class ArtifactFile
{
    public string FileName { get; set; } = "";
    public string ResourceName { get; set; }
    /// <summary>Folder under the target root, for display.</summary>
    public string SubDir { get; set; } = "";
    public string Destination { get; set; } = "";
    public Func<byte[]> Generator { get; set; }
    public string Summary { get; set; }
    /// <summary>Optional artifacts never affect the package state.</summary>
    public bool Optional { get; set; }
    /// <summary>The user edits this file after install, so it is backed up and never hash-checked.</summary>
    public bool UserOwned { get; set; }

    public bool HasGenerator() => Generator != null;

    /// <summary>SubDir joined with FileName, or the bare FileName when there is no SubDir.</summary>
    public string GetRelativePath() =>
        string.IsNullOrEmpty(SubDir) ? FileName : BridgeEnvironment.CombinePaths(SubDir, FileName);
}
