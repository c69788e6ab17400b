using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;

namespace AtasBridgeRelay
{
    public sealed class RelayStatus
    {
        public bool Running;
        public string UpstreamEndpoint;
        public string DownstreamEndpoint;
        public string HttpEndpoint;
        public string FileEndpoint;
        public bool FileEaAlive;
        public bool TargetTradeBlocked;
        public string TargetTradeBlockedReason;
        /// <summary>
        /// These counts are of unique live endpoints, so they can be less than the number of
        /// entries in Senders or Targets.
        /// </summary>
        public int SenderCount;          // unique live senders
        public int DownstreamCount;      // unique live downstream endpoints
        public long HistoryCount;
        public long GlobalSeq;
        public List<string> Senders = new List<string>();
        public List<string> Targets = new List<string>();
    }

    // One registered downstream endpoint.
    public sealed class RelayTargetInfo
    {
        public string Key;
        public string Name;
        public string Channel;
        public bool Online;
        public bool AcceptOrders;
    }

#if RELAY_SERVICE_COPIES // second copies of TradeEvent, MtPosition, StateSnapshot; the build uses Relay.cs's
    public sealed class TradeEvent
    {
        public bool FromEa;
        public string Event;
        public string OrderId;
        public string MsgId;
        public string AckId;
        public string Action;
        public string OrderType;
        public string Symbol;
        /// <summary>
        /// Volume, price and the other numeric-looking fields are kept as strings as received, not
        /// parsed.
        /// </summary>
        public string Volume;
        public string Price;
        public string Source;
        public string Target;
        public string Status;
        public string Code;
        public string Detail;

        public string ErrorMsg;
        public string Ticket;
        /// <summary>
        /// The Mt fields carry values reported back by the terminal, alongside the values that were
        /// requested.
        /// </summary>
        public string MtSymbol;
        public string MtVolume;
        public string MtPrice;
        public string LatencyMs;

        public DateTime AtUtc = DateTime.UtcNow;
    }

    public sealed class MtPosition
    {
        public string OrderId;
        public string Ticket;
        public string MtSymbol;
        public string Action;       // BUY/SELL
        public string Volume;
        public string Price;
        public string OpenPrice;
        public string Sl;
        public string Tp;
        public string Profit;
        public string Swap;
        /// <summary>
        /// True marks an order that has not yet become a position.
        /// </summary>
        public bool Pending;
    }

    public sealed class StateSnapshot
    {
        public string Source;
        public string Target;
        public long Login;
        public int PositionsTotal;
        public int OrdersTotal;
        public double Balance;
        public double Equity;
        public double MarginFree;
        public double Profit;
        public bool DryRun;
        public DateTime AtUtc = DateTime.UtcNow;
        public List<MtPosition> Positions = new List<MtPosition>();
        public List<MtPosition> Orders = new List<MtPosition>();

        /// <summary>
        /// Positions and pending orders are counted together; it uses the lists, not PositionsTotal
        /// or OrdersTotal, so the figures can differ.
        /// </summary>
        public int TrackedCount { get { return Positions.Count + Orders.Count; } }

        /// <summary>
        /// Defaults to true, so a snapshot that never sets it reads as having funds.
        /// </summary>
        public bool FundsAvailable = true;

        public string Server;
        public string Company;
        public string Currency;
        /// <summary>
        /// MarginLevel is a string while the other money fields are doubles, so it is passed
        /// through as received.
        /// </summary>
        public string MarginLevel;
    }
#endif
}
