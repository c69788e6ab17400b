namespace Licensing;

/// <summary>One session row of the accept-orders view.</summary>
public sealed class AcceptSession
{
    public string Key { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Label { get; set; } = "";
}
