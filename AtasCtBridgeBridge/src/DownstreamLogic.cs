/*
 * Translates ndjson commands from ATAS into cTrader FIX messages and turns FIX execution reports
 * back into ACK JSON fragments. Handle parses each line, blocks repeated NEW_ORDERs by msg_id, and
 * passes the rest to HandleCore. HandleCore looks up the symbol, scales the volume, registers each
 * ClOrdID in the shared OrderMap and sends the message through TrySend; a successful send returns
 * no ACK. Stop-loss and take-profit prices from NEW_ORDER are queued, and LateProtect places them
 * once the map knows the position, open side and filled lots. OnExecutionReport updates the map
 * and builds the ACK fragment, which CompleteAck expands into a full line and NoteTerminalAck can
 * store for replays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using AtasCtBridge.Core;

namespace AtasCtBridge.Bridge
{
    /// <summary>
    /// 把 ATAS 下行指令翻译成 cTrader FIX 报文，并把执行回报翻回 ACK。
    /// </summary>
    public sealed class DownstreamLogic
    {
        private readonly IFixChannel _fix;
        private readonly OrderMap _map;
        /// <summary>
        /// Called once for every FIX message that is built, so each order, cancel and protective
        /// leg gets its own ClOrdID.
        /// </summary>
        private readonly System.Func<string> _newClOrdId;
        private readonly System.Func<System.DateTime> _utcNow;
        /// <summary>
        /// Returns Id, Ok, Detail, VolumeRatio and the Volume spec for an ATAS symbol; Lookup
        /// treats a null delegate or a null result as "not found".
        /// </summary>
        private readonly System.Func<string, SymbolLookupResult> _symbolLookup;
        /// <summary>
        /// Written into every Ack fragment and into the STATE line's source field.
        /// </summary>
        private readonly string _source;
        /// <summary>
        /// Optional sink used by LogProtect, which prefixes the order_id; nothing is logged when it
        /// is null.
        /// </summary>
        public System.Action<string> ProtectLog;     // [protect] 诊断（挂/撤保护价的每一步），给界面 Log 看

        /// <summary>把 C 侧 ClOrdID 翻译回原始 order_id。</summary>
        public bool TryResolveOrderId(string clOrdId, out string ataOrderId) => _map.TryGetOrderIdByClOrd(clOrdId, out ataOrderId);

        private void LogProtect(string orderId, string msg) { ProtectLog?.Invoke($"[protect] {orderId} {msg}"); }

        /// <summary>返回 true 表示已经动手（保护价挂出去了）；
        /// 返回 false = 这个 order_id 本来就没排队保护价，或者仓位/方向/手数/品种还不知道，等下一次机会。</summary>
        public bool LateProtect(string ataOrderId, System.Action<string> log)
        {
            // An empty id, no queued entry or an entry already marked Done all return false, so a
            // call after the legs were placed does nothing.
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            if (!_pendingProtect.TryGetValue(ataOrderId, out var pp) || pp == null || pp.Done) return false;
            // An entry with neither price has nothing to place, so it is removed instead of being
            // checked on every later call.
            if (!pp.Sl.HasValue && !pp.Tp.HasValue) { _pendingProtect.Remove(ataOrderId); return false; }
            // Without a known position id the protective orders cannot be attached, so the entry
            // stays queued for a later report.
            if (!_map.TryGetPosition(ataOrderId, out var pos)) return false;
            // 拿不到方向就不挂：绝不猜方向
            if (!_map.TryGetOpenSide(ataOrderId, out var side)) { log?.Invoke($"[protect] {ataOrderId} 成交了但还不知方向，保护价暂缓"); return false; }
            // 按成交手数来挂
            decimal filled = _map.CloseLotsFor(ataOrderId, pp.Volume);
            if (filled <= System.Decimal.Zero) { log?.Invoke($"[protect] {ataOrderId} 还拿不到真实手数，保护价暂缓"); return false; }
            // The symbol is looked up again at placement time; a null code logs the reason and
            // leaves the entry queued.
            string atasCode = Lookup(pp.AtasSymbol, out var why, out var ratioL, out var volSpecL);
            if (string.IsNullOrEmpty(atasCode)) { if (log != null) log($"[protect] {ataOrderId} 补挂保护价失败：{why}"); return false; }
            // 标记放在「确认能挂」之后
            pp.Done = true;
            // Example: 0.237 filled lots with step 0.01 and Round 0 gives 23.7 units, rounded to
            // 24, so 0.24 lots.
            decimal protLots = RoundToStep(filled, volSpecL);
            if (pp.Sl.HasValue)
            {
                var sl = BridgeToFix.NewProtectiveStop(_newClOrdId(), atasCode, side, protLots, pp.Sl.Value, pos, _utcNow());
                if (sl.Ok)
                {
                    // The ClOrdID is registered before sending so that its reports resolve back to
                    // the ATAS order_id, and it is noted as the stop leg so a later MODIFY can
                    // take and cancel it.
                    string slId = sl.Body.Get(11); _map.OnOrderSent(slId, ataOrderId, ratioL); _map.NoteProtectiveLeg(ataOrderId, isTp: false, slId, null);
                    // A failed send is only logged; Done is already true, so this leg is not
                    // retried by a later call.
                    if (!TrySend("D", sl.Body, out var se)) log?.Invoke($"[protect] 补挂止损失败：{se}");
                    else if (log != null) log($"[protect] 已补挂止损 {pp.Sl.Value}（{protLots} 手）");
                }
                else log?.Invoke($"[protect] 补挂止损被拦：{sl.ErrorText}");
            }
            // The take-profit is attempted whether or not the stop was built or sent.
            if (pp.Tp.HasValue)
            {
                var tp = BridgeToFix.NewProtectiveLimit(_newClOrdId(), atasCode, side, protLots, pp.Tp.Value, pos, _utcNow());
                if (tp.Ok)
                {
                    string tpId = tp.Body.Get(11); _map.OnOrderSent(tpId, ataOrderId, ratioL); _map.NoteProtectiveLeg(ataOrderId, isTp: true, tpId, null);
                    if (!TrySend("D", tp.Body, out var te)) log?.Invoke($"[protect] 补挂止盈失败：{te}");
                    else if (log != null) log($"[protect] 已补挂止盈 {pp.Tp.Value}（{protLots} 手）");
                }
                else log?.Invoke($"[protect] 补挂止盈被拦：{tp.ErrorText}");
            }
            // True means placement was attempted, even if one or both legs were refused or could
            // not be sent.
            return true;
        }

        /// <summary>
        /// For a lookup that only yields a symbol id: the wrapped result sets only Id, so any ratio
        /// or volume spec comes from SymbolLookupResult's defaults.
        /// </summary>
        public DownstreamLogic(IFixChannel fix, OrderMap map, System.Func<string, string> symbolLookup,
                               System.Func<string> newClOrdId, System.Func<System.DateTime> utcNow,
                               string source = "CTRADER-1")
            : this(fix, map,
                   symbol => new SymbolLookupResult { Id = symbolLookup?.Invoke(symbol) },
                   newClOrdId, utcNow, source)
        {
        }

        /// <summary>
        /// One remembered NEW_ORDER per msg_id, which GuardDuplicate uses to block or replay a
        /// resend.
        /// </summary>
        private sealed class RelayAttempt
        {
            public string OrderId;
            public string ClOrdId;
            public string Ack;       // 已经确定过响应就直接重放；仍等执行回报时先为 null
            /// <summary>
            /// Set once, when the entry is first remembered; EvictStaleAttempts measures the age
            /// from this time.
            /// </summary>
            public System.DateTime AtUtc;
            public int Blocked;      // 被去重拦下的次数
        }

        // 保护价暂存：成交回报到达后再挂上。按 order_id 记。
        private sealed class PendingProtect
        {
            public string AtasSymbol;
            /// <summary>
            /// The ATAS contract volume from NEW_ORDER, not scaled lots; LateProtect passes it to
            /// CloseLotsFor.
            /// </summary>
            public decimal Volume;
            public decimal? Sl;
            public decimal? Tp;
            /// <summary>
            /// Set once placement starts, so later fill reports do not place the legs a second
            /// time.
            /// </summary>
            public bool Done;
        }

        /// <summary>
        /// Ordinal keys, so two msg_ids that differ only in letter case count as different
        /// attempts.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, RelayAttempt> _byMsgId = new System.Collections.Generic.Dictionary<string, RelayAttempt>(System.StringComparer.Ordinal);
        /// <summary>
        /// Entries older than ten minutes are evicted, so a resend after that is handled as a new
        /// order.
        /// </summary>
        private static readonly System.TimeSpan AttemptTtl = System.TimeSpan.FromMinutes(10);

        /// <summary>
        /// Stores the collaborators; source defaults to CTRADER-1 and is written into every ACK
        /// fragment and STATE line.
        /// </summary>
        public DownstreamLogic(IFixChannel fix, OrderMap map, System.Func<string, SymbolLookupResult> symbolLookup,
                               System.Func<string> newClOrdId, System.Func<System.DateTime> utcNow,
                               string source = "CTRADER-1")
        {
            _fix = fix; _map = map; _symbolLookup = symbolLookup;
            _newClOrdId = newClOrdId; _utcNow = utcNow;
            _source = source;
        }

        /// <summary>
        /// One entry per ATAS order_id; a second NEW_ORDER with the same order_id replaces the
        /// earlier entry.
        /// </summary>
        private readonly Dictionary<string, PendingProtect> _pendingProtect = new Dictionary<string, PendingProtect>(StringComparer.Ordinal);

        // 品种查表：把 ATAS 合约代码翻成 cTrader 符号，同时给出手数比率（默认 1）和手数规格。
        private string Lookup(string code, out string detail, out decimal ratio, out VolumeSpec spec)
        {
            // Defaults are no detail, ratio 1 and a null spec, which RoundToStep and ScaleLots
            // treat as step 0.01 and minimum 0.01.
            detail = null;
            ratio = 1.0m;
            spec = null;
            var found = _symbolLookup?.Invoke(code);
            if (found == null)
            {
                detail = "这个品种在 cTrader 的符号表里没找到";
                return null;
            }
            // A result that is not Ok still returns its Id; callers report SYMBOL_NOT_MAPPED with
            // this detail only when the Id is null and the FIX builder refused.
            if (!found.Ok) detail = found.Detail ?? "这个品种在 cTrader 的符号表里没找到";
            // A ratio of zero or less is ignored, and the ratio stays 1.
            if (found.VolumeRatio > System.Decimal.Zero) ratio = found.VolumeRatio;
            spec = found.Volume;
            return found.Id;
        }

        // 按手数步长取整：Round=2 向上、Round=1 向下、其余四舍五入；没有规格时步长 0.01。
        private static decimal RoundToStep(decimal lots, VolumeSpec spec)
        {
            // A missing spec, or a step of zero or less, falls back to a step of 0.01.
            decimal step = spec != null && spec.Step > System.Decimal.Zero ? spec.Step : 0.01m;
            int round = spec == null ? 0 : spec.Round;
            // Example: 1.234 lots with step 0.1 gives 12.34 units; Round 2 gives 13, so 1.3 lots,
            // and Round 1 or the default gives 12, so 1.2 lots.
            decimal units = lots / step;
            decimal rounded;
            switch (round)
            {
                case 2: rounded = Math.Ceiling(units); break;
                case 1: rounded = Math.Floor(units); break;
                // Away-from-zero makes an exact half step round up: 0.125 with step 0.01 gives
                // 12.5, then 13, so 0.13 lots.
                default: rounded = Math.Round(units, MidpointRounding.AwayFromZero); break;
            }
            return rounded * step;
        }

        // ATAS 合约数 × 比率 → cTrader 手数；不足下限抬到下限，超过上限给出错误文本。
        private static decimal ScaleLots(decimal atasVolume, decimal ratio, VolumeSpec spec, out string error)
        {
            error = null;
            // Example: 3 contracts at ratio 0.5 with step 0.1 gives 1.5 lots; at ratio 0.001 with
            // no spec, 0.003 rounds to 0 and is lifted to the 0.01 minimum.
            if (ratio <= System.Decimal.Zero) ratio = 1.0m;
            decimal lots = RoundToStep(atasVolume * ratio, spec);
            decimal min = spec != null && spec.Min > System.Decimal.Zero ? spec.Min : 0.01m;
            if (lots < min) lots = min;
            // A missing spec or a maximum of zero means there is no upper limit.
            decimal max = spec == null ? System.Decimal.Zero : spec.Max;
            if (max > System.Decimal.Zero && lots > max)
            {
                error = $"换算后 {lots:0.####} 手，超过这一行设的上限 {max:0.####} 手（ATAS 报了 {atasVolume:0.####} 个合约 × 比率 {ratio:0.####}）—— 调小手数或调大「品种映射」页的 volume_max";
                // The lots are still returned with the error; HandleCore checks the error first
                // and rejects the order with VOLUME_TOO_LARGE.
                return lots;
            }
            return lots;
        }

        // ── 入口 ──

        /// <summary>处理一行 ATAS 发来的 ndjson。返回应当回给 ATAS 的 ACK 片段 JSON，无需回则返回 null。</summary>
        public string Handle(string ndjsonLine)
        {
            // Blank, unparsable or JSON-null lines, and lines without an event, produce no ACK at
            // all.
            if (string.IsNullOrWhiteSpace(ndjsonLine)) return null;
            JsonNode root;
            try { root = JsonNode.Parse(ndjsonLine); } catch { return null; }
            if (root == null) return null;

            string ev  = Str(root, "event");
            string msgId = Str(root, "msg_id");
            string orderId = Str(root, "order_id");
            if (ev is null) return null;

            // 只有 NEW_ORDER 按 msg_id 去重：中继重发同一条下单指令时不能下出第二张单。
            if (ev == "NEW_ORDER" && !string.IsNullOrEmpty(msgId))
            {
                // When this msg_id is still remembered, the stored ACK or a DUPLICATE_BLOCKED
                // notice is returned and HandleCore does not run again.
                var replayed = GuardDuplicate(msgId, orderId, ev);
                if (replayed != null) return replayed;
            }

            string ack = HandleCore(ev, msgId, orderId, root);

            // The attempt is remembered after handling, with a rejection ACK or with null for a
            // sent order; a null entry answers resends with DUPLICATE_BLOCKED until
            // NoteTerminalAck fills it in.
            if (ev == "NEW_ORDER" && !string.IsNullOrEmpty(msgId))
                RememberAttempt(msgId, orderId, ack);
            return ack;
        }

        // 去重检查（返回重放 ACK 或 null）
        private string GuardDuplicate(string msgId, string orderId, string ev)
        {
            // Eviction only happens here, so stale entries are removed only when a NEW_ORDER with
            // a msg_id arrives.
            EvictStaleAttempts();
            if (!_byMsgId.TryGetValue(msgId, out var prev)) return null;
            prev.Blocked++;
            // A stored ACK is returned unchanged, so it keeps the ack_id of the first message.
            if (prev.Ack is { } terminal) return terminal;
            // The remembered order_id is used when there is one; otherwise the resend's order_id
            // is used.
            return Ack(msgId, string.IsNullOrEmpty(prev.OrderId) ? orderId : prev.OrderId, "IGNORED", "DUPLICATE_BLOCKED",
                       "这条下单指令中继重发过一次，已经拦下（券商那边只会有第一张单；后续以券商的成交回报为准）", ev);
        }

        private void RememberAttempt(string msgId, string orderId, string decidedAck)
        {
            // An existing entry keeps its first order_id and timestamp; only a non-null ACK
            // overwrites its stored ACK.
            if (_byMsgId.TryGetValue(msgId, out var e))
            {
                if (decidedAck != null) e.Ack = decidedAck;
                return;
            }
            _byMsgId[msgId] = new RelayAttempt { OrderId = orderId, Ack = decidedAck, AtUtc = _utcNow() };
        }

        private void EvictStaleAttempts()
        {
            if (_byMsgId.Count == 0) return;
            var now = _utcNow();
            // Keys are collected first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<string> drop = null;
            foreach (var kv in _byMsgId)
                if (now - kv.Value.AtUtc > AttemptTtl) (drop ??= new List<string>()).Add(kv.Key);
            if (drop != null) foreach (var k in drop) _byMsgId.Remove(k);
        }

        /// <summary>执行回报翻译完成后补齐终态给重放用：同一 order_id 的去重记录改为重放这条 ACK。</summary>
        public void NoteTerminalAck(string orderId, string ackFragment)
        {
            if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty(ackFragment)) return;
            // Every attempt with this order_id is updated, so several msg_ids for one order all
            // replay the same final ACK; entries without an order_id never match.
            foreach (var kv in _byMsgId)
                if (string.Equals(kv.Value.OrderId, orderId, StringComparison.Ordinal))
                    kv.Value.Ack = ackFragment;
        }

        // 把 ACK 片段补全成完整的一行：重新盖 msg_id/seq/ts/source，片段里其余字段原样拷过去，ack_id 由调用方给。
        // 抽成 public 纯函数方便烟测直接验。
        public static string CompleteAck(string fragmentJson, string ackId, long seq, string source, System.DateTime utcNow)
        {
            // Returns null for an empty or unparsable fragment.
            if (string.IsNullOrEmpty(fragmentJson)) return null;
            JsonNode fragment;
            try { fragment = JsonNode.Parse(fragmentJson); } catch { return null; }
            var line = new JsonObject();
            line["v"] = 1;
            // Each completed line gets a new random msg_id, so completing the same fragment twice
            // gives two different lines.
            line["msg_id"] = Guid.NewGuid().ToString("D");
            line["seq"] = seq;
            // The time is converted to UTC first; ToUniversalTime treats a value of Unspecified
            // kind as local time.
            line["ts"] = new DateTimeOffset(utcNow.ToUniversalTime()).ToUnixTimeMilliseconds();
            line["source"] = source;
            line["event"] = "ACK";
            // A fragment that is not a JSON object adds no fields, leaving only the header.
            if (fragment is JsonObject obj)
            {
                foreach (var kv in obj)
                {
                    // The fragment's source and ack_id are dropped so the caller's values are
                    // used; any other key, including v or event, overwrites the header value.
                    if (kv.Key == "source" || kv.Key == "ack_id") continue;
                    // Each value is re-parsed from its JSON text because a JsonNode that already
                    // has a parent cannot be added to another object.
                    line[kv.Key] = kv.Value == null ? null : JsonNode.Parse(kv.Value.ToJsonString());
                }
            }
            // A null ackId becomes an empty string.
            line["ack_id"] = ackId ?? "";
            return line.ToJsonString();
        }

        /// <summary>断线：交给 OrderMap 标记待对账；之后 NEW_ORDER 由 NeedsReconcile 拒绝。</summary>
        public void OnDisconnect()
        {
            // Only marks the map; pending protections and remembered attempts are kept.
            _map.OnDisconnect();
        }

        /// <summary>STATE 行：positions 每项 = {position_id, order_id, symbol, volume[, price]}，不足 4 项的跳过。资金拿不到，funds_available 恒为 false。</summary>
        public string BuildStateLine(IEnumerable<string[]> positions, long seq, System.DateTime utcNow, string account = null)
        {
            var line = new JsonObject();
            line["v"] = 1;
            line["msg_id"] = Guid.NewGuid().ToString("D");
            line["seq"] = seq;
            line["ts"] = new DateTimeOffset(utcNow.ToUniversalTime()).ToUnixTimeMilliseconds();
            line["source"] = _source;
            line["event"] = "STATE";
            line["target"] = "cTrader";
            // Funds, balance and equity are always reported as unavailable.
            line["funds_available"] = false;
            line["balance"] = null;
            line["equity"] = null;
            line["account"] = account;
            var list = new JsonArray();
            if (positions != null)
            {
                foreach (var p in positions)
                {
                    // Null rows and rows with fewer than four entries are skipped; entries after
                    // index 4 are ignored.
                    if (p == null || p.Length < 4) continue;
                    var item = new JsonObject();
                    item["position_id"] = p[0];
                    item["order_id"] = p[1];
                    item["symbol"] = p[2];
                    // Every value stays a JSON string, including volume and price.
                    item["volume"] = p[3];
                    if (p.Length > 4) item["price"] = p[4];
                    list.Add(item);
                }
            }
            line["positions"] = list;
            return line.ToJsonString();
        }

        // ── 下行事件翻译 ──

        private string HandleCore(string ev, string msgId, string orderId, JsonNode root)
        {
            switch (ev)
            {
                case "NEW_ORDER":
                    // Rejected before any lookup or send while the map still needs reconciling.
                    if (_map.NeedsReconcile)
                        return Ack(msgId, orderId, "REJECTED", "RECONCILE_PENDING", "刚断过线、还没和 cTrader 对完账，先不许开新仓", ev);
                    {
                        // A failed lookup is not checked here; sym is passed on as null, and only
                        // a refusal by NewOrder is reported as SYMBOL_NOT_MAPPED with the lookup
                        // detail.
                        string sym = Lookup(Str(root, "symbol"), out string symErr, out decimal ratio, out var volSpec);
                        // A missing or unparsable volume becomes 0, which ScaleLots raises to the
                        // minimum lot.
                        decimal volume = Dec(root, "volume");
                        decimal lots = ScaleLots(volume, ratio, volSpec, out string volErr);
                        if (volErr != null) return Ack(msgId, orderId, "REJECTED", "VOLUME_TOO_LARGE", volErr, ev);
                        var d = BridgeToFix.NewOrder(_newClOrdId(),
                            sym, Str(root, "action"), Str(root, "order_type"),
                            lots, DecN(root, "price"), _utcNow());
                        if (!d.Ok) return Ack(msgId, orderId, "REJECTED", sym == null ? "SYMBOL_NOT_MAPPED" : d.ErrorCode, sym == null ? symErr : d.ErrorText, ev);

                        // Tag 11 of the built body is the ClOrdID; it is registered with the ratio
                        // so that reports for it map back to this order_id.
                        string clOrdId = d.Body.Get(11);
                        _map.OnOrderSent(clOrdId, orderId, ratio);
                        // 保护价排队：首发只带价格，成交回报到达时再挂反方向保护价（见 LateProtect）。
                        _pendingProtect[orderId] = new PendingProtect { AtasSymbol = Str(root, "symbol"), Volume = volume, Sl = DecN(root, "sl"), Tp = DecN(root, "tp") };
                        // The protective entry is queued before sending, so it remains queued even
                        // when the send fails and a rejection is returned.
                        if (!TrySend("D", d.Body, out var serr)) return Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", serr, ev);
                        // 发送成功不回 ACK，结果以执行回报为准
                        return null;
                    }

                case "CLOSE":
                    // 平仓：要带原开仓 positionId（721），缺 721 就拒绝（不能盲平）。
                    if (!_map.TryGetPosition(orderId, out var closePosId)) return Ack(msgId, orderId, "REJECTED", "UNKNOWN_ORDER", "还不知道这笔单对应 cTrader 的哪个仓位（缺少 721），先对账", ev);
                    {
                        string sym = Lookup(Str(root, "symbol"), out string symErr, out decimal ratio2, out var volSpec2);
                        // The lots come from CloseLotsFor with the requested volume and are then
                        // snapped to the symbol's step; there is no minimum or maximum check as
                        // for NEW_ORDER.
                        decimal closeLots = RoundToStep(_map.CloseLotsFor(orderId, Dec(root, "volume")), volSpec2);
                        // The return value is ignored, so a close goes ahead even when the open
                        // side is unknown, and Close receives whatever value the map left in
                        // openSideC.
                        _map.TryGetOpenSide(orderId, out var openSideC);
                        var d = BridgeToFix.Close(_newClOrdId(), sym, Str(root, "action"), closeLots, closePosId, _utcNow(), openSideC);
                        if (!d.Ok) return Ack(msgId, orderId, "REJECTED", sym == null ? "SYMBOL_NOT_MAPPED" : d.ErrorCode, sym == null ? symErr : d.ErrorText, ev);
                        string closeClOrdId = d.Body.Get(11);
                        _map.OnOrderSent(closeClOrdId, orderId, ratio2);
                        if (!TrySend("D", d.Body, out var serr)) return Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", serr, ev);
                        return null;
                    }

                case "CANCEL":
                    // 撤单：发出成功不回 ACK，实际结果以执行回报为准
                    _map.TryGetTicket(orderId, out var ct); _map.TryGetClOrdId(orderId, out var co);
                    var cxl = BridgeToFix.Cancel(co, ct, _newClOrdId());
                    if (!cxl.Ok) return Ack(msgId, orderId, "REJECTED", cxl.ErrorCode, cxl.ErrorText, ev);
                    // The cancel's own ClOrdID is registered too, so its reports resolve back to the order_id.
                    _map.OnOrderSent(cxl.Body.Get(11), orderId);
                    // Sent as FIX MsgType F, an order cancel request.
                    if (!TrySend("F", cxl.Body, out var cerr)) return Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", cerr, ev);
                    return null;

                case "MODIFY":
                    // A position id is required because the new protective orders are attached to
                    // it.
                    if (!_map.TryGetPosition(orderId, out var modifyPos)) return Ack(msgId, orderId, "REJECTED", "UNKNOWN_ORDER", "保护价必须挂在具体仓位上（还不知道 721），先对账", ev);
                    {
                        var sl = DecN(root, "sl"); var tp = DecN(root, "tp");
                        if (!sl.HasValue && !tp.HasValue) return Ack(msgId, orderId, "REJECTED", "INVALID_STOPS", "这一笔既没有止损价也没有止盈价，没什么可改的", ev);
                        string sym = Lookup(Str(root, "symbol"), out string symErr, out decimal ratio3, out var volSpec3);
                        // 方向必须是这一笔当初真正开仓的方向；不知道就拒绝，绝不猜
                        if (!_map.TryGetOpenSide(orderId, out var side))
                            return Ack(msgId, orderId, "REJECTED", "BAD_FRAME", "还不知道这一仓是哪个方向开的，没法挂/改保护价（等券商的成交回报，或先对账）", ev);
                        // The lots are derived the same way as for CLOSE, from CloseLotsFor and
                        // the symbol's step.
                        decimal lots = RoundToStep(_map.CloseLotsFor(orderId, Dec(root, "volume")), volSpec3);
                        // 改保护价：先撤这一仓还挂着的旧保护腿，再挂新的
                        string protCl = null, protTk = null;
                        // The stop leg is taken first, then the target. Each leg recorded in the
                        // map is cancelled; a refused or unsent cancel is only logged, and the new
                        // legs are placed regardless.
                        foreach (var isTake in new[] { false, true })
                        if (_map.TakeProtectiveLeg(orderId, isTake, out protCl, out protTk)
                            && (!string.IsNullOrEmpty(protCl) || !string.IsNullOrEmpty(protTk)))
                        {
                            // Unlike the CANCEL command, the ClOrdID of this cancel is not
                            // registered in the map.
                            var protCancel = BridgeToFix.Cancel(protCl, protTk, _newClOrdId());
                            if (protCancel.Ok)
                            {
                                if (!TrySend("F", protCancel.Body, out var pcerr))
                                    LogProtect(orderId, $"{(isTake ? "止盈" : "止损")}旧单撤销发送失败（继续挂新单）：{pcerr}");
                            }
                            else LogProtect(orderId, $"{(isTake ? "止盈" : "止损")}旧单撤销被拦（继续挂新单）：{protCancel.ErrorText}");
                        }
                        // The old legs are already cancelled, so a refused or unsent stop is
                        // answered only after the target has still been attempted.
                        string stopAck = null;
                        if (sl.HasValue)
                        {
                            var d = BridgeToFix.NewProtectiveStop(_newClOrdId(), sym, side, lots, sl.Value, modifyPos, _utcNow());
                            if (!d.Ok) stopAck = Ack(msgId, orderId, "REJECTED", sym == null ? "SYMBOL_NOT_MAPPED" : d.ErrorCode, sym == null ? symErr : d.ErrorText, ev);
                            else
                            {
                                string nslId = d.Body.Get(11); _map.OnOrderSent(nslId, orderId, ratio3); _map.NoteProtectiveLeg(orderId, isTp: false, nslId, null);
                                if (!TrySend("D", d.Body, out var serr)) stopAck = Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", serr, ev);
                            }
                        }
                        if (tp.HasValue)
                        {
                            var d = BridgeToFix.NewProtectiveLimit(_newClOrdId(), sym, side, lots, tp.Value, modifyPos, _utcNow());
                            // A target failure returns at once, so its ACK is the one reported
                            // even when the stop also failed.
                            if (!d.Ok) return Ack(msgId, orderId, "REJECTED", sym == null ? "SYMBOL_NOT_MAPPED" : d.ErrorCode, sym == null ? symErr : d.ErrorText, ev);
                            string ntpId = d.Body.Get(11); _map.OnOrderSent(ntpId, orderId, ratio3); _map.NoteProtectiveLeg(orderId, isTp: true, ntpId, null);
                            if (!TrySend("D", d.Body, out var serr)) return Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", serr, ev);
                        }
                        // Null when both legs were sent; the outcome then comes from execution
                        // reports.
                        return stopAck;
                    }

                // Sent as FIX MsgType AN, a request for positions, with the id "sync-" followed by
                // a fresh ClOrdID.
                case "SYNC_REQUEST":
                    // 对账：请求 cTrader 当前全部仓位
                    if (!TrySend("AN", BridgeToFix.RequestAllPositions("sync-" + _newClOrdId()).Body, out var aerr))
                        return Ack(msgId, orderId, "REJECTED", "FIX_SEND_FAILED", aerr, ev);
                    return null;
            }
            // Unknown events produce no ACK.
            return null;
        }

        /// <summary>
        /// Any exception from the channel is caught; the map is put into its disconnected state so
        /// new orders are refused until reconcile, and only the exception type name goes into the
        /// error text.
        /// </summary>
        private bool TrySend(string msgType, FixBody body, out string error)
        {
            // The error is an empty string on success.
            error = "";
            try { _fix.Send(msgType, body); return true; }
            catch (System.Exception ex) { _map.OnDisconnect(); error = $"发给 cTrader 失败（{ex.GetType().Name}），已停止开新仓、等重连对账"; return false; }
        }

        // ── 上行：券商→报价端 ──

        // 读取的 FIX tag（tag 号 → 业务含义），其余直接忽略：
        //   - 11  ClOrdID                 ← 匹配原始 order_id 的关键
        //   - 37  OrderID                 ← cTrader 分配的 orderId
        //   - 721 PositionID              ← positionId（后续平仓/改单用）
        //   - 150 ExecType                 ← 连同 39 决定 ACK 状态
        //   - 39  OrdStatus
        //   - 6   AvgPx                   ← mt_price
        //   - 32  LastQty                 ← mt_volume（÷100）
        //   - 58  Text                    ← 附带文字（拒因）
        //   - 35  MsgType                 ← 业务拒绝（35=j）时改读 379 找原单
        //   - 54  Side

        public string OnExecutionReport(Dictionary<int, string> fields, Action<string> log = null)
        {
            // A tag that is absent leaves its variable null.
            if (fields == null) return null;
            fields.TryGetValue(11, out var clOrdId);
            fields.TryGetValue(37, out var ticket);
            fields.TryGetValue(721, out var posId);
            fields.TryGetValue(150, out var execType);
            fields.TryGetValue(39, out var ordStatus);
            fields.TryGetValue(58, out var text);
            fields.TryGetValue(6, out var avgPx);
            fields.TryGetValue(32, out var fillQty);
            fields.TryGetValue(35, out var msgType);
            fields.TryGetValue(54, out var side);
            string orderId;

            if (FixToAck.IsBusinessReject(msgType))
            {
                // 业务拒绝里对应出问题单的是 379（BusinessRejectRefID）
                fields.TryGetValue(379, out clOrdId);
                // An unknown 379 value gives no order_id, and the report is then logged and
                // dropped without an ACK.
                _map.TryGetOrderIdByClOrd(clOrdId, out orderId);
                if (string.IsNullOrEmpty(orderId))
                {
                    log?.Invoke("[reject] cTrader 业务拒绝(35=j) **认不出对应订单**：379=" + (clOrdId ?? "(空)") + " 58=" + (string.IsNullOrEmpty(text) ? "(无)" : FixToAck.ShortReason(text)) + " —— 这一条不会回 ACK（回了也是一条 ack_id 为空的，会去乱认领中继的待确认队列）；中继侧会按超时重发，请核对映射表/重连状态。");
                    return null;
                }
                var rej = new JsonObject();
                rej["order_id"] = orderId;
                rej["status"] = "REJECTED";
                rej["detail"] = string.IsNullOrEmpty(text) ? "cTrader 拒绝了这一条，但没给原因文本" : FixToAck.ShortReason(text);
                if (!string.IsNullOrEmpty(ticket)) rej["ticket"] = ticket;
                // Here cl_ord_id carries the 379 value, not tag 11.
                rej["cl_ord_id"] = clOrdId;
                return rej.ToJsonString();
            }

            // The map is updated before the status check, so intermediate reports still record the
            // ticket, position id and side.
            _map.OnExecutionReport(clOrdId, ticket, posId, side);
            _map.NoteProtectiveOrderId(clOrdId, ticket);
            var status = FixToAck.AckStatus(execType, ordStatus);
            if (status == null) return null;                          // 中间状态：不推送 ACK

            // An unmatched ClOrdID still produces an ACK, with order_id "", unlike the
            // business-reject path.
            _map.TryGetOrderIdByClOrd(clOrdId, out orderId);

            var ack = new JsonObject();
            ack["order_id"] = orderId ?? "";
            // A non-reject ACK gets the detail "filled" for ExecType F, "canceled" for 4, and
            // "replaced" for any other final type.
            string detail = status == "REJECTED" ? FixToAck.ShortReason(text) : execType == "F" ? "filled" : execType == "4" ? "canceled" : "replaced";
            ack["status"] = status;
            ack["detail"] = detail;
            if (!string.IsNullOrEmpty(ticket)) ack["ticket"] = ticket;
            // Parsed with the invariant culture; a non-numeric tag 6 or 32 throws FormatException
            // out of this method.
            if (!string.IsNullOrEmpty(avgPx)) ack["mt_price"] = double.Parse(avgPx, CultureInfo.InvariantCulture);
            // Example: tag 32 of 150 gives mt_volume 1.5.
            if (!string.IsNullOrEmpty(fillQty)) ack["mt_volume"] = double.Parse(fillQty, CultureInfo.InvariantCulture) / 100d;
            ack["cl_ord_id"] = clOrdId;
            return ack.ToJsonString();
        }

        /// <summary>
        /// ackId is the incoming msg_id, written as ack_id, and detail repeats the error code;
        /// CompleteAck later drops this ack_id and source and uses the caller's values.
        /// </summary>
        private string Ack(string ackId, string orderId, string status, string code, string text, string ev)
        {
            return new JsonObject
            {
                ["status"] = status,
                ["order_id"] = orderId ?? "",
                ["error_code"] = code ?? "",
                ["error_msg"] = text ?? "",
                ["detail"] = code ?? "",
                ["event_src"] = ev ?? "",
                ["ack_id"] = ackId ?? "",
                ["source"] = _source
            }.ToJsonString();
        }

        /// <summary>
        /// A JSON value that is not a string falls back to its JSON text, so the number 5 becomes
        /// "5".
        /// </summary>
        private static string Str(JsonNode n, string key)
        {
            var v = n[key];
            if (v == null) return null;
            try { return v.GetValue<string>(); } catch { return v.ToString(); }
        }

        /// <summary>
        /// A missing or unparsable value becomes 0.
        /// </summary>
        private static decimal Dec(JsonNode n, string key) => DecN(n, key).GetValueOrDefault();

        /// <summary>
        /// A JSON number is read directly; otherwise the text is parsed with NumberStyles.Any under
        /// the invariant culture, so the string "1.25" also works; anything else gives null.
        /// </summary>
        private static decimal? DecN(JsonNode n, string key)
        {
            var v = n[key];
            if (v == null) return null;
            try { return v.GetValue<decimal>(); }
            catch
            {
                return decimal.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : (decimal?)null;
            }
        }
    }
}
