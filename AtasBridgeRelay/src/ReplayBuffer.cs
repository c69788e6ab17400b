/*
 * Defines two plain data holders: one relayed message with its global and per-source sequence
 * numbers, and one connected sender with its socket, counters and timestamps.
 */
using System;

namespace AtasBridgeRelay
{
    sealed class BufferedMessage
    {
        public long GlobalSeq;
        public long SourceSeq;
        public string Source;
        public string Event;
        public string MsgId;
        public string OrderId;
        public string Raw;
        public DateTime ReceivedUtc = DateTime.UtcNow;
    }

    sealed class SenderSession
    {
        public string Source;
        public LineSocket Socket;
        public long LastSeq;
        public long MessageCount;
        public DateTime ConnectedUtc = DateTime.UtcNow;
        public DateTime LastSeenUtc = DateTime.UtcNow;
    }
}
