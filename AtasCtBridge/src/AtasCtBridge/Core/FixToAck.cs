namespace AtasCtBridge.Core
{
    /// <summary>cTrader 回报 → ACK 状态。纯函数，DownstreamLogic.OnExecutionReport 用。</summary>
    public static class FixToAck
    {
        /// <summary>35=j BusinessMessageReject：出问题的单在 379 里。</summary>
        public static bool IsBusinessReject(string msgType) { return msgType == "j"; }

        /// <summary>拒因原文压成一行、最多 200 字；null 给空串。</summary>
        public static string ShortReason(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string one = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\u0001', ' ').Trim();
            return one.Length <= 200 ? one : one.Substring(0, 200) + "…";
        }

        /// <summary>
        /// 终态给 ACK 状态，中间态给 null（不推 ACK）：
        /// 拒绝（150=8 或 39=8）、过期（150=C 或 39=C）→ "REJECTED"；
        /// 全部成交（39=2）、已撤（150=4 或 39=4）、已改（150=5）→ "OK"；
        /// New（0）、部分成交（39=1）、PendingCancel/Replace 等 → null。
        /// </summary>
        public static string AckStatus(string execType, string ordStatus)
        {
            if (execType == "8" || ordStatus == "8" || execType == "C" || ordStatus == "C") return "REJECTED";
            if (ordStatus == "2" || execType == "4" || ordStatus == "4" || execType == "5") return "OK";
            return null;
        }
    }
}
