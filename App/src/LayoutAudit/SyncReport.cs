namespace LayoutAudit;

/// <summary>Result of an install or uninstall run: counts and the log lines. An error fails the run.</summary>
public sealed class SyncReport
{
    public int Written { get; set; }
    public int Skipped { get; set; }
    public bool Failed { get; set; }
    public List<string> Messages { get; } = new List<string>();

    public void AddInfo(string message) => Messages.Add(message);

    public void AddWarning(string message) => Messages.Add(message);

    public void AddError(string message)
    {
        Failed = true;
        Messages.Add(message);
    }
}
