namespace LayoutAudit
{
    /// <summary>
    /// Values built once and kept for later runs of a check.
    /// </summary>
    internal static class MemoryHelpers
    {
        public static string[] CachedNames;
    }
}
