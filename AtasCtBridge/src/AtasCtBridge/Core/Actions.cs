/*
 * String codes for order direction and order type as they come from the ATAS side. The values
 * equal those of the same-named classes in AtasMtBridge.
 */
namespace AtasCtBridge.Core
{
    /// <summary>ATAS 侧传下来的方向。cTrader 是另一套词，SymbolResolver 不沾这些。</summary>
    public static class BridgeAction
    {
        public const string Buy = "BUY";
        public const string Sell = "SELL";
    }

    public static class BridgeOrderType
    {
        public const string Market = "MARKET";
        public const string Limit = "LIMIT";
        public const string Stop = "STOP";
        public const string StopLimit = "STOPLIMIT";
    }
}
