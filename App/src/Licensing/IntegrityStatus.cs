namespace Licensing
{
    /// <summary>
    /// Result of IntegrityCheck: no manifest to check against (Absent), or files that differ from
    /// it (Modified), or every file as signed (Verified).
    /// </summary>
    internal enum IntegrityStatus
    {
        Absent,
        Modified,
        Verified
    }
}
