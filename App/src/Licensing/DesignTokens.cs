namespace Licensing
{
    /// <summary>Layout constants shared by the pages.</summary>
    internal static class DesignTokens
    {
        /// <summary>Below this width (scaled) a page switches to its compact layout.</summary>
        public static int CompactBreakpointPx { get { return Theme.ScaleForDpi(720); } }
    }
}
