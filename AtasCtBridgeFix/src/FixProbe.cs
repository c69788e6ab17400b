/*
 * Runs a one-shot FIX connectivity check. It connects and waits for the logon reply, sends a
 * security list request and counts symbols from 35=y replies, then can send a position request and
 * count distinct 721 values from 35=AP reports. Stage names the step in progress, so a timeout or
 * exception leaves it pointing at the step that broke. Every exit goes through Finish, which
 * stamps elapsed time and the session sequence number. Missing is a separate pure comparison of an
 * expected name list against collected names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AtasCtBridge.Fix
{
    /// <summary>
    /// 独立探针：Logon → SecurityListRequest → 等 SecurityList（手册 3.39）。
    /// 只碰 CTF FIX，和 ATAS/官方底座都没关系。
    /// </summary>
    public sealed class FixProbeResult
    {
        /// <summary>
        /// Set only after every requested stage completed; Summary checks it first.
        /// </summary>
        public bool Ok;
        public string Stage = "";
        public string Error = "";
        /// <summary>
        /// Counts every 1007 entry paired with a 55, repeats included, so it can exceed
        /// SymbolNames.Count.
        /// </summary>
        public int SymbolCount;
        public int Seq;
        /// <summary>
        /// Each distinct trimmed name once, in first-seen order, compared case-sensitively.
        /// </summary>
        public readonly List<string> SymbolNames = new List<string>();
        /// <summary>持仓请求回了几笔仓位报告；-1 = 没回（未确认）。</summary>
        public int PositionCount = -1;
        public long Ms;

        /// <summary>
        /// Builds a one-line status: the failed step and error, or account, symbol count and
        /// position status.
        /// </summary>
        public string Summary(string account)
        {
            if (!Ok)
            {
                // Any Stage other than logon or symbols, including the initial empty string, gets
                // the positions label.
                var at = Stage == "logon" ? "登录"
                       : Stage == "symbols" ? "取符号表"
                       : "取持仓";
                return "失败（" + at + "）：" + Error;
            }
            // A PositionCount of -1 prints as unconfirmed rather than as zero positions.
            return "连接正常 · 账号 " + (account ?? "?") +
                   " · 符号表 " + SymbolCount + " 个" +
                   (PositionCount < 0 ? " · 持仓未确认" : " · 持仓 " + PositionCount + " 笔");
        }
    }

    public static class FixProbe
    {
        /// <param name="withPositions">true = 顺带请求一次全账户持仓（AN），只读、幂等，实盘也能测。</param>
        public static FixProbeResult Run(FixConfig cfg, Action<string> log, bool withPositions = true,
            int symbolsTimeoutMs = 20000, int positionsTimeoutMs = 3000)
        {
            var r = new FixProbeResult();
            var sw = Stopwatch.StartNew();
            // A null log becomes a no-op so say can be called without checks.
            var say = log ?? delegate { };
            // The using block disposes the session on every return, including after Logout and
            // from the catch.
            using (var s = new FixSession(cfg, say))
            {
                try
                {
                    s.Connect(DateTime.UtcNow);
                    // The logon wait is a fixed 15 s, independent of the two timeout parameters.
                    if (!s.WaitLogon(DateTime.UtcNow, 15000))
                    {
                        r.Stage = "logon";
                        // Prefers the session's own reason, such as rejection text or a closed
                        // connection, over the generic timeout text.
                        r.Error = s.LastError ?? "等 Logon 超时";
                        return Finish(r, s, sw);
                    }
                    say("[probe] Logon 成功");

                    r.Stage = "symbols";
                    var body = Core.BridgeToFix.RequestSecurityList("probe-1");
                    s.Send("x", body.Body, DateTime.UtcNow);
                    var deadline = DateTime.UtcNow.AddMilliseconds(symbolsTimeoutMs);
                    // The deadline is only checked between Pump calls of about 1 s each. The loop
                    // ends after the first Pump round that yields any symbol, so 35=y replies
                    // arriving later are not read.
                    while (DateTime.UtcNow < deadline && r.SymbolCount == 0)
                    {
                        foreach (var m in s.Pump(1000, DateTime.UtcNow))
                            if (m.Type == "y") CollectSymbols(m.Raw, r);
                    }
                    if (r.SymbolCount == 0)
                    {
                        // Integer division: the default 20000 ms prints as 20.
                        r.Error = (symbolsTimeoutMs / 1000) + " 秒内没有拿到符号表（35=y）";
                        return Finish(r, s, sw);
                    }
                    say("[probe] 符号表 " + r.SymbolCount + " 个");

                    if (withPositions)
                    {
                        r.Stage = "positions";
                        s.Send("AN", Core.BridgeToFix.RequestAllPositions("probe-an-1").Body,
                               DateTime.UtcNow);
                        var dl = DateTime.UtcNow.AddMilliseconds(positionsTimeoutMs);
                        // Ordinal comparison, so IDs differing only in case count separately.
                        var syms = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                        bool got = false;
                        // 仓位报告分批到达：收到第一条后再等 800 毫秒收尾，按 721 去重计数。
                        DateTime? tailStart = null;
                        while (DateTime.UtcNow < dl)
                        {
                            foreach (var m in s.Pump(1000, DateTime.UtcNow))
                                if (m.Type == "AP")
                                {
                                    got = true;
                                    if (!tailStart.HasValue) tailStart = DateTime.UtcNow;
                                    string id;
                                    // Reports without a non-empty 721 still set got but add
                                    // nothing, so PositionCount can be 0 while confirmed.
                                    if (m.Fields.TryGetValue(721, out id) && !string.IsNullOrEmpty(id)) syms.Add(id);
                                }
                            // Checked after each Pump, so the tail can run past 800 ms. With the
                            // default 3000 ms, an AP arriving at 2500 ms is cut off by dl instead.
                            if (tailStart.HasValue &&
                                (DateTime.UtcNow - tailStart.Value).TotalMilliseconds >= 800) break;
                        }
                        r.PositionCount = got ? syms.Count : -1;
                        say("[probe] 仓位报告：" + (got ? r.PositionCount + " 笔" : "服务器没有回 AP（未确认）"));
                    }

                    r.Stage = "done";
                    r.Ok = true;
                    // Logout swallows its own errors, so Ok stays true once reached.
                    s.Logout(DateTime.UtcNow);
                    return Finish(r, s, sw);
                }
                catch (Exception ex)
                {
                    // Stage keeps the step that was running and Ok stays false.
                    r.Error = ex.GetType().Name + " " + ex.Message;
                    return Finish(r, s, sw);
                }
            }
        }

        /// <summary>
        /// Scans one raw message for 55=/1007= pairs and adds them to r.
        /// </summary>
        static void CollectSymbols(string raw, FixProbeResult r)
        {
            if (string.IsNullOrEmpty(raw)) return;
            string lastSym = null;
            foreach (var part in raw.Split('\u0001'))
            {
                int i = part.IndexOf('=');
                // Skips parts with no '=' or an empty tag, such as the empty piece after the
                // trailing separator.
                if (i <= 0) continue;
                string tag = part.Substring(0, i), val = part.Substring(i + 1);
                // A second 55 before any 1007 replaces the first, so only the nearest one pairs.
                if (tag == "55") lastSym = val;
                else if (tag == "1007" && lastSym != null)
                {
                    string name = val.Trim();
                    // A blank name does not clear lastSym, so the next 1007 can still pair with
                    // it.
                    if (name.Length == 0) continue;
                    // With two pairs both named EURUSD, SymbolCount becomes 2 while SymbolNames
                    // holds one entry.
                    if (!r.SymbolNames.Contains(name)) r.SymbolNames.Add(name);
                    r.SymbolCount++;
                    lastSym = null;      // 按出现顺序把最近的一个 55= 配对到这个 1007= 的名字上
                }
            }
        }

        /// <summary>
        /// 比对“点值表”与券商回报的符号表（SecurityList 35=y）。
        /// 只报 **在点值表、不在回报** 的 —— 这些才是真要补晒图或改点值表的
        /// （2026/7/10 定义）。回报里多出来、点值表里没有的品种一律不动：
        /// 券商有几百个，操作台只关心自己那几十个。大小写不敏感，输出去重。
        /// </summary>
        public static List<string> Missing(IEnumerable<string> expected, IEnumerable<string> available)
        {
            // Names that are null or empty are ignored. The rest are trimmed and compared
            // case-insensitively.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (available != null)
                foreach (var a in available)
                    if (!string.IsNullOrEmpty(a)) have.Add(a.Trim());

            var missing = new List<string>();
            var dup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (expected != null)
                foreach (var e in expected)
                {
                    if (string.IsNullOrWhiteSpace(e)) continue;
                    var n = e.Trim();
                    // For expected [XAUUSD, " eurusd", xauusd] and available [EURUSD], the result
                    // is [XAUUSD]. dup keeps the first spelling only.
                    if (!have.Contains(n) && dup.Add(n)) missing.Add(n);
                }
            return missing;
        }

        /// <summary>
        /// Stops timing and copies elapsed ms and the last sequence number into r.
        /// </summary>
        static FixProbeResult Finish(FixProbeResult r, FixSession s, Stopwatch sw)
        {
            sw.Stop();
            r.Ms = sw.ElapsedMilliseconds;
            // Wrapped so Finish itself never throws from an exit path.
            try { r.Seq = s.Seq; } catch { }
            return r;
        }
    }
}
