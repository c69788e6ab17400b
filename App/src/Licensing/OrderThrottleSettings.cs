namespace Licensing;

/// <summary>Risk limits for new orders; a limit of 0 is off. Report logs breaches, Enforce blocks them.</summary>
public sealed class OrderThrottleSettings
{
    public bool Report { get; set; }
    public bool Enforce { get; set; }
    public double MaxDailyLoss { get; set; }
    public double MaxLot { get; set; }
    public int MaxOrdersPerDay { get; set; }
    public int BurstCount { get; set; }
    public int BurstSeconds { get; set; }
}
