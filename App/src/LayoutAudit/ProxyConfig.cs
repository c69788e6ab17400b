namespace LayoutAudit;

/// <summary>The relay's endpoint settings from the bridge config; ports default to the relay's loopback ports.</summary>
public sealed class ProxyConfig
{
    public string Role { get; set; } = "";
    public int UpstreamPort { get; set; } = 8888;
    public int DownstreamPort { get; set; } = 8890;
    public int HttpPort { get; set; } = 8899;
    public string ClientId { get; set; } = "";
    public long Magic { get; set; }
    public bool DryRun { get; set; }
}
