/*
 * Turns an ATAS instrument code into a cTrader symbol id without any I/O: the caller passes a
 * lookup function and, optionally, a list of table names for diagnostics. Enabled rules are
 * checked in order, and the first one that matches decides the outcome, success or failure. Only
 * when no rule matches is the trimmed ATAS code looked up as a bare name. A rule hit also copies
 * the rule's volume ratio and volume limits into the result, while a bare-name hit keeps the
 * defaults. On failure, Detail explains why and, through SuggestClose, lists up to three similar
 * table names.
 */
using System;
using System.Collections.Generic;
using AtasMtBridge;

namespace AtasCtBridge.Core
{
    /// <summary>一次品种查找的结果：成功时一定带着 symbolId，失败时带原因。结果给 UI 打日志用。</summary>
    public sealed class SymbolLookupResult
    {
        public string Id;                  // cTrader symbolId（十进制字符串）
        public string Target;              // 实际查了的名字，如 "XAUUSD"
        public string Detail;              // 失败时一句话解释，给 bridge_events.log

        /// <summary>
        /// Success is judged only by Id; Target and Detail may both be set on a failed rule match.
        /// </summary>
        public bool Ok => !string.IsNullOrEmpty(Id);

        /// <summary>
        /// 从最近一次 resolve 命中的规则里带出来的"缩量比例"（1.0 = 不缩量）。
        /// 默认 0.1（没命中规则时保持这个值）。下单处算 FIX 手数时乘上它。
        /// </summary>
        public decimal VolumeRatio = 0.1m;

        /// <summary>
        /// 这个品种的交易量约束（最小/最大/步长/取整）。没命中规则时为 null → OpenLeg 那侧不校验，维持旧行为。
        /// </summary>
        public VolumeSpec Volume;
    }

    /// <summary>规则里读出来的手数下限/上限/步长（FIX 手数，即 cTrader 单位的"手"）。</summary>
    public sealed class VolumeSpec
    {
        public decimal Min = 0.01m;   // 没读到就按 0.01（cTrader 几乎所有品种的最小手数）
        public decimal Max = 0m;      // 0 = 不限
        public decimal Step = 0.01m;  // 没读到就按 0.01，免得除零
        /// <summary>
        /// Holds a VolumeRound value cast to int, so Nearest, Down and Up map to 0, 1 and 2 by
        /// their declaration order.
        /// </summary>
        public int Round;             // 取整方式（VolumeRound 的数值）
    }

    /// <summary>
    /// 把 ATAS 品种名解成 cTrader symbolId。
    ///
    /// 顺序：
    ///   1. 品种映射里第一条命中的启用规则 → 取规则里的 MT 品种（加上 MtSymbolSuffix 查，查不到再用原名查）
    ///   2. ATAS 品种名本身在 cTrader 符号表里有精确项（"裸名"的情形：COPPER → 直接发）
    ///
    /// 全部失败时结果不带 Id，Detail 里写原因。
    ///
    /// 本类是纯同步静态方法；它不下网络请求——需要的符号表从外面传进来。
    /// </summary>
    public static class SymbolResolver
    {
        /// <summary>
        /// fixLookup：拿品种名查 symbolId（命中才算"符号表里有这个品种"）
        /// tableNames：（可选）符号表里可见品种的名字清单，用于解释失败原因时列出近似项——只给诊断日志用，
        ///            解析结果判定不依赖它。
        /// </summary>
        public static SymbolLookupResult Resolve(string atasCode,
                                                 IEnumerable<SymbolRule> rules,
                                                 Func<string, string> fixLookup,
                                                 Func<IEnumerable<string>> tableNames = null)
        {
            // A fresh result already has VolumeRatio 0.1 and Volume null, which is exactly what
            // the bare-name path returns.
            var result = new SymbolLookupResult();
            if (string.IsNullOrWhiteSpace(atasCode))
            {
                result.Detail = "这一笔没有带品种名，无法映射";
                return result;
            }

            var atas = atasCode.Trim();

            // ① 规则命中
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule == null || !rule.Enabled) continue;
                    if (string.IsNullOrWhiteSpace(rule.Atas) || string.IsNullOrWhiteSpace(rule.Mt)) continue;
                    if (!rule.Matches(atas, atas)) continue;
                    var sym = rule.Mt.Trim();
                    var suffix = rule.MtSymbolSuffix ?? "";
                    // Example: Mt "XAUUSD" with suffix ".m" looks up "XAUUSD.m" first and then
                    // "XAUUSD". With no suffix the two names are equal, so only one lookup runs.
                    var target = sym + suffix;
                    var id = fixLookup == null ? null : fixLookup(target);
                    if (string.IsNullOrEmpty(id) && target != sym && fixLookup != null)
                        id = fixLookup(sym);   // 后缀查不到就退回原名再查一次，免得用户多填后缀
                    if (!string.IsNullOrEmpty(id))
                    {
                        result.Id = id;
                        // Target keeps the suffixed name even when the id came from the retry
                        // without the suffix.
                        result.Target = target;
                        // 这个品种的缩量比例：规则里填 >0 才生效，否则沿用默认的 0.1。
                        result.VolumeRatio = rule.VolumeRatio > 0m ? rule.VolumeRatio : 0.1m;
                        // VolumeMax<=0 或没给时进 Validate 的跳过分支；min/step 给默认避免除零。
                        result.Volume = new VolumeSpec
                        {
                            Min = rule.VolumeMin > 0m ? rule.VolumeMin : 0.01m,
                            Max = rule.VolumeMax > 0m ? rule.VolumeMax : 0m,
                            Step = rule.VolumeStep > 0m ? rule.VolumeStep : 0.01m,
                            Round = (int)rule.VolumeRound
                        };
                        return result;
                    }
                    // 规则命中但 cTrader 那边没有这个品种——直接把原因告诉调用方。
                    result.Target = sym;
                    // Returning here means a matched rule with no symbol stops the search: later
                    // rules and the bare-name lookup are not tried.
                    result.Detail = "品种映射里 " + rule.Atas + " → " + sym + "，但 cTrader 的符号表里没有这个品种（改「品种映射」页那一行的 MT 品种）"
                                    + NearHint(tableNames, sym);
                    return result;
                }
            }

            // ② ATAS 名本身在符号表里有精确项（裸名）
            var direct = fixLookup == null ? null : fixLookup(atas);
            if (!string.IsNullOrEmpty(direct))
            {
                result.Id = direct;
                result.Target = atas;
                return result;
            }

            result.Detail = "品种映射里没有匹配「" + atas + "」的规则（到「品种映射」页加一行，ATAS 品种写 " + atas + "、MT 品种写 cTrader 那边的名字）"
                            + NearHint(tableNames, atas);
            return result;
        }

        /// <summary>
        /// Any exception from tableNames, or from walking the table, is swallowed and yields an
        /// empty hint, so diagnostics cannot break resolution.
        /// </summary>
        private static string NearHint(Func<IEnumerable<string>> tableNames, string wanted)
        {
            try
            {
                if (tableNames == null) return "";
                var table = tableNames();
                if (table == null) return "";
                var near = SuggestClose(table, wanted, 3);
                if (near.Count == 0) return "";
                return "；符号表里最接近的是 " + string.Join(" / ", near.ToArray());
            }
            catch { return ""; }
        }

        /// <summary>
        /// 在候选符号名里挑"最接近 wanted"的若干个，用于失败提示（让用户立刻看出来是后缀/大小写/拼写差了一点）。
        /// 评分粗糙但实用：去掉分隔符后不区分大小写相等 > 前缀包含 > 包含。
        /// </summary>
        public static List<string> SuggestClose(IEnumerable<string> table, string wanted, int max = 3)
        {
            var result = new List<string>();
            if (table == null || string.IsNullOrWhiteSpace(wanted)) return result;
            // Candidates and wanted are compared after Strip. For example, "XAU/USD" becomes
            // "XAUUSD" and "xau_usd" becomes "xauusd", and these then match case-insensitively.
            var wantedStripped = Strip(wanted);
            if (wantedStripped.Length == 0) return result;

            var exactList = new List<string>();
            var prefixList = new List<string>();
            var containsList = new List<string>();
            foreach (var candidate in table)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var cs = Strip(candidate);
                if (cs.Length == 0) continue;
                // Each candidate lands in at most one bucket. Example with wanted "XAUUSD":
                // "xauusd" is exact, "XAUUSD.m" strips to "XAUUSDm" and is a prefix hit, and
                // "SPOTXAUUSD" is a contains hit.
                if (string.Equals(cs, wantedStripped, StringComparison.OrdinalIgnoreCase))
                    exactList.Add(candidate);
                else if (cs.StartsWith(wantedStripped, StringComparison.OrdinalIgnoreCase)
                         || wantedStripped.StartsWith(cs, StringComparison.OrdinalIgnoreCase))
                    prefixList.Add(candidate);
                else if (cs.IndexOf(wantedStripped, StringComparison.OrdinalIgnoreCase) >= 0
                         || wantedStripped.IndexOf(cs, StringComparison.OrdinalIgnoreCase) >= 0)
                    containsList.Add(candidate);
            }
            // Buckets are drained exact first, then prefix, then contains, each in table order.
            // Repeated names are skipped, and the count check comes before adding, so at most max
            // names return and max 0 returns none.
            foreach (var bucket in new[] { exactList, prefixList, containsList })
                foreach (var item in bucket)
                {
                    if (result.Count >= max) return result;
                    if (!result.Contains(item)) result.Add(item);
                }
            return result;
        }

        private static string Strip(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var c in s)
                if (!char.IsWhiteSpace(c) && c != '_' && c != '-' && c != '.' && c != '/') sb.Append(c);
            return sb.ToString();
        }
    }
}
