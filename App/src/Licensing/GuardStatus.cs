namespace Licensing
{
    /// <summary>
    /// Result of LicenseStateStore.LoadStatus: the sealed summary matches (Ok), none exists
    /// (Missing), it differs from the live state (Mismatch), or it cannot be unsealed (Unreadable).
    /// </summary>
    internal enum GuardStatus
    {
        Ok,
        Missing,
        Mismatch,
        Unreadable
    }
}
