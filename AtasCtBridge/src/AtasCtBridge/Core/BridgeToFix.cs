using System;
using System.Globalization;

namespace AtasCtBridge.Core
{
    /// <summary>BridgeToFix 拼出来的一条报文体；Ok=false 时 Body 为 null，ErrorCode/ErrorText 说明为什么不发。</summary>
    public sealed class FixRequest
    {
        /// <summary>
        /// Every result built by Fail leaves this false and Body null, so callers must test Ok
        /// before touching Body.
        /// </summary>
        public bool Ok;
        public FixBody Body;
        public string ErrorCode;
        public string ErrorText;

        internal static FixRequest Of(FixBody body) { return new FixRequest { Ok = true, Body = body }; }
        internal static FixRequest Fail(string code, string text) { return new FixRequest { ErrorCode = code, ErrorText = text }; }
    }

    /// <summary>
    /// 桥 → cTrader FIX：把下行指令拼成报文体（头尾由 FixFraming 加）。
    /// 品种是 cTrader 的数字 symbolId（55）；手数按百分之一手写进 38（1.5 手 = 150）；
    /// 方向是 FIX 的 "1"/"2"（54）。只拼报文，不碰网络。
    /// </summary>
    public static class BridgeToFix
    {
        /// <summary>35=x：整张符号表（559=0，不带 55 = 全部品种）。</summary>
        public static FixRequest RequestSecurityList(string reqId)
        {
            // A null reqId is not refused: FixBody.Add sends it as an empty value.
            return FixRequest.Of(new FixBody()
                .Add(FixTag.SecurityReqID, reqId)
                .Add(FixTag.SecurityListRequestType, 0));
        }

        /// <summary>35=AN：全账户持仓，每个仓位回一条 35=AP。</summary>
        public static FixRequest RequestAllPositions(string reqId)
        {
            return FixRequest.Of(new FixBody().Add(FixTag.PosReqID, reqId));
        }

        /// <summary>35=D 开仓/挂单：action 为 BUY/SELL，orderType 为 MARKET/LIMIT/STOP；LIMIT 带 44，STOP 带 99。</summary>
        public static FixRequest NewOrder(string clOrdId, string symbolId, string action, string orderType,
                                          decimal lots, decimal? price, DateTime utc)
        {
            if (string.IsNullOrEmpty(symbolId)) return NoSymbol();
            // Side and order type match case-insensitively, so "buy" works. Anything else, null
            // included, is refused before any body is built.
            string side = string.Equals(action, BridgeAction.Buy, StringComparison.OrdinalIgnoreCase) ? FixEnum.SideBuy
                        : string.Equals(action, BridgeAction.Sell, StringComparison.OrdinalIgnoreCase) ? FixEnum.SideSell
                        : null;
            if (side == null) return FixRequest.Fail("BAD_FRAME", "方向不认识：" + (action ?? "(空)") + "（只认 BUY/SELL）");
            string ordType = string.Equals(orderType, BridgeOrderType.Market, StringComparison.OrdinalIgnoreCase) ? FixEnum.OrdTypeMarket
                           : string.Equals(orderType, BridgeOrderType.Limit, StringComparison.OrdinalIgnoreCase) ? FixEnum.OrdTypeLimit
                           : string.Equals(orderType, BridgeOrderType.Stop, StringComparison.OrdinalIgnoreCase) ? FixEnum.OrdTypeStop
                           : null;
            if (ordType == null) return FixRequest.Fail("BAD_FRAME", "单型不认识：" + (orderType ?? "(空)") + "（只认 MARKET/LIMIT/STOP）");
            // This check runs before Order so that price.Value below is read only when a price is
            // present. A market order ignores any price it is given.
            if (ordType != FixEnum.OrdTypeMarket && !price.HasValue) return FixRequest.Fail("BAD_FRAME", "限价单/停损单没有带价格");
            var body = Order(clOrdId, symbolId, side, ordType, lots, utc);
            if (body == null) return NoLots(lots);
            if (ordType == FixEnum.OrdTypeLimit) body.Add(FixTag.Price, Px(price.Value));
            if (ordType == FixEnum.OrdTypeStop) body.Add(FixTag.StopPx, Px(price.Value));
            // Only resting orders get GTC; a market order goes out without a time-in-force field.
            if (ordType != FixEnum.OrdTypeMarket) body.Add(FixTag.TimeInForce, FixEnum.TimeInForceGtc);
            return FixRequest.Of(body);
        }

        /// <summary>35=D 平仓：市价、开仓方向的反方向、721 指定要平的仓位。action 不参与（方向只认开仓方向）。</summary>
        public static FixRequest Close(string clOrdId, string symbolId, string action, decimal lots,
                                       string positionId, DateTime utc, string openSide)
        {
            if (string.IsNullOrEmpty(symbolId)) return NoSymbol();
            // The side comes only from openSide, which must equal the FIX buy or sell value
            // exactly. action is ignored, and an unknown side is refused rather than guessed.
            string side = Opposite(openSide);
            if (side == null) return NoSide();
            var body = Order(clOrdId, symbolId, side, FixEnum.OrdTypeMarket, lots, utc);
            if (body == null) return NoLots(lots);
            // A null positionId still adds the tag, with an empty value, because FixBody.Add
            // stores null as empty.
            return FixRequest.Of(body.Add(FixTag.PosMaintRptID, positionId));
        }

        /// <summary>35=F 撤单：原 ClOrdID（41）和 cTrader orderId（37）有一个就够，都有就都带。</summary>
        public static FixRequest Cancel(string origClOrdId, string orderId, string newClOrdId)
        {
            if (string.IsNullOrEmpty(origClOrdId) && string.IsNullOrEmpty(orderId))
                return FixRequest.Fail("UNKNOWN_ORDER", "既不知道原 ClOrdID，也不知道 cTrader 的 orderId，没法撤单");
            var body = new FixBody();
            // The known ids go out first (41, then 37), followed by the new 11; an id that is
            // missing is simply left out.
            if (!string.IsNullOrEmpty(origClOrdId)) body.Add(FixTag.OrigClOrdID, origClOrdId);
            if (!string.IsNullOrEmpty(orderId)) body.Add(FixTag.OrderID, orderId);
            return FixRequest.Of(body.Add(FixTag.ClOrdID, newClOrdId));
        }

        /// <summary>止损腿：开仓反方向的停损单（40=3，99），挂在 721 这个仓位上。</summary>
        public static FixRequest NewProtectiveStop(string clOrdId, string symbolId, string openSide, decimal lots,
                                                   decimal px, string positionId, DateTime utc)
        {
            return Protective(clOrdId, symbolId, openSide, lots, FixEnum.OrdTypeStop, FixTag.StopPx, px, positionId, utc);
        }

        /// <summary>止盈腿：开仓反方向的限价单（40=2，44），挂在 721 这个仓位上。</summary>
        public static FixRequest NewProtectiveLimit(string clOrdId, string symbolId, string openSide, decimal lots,
                                                    decimal px, string positionId, DateTime utc)
        {
            return Protective(clOrdId, symbolId, openSide, lots, FixEnum.OrdTypeLimit, FixTag.Price, px, positionId, utc);
        }

        static FixRequest Protective(string clOrdId, string symbolId, string openSide, decimal lots,
                                     string ordType, int pxTag, decimal px, string positionId, DateTime utc)
        {
            if (string.IsNullOrEmpty(symbolId)) return NoSymbol();
            string side = Opposite(openSide);
            if (side == null) return NoSide();
            var body = Order(clOrdId, symbolId, side, ordType, lots, utc);
            if (body == null) return NoLots(lots);
            // The price goes under the tag the caller chose (stop or limit). Every protective leg
            // is GTC and tied to the position.
            return FixRequest.Of(body.Add(pxTag, Px(px))
                .Add(FixTag.TimeInForce, FixEnum.TimeInForceGtc)
                .Add(FixTag.PosMaintRptID, positionId));
        }

        /// <summary>35=D 的公共部分；手数换算成百分之一手后不足 1 时返回 null。</summary>
        static FixBody Order(string clOrdId, string symbolId, string side, string ordType, decimal lots, DateTime utc)
        {
            // Lots are converted to hundredths, rounding half away from zero: 1.234 gives 123,
            // 0.005 gives 1, and 0.004 gives 0. Zero or below, including any negative lots, is
            // refused.
            decimal hundredths = Math.Round(lots * 100m, 0, MidpointRounding.AwayFromZero);
            if (hundredths <= 0m) return null;
            // utc is formatted as given, with no conversion, so a local DateTime would be sent as
            // if it were UTC.
            return new FixBody()
                .Add(FixTag.ClOrdID, clOrdId)
                .Add(FixTag.Symbol, symbolId)
                .Add(FixTag.Side, side)
                .Add(FixTag.OrderQty, hundredths.ToString("0", CultureInfo.InvariantCulture))
                .Add(FixTag.OrdType, ordType)
                .Add(FixTag.TransactTime, utc.ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture));
        }

        static string Opposite(string openSide)
        {
            return openSide == FixEnum.SideBuy ? FixEnum.SideSell : openSide == FixEnum.SideSell ? FixEnum.SideBuy : null;
        }

        /// <summary>
        /// Invariant culture always uses a dot as the separator. decimal keeps its scale, so
        /// 1.2300m is sent as 1.2300.
        /// </summary>
        static string Px(decimal px) { return px.ToString(CultureInfo.InvariantCulture); }

        static FixRequest NoSymbol()
        {
            return FixRequest.Fail("SYMBOL_NOT_MAPPED", "没有 cTrader 的品种 id（symbolId），不发单");
        }

        static FixRequest NoSide()
        {
            return FixRequest.Fail("BAD_FRAME", "还不知道这一仓是哪个方向开的，不猜方向（等成交回报或先对账）");
        }

        static FixRequest NoLots(decimal lots)
        {
            // Up to four decimals are shown, so 0.004 prints as 0.004 and 0.00001 as 0.
            return FixRequest.Fail("BAD_FRAME", "手数 " + lots.ToString("0.####", CultureInfo.InvariantCulture) + " 不到 0.01 手，不发单");
        }
    }
}
