namespace App
{
    /// <summary>
    /// Display text for a source text written in the code. The app has no translations for these,
    /// so the source text is shown as it is.
    /// </summary>
    internal static class AtBrLc
    {
        public static string S(string source) { return source; }
    }
}
