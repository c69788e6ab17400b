using System.Text;
using System.Text.Json;
using App;
using AtasBridgeRelay;
using Messages = Resources.Messages;

namespace Licensing;

/// <summary>
/// Reconciliation: remembers the orders the relay forwarded and the terminals confirmed (with
/// their tickets), and compares them with each terminal's STATE snapshot: confirmed orders the
/// terminal no longer holds are missing, bridge orders it holds that nobody sent are unknown
/// (except those found by the first snapshot, which are adopted), and positions without an
/// order id are someone else's.
/// </summary>
internal static class PositionTracker
{
    // Relay and EA protocol values (Relay.cs, BridgeProtocol.cs), not display texts.
    private const string NewOrderEvent = "NEW_ORDER";
    private const string CloseEvent = "CLOSE";
    private const string AckEvent = "ACK";
    private const string SentStatus = "SENT";
    private const string OkStatus = "OK";

    /// <summary>One forwarded order.</summary>
    public sealed class Entry
    {
        public string OrderId { get; set; }
        public string MsgId { get; set; }
        public string Target { get; set; }
        public string Ticket { get; set; }
        public bool Confirmed { get; set; }
    }

    private static readonly object Gate = new object();
    private static List<Entry> _entries;
    private static readonly Dictionary<string, PositionSyncStatus> _byTarget = new Dictionary<string, PositionSyncStatus>(StringComparer.Ordinal);

    /// <summary>When true, the forwarded orders are kept in a file so they survive a restart.</summary>
    public static bool PersistEnabled { get; set; } = true;

    private static string FilePath() => BridgeEnvironment.CombinePaths(BridgeEnvironment.GetDataDir(), Messages.PositionTrackerFileName());

    private static List<Entry> Entries()
    {
        if (_entries != null) return _entries;
        _entries = new List<Entry>();
        try
        {
            if (PersistEnabled && File.Exists(FilePath()))
                _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath())) ?? _entries;
        }
        catch { }
        return _entries;
    }

    private static void Save()
    {
        if (!PersistEnabled) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath()));
            File.WriteAllText(FilePath(), JsonSerializer.Serialize(_entries), new UTF8Encoding(false));
        }
        catch { }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _entries = new List<Entry>();
            _byTarget.Clear();
            Save();
        }
    }

    /// <summary>Follows a forwarded NEW_ORDER through the terminal's ACK; a forwarded CLOSE ends it.</summary>
    public static void ForwardTradeEvent(TradeEvent evt)
    {
        if (evt == null) return;
        lock (Gate)
        {
            List<Entry> entries = Entries();
            if (!evt.FromEa && evt.Status == SentStatus && evt.Event == NewOrderEvent && !string.IsNullOrEmpty(evt.OrderId))
            {
                entries.RemoveAll(e => e.OrderId == evt.OrderId);
                entries.Add(new Entry { OrderId = evt.OrderId, MsgId = evt.MsgId });
            }
            else if (!evt.FromEa && evt.Status == SentStatus && evt.Event == CloseEvent)
            {
                entries.RemoveAll(e => e.OrderId == evt.OrderId);
            }
            else if (evt.FromEa && evt.Event == AckEvent)
            {
                Entry entry = entries.FirstOrDefault(e => (!string.IsNullOrEmpty(evt.AckId) && e.MsgId == evt.AckId) || (!string.IsNullOrEmpty(evt.OrderId) && e.OrderId == evt.OrderId));
                if (entry == null) return;
                if (!string.Equals(evt.Status, OkStatus, StringComparison.OrdinalIgnoreCase)) entries.Remove(entry);
                else
                {
                    entry.Confirmed = true;
                    entry.Ticket = evt.Ticket;
                    entry.Target = evt.Target;
                }
            }
            else return;
            Save();
        }
    }

    /// <summary>Compares one terminal's snapshot with the orders confirmed by that terminal.</summary>
    public static void ApplySnapshot(StateSnapshot snapshot)
    {
        if (snapshot == null) return;
        string target = snapshot.Target ?? "";
        lock (Gate)
        {
            List<Entry> entries = Entries();
            bool first = !_byTarget.ContainsKey(target);
            var status = new PositionSyncStatus
            {
                HasSnapshot = true,
                SnapshotAtUtc = snapshot.AtUtc,
                TargetName = target,
                MtPositions = snapshot.Positions.Count,
                MtOrders = snapshot.Orders.Count,
                AccountPositionsTotal = snapshot.PositionsTotal,
                AccountOrdersTotal = snapshot.OrdersTotal,
                DryRun = snapshot.DryRun
            };
            List<MtPosition> held = snapshot.Positions.Concat(snapshot.Orders).ToList();
            List<Entry> tracked = entries.Where(e => e.Confirmed && (e.Target ?? "") == target).ToList();
            foreach (Entry e in tracked)
            {
                bool found = held.Any(p => p.OrderId == e.OrderId || (!string.IsNullOrEmpty(e.Ticket) && p.Ticket == e.Ticket));
                if (found) status.TrackedInMt++;
                else status.MissingInMt.Add(e.OrderId);
            }
            foreach (MtPosition p in held)
            {
                if (string.IsNullOrEmpty(p.OrderId))
                {
                    if (!p.Pending) status.OtherPositions++;
                    continue;
                }
                if (tracked.Any(e => e.OrderId == p.OrderId || (!string.IsNullOrEmpty(e.Ticket) && e.Ticket == p.Ticket))) continue;
                if (first)
                {
                    var adopted = new Entry { OrderId = p.OrderId, Ticket = p.Ticket, Target = target, Confirmed = true };
                    entries.Add(adopted);
                    tracked.Add(adopted);
                    status.TrackedInMt++;
                    status.AdoptedAtStartup.Add(p.OrderId);
                }
                else status.UnknownInMt.Add(p.OrderId);
            }
            status.ExpectedOpen = tracked.Count;
            _byTarget[target] = status;
            if (first && status.AdoptedAtStartup.Count > 0) Save();
        }
    }

    /// <summary>The newest comparison; one without a snapshot when there is none yet.</summary>
    public static PositionSyncStatus GetLatest()
    {
        lock (Gate) return _byTarget.Values.OrderByDescending(s => s.SnapshotAtUtc).FirstOrDefault() ?? new PositionSyncStatus();
    }

    public static List<KeyValuePair<string, PositionSyncStatus>> GetAllByTarget()
    {
        lock (Gate) return _byTarget.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>One summary line per terminal.</summary>
    public static string GetAllSummaries()
    {
        lock (Gate) return string.Join(Environment.NewLine, _byTarget.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value.BuildSummary()));
    }

    /// <summary>Counts for the diagnostics line: forwarded, confirmed, terminals compared.</summary>
    public static string BuildStatusReport()
    {
        lock (Gate)
        {
            List<Entry> entries = Entries();
            return string.Join(Messages.IA(), entries.Count, entries.Count(e => e.Confirmed), _byTarget.Count);
        }
    }
}
