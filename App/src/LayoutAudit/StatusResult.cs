using System;

namespace LayoutAudit;

/// <summary>Parsed CTB_STATUS v1 (one line per bridge host in cTrader FIX env).</summary>
public sealed class StatusResult
{
    public DateTime? TsUtc;
    public DateTime? HeartbeatUtc;
    public string Session = "";
    public string Error = "";
    public string Relay = "";
    /// <summary>
    /// -1 means positions were not reported or were not an integer.
    /// </summary>
    public int Positions = -1;
    public bool RelayOk = true;
}
