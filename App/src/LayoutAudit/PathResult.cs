namespace LayoutAudit;

/// <summary>Outcome of writing one config file.</summary>
public sealed class PathResult
{
    public string Path { get; set; } = "";
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}
