namespace LayoutAudit;

/// <summary>One symbol mapping line: ATAS symbol to terminal symbol (Infix + Suffix) with a volume ratio.</summary>
public sealed class VolumeRule
{
    public bool Enabled { get; set; } = true;
    public string Atas { get; set; } = "";
    public string Infix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public decimal Ratio { get; set; } = 0.1m;
    public decimal VolumeMin { get; set; } = 0.01m;
    public string Note { get; set; } = "";
}
