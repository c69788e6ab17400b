namespace Licensing
{
    /// <summary>Short texts the pages share; all from Resources.Messages.</summary>
    internal static class UiText
    {
        /// <summary>
        /// Each property reads Resources.Messages again on every access; nothing is cached here.
        /// </summary>
        public static string Blank { get { return Resources.Messages.Blank; } }
        public static string Unknown { get { return Resources.Messages.Unknown(); } }
        public static string NoData { get { return Resources.Messages.NoData(); } }
        public static string OpaqueError { get { return Resources.Messages.OpaqueError(); } }
        public static string UpperOk { get { return Resources.Messages.sE(); } }
    }
}
