/*
 * Shared vocabulary of the bridge protocol: string event names, acknowledgement statuses, actions
 * and order types, plus enums for price modes, SL/TP modes, unknown-order handling and volume
 * rounding.
 */
using System.Text.Json;

namespace AtasMtBridge
{
    public static class BridgeEvent
    {
        public const string NewOrder = "NEW_ORDER";
        public const string Modify = "MODIFY";
        public const string Close = "CLOSE";
        public const string Cancel = "CANCEL";
        public const string Hello = "HELLO";
        public const string HelloAck = "HELLO_ACK";
        public const string Ping = "PING";
        public const string Pong = "PONG";
        public const string Ack = "ACK";
        public const string SyncRequest = "SYNC_REQUEST";
        public const string State = "STATE";
        public const string Error = "ERROR";
    }

    public static class BridgeAckStatus
    {
        public const string Ok = "OK";
        public const string Rejected = "REJECTED";
        public const string Error = "ERROR";
        public const string Ignored = "IGNORED";
        public const string License = "LICENSE";
    }

    /// <summary>
    /// Holds the same strings as AtasCtBridge.Core.BridgeAction, and the order types below match
    /// Core.BridgeOrderType.
    /// </summary>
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

    public enum PriceMode
    {
        Absolute,
        Offset,
        None,
        Distance
    }

    public enum SlTpMode
    {
        Absolute,
        Distance
    }

    public enum UnknownOrderPolicy
    {
        Reject,
        Adopt,
        CloseAllBySymbol
    }

    /// <summary>
    /// Members have no explicit values, so they number 0, 1 and 2 by position. SymbolResolver
    /// stores them as int in VolumeSpec.Round, so reordering them changes what stored values mean.
    /// </summary>
    public enum VolumeRound
    {
        Nearest,
        Down,
        Up
    }
}
