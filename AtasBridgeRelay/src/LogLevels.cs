/*
 * Defines four numeric log levels, ordered from most to least detailed, and converts between them
 * and text. Name maps a number to a label, and TryParse accepts several case-insensitive synonyms
 * per level. Classify and TryLocateLevel both look for a bracketed level word that opens within
 * the first 40 characters of a line.
 */
using System;

namespace AtasBridgeRelay
{
    /// <summary>分级日志。数值越小越详细。</summary>
    public static class LogLevels
    {
        public const int Traffic = 0;   // 逐条流量
        public const int Info = 1;      // 启动、连接、统计
        public const int Warn = 2;      // 告警
        public const int Error = 3;     // 错误

        public static string Name(int level)
        {
            // Any value at or below Traffic, negatives included, is TRAFFIC, and any value above
            // Warn is ERROR.
            if (level <= Traffic) return "TRAFFIC";
            if (level == Info) return "INFO";
            if (level == Warn) return "WARN";
            return "ERROR";
        }

        /// <summary>解析无效返回 <c>false</c>，不抛出异常。</summary>
        public static bool TryParse(string text, out int level)
        {
            // level is set to Info before any check, so every false return leaves Info in it.
            level = Info;
            if (string.IsNullOrWhiteSpace(text)) return false;
            switch (text.Trim().ToUpperInvariant())
            {
                case "TRACE":
                case "DEBUG":
                case "VERBOSE":
                case "TRAFFIC":
                case "ALL":
                    level = Traffic;
                    return true;
                case "INFO":
                case "INFORMATION":
                case "NOTICE":
                    level = Info;
                    return true;
                case "WARNING":
                case "WARN":
                    level = Warn;
                    return true;
                case "ERROR":
                case "FATAL":
                case "ERR":
                case "CRIT":
                case "CRITICAL":
                    level = Error;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>按行首 40 个字符内的 <c>[TRAFFIC]</c> / <c>[INFO]</c> / <c>[WARN]</c> / <c>[ERROR]</c> 分级。
        /// 没有显式标记时使用 <paramref name="fallback"/>。</summary>
        public static int Classify(string line, int fallback)
        {
            if (string.IsNullOrEmpty(line)) return fallback;
            int idx = 0;
            while (idx < line.Length && idx < 40)
            {
                int lb = line.IndexOf('[', idx);
                // Only brackets opening before index 40 are considered; "[12:00] [WARN] x" skips
                // "[12:00]", which does not parse, and returns Warn.
                if (lb < 0 || lb >= 40) break;
                int rb = line.IndexOf(']', lb + 1);
                if (rb < 0) break;
                if (TryParse(line.Substring(lb + 1, rb - lb - 1), out int parsed)) return parsed;
                // Scanning resumes after the closing bracket, so a non-level tag does not end the
                // search.
                idx = rb + 1;
            }
            return fallback;
        }

        /// <summary>Like <see cref="Classify"/>, and also gives the span of the bracketed level token
        /// (brackets included) and its severity; false when the line has none.</summary>
        public static bool TryLocateLevel(string line, out int levelStart, out int levelLength, out int severity)
        {
            levelStart = levelLength = 0;
            severity = Info;
            // A null line starts with lb = -1, so the loop body never runs and false is returned.
            for (int lb = line?.IndexOf('[') ?? -1, rb; lb >= 0 && lb < 40; lb = line.IndexOf('[', rb + 1))
            {
                rb = line.IndexOf(']', lb + 1);
                if (rb < 0) return false;
                // A failed TryParse resets severity to Info, so a false result still reports Info.
                if (!TryParse(line.Substring(lb + 1, rb - lb - 1), out severity)) continue;
                levelStart = lb;
                // The span includes both brackets; "[WARN] x" gives levelStart 0 and levelLength
                // 6.
                levelLength = rb - lb + 1;
                return true;
            }
            return false;
        }
    }
}
