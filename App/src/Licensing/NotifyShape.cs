namespace Licensing;

/// <summary>Payload shape of a webhook alert: the default generic JSON, or ServerChan's form.</summary>
public enum NotifyShape
{
    Generic,
    ServerChan
}
