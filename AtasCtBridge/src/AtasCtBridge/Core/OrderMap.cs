using System;
using System.Collections.Generic;

namespace AtasCtBridge.Core
{
    /// <summary>
    /// ATAS 单号 ⇄ cTrader orderId 的映射。
    ///
    /// 跟 AtasMtBridge.Common.Mapping.OrderMap 的语义保持一致，但换成字符串 id（cTrader 用长整数 ID，
    /// 转成字符串好用做字典 key，且方便持久化）。
    ///
    /// 本类不加锁，由调用方保证同一时刻只有一个线程访问。
    /// </summary>
    public sealed class OrderMap
    {
        /// <summary>
        /// Keyed by ATAS order id; a value is written only by OnExecutionReport or OnReconcile, and
        /// OnReconcile drops any key whose position the server did not report.
        /// </summary>
        private readonly Dictionary<string, string> _orderToPosition = new Dictionary<string, string>(StringComparer.Ordinal);  // atasOrderId → cTrader PosMaintRptID
        private readonly Dictionary<string, string> _orderToTicket = new Dictionary<string, string>(StringComparer.Ordinal);    // atasOrderId → cTrader orderId
        /// <summary>
        /// Reverse lookups from an ATAS id to its clOrdId scan this table linearly, and several
        /// clOrdIds may point at one ATAS id.
        /// </summary>
        private readonly Dictionary<string, string> _clOrdToOrder = new Dictionary<string, string>(StringComparer.Ordinal);     // bridge clOrdId → atasOrderId（入账）
        // PRODUCT-HARDENING Slice 3: 部分平仓 — 每笔 ATAS 订单换算成的 FIX 手数。cTrader 断线 → reconnect 后
        // PartialCloseCtrader 不知道"这订单成交了多少"，没有这张表就只能索性平掉全部。
        private readonly Dictionary<string, decimal> _orderToLots = new Dictionary<string, decimal>(StringComparer.Ordinal);    // atasOrderId → CumQty 手数
        /// <summary>
        /// Kept only when the ratio sent was above zero, so a missing entry means no ratio fallback
        /// for CloseLotsFor.
        /// </summary>
        private readonly Dictionary<string, decimal> _orderToRatio = new Dictionary<string, decimal>(StringComparer.Ordinal);   // atasOrderId → 发送时的 volume_ratio（执行报告还没来时的回退）
        /// <summary>
        /// Keyed by position id, not ATAS id; an entry moves to _orderToLots once an execution
        /// report pairs the position id with a known clOrdId.
        /// </summary>
        private readonly Dictionary<string, decimal> _posLotsPending = new Dictionary<string, decimal>(StringComparer.Ordinal); // 执行报告先到、带 PosMaintRptID 时先记在这
        // OpenLeg 把"开仓方向"（cTrader 的 "BUY"/"SELL"）记在这——平仓这侧要靠它把 ATAS 的
        // "平多/平空" 换算成带相反方向的 cTrader 平仓指令；断线重连后 reconcile 会告诉我们这个方向，
        // 否则重连后第一笔平仓单就发不出去。
        private readonly Dictionary<string, string> _orderToSide = new Dictionary<string, string>(StringComparer.Ordinal);     // atasOrderId → cTrader 侧方向 "BUY"/"SELL"
        /// <summary>
        /// Same hand-off as _posLotsPending, but for the open side; TryGetOpenSide also reads it
        /// directly through the position id.
        /// </summary>
        private readonly Dictionary<string, string> _posSidePending = new Dictionary<string, string>(StringComparer.Ordinal);  // 执行报告先到、带 PosMaintRptID 时先记在这

        /// <summary>
        /// 标 "下次拿到服务器的仓位表后必须重排一次"——OnDisconnect 置位，OnReconcile 复位，所以不会反复触发。
        /// </summary>
        public bool NeedsReconcile { get; private set; }

        /// <summary>
        /// SL/TP 到达后，因为它会做两件事（单笔撤另一边 + 订单瞬间消失那边走「平仓」），
        /// 这里集中记一下 ataId → (stop 的 (clOrdId, orderId), tp 的 (clOrdId, orderId))。
        /// 命中后由插件线程用 TakeProtectiveLeg 取出来再发 FIX，因为 OrderMap 必须保持
        /// 无副作用（不能在这里直接发 FIX 出去）。
        /// </summary>
        private sealed class ProtLegs
        {
            public string StopOrderId;
            public string StopClOrdId;
            public string TpOrderId;
            public string TpClOrdId;
        }
        /// <summary>
        /// An entry is removed only once both the stop and the target clOrdIds have been taken, so
        /// a half-taken pair stays.
        /// </summary>
        private readonly Dictionary<string, ProtLegs> _protect = new Dictionary<string, ProtLegs>(StringComparer.Ordinal);

        /// <summary>
        /// A null or empty orderId leaves any earlier orderId in place, because the id can arrive
        /// later through NoteProtectiveOrderId.
        /// </summary>
        public void NoteProtectiveLeg(string ataOrderId, bool isTp, string clOrdId, string orderId)
        {
            if (string.IsNullOrEmpty(ataOrderId)) return;
            ProtLegs leg;
            if (!_protect.TryGetValue(ataOrderId, out leg) || leg == null)
            {
                leg = new ProtLegs();
                _protect[ataOrderId] = leg;
            }
            if (isTp) { leg.TpClOrdId = clOrdId; if (!string.IsNullOrEmpty(orderId)) leg.TpOrderId = orderId; }
            else { leg.StopClOrdId = clOrdId; if (!string.IsNullOrEmpty(orderId)) leg.StopOrderId = orderId; }
        }

        /// <summary>FIX 25 会随着后面的 31/39 状态变化补回 orderId；这里把两边都回填到映射里。</summary>
        public void NoteProtectiveOrderId(string clOrdId, string orderId)
        {
            if (string.IsNullOrEmpty(clOrdId) || string.IsNullOrEmpty(orderId)) return;
            // Scans every pair, so one clOrdId shared by several entries fills in all of them.
            foreach (var kv in _protect)
            {
                var leg = kv.Value;
                if (leg == null) continue;
                if (string.Equals(leg.StopClOrdId, clOrdId, StringComparison.Ordinal)) leg.StopOrderId = orderId;
                if (string.Equals(leg.TpClOrdId, clOrdId, StringComparison.Ordinal)) leg.TpOrderId = orderId;
            }
        }

        /// <summary>
        /// Take-once: the leg's ids are cleared on read, so a second call for the same side returns
        /// false.
        /// </summary>
        public bool TakeProtectiveLeg(string ataOrderId, bool isTp,
                                      out string clOrdId, out string orderId)
        {
            clOrdId = null; orderId = null;
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            ProtLegs leg;
            if (!_protect.TryGetValue(ataOrderId, out leg) || leg == null) return false;
            if (isTp)
            {
                clOrdId = leg.TpClOrdId;
                orderId = leg.TpOrderId;
                leg.TpClOrdId = null;
                leg.TpOrderId = null;
            }
            else
            {
                clOrdId = leg.StopClOrdId;
                orderId = leg.StopOrderId;
                leg.StopClOrdId = null;
                leg.StopOrderId = null;
            }
            // The test uses clOrdIds only; a leg holding just an orderId still counts as gone.
            if (leg.StopClOrdId == null && leg.TpClOrdId == null) _protect.Remove(ataOrderId);
            // Succeeds if either id is present, so callers must accept a null clOrdId or a null
            // orderId.
            return !string.IsNullOrEmpty(clOrdId) || !string.IsNullOrEmpty(orderId);
        }

        public int Count { get { return _orderToPosition.Count; } }

        public void OnOrderSent(string clOrdId, string ataOrderId, decimal volumeRatio = 0m)
        {
            if (string.IsNullOrEmpty(clOrdId) || string.IsNullOrEmpty(ataOrderId)) return;
            _clOrdToOrder[clOrdId] = ataOrderId;
            // 0 只是"这笔是近价触发或 volume_ratio 没发"；存 0 没用，还会占表
            if (volumeRatio > 0m) _orderToRatio[ataOrderId] = volumeRatio;
        }

        /// <summary>
        /// 成交回来的 CumQty（FIX 手数）。OpenLeg 用它换算平仓手数；断线后 reconcile 不会丢这张表。
        /// 注意：FIX 手数不是 ATAS 的交易量——不倍乘，只除——所以存的是"已经换算好的 FIX 手数"，
        /// 平仓时直接拿来用，别再走一遍 LotsPerSharePerRatio。
        /// </summary>
        public void NotePositionLots(string ataOrderId, decimal lots)
        {
            // Zero or negative lots are ignored, so an earlier positive value is never overwritten
            // with zero.
            if (string.IsNullOrEmpty(ataOrderId) || lots <= 0m) return;
            _orderToLots[ataOrderId] = lots;
        }

        /// <summary>
        /// FIX 44/53/1017 只提供 clOrdId，不带 PosMaintRptID——拿到映射后需要再记一次
        /// （OnExecutionReport 才有 positionId 和 clOrdId 一起）。先暂存，等 OnExecutionReport
        /// 把 (clOrdId, positionId) 对上之后再落到 _orderToLots 里。
        /// </summary>
        public void NotePositionLotsByPositionId(string posMaintRptId, decimal lots)
        {
            if (string.IsNullOrEmpty(posMaintRptId) || lots <= 0m) return;
            _posLotsPending[posMaintRptId] = lots;   // FIX 手数的 CumQty（= volume×LotsPerSharePerRatio）
        }

        /// <summary>
        /// 换连接（服务器地址/账号变了）时清空：CumQty 滚按账号计量，换应用后要从新累计。
        /// _orderToPosition / _orderToTicket / _clOrdToOrder 是按单/按仓位的，不清。
        /// </summary>
        public void ClearLotTracking()
        {
            // Only lot and side data is cleared; order, ticket and clOrdId mappings remain across
            // the connection change.
            _orderToLots.Clear();
            _posLotsPending.Clear();
            _orderToSide.Clear();
            _posSidePending.Clear();
        }

        /// <summary>
        /// 平掉某笔开仓对应的 FIX 手数。优先用成交回来的 CumQty（最准：按账号实际比例、2 位、最小手截断
        /// 都算过了）；暂存里还没 execution 报告过来时从发送时的 volume_ratio 回退
        /// （atasVolume × volume_ratio）；都没有就落到 atasVolume
        /// （老行为——至少不会退化）。
        /// </summary>
        public decimal CloseLotsFor(string ataOrderId, decimal atasVolume)
        {
            if (!string.IsNullOrEmpty(ataOrderId))
            {
                decimal cum;
                // Priority order is filled CumQty, then position-keyed pending lots, then ratio.
                // Example: volume 5 with ratio 0.1 and no fill gives 0.5 lots.
                if (_orderToLots.TryGetValue(ataOrderId, out cum) && cum > 0m) return cum;
                string posId;
                if (_orderToPosition.TryGetValue(ataOrderId, out posId) && !string.IsNullOrEmpty(posId)
                    && _posLotsPending.TryGetValue(posId, out cum) && cum > 0m) return cum;
                decimal ratio;
                if (_orderToRatio.TryGetValue(ataOrderId, out ratio) && ratio > 0m) return atasVolume * ratio;
            }
            // A null or unknown id also returns the raw ATAS volume unchanged.
            return atasVolume;   // 没有任何信息：维持老行为，不要让部分平仓反而失效
        }

        /// <summary>收到 cTrader 的 execution report。若带了 clOrdId 就把它落到 atasOrderId 上。</summary>
        public void OnExecutionReport(string clOrdId, string orderId, string posMaintRptId, string side = null)
        {
            if (string.IsNullOrEmpty(clOrdId)) return;
            string atasOrderId;
            // Reports for clOrdIds never sent through OnOrderSent are ignored entirely.
            if (!_clOrdToOrder.TryGetValue(clOrdId, out atasOrderId)) return;
            if (!string.IsNullOrEmpty(orderId))
                _orderToTicket[atasOrderId] = orderId;
            // positionId 有可能要等首个带 35=8 的 execution report；到那时clOrdId 已在上一步入账了。
            if (!string.IsNullOrEmpty(posMaintRptId))
            {
                _orderToPosition[atasOrderId] = posMaintRptId;
                // 上面 NotePositionLotsByPositionId 暂存的（这稍晚到才对上号的）记上
                decimal lots;
                // Pending lots win only when present; the entry is removed so a later report
                // cannot apply it twice.
                if (_posLotsPending.TryGetValue(posMaintRptId, out lots)) { _orderToLots[atasOrderId] = lots; _posLotsPending.Remove(posMaintRptId); }
                string pendingSide;
                if (_posSidePending.TryGetValue(posMaintRptId, out pendingSide)) { _orderToSide[atasOrderId] = pendingSide; _posSidePending.Remove(posMaintRptId); }
            }
            // A side given explicitly counts only while the order has none: later reports for the
            // same order are its close and protective legs, whose side is the opposite.
            if (!string.IsNullOrEmpty(side) && !_orderToSide.ContainsKey(atasOrderId))
                _orderToSide[atasOrderId] = side;
        }

        /// <summary>
        /// 开仓方向（"BUY"/"SELL"，cTrader 侧）。OpenLeg 开仓成功时记一下；
        /// 平仓那侧靠它换算：ATAS 的 "平多/平空" + cTrader 的决断 = 带相反方向的平仓指令。
        /// </summary>
        public void NotePositionSide(string ataOrderId, string side)
        {
            if (string.IsNullOrEmpty(ataOrderId) || string.IsNullOrEmpty(side)) return;
            _orderToSide[ataOrderId] = side;
        }

        /// <summary>
        /// cTrader lock 紧跟 FIX 44/53/1017 后返回 positionId、FIX clOrdId 还没落到映射里；
        /// 对那样的 PosMaintRptIds 先暂存方向，OnExecutionReport 对上 clOrdId 之后再生效——否则
        /// positionId 一旦到齐只会发生一次，之后就一直发不出方向已知的平仓指令。
        /// </summary>
        public void NotePositionSideByPositionId(string posMaintRptId, string side)
        {
            if (string.IsNullOrEmpty(posMaintRptId) || string.IsNullOrEmpty(side)) return;
            _posSidePending[posMaintRptId] = side;
        }

        /// <summary>平仓换算用：拿到开仓时 cTrader 的方向。</summary>
        public bool TryGetOpenSide(string ataOrderId, out string side)
        {
            side = null;
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            if (_orderToSide.TryGetValue(ataOrderId, out side) && !string.IsNullOrEmpty(side)) return true;
            // 有时会发生：方向在 clOrdId 还没上号前就拿到了 positionId
            string posId;
            // Fallback for a side stored by position id before an execution report linked it to
            // this order.
            if (_orderToPosition.TryGetValue(ataOrderId, out posId) && !string.IsNullOrEmpty(posId)
                && _posSidePending.TryGetValue(posId, out side) && !string.IsNullOrEmpty(side)) return true;
            side = null;
            return false;
        }

        public bool TryGetPosition(string ataOrderId, out string posMaintRptId)
        {
            posMaintRptId = null;
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            return _orderToPosition.TryGetValue(ataOrderId, out posMaintRptId) && !string.IsNullOrEmpty(posMaintRptId);
        }

        public bool TryGetTicket(string ataOrderId, out string orderId)
        {
            orderId = null;
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            return _orderToTicket.TryGetValue(ataOrderId, out orderId) && !string.IsNullOrEmpty(orderId);
        }

        /// <summary>反查：bridge 单号对应的 clOrdId。给改/平/撤用。</summary>
        public bool TryGetClOrdId(string ataOrderId, out string clOrdId)
        {
            clOrdId = null;
            if (string.IsNullOrEmpty(ataOrderId)) return false;
            // Linear scan returning the first match; with several clOrdIds for one order, which
            // one comes back follows dictionary enumeration order.
            foreach (var kv in _clOrdToOrder)
            {
                if (string.Equals(kv.Value, ataOrderId, StringComparison.Ordinal))
                {
                    clOrdId = kv.Key;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 由 clOrdId 反查 ATAS 单号。
        /// </summary>
        public bool TryGetOrderIdByClOrd(string clOrdId, out string ataOrderId)
        {
            ataOrderId = null;
            if (string.IsNullOrEmpty(clOrdId)) return false;
            return _clOrdToOrder.TryGetValue(clOrdId, out ataOrderId) && !string.IsNullOrEmpty(ataOrderId);
        }

        /// <summary>
        /// 重连前别清掉映射。登录成功后再拉一次 positions，bridge 单号还在就认。
        /// </summary>
        public void OnDisconnect()
        {
            // 1) 映射本身不清，否则重连完成前凡走到 CloseLeg/ModifyLeg/CancelLeg 的 ATAS 请求会直接说
            //    "bridge 单号不认识"。
            // 2) 标 reconcile —— 拿到新的仓位表前要先重排一次。
            NeedsReconcile = true;
        }

        /// <summary>
        /// 跑完 reconcile 之后覆盖一次：服务器给几条 bridge 单号的新仓位。
        /// 服务器没报/服务器那边已经没这个位置时，第二步把映射里的孤儿清掉，保证bridge 单号
        /// 和 positionId 一一对应。
        /// </summary>
        public void OnReconcile(IEnumerable<KeyValuePair<string, string>> positionsFromServer)
        {
            var seen = new Dictionary<string, string>(StringComparer.Ordinal);
            if (positionsFromServer != null)
            {
                foreach (var kv in positionsFromServer)
                {
                    // Pairs with an empty key or value are dropped and later duplicates overwrite
                    // earlier ones; a null input clears every position mapping.
                    if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(kv.Value)) continue;
                    seen[kv.Key] = kv.Value;
                }
            }

            // 1) 服务器给的映射一律覆盖
            foreach (var kv in seen)
                _orderToPosition[kv.Key] = kv.Value;

            // 2) bridge 比服务器多记了——服务器没有我们那把单 → 整条映射一起掉（孤儿回收）
            var toDrop = new List<string>();
            // Collected first because a Dictionary cannot be modified while it is being
            // enumerated.
            // An order whose position the server still reports keeps its link.
            foreach (var kv in _orderToPosition)
                if (!seen.ContainsKey(kv.Key) && !seen.ContainsValue(kv.Value)) toDrop.Add(kv.Key);

            foreach (var key in toDrop)
            {
                // Tickets, clOrdIds and protective legs survive here; only Forget removes those.
                _orderToPosition.Remove(key);
                _orderToLots.Remove(key);
                _orderToRatio.Remove(key);
                _orderToSide.Remove(key);
            }

            // 3) NeedsReconcile 复位，下次断连再被触发
            NeedsReconcile = false;
        }

        /// <summary>
        /// Leaves pending position-keyed entries and protective legs untouched.
        /// </summary>
        public void Forget(string ataOrderId)
        {
            if (string.IsNullOrEmpty(ataOrderId)) return;
            _orderToPosition.Remove(ataOrderId);
            _orderToTicket.Remove(ataOrderId);
            _orderToLots.Remove(ataOrderId);
            _orderToRatio.Remove(ataOrderId);
            _orderToSide.Remove(ataOrderId);
            // clOrdId 那一边也干净掉
            var dropped = new List<string>();
            foreach (var kv in _clOrdToOrder)
                if (string.Equals(kv.Value, ataOrderId, StringComparison.Ordinal))
                    dropped.Add(kv.Key);
            foreach (var key in dropped) _clOrdToOrder.Remove(key);
        }
    }
}
