namespace Licensing;

/// <summary>How alerts reach the user: tray balloons and/or a webhook.</summary>
public sealed class NotifierSettings
{
    public bool Balloon { get; set; }
    public bool Webhook { get; set; }
    public string Url { get; set; } = "";
    public NotifyShape Shape { get; set; }
    public bool UseProxy { get; set; }
    public bool AutoRestartRelay { get; set; }
}
