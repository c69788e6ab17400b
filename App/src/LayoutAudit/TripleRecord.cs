namespace LayoutAudit
{
    /// <summary>
    /// The status LicenseManager.GetStatus returns. One enum holds every value its callers compare
    /// with: the licence states (0 to 5, the ones LayoutChecks.8 walks), the main window's licence
    /// cell states, and the relay-service states of the Run page. The default, Unlicensed, is what
    /// holds before anything is loaded, so the gate starts closed.
    /// </summary>
    internal enum TripleRecord
    {
        Unlicensed,
        Trial,
        Licensed,
        Expired,
        Revoked,
        Invalid,
        Ok,
        ExpiringSoon,
        ClockRollbackDetected,
        NotRunning,
        ConfigError,
        ConfigInvalid,
        Stopped,
        NeedsAttention
    }
}
