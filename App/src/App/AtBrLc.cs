namespace App
{
    /// <summary>
    /// Display text for a source text written in the code. The app has no translations for these,
    /// so the source text is shown as it is; only the words that OrderChainBuilder compares with a
    /// journal row's status or event stand for the relay's own literals (Relay.cs: the ACK statuses
    /// OK / IGNORED, a forwarded order's BLOCKED, the events CLOSE / MODIFY / CANCEL).
    /// </summary>
    internal static class AtBrLc
    {
        public static string S(string source)
        {
            switch (source)
            {
                case "成功": return "OK";
                case "已忽略": return "IGNORED";
                case "拒绝": return "BLOCKED";
                case "平仓": return "CLOSE";
                case "保护": return "MODIFY";
                case "撤销": return "CANCEL";
                default: return source;
            }
        }
    }
}
