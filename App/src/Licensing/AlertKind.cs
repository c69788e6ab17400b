namespace Licensing;

/// <summary>What an alert is about.</summary>
public enum AlertKind
{
    RelayDied,
    RelayRestarted,
    RelayRestartGaveUp,
    NewOrderBlocked,
    LicenseExpired,
    LicenseExpiring
}
