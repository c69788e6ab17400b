using LayoutAudit;

namespace Licensing;

/// <summary>The console bridge's FIX connection settings (the members of its FixConfig).</summary>
public sealed class ConnectionSettings
{
    public string Host { get; set; } = ProtocolMessages.DefaultHost;
    public int Port { get; set; } = ProtocolMessages.DefaultPort;
    public bool UseSsl { get; set; } = true;
    public string SenderCompId { get; set; }
    public string TargetCompId { get; set; } = ProtocolMessages.DefaultTargetCompId;
    public string SubId { get; set; } = ProtocolMessages.DefaultSubId;
    public string Username { get; set; }
    public string Password { get; set; }
    public int HeartbeatSec { get; set; } = ProtocolMessages.DefaultHeartbeatSec;
    public int ConnectTimeoutMs { get; set; } = 15000;
}
