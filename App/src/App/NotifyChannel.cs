namespace App;

/// <summary>Webhook channels named by their payload shape.</summary>
public static class NotifyChannel
{
    public const Licensing.NotifyShape ServerChan = Licensing.NotifyShape.ServerChan;
}
