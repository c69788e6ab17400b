/*
 * Relays newline-delimited JSON trading frames from upstream TCP senders to downstream executors
 * and carries their replies back. Run binds the upstream listener, starts the optional downstream
 * hub, HTTP listener and file spool, then gives every accepted sender its own SenderLoop thread.
 * SenderLoop learns each sender's source, answers HELLO and PING, passes NEW_ORDER through the
 * upstream gate, buffers frames for HTTP pollers, records msg_id-to-source routes and fans the
 * line out. OnDownstreamLine handles whatever comes back from any channel: it records trade
 * permission from STATE, then sends each reply to the sender that owns its ack_id, or to every
 * sender. Sender map, routes, history, accept switches and drop counters are shared across threads
 * under one lock; TickAcceptOrdersReload re-reads the switch file by mtime only when it is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AtasBridgeRelay
{
    /// <summary>
    /// ATAS  ->  relay  ->  downstream (MT4 EA).
    ///
    /// The downstream hop is selectable:
    ///   TCP  (default) : the EA dials IN to the relay  (EA InpRole=accept).
    ///                    One EA per chart instance - same model as the ATAS side.
    ///   HTTP (opt-in)  : the EA polls the relay        (EA InpRole=http).
    ///                    Needed for MT4's strategy-tester, which allows
    ///                    WebRequest but NOT socket connects.
    ///   File (opt-in)  : NDJSON through a spool directory, no socket needed.
    ///
    /// The upstream hop is always the same: a TCP line server accepting the
    /// AtasMtBridge sender. Each frame carries `source`; the relay learns it,
    /// attributes every message to that source, and routes each downstream
    /// [ACK] back to the sender that issued the order (msg_id map).
    ///
    /// Per-target accept-order switches (mt / ctrader / file / http, default all
    /// true) decide whether a NEW_ORDER reaches that target. MODIFY / CLOSE /
    /// CANCEL always reach every target. The switches live in a file that is
    /// hot-reloaded when its mtime changes.
    /// </summary>
    public sealed class Relay
    {
        /// <summary>
        /// These strings are keys of the accept-switch dictionary and of RelayTargetInfo.Key. The
        /// dictionary matches them case-insensitively, but TargetDisplayName and ModePreset match
        /// them exactly.
        /// </summary>
        public const string TargetFile = "file";
        public const string TargetHttp = "http";
        /// <summary>cTrader broker adapter downstream (中继架构 — MT4/MT5/cTrader EA 同协议)</summary>
        public const string TargetTcpCt = "ctrader";
        /// <summary>MT4/MT5 EA downstream (the default when a broker is not recognised)</summary>
        public const string TargetTcpMt = "mt";
        /// <summary>
        /// The only two mode names ModePreset recognises and TargetMode reports. Any other string
        /// makes ApplyTargetMode a no-op.
        /// </summary>
        public const string ModeMtOnly = "mt-only";
        public const string ModeCtOnly = "ctrader-only";

        /// <summary>
        /// Construction only stores the config. No socket, thread or file is touched until Run.
        /// </summary>
        public Relay(RelayConfig cfg) { _cfg = cfg; }

        /// <summary>
        /// Reads the volatile _running flag. Run sets it only after the config validates; Stop and
        /// every startup failure clear it.
        /// </summary>
        public bool IsRunning { get { return _running; } }
        /// <summary>
        /// Run, GetStatus, TargetInfos and the HTTP handler read listen/downstream/http/file
        /// settings from this object. It is read, never replaced.
        /// </summary>
        private readonly RelayConfig _cfg;
        // ---------------------------------------------------------------- public control
        internal const long DropLogIntervalMs = 10000;
        /// <summary>
        /// Drop-burst state, guarded by _gate. _dropCount of zero means no burst is in progress.
        /// SenderLoop clears the count and the sample once a sender identifies itself, and logs a
        /// summary of the burst at that point.
        /// </summary>
        private long _dropCount, _dropFirstTick, _dropLastLoggedTick;
        private string _dropSample;

        /// <summary>
        /// Rate-limit the "no sender is connected, event dropped" warning. It is
        /// reachable once per downstream update (~1/sec), so a sender that stays
        /// off produced ~86k identical lines/day and buried the one line that
        /// mattered (the disconnect). First drop of a burst logs immediately
        /// (count==1); later ones log at most every 10 s and report what piled up.
        /// Events are still counted, and the "sender back online" line summarises
        /// the burst. Time-based rather than count-modulo, so it cannot miss a
        /// boundary when the sender reconnects mid-burst.
        /// </summary>
        public static bool ShouldLogDrop(long nowTick, long lastLoggedTick, long count)
        {
            // The first drop of a burst is always logged.
            if (count <= 1) { return true; }
            // Zero means nothing in the current burst has been logged yet. NoteUndeliverable
            // resets it to zero when a burst starts.
            if (lastLoggedTick == 0) { return true; }
            // Example: first drop logged at tick 1000. A drop at 5000 stays silent (4000 < 10000).
            // A drop at 11000 logs (10000 >= 10000) and becomes the new reference tick.
            return nowTick - lastLoggedTick >= DropLogIntervalMs;
        }

        /// <summary>
        /// Decide whether a downstream session looks half-open: nothing has come
        /// back for <paramref name="stallMs"/> since <paramref name="lastSentTick"/>.
        /// A session that never sent anything (tick 0) is never judged stalled.
        /// A dead TCP peer leaves the socket "connected" indefinitely, and a false
        /// positive costs little (a live EA reconnects and re-handshakes).
        /// </summary>
        public static bool ShouldDropStalledDownstream(long nowTick, long lastSentTick, long stallMs)
        {
            // Tick zero stands for "nothing sent yet", so a brand-new session can never be judged
            // stalled.
            if (lastSentTick == 0) { return false; }
            // Example with stallMs 30000 and last send at tick 50000: at 79999 the session is
            // kept; at 80000 it counts as stalled.
            return nowTick - lastSentTick >= stallMs;
        }

        /// <summary>
        /// A downstream line arrived but no sender is connected to receive it.
        /// Without this a disconnected sender and a silent downstream looked
        /// identical in the log.
        /// </summary>
        private void NoteUndeliverable(string targetName, string ev)
        {
            // Everything runs inside try, so a logging or formatting failure cannot propagate into
            // the downstream reader that called this.
            try
            {
                long now = Environment.TickCount64;
                long n, first;
                bool shouldLog;
                lock (_gate)
                {
                    // Starting a new burst: record when it began and clear the last-logged tick,
                    // so the first line of this burst prints at once.
                    if (_dropCount == 0) { _dropFirstTick = now; _dropLastLoggedTick = 0; }
                    _dropCount++;
                    _dropSample = ev;
                    n = _dropCount;
                    first = _dropFirstTick;
                    // The decision and the stamp update happen under the same lock. Two threads
                    // dropping at the same moment therefore cannot both log one window.
                    shouldLog = ShouldLogDrop(now, _dropLastLoggedTick, n);
                    if (shouldLog) { _dropLastLoggedTick = now; }
                }
                // Counting still happened above, so a suppressed drop is not lost from the later
                // summary.
                if (!shouldLog) { return; }
                // Whole seconds since the burst's first drop, by integer division. For example,
                // 23500 ms becomes 23.
                long stretch = (now - first) / 1000;
                // The accumulated-count suffix is appended only when more than one event has been
                // dropped in this burst.
                Log.Warn("[" + targetName + "] 没有发送端在线，事件被丢弃：" + ev
                    + (n > 1 ? $"（已累计丢弃 {n} 条，跨度约 {stretch} 秒；同样的告警最多每 {DropLogIntervalMs / 1000} 秒一条，发送端上线时会再小结一次）" : ""));
            }
            catch { /* logging must never fault the relay */ }
        }

        /// <summary>
        /// One seq shared by every frame the relay originates itself (HELLO_ACK,
        /// PONG, license ACK upstream and SYNC_REQUEST downstream), so a seq seen
        /// anywhere can be traced back to the relay.
        /// </summary>
        private long NextReplySeq()
        {
            // Interlocked keeps values unique across sender threads and downstream callbacks. The
            // field starts at zero, so the first reply carries seq 1.
            return System.Threading.Interlocked.Increment(ref _replySeq);
        }
        /// <summary>
        /// Incremented once per buffered upstream frame. /poll returns history entries whose
        /// GlobalSeq is greater than the client's since value.
        /// </summary>
        private long _globalSeq;
        /// <summary>
        /// Counter behind NextReplySeq. It is separate from _globalSeq, so relay-originated frames
        /// never consume history numbers.
        /// </summary>
        private long _replySeq;
        /// <summary>
        /// Mirrors the trade-blocked flag of the most recent parsed STATE from any target. Each
        /// STATE overwrites it, whichever target sent it.
        /// </summary>
        private bool _targetTradeBlocked;

        /// <summary>
        /// One lock protects the sender map, route map and order list, history, accept switches,
        /// drop counters and reload stamps.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Only identified sessions are entered here, keyed by their source string. A connection
        /// that has not yet sent a source field is not in the map, so it receives no replies.
        /// </summary>
        private readonly Dictionary<string, SenderSession> _senders =
            new Dictionary<string, SenderSession>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an upstream msg_id to the source that sent it, so an ACK whose ack_id matches goes
        /// back to that one sender.
        /// </summary>
        private readonly Dictionary<string, string> _routeByMsgId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order of route keys. SenderLoop uses it to evict the oldest routes once more
        /// than 4000 are held.
        /// </summary>
        private readonly LinkedList<string> _routeOrder = new LinkedList<string>();
        /// <summary>
        /// Upstream frames kept for HTTP long-poll clients, oldest first. SenderLoop trims it from
        /// the front.
        /// </summary>
        private readonly List<BufferedMessage> _history = new List<BufferedMessage>();
        private DownstreamHub _downstream;
        private FileSpool _fileSpool;
        private string _targetTradeBlockedReason = "";
        private Socket _listener;
        private Socket _httpListener;
        private volatile bool _running;
        /// <summary>
        /// Static, so the count spans every Relay instance in the process. It is bumped with
        /// Interlocked because ParseState is static and may run on several threads.
        /// </summary>
        private static int _stateParseFailures;
        /// <summary>
        /// 1 MiB. HandleHttpClient rejects a declared Content-Length above this with 413 before
        /// reading any body.
        /// </summary>
        private const int MaxHttpBodyBytes = 1048576;

        /// <summary>
        /// Upstream gate: given the ATAS order id and the raw NEW_ORDER line,
        /// return the decision for that one frame. When unset,
        /// <see cref="DenyNewOrderGate"/> applies; a gate that throws blocks the
        /// order (fail-closed).
        /// </summary>
        public Func<string, string, GateDecision> UpstreamGate { get; set; }

        // ---------------------------------------------- per-target new-order switch
        private readonly Dictionary<string, bool> _acceptOrders =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------ accept_orders hot reload
        private DateTime _acceptOrdersStamp = DateTime.MinValue;
        /// <summary>
        /// Stamp of the last change the reload tick observed. A deletion is recorded as
        /// DateTime.MinValue.
        /// </summary>
        private DateTime _acceptOrdersLastReloadStamp = DateTime.MinValue;
        /// <summary>
        /// Counts every observed mtime change, deletions included, not only successful loads.
        /// </summary>
        private int _acceptOrdersReloads;
        /// <summary>
        /// How many times the reload saw the file go from "there" to "not there".
        /// One is expected (someone deleted it); a number that keeps going up
        /// means a tool keeps doing it.
        /// </summary>
        private int _acceptOrdersFileMissing;

        /// <summary>
        /// Getters take _gate so callers on other threads see values written under the same lock.
        /// </summary>
        public int AcceptOrdersReloadCount
        {
            get { lock (_gate) { return _acceptOrdersReloads; } }
        }

        public DateTime AcceptOrdersReloadStamp
        {
            get { lock (_gate) { return _acceptOrdersLastReloadStamp; } }
        }

        /// <summary>How many times the reload saw the file vanish mid-flight.</summary>
        public int AcceptOrdersFileMissingCount
        {
            get { lock (_gate) { return _acceptOrdersFileMissing; } }
        }

        /// <summary>
        /// Re-reads the accept-orders file iff its mtime changed since last seen.
        /// Returns true when a reload was applied. Pure except for file IO.
        ///
        /// A file that vanished is recorded as "missing" (stamp MinValue) so its
        /// reappearance counts as a change and is read again. A missing file does
        /// not reset the switches: the ones in memory stay in force.
        /// </summary>
        public bool TickAcceptOrdersReload()
        {
            // The file's mtime is fetched outside the lock, so file-system latency never blocks
            // threads waiting on _gate.
            string path = AcceptOrdersPath;
            DateTime stamp = AcceptOrdersFileStamp(path);
            string text;
            lock (_gate)
            {
                // No change since the last tick means nothing to do. A file that stays missing
                // keeps returning MinValue and so stays quiet here.
                if (stamp == _acceptOrdersStamp) { return false; }
                // Advance the mtime memory and the counter for EVERY observed
                // change, including the "file is gone" one, so a file that comes
                // back is retried instead of being forgotten.
                _acceptOrdersStamp = stamp;
                // Stamp and counter advance before the read. A read that then fails is still
                // treated as this change having been seen.
                _acceptOrdersLastReloadStamp = stamp;
                _acceptOrdersReloads++;
            }
            // MinValue also comes back when reading the stamp throws. An inaccessible file is
            // therefore handled the same way as a deleted one.
            if (stamp == DateTime.MinValue)
            {
                // A deletion does not mean "back to defaults": the switches are left
                // untouched; only the absence is recorded, so the next change (its
                // reappearance) is picked up by the mtime guard.
                lock (_gate) { _acceptOrdersFileMissing++; }
                // The current in-memory switches are flattened onto one line for the log.
                Log.Warn("[targets] " + path + " 不见了 —— **沿用当前内存里的接单开关**（删除不等于恢复默认）："
                    + AcceptOrdersSnapshot().Replace("\n", " "));
                return false;
            }
            // Null comes back if the file disappeared between the stamp check and the read, or if
            // the read threw.
            text = ReadAcceptOrdersFile(path);
            if (text == null) { return false; }
            // LoadAcceptOrders merges. Keys missing from the file keep their in-memory values
            // rather than reverting.
            LoadAcceptOrders(text);
            Log.Info("[targets] 接单开关已按 " + path + " 的最新内容重新加载");
            return true;
        }

        /// <summary>
        /// Records the file's current mtime as already applied, so the next
        /// hot-reload tick does not re-apply what was just loaded.
        /// </summary>
        private void NoteAcceptOrdersStamp()
        {
            // The stamp is re-read from disk instead of reused. If another writer touched the file
            // just after the load, that newer mtime is also treated as applied.
            lock (_gate) { _acceptOrdersStamp = AcceptOrdersFileStamp(AcceptOrdersPath); }
        }

        public static string AcceptOrdersPath
        {
            get
            {
                // The override wins whenever it is non-empty. Reload, load and save all go through
                // this property, so all of them follow it.
                if (!string.IsNullOrEmpty(AcceptOrdersPathOverride)) { return AcceptOrdersPathOverride; }
                return AtasMtBridge.Diagnostics.TargetAccept.DefaultPath;
            }
        }

        public static string ReadAcceptOrdersFile(string path)
        {
            try
            {
                // A missing file gives null. LoadAcceptOrders ignores null, so the in-memory
                // switches stay as they are.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { return null; }
                return System.IO.File.ReadAllText(path);
            }
            catch (Exception e)
            {
                // An IO error is logged and treated exactly like a missing file.
                Log.Warn("[targets] 读取接单开关失败（按默认=全部接单）：" + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the UTC last-write time, or DateTime.MinValue for a blank path, a missing file
        /// or any error. MinValue is the "absent" value TickAcceptOrdersReload tests for.
        /// </summary>
        public static DateTime AcceptOrdersFileStamp(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) { return DateTime.MinValue; }
                return System.IO.File.GetLastWriteTimeUtc(path);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Creates the parent directory first when needed. Null text writes an empty file. Any
        /// failure is logged and reported as false, so the caller's in-memory change still stands.
        /// </summary>
        public static bool WriteAcceptOrdersFile(string path, string text)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) { return false; }
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
                System.IO.File.WriteAllText(path, text ?? "");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("[targets] 保存接单开关失败（这次改动只管到本次运行）：" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Parsing is delegated to TargetAccept.Parse; the returned dictionary is merged by
        /// LoadAcceptOrders.
        /// </summary>
        public static Dictionary<string, bool> ParseAcceptOrders(string text)
        {
            return AtasMtBridge.Diagnostics.TargetAccept.Parse(text);
        }

        // -------------------------------------------- test seam for the file switches
        // When set, AcceptOrdersPath reads and writes this file instead of the shared
        // default; null/empty = the real shared file. Tests set it so they never
        // touch the switches of a relay running on the same machine.
        public static string AcceptOrdersPathOverride;
        // ------------------------------------------------ event tap for observers
        // A GUI (or any host) subscribes to observe traffic without coupling
        // the relay to UI types or to its sockets. Events are delivered on the
        // relay's own threads; observers must marshal to their UI thread.
        public event Action<TradeEvent> TradeObserved;

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe on another thread cannot null
        /// it between the check and the call. Observer exceptions are swallowed so they cannot end
        /// a sender or downstream loop.
        /// </summary>
        private void RaiseTrade(TradeEvent e)
        {
            Action<TradeEvent> handler = TradeObserved;
            if (handler == null) { return; }
            try { handler(e); } catch { }
        }

        public event Action<StateSnapshot> StateObserved;

        /// <summary>
        /// A null snapshot, as ParseState returns on bad input, is silently skipped.
        /// </summary>
        private void RaiseState(StateSnapshot s)
        {
            Action<StateSnapshot> handler = StateObserved;
            if (handler == null || s == null) { return; }
            try { handler(s); } catch { }
        }

        /// <summary>The per-target switch keys.</summary>
        public static readonly string[] TargetKeys = new[] { TargetTcpMt, TargetTcpCt, TargetFile, TargetHttp };

        /// <summary>
        /// FALSE keeps the switches in memory only: SaveAcceptOrdersToFile then
        /// writes nothing, so a test harness never leaves its switch state behind
        /// in the shared file a running relay reads.
        /// </summary>
        public static bool PersistAcceptOrders = true;

        /// <summary>
        /// mt-only turns on mt, file and http and turns off ctrader; ctrader-only does the reverse.
        /// The file and HTTP channels count as MT-side here. Any other mode returns null.
        /// </summary>
        public static Dictionary<string, bool> ModePreset(string mode)
        {
            bool mt, ct;
            switch (mode)
            {
                case ModeMtOnly: mt = true; ct = false; break;
                case ModeCtOnly: mt = false; ct = true; break;
                default: return null;
            }
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
            {
                { TargetTcpMt, mt }, { TargetFile, mt }, { TargetHttp, mt }, { TargetTcpCt, ct }
            };
        }

        /// <summary>
        /// Each key goes through SetTargetAcceptOrders, so every change is logged. The result stays
        /// in memory; nothing here calls SaveAcceptOrdersToFile.
        /// </summary>
        public void ApplyTargetMode(string mode)
        {
            Dictionary<string, bool> p = ModePreset(mode);
            if (p == null) { return; }
            foreach (KeyValuePair<string, bool> kv in p)
            {
                SetTargetAcceptOrders(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// The mode the current accept switches amount to: ctrader-only when only
        /// the cTrader side accepts new orders, mt-only when only the MT side does,
        /// empty otherwise (neither, or both).
        /// </summary>
        public string TargetMode
        {
            // CtAccepts and MtAccepts read _acceptOrders without taking _gate.
            get
            {
                bool ct = AtasMtBridge.Diagnostics.TargetAccept.CtAccepts(_acceptOrders);
                bool mt = AtasMtBridge.Diagnostics.TargetAccept.MtAccepts(_acceptOrders);
                if (ct && !mt) { return ModeCtOnly; }
                if (mt && !ct) { return ModeMtOnly; }
                // Both sides on, or both off, give an empty string.
                return ""; // no single mode in effect (either empty, or both ⇒ explicit)
            }
        }

        /// <summary>
        /// Blank or whitespace broker gives "". Otherwise the trimmed text is searched
        /// case-insensitively for "ctrader". Example: "Demo-cTrader-01" maps to ctrader, while
        /// "Demo-MT5" maps to mt.
        /// </summary>
        public static string TargetKeyForBrokerOrNull(string broker)
        {
            if (string.IsNullOrWhiteSpace(broker)) { return ""; }
            if (broker.Trim().IndexOf(TargetTcpCt, StringComparison.OrdinalIgnoreCase) < 0) { return TargetTcpMt; }
            return TargetTcpCt;
        }

        /// <summary>
        /// Same mapping, but the blank case also falls back to mt, so the result is never empty.
        /// </summary>
        public static string TargetKeyForBroker(string broker)
        {
            string key = TargetKeyForBrokerOrNull(broker);
            if (string.IsNullOrEmpty(key)) { return TargetTcpMt; }
            return key;
        }

        /// <summary>
        /// Unknown keys come back unchanged. The case labels compare exactly, so "MT" is returned
        /// as-is.
        /// </summary>
        public static string TargetDisplayName(string key)
        {
            switch (key)
            {
                case TargetTcpCt: return "cTrader 适配器（TCP）";
                case TargetTcpMt: return "MT4/MT5 的 EA（TCP）";
                case TargetFile: return "文件通道（MT4/MT5 的 EA，走 Common\\Files）";
                case TargetHttp: return "MT4 的 HTTP 轮询";
                default: return key;
            }
        }

        /// <summary>
        /// An empty key always accepts. Otherwise TargetAccept.Accepts decides from the in-memory
        /// dictionary. Monitor locks are re-entrant, so calling this while already holding _gate,
        /// as SenderLoop does, does not deadlock.
        /// </summary>
        public bool TargetAcceptsOrders(string key)
        {
            if (string.IsNullOrEmpty(key)) { return true; }
            lock (_gate) { return AtasMtBridge.Diagnostics.TargetAccept.Accepts(_acceptOrders, key); }
        }

        /// <summary>
        /// Memory only. Persisting is the separate SaveAcceptOrdersToFile call.
        /// </summary>
        public void SetTargetAcceptOrders(string key, bool accept)
        {
            if (string.IsNullOrEmpty(key)) { return; }
            lock (_gate) { _acceptOrders[key] = accept; }
            Log.Info("[targets] " + TargetDisplayName(key) + " 接新开仓 = " + (accept ? "是" : "否"));
        }

        public List<RelayTargetInfo> TargetInfos()
        {
            List<RelayTargetInfo> list = new List<RelayTargetInfo>();
            // Downstream TCP rows come from the hub. When downstream is disabled the hub is null
            // and contributes no rows.
            list.AddRange(_downstream != null ? _downstream.Infos() : new List<RelayTargetInfo>());
            if (_cfg.FileChannel.Enabled)
            {
                list.Add(new RelayTargetInfo
                {
                    Key = TargetFile,
                    Name = TargetDisplayName(TargetFile),
                    Channel = "文件",
                    Online = _fileSpool != null && _fileSpool.EaAlive,
                    AcceptOrders = TargetAcceptsOrders(TargetFile),
                });
            }
            // The HTTP row always reports Online, because HTTP has no session whose liveness could
            // be checked; pollers connect only per request.
            if (_cfg.Http.Enabled)
            {
                list.Add(new RelayTargetInfo
                {
                    Key = TargetHttp,
                    Name = TargetDisplayName(TargetHttp),
                    Channel = "HTTP",
                    Online = true,
                    AcceptOrders = TargetAcceptsOrders(TargetHttp),
                });
            }
            return list;
        }

        /// <summary>
        /// This snapshot text is written to the switch file and printed in reload warnings.
        /// </summary>
        public string AcceptOrdersSnapshot()
        {
            lock (_gate) { return AtasMtBridge.Diagnostics.TargetAccept.Snapshot(_acceptOrders); }
        }

        /// <summary>
        /// Empty or null text is ignored, so a missing file never clears switches. Parsed keys
        /// overwrite, and others remain.
        /// </summary>
        public void LoadAcceptOrders(string text)
        {
            if (string.IsNullOrEmpty(text)) { return; }
            Dictionary<string, bool> parsed = ParseAcceptOrders(text);
            lock (_gate)
            {
                foreach (KeyValuePair<string, bool> kv in parsed) { _acceptOrders[kv.Key] = kv.Value; }
            }
        }

        /// <summary>
        /// Load first, then record the stamp. The next TickAcceptOrdersReload then sees no change
        /// and skips a redundant reload.
        /// </summary>
        public void LoadAcceptOrdersFromFile()
        {
            LoadAcceptOrders(ReadAcceptOrdersFile(AcceptOrdersPath));
            NoteAcceptOrdersStamp();
        }

        /// <summary>
        /// With PersistAcceptOrders off this returns false without writing, and the switches remain
        /// memory-only.
        /// </summary>
        public bool SaveAcceptOrdersToFile()
        {
            if (!PersistAcceptOrders) { return false; }
            return WriteAcceptOrdersFile(AcceptOrdersPath, AcceptOrdersSnapshot());
        }

        public RelayStatus GetStatus()
        {
            lock (_gate)
            {
                // Everything is read under one lock so counts and lists agree. DownstreamCount
                // adds one for the file spool only while its EA is alive, and Senders shows a
                // placeholder for a session without a source.
                return new RelayStatus
                {
                    Running = _running,
                    UpstreamEndpoint = $"{_cfg.Listen.Host}:{_cfg.Listen.Port}",
                    DownstreamEndpoint = _cfg.Downstream.Enabled ? $"{_cfg.Downstream.Host}:{_cfg.Downstream.Port}" : null,
                    HttpEndpoint = _cfg.Http.Enabled ? $"http://{_cfg.Http.Host}:{_cfg.Http.Port}/" : null,
                    FileEndpoint = _cfg.FileChannel.Enabled ? (_fileSpool?.Dir ?? FileSpoolConfig.DefaultDir()) : null,
                    FileEaAlive = _fileSpool != null && _fileSpool.EaAlive,
                    TargetTradeBlocked = _targetTradeBlocked,
                    TargetTradeBlockedReason = _targetTradeBlockedReason ?? "",
                    SenderCount = _senders.Count,
                    DownstreamCount = (_downstream != null ? _downstream.SessionNames().Count : 0) + (_fileSpool != null && _fileSpool.EaAlive ? 1 : 0),
                    HistoryCount = _history.Count,
                    GlobalSeq = _globalSeq,
                    Senders = _senders.Values.Select(s => s.Source ?? "(待握手)").ToList(),
                    Targets = BuildTargetsLocked(),
                };
            }
        }

        /// <summary>
        /// Called with _gate held, from GetStatus. It appends the file spool's session name only
        /// while the spool reports its EA alive.
        /// </summary>
        private List<string> BuildTargetsLocked()
        {
            List<string> list = _downstream != null ? _downstream.SessionNames() : new List<string>();
            if (_fileSpool != null && _fileSpool.EaAlive) { list.Add(_fileSpool.SessionName); }
            return list;
        }

        // ------------------------------------------------------------------- running

        public void Run()
        {
            // Apply the logging section (size cap, retention, level) before the
            // first line is written.
            Log.MaxFileMb = _cfg.Logging.MaxFileMb;
            Log.KeepFiles = _cfg.Logging.KeepFiles;
            Log.KeepDays = _cfg.Logging.KeepDays;
            Log.MinLevel = _cfg.Logging.Level;
            // ONE log dir, resolved once against the folder next to this binary, so
            // the banner and the written file can never disagree.
            string logDir = LogPaths.Resolve(_cfg.Logging.Dir, System.AppContext.BaseDirectory);
            // The log file is opened only after size, retention and level are set, so the banner
            // below already obeys them.
            Log.Init(System.IO.Path.Combine(logDir, "relay.log"));
            Log.Header("========================================================");
            Log.Header(" AtasBridgeRelay 1.0.0");
            // "(defaults)" is the marker the config loader leaves when no file was read.
            Log.Header(" config: " + (_cfg.LoadedFrom == "(defaults)" ? "(built-in defaults)" : _cfg.LoadedFrom));
            Log.Header(" log   : " + logDir);
            Log.Header($"         上限 {_cfg.Logging.MaxFileMb} MB × 保留 {_cfg.Logging.KeepFiles} 个"
                + $"，按 {_cfg.Logging.KeepDays} 天清理（logging 节；以前这一节没人读）");
            Log.Header(" level : " + LogLevels.Name(Log.MinLevel) + "（logging.level；低于它的行不写）");
            // A warning the config raised about the level setting is logged once the log is open.
            if (!string.IsNullOrEmpty(_cfg.Logging.LevelWarning)) { Log.Warn(_cfg.Logging.LevelWarning); }
            Log.Header("========================================================");

            // Validate returns null when the config is usable. On an error Run returns before
            // _running is set or any socket is bound, so IsRunning stays false.
            string cfgErr = _cfg.Validate();
            if (cfgErr != null) { Log.Error(cfgErr); Console.Error.WriteLine("[ERROR] " + cfgErr); return; }

            // Set before any channel starts, so threads launched by the downstream hub, HTTP
            // listener and spool see the relay as running.
            _running = true;
            try
            {
                // Upstream is IPv4 only. Host must be an IP literal; anything IPAddress.Parse
                // rejects throws here and ends up in the catch below.
                _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // ReuseAddress lets a restart bind the port again while old connections on it are
                // still closing.
                _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Bind(new IPEndPoint(IPAddress.Parse(_cfg.Listen.Host), _cfg.Listen.Port));
                // Backlog of 16 pending connections.
                _listener.Listen(16);
            }
            catch (Exception e)
            {
                // Clear the running flag and release the half-made listener before rethrowing. The
                // message from DescribeListenFailure travels to the caller inside the exception.
                _running = false;
                try
                {
                    _listener?.Close();
                }
                catch { }
                _listener = null;
                string why = DescribeListenFailure("上游（ATAS 发送端）", _cfg.Listen.Host, _cfg.Listen.Port, e);
                Log.Error(why);
                throw new InvalidOperationException(why, e);
            }
            // Each optional channel that fails to start closes the upstream listener and runs
            // Shutdown, which stops anything already started. The port is therefore free for the
            // next Start attempt.
            if (_cfg.Downstream.Enabled)
            {
                try
                {
                    _downstream = new DownstreamHub(_cfg.Downstream, this);
                    _downstream.Start();
                }
                catch (Exception e)
                {
                    _running = false;
                    try
                    {
                        _listener?.Close();
                    }
                    catch { }
                    _listener = null;
                    try
                    {
                        // Shutdown stops whatever the hub managed to start before failing.
                        Shutdown();
                    }
                    catch { }
                    string why = DescribeListenFailure("下游（MT EA）", _cfg.Downstream.Host, _cfg.Downstream.Port, e)
                                 + "\r\n（这一轮上游 " + _cfg.Listen.Port + " 已经让出来了，改完端口直接再点「启动中继」即可）";
                    Log.Error(why);
                    throw new InvalidOperationException(why, e);
                }
            }
            // StartHttp logs and swallows its own errors, so HTTP problems normally leave the
            // relay running without HTTP.
            if (_cfg.Http.Enabled)
            {
                try { StartHttp(); }
                catch (Exception e)
                {
                    _running = false;
                    try { _listener?.Close(); } catch { }
                    _listener = null;
                    try { Shutdown(); } catch { }
                    string why = DescribeListenFailure("HTTP（MT4 轮询）", _cfg.Http.Host, _cfg.Http.Port, e)
                                 + "\r\n（这一轮上游 " + _cfg.Listen.Port + " 已经让出来了，改完端口直接再点「启动中继」即可）";
                    Log.Error(why);
                    throw new InvalidOperationException(why, e);
                }
            }
            // The spool is built before the warning because the warning prints the directory the
            // spool resolved.
            if (_cfg.FileChannel.Enabled)
            {
                try
                {
                    _fileSpool = new FileSpool(_cfg.FileChannel, this);
                    // The directory the file channel works in is a **Trusted
                    // Input Boundary** (同一 Windows 用户下的任何进程都能写它 → 伪造
                    // 指令/回执/快照)。这不是新暴露面（同用户进程本来也能直连 127.0.0.1
                    // 的中继端口），但运维要知道它在边界上，所以启动时告警一次。
                    Log.Warn("文件通道已启用：" + _fileSpool.Dir
                        + " —— 该目录是**可信输入边界**，同一个 Windows 用户下的任何进程都能写入指令。"
                        + "这不是新增暴露面（该进程本来也能直连 127.0.0.1 的中继端口），但要知道它。");
                    // The spool begins working only after the directory warning is logged.
                    _fileSpool.Start();
                }
                catch (Exception e)
                {
                    _running = false;
                    try { _listener?.Close(); } catch { }
                    _listener = null;
                    try { Shutdown(); } catch { }
                    // If the FileSpool constructor itself threw, _fileSpool is still null and a
                    // placeholder is shown instead of a directory.
                    string dir = "(未解析)";
                    try { dir = _fileSpool != null ? _fileSpool.Dir : "(默认目录未算出)"; } catch { }
                    string why = "启动失败：文件通道（MT EA）目录不可用：" + dir
                        + "\r\n异常：" + e.GetType().Name + "：" + e.Message
                        + "\r\n（文件通道**不绑端口**，所以这不是端口问题 —— 是目录权限或磁盘问题）"
                        + "\r\n怎么办（任选一条）："
                        + "\r\n  ① 目测那个目录是否存在、能不能手工新建一个文件进去；"
                        + "\r\n  ② 在「品种映射」页把文件通道目录改成别的（例如 D:\\ATAS-spool）并保存；"
                        + "\r\n  ③ 自检场景：设环境变量 `ATB_SELFTEST_TMP` 指向一个可写目录，再跑 `--selftest`。"
                        + "\r\n（这一轮上游 " + _cfg.Listen.Port + " 已经让出来了，可再点一次「启动中继」）";
                    Log.Error(why);
                    throw new InvalidOperationException(why, e);
                }
            }
            Log.Info($"upstream (ATAS sender) listening on {_cfg.Listen.Host}:{_cfg.Listen.Port}  [NDJSON]");
            if (_downstream != null)  Log.Info($"downstream (MT EA)       listening on {_cfg.Downstream.Host}:{_cfg.Downstream.Port}  [NDJSON, the EA dials IN]");
            if (_fileSpool != null)   Log.Info("file channel (MT EA)     " + _fileSpool.Dir + "  [NDJSON via Common\\Files, no socket needed]");
            Log.Info("hint: direct mode (no relay) needs connection.role=listen on the ATAS side, with the MT EA dialing into it.");

            // Counts accept failures in a row. Any successful accept resets it, so AcceptFailed
            // gives up only after 20 failures with no success between them.
            int consecutive = 0;
            while (_running)
            {
                Socket s = null;
                try
                {
                    // Blocks until a sender connects. Stop closes the listener, Accept then
                    // throws, and AcceptFailed sees _running false and ends the loop.
                    s = _listener.Accept();
                    consecutive = 0;
                }
                catch (Exception e) { if (!AcceptFailed("upstream", _running, e, ref consecutive)) break; continue; }

                // Every upstream connection gets its own background thread. The session enters
                // _senders only once a frame carries a source.
                SenderSession session = new SenderSession { Socket = new LineSocket(s, _cfg.Listen.MaxFrameBytes) };
                new Thread(() => SenderLoop(session)) { IsBackground = true, Name = "sender" }.Start();
            }
            // Runs on this thread after the accept loop ends, even when Stop already stopped the
            // channels.
            Shutdown();
        }

        /// <summary>
        /// The _running check makes repeated calls harmless. Closing the listener unblocks Accept
        /// in Run, which then calls Shutdown itself.
        /// </summary>
        public void Stop()
        {
            if (!_running) return;
            Log.Info("stop requested, shutting down ...");
            _running = false;
            try { _listener?.Close(); } catch { }
            try { _httpListener?.Close(); } catch { }
            if (_downstream != null) _downstream.Stop();
            if (_fileSpool != null) _fileSpool.Stop();
            // Closing each sender socket ends that sender's read loop, which then removes its own
            // map entry.
            lock (_gate) { foreach (SenderSession s in _senders.Values) s.Socket?.Close(); }
        }

        /// <summary>
        /// Why binding a listening port failed, in a form the person sitting in
        /// front of the panel can act on. "端口绑定失败: Only one usage of each socket
        /// address..." is true and useless: it names neither the port nor the move.
        /// </summary>
        public static string DescribeListenFailure(string who, string host, int port, Exception ex)
        {
            // Probes the machine's active TCP listeners so the 10013 case can tell a port held by
            // another process from one the system reserves.
            return DescribeListenFailure(who, host, port, ex, PortHasListenerForDiagnostics(host, port));
        }

        /// <summary>
        /// Any listener on the port counts, on any local address; host is not compared. A failed
        /// query reports false.
        /// </summary>
        public static bool PortHasListenerForDiagnostics(string host, int port)
        {
            try
            {
                foreach (IPEndPoint ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    if (ep.Port == port) { return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Triggers on a code of SYMBOL_NOT_FOUND, matched case-insensitively, or on the resolver
        /// phrase in the error text. Anything else returns "", so callers can append the result
        /// unconditionally.
        /// </summary>
        public static string SymbolNotFoundHint(string code, string errorMsg)
        {
            bool symbolMissing = string.Equals(code, "SYMBOL_NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                || (errorMsg != null && errorMsg.IndexOf("cannot resolve MT symbol", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!symbolMissing) { return ""; }
            return "\u3000→ **照着做**：EA 只在它启动时读一次 `MQL5\\Files\\bridge-config.json`（之后不热读）。如果刚改过映射，到 MT5 里把 EA 从图表上**移除再重新拖上去**（或重启 MT5），它就按新映射重新加载，然后重试这笔单。";
        }

        public static string DescribeListenFailure(string who, string host, int port, Exception ex, bool portHasListener)
        {
            // Walks the inner-exception chain and takes the first SocketException's code. Code
            // stays 0 when there is none, which selects the generic branch.
            int code = 0;
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                SocketException se = cur as SocketException;
                if (se != null) { code = se.ErrorCode; break; }
            }
            string head = "启动失败：" + who + " 端口 " + host + ":" + port + " 绑不上";
            string reason;
            // 10048 is the Windows "address already in use" socket error.
            if (code == 10048)
            {
                reason = "（Windows 报 10048 地址已被使用 —— 有别的程序或上一个中继实例还占着这个端口）";
            }
            else if (code == 10013 && portHasListener)
            {
                // 10013 is the Windows access-denied socket error. Combined with a live listener
                // on the port, the text blames an exclusive bind by that process.
                reason = "（Windows 报 10013 权限不允许，而**本机确实已经有一个进程在监听这个端口** —— Windows 只在对方**独占绑定**时才这么报，所以别把它当成「系统保留了端口」）";
            }
            else if (code == 10013)
            {
                // 10013 with nothing listening: the text points at a system-reserved port range.
                reason = "（Windows 报 10013 权限不允许，本机**没有**进程在监听它 —— 那多半是端口落在 Windows 的保留区间里：Hyper-V / WSL / Docker 启动时会预留一段，所以「刚才还好好的、现在突然不行」很常见）";
            }
            else
            {
                // Any other failure shows the exception type and message, or a fixed phrase when
                // ex is null.
                reason = "（" + (ex == null ? "原因不明" : ex.GetType().Name + "：" + ex.Message) + "）";
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(head).Append(reason).Append("\r\n");
            // Only the 10013-with-listener case gets the find-the-owner steps. Every other case
            // gets the generic wait, inspect or change-port list.
            if (code == 10013 && portHasListener)
            {
                sb.Append("怎么办（按顺序看一眼）：\r\n");
                sb.Append("  ① 看是谁占着：`netstat -ano | findstr :" + port + "`，拿最后一列的进程号再跑 ");
                sb.Append("`tasklist /FI \"PID eq <进程号>\"`；\r\n");
                // The ATAS-specific advice depends only on the who label containing "ATAS", which
                // Run passes for the upstream port.
                if (who != null && who.IndexOf("ATAS", StringComparison.Ordinal) >= 0)
                {
                    sb.Append("  ② **如果那个进程是 ATAS（OFT.Platform）**：说明 ATAS 里的指标还停在 `listen` 模式");
                    sb.Append("（`connection.role=listen` 时它自己监听 " + port + "；指标**只在加载时读一次** role、");
                    sb.Append("之后不热读）—— 到 ATAS 里把指标**移除再重新添加**（或重启 ATAS）就会松开这个端口；\r\n");
                    sb.Append("  ③ 也可以不动 ATAS，直接把「品种映射」页的上游端口改成别的（例如 18888）并保存，再启动中继。");
                }
                else
                {
                    sb.Append("  ② 把占着它的那个程序关掉（或改它的监听端口），再点「启动中继」；\r\n");
                    sb.Append("  ③ 也可以把「品种映射」页里对应的端口改成别的（例如 18888）并保存。");
                }
            }
            else
            {
                sb.Append("怎么办（任选一条）：\r\n");
                sb.Append("  ① 等 30~60 秒再点一次「启动中继」（刚停过的端口有时还在收尾）；\r\n");
                sb.Append("  ② 看是谁占着：`netstat -ano | findstr :" + port + "`（最后一列是进程号）；\r\n");
                sb.Append("  ③ 看系统保留了哪些端口：`netsh int ipv4 show excludedportrange protocol=tcp`；\r\n");
                sb.Append("  ④ 换个端口：「品种映射」页把上游端口改成别的（例如 18888）并保存，再启动中继。");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike Stop, this neither clears _running nor closes the upstream listener. Run's
        /// failure paths close the listener themselves before calling it.
        /// </summary>
        private void Shutdown()
        {
            try { _httpListener?.Close(); } catch { }
            if (_downstream != null) _downstream.Stop();
            if (_fileSpool != null) _fileSpool.Stop();
            lock (_gate) { foreach (SenderSession s in _senders.Values) s.Socket?.Close(); }
            Log.Info("stopped.");
        }

        // ------------------------------------------------------------ upstream loop

        private void SenderLoop(SenderSession s)
        {
            // A fresh session has no source yet, so it gets no replies until a frame names one.
            Log.Info("sender connected (waiting for HELLO to learn its source id).");
            // Each empty ReadLine result stands for one 200 ms timeout. The sum approximates idle
            // time without a clock.
            int idleMs = 0;
            bool idleWarned = false;
            while (_running && s.Socket.IsConnected)
            {
                string line;
                // ReadLine with a 200 ms timeout. Null means the connection ended and leaves the
                // loop; an empty string means nothing arrived in time.
                try { line = s.Socket.ReadLine(200); }
                catch (Exception e) { Log.Warn("sender read failed: " + e.Message); break; }
                if (line == null) { break; }
                if (line.Length == 0)
                {
                    idleMs += 200;
                    // Warns once per connection, and only before any source is known. Example: 25
                    // empty reads add up to 5000 ms and trigger the hint about the wrong port.
                    if (!idleWarned && s.Source == null && idleMs >= 5000)
                    {
                        idleWarned = true;
                        Log.Warn($"这个连接连到了【上游】端口 {_cfg.Listen.Port}，但 {idleMs / 1000} 秒内没有发过任何数据。"
                            + $"如果它是 MT 的 EA，说明 EA 的 InpPort 填错了：EA 应该连【下游】端口 {_cfg.Downstream.Port}。");
                    }
                    continue;
                }
                // Any real line resets idle time.
                idleMs = 0;
                s.LastSeenUtc = DateTime.UtcNow;

                // Order fields are filled only for order events and stay null otherwise, so log
                // lines and trade events simply omit them.
                string ev = null, msgId = null, source = null, orderId = null;
                string symbol = null, action = null, orderType = null, volume = null, price = null;
                long seq = 0;
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(line))
                    {
                        JsonElement root = doc.RootElement;
                        ev = Str(root, "event");
                        msgId = Str(root, "msg_id");
                        source = Str(root, "source");
                        orderId = Str(root, "order_id");
                        JsonElement seqEl;
                        long seqVal;
                        // A missing or non-integer seq leaves 0.
                        if (root.TryGetProperty("seq", out seqEl) && seqEl.TryGetInt64(out seqVal)) { seq = seqVal; }
                        if (IsOrderEvent(ev))
                        {
                            symbol = Str(root, "symbol");
                            action = Str(root, "action");
                            orderType = Str(root, "order_type");
                            volume = Num(root, "volume");
                            price = Num(root, "price");
                        }
                    }
                }
                catch
                {
                    // A malformed line is skipped but the connection stays open.
                    Log.Warn("sender sent invalid JSON, frame dropped: " + Truncate(line, 200));
                    continue;
                }

                // Runs when a frame first names a source or names a different one. Frames without
                // source keep the session's existing identity, and a repeat of the same source
                // skips this block.
                if (!string.IsNullOrEmpty(source) && !string.Equals(s.Source, source, StringComparison.Ordinal))
                {
                    SenderSession older = null;
                    string backOnline = null;
                    lock (_gate)
                    {
                        SenderSession existing;
                        // Another live connection already owns this source. The newest connection
                        // takes the key and the older socket is closed after the lock is released.
                        if (_senders.TryGetValue(source, out existing) && !ReferenceEquals(existing, s)) { older = existing; }
                        s.Source = source;
                        _senders[source] = s;
                        // A sender coming online ends any drop burst. The summary is built under
                        // the lock and logged outside it.
                        if (_dropCount > 0)
                        {
                            backOnline = "发送端已上线（" + source + "）：此前累计丢弃 " + _dropCount + " 条事件，跨度约 "
                                + (Environment.TickCount64 - _dropFirstTick) / 1000 + " 秒，最近一条是 " + _dropSample + "。";
                            _dropCount = 0;
                            _dropSample = null;
                        }
                    }
                    if (backOnline != null) { Log.Warn(backOnline); }
                    if (older != null)
                    {
                        Log.Warn("another sender connected with the same source=" + source + " - closing the older session (每个图表实例应有自己的 source)");
                        // Closing the older socket ends its loop. Its cleanup will not remove this
                        // session, because the map now points here.
                        try { older.Socket?.Close(); } catch { }
                    }
                    Log.Info("sender identified as source=" + source);
                    // Sent on every identification, not only the first, so targets push a fresh
                    // STATE that can reach the new sender.
                    RequestFreshStateFromTargets(source);
                }

                s.LastSeq = seq;
                s.MessageCount++;

                // HELLO and PING are answered here but not consumed. They still flow into history
                // and are broadcast below; only route recording skips them.
                if (ev == "HELLO")
                {
                    s.Socket.SendLine(BuildHelloAck(msgId, source));
                    Log.Info("HELLO received (source=" + source + "), HELLO_ACK sent back.");
                }
                else if (ev == "PING")
                {
                    s.Socket.SendLine(BuildPong(msgId));
                    Log.Traffic($"S->R  PING seq={seq} -> 已回 PONG");
                }
                if (ev != "PING") { Log.Traffic($"S->R  {ev} seq={seq} order_id={orderId} source={source}"); }
                if (IsOrderEvent(ev))
                {
                    Log.Info("订单 " + (string.IsNullOrEmpty(source) ? "?" : source) + " → MT："
                        + DescribeOrder(ev, orderId, symbol, action, orderType, volume, price));
                }

                // Only NEW_ORDER is gated. MODIFY, CLOSE and CANCEL go straight through to
                // buffering and broadcast.
                if (ev == "NEW_ORDER")
                {
                    // Without an installed gate, DenyNewOrderGate blocks every new order.
                    Func<string, string, GateDecision> gate = UpstreamGate ?? DenyNewOrderGate;
                    GateDecision decision = null;
                    // The gate receives the ATAS order id and the raw line, so it can inspect the
                    // whole frame.
                    try { decision = gate(orderId, line); }
                    catch (Exception e)
                    {
                        // A gate that throws is treated as a block with its own code, so an error
                        // never lets an order through.
                        decision = GateDecision.Block("LICENSE_GATE_ERROR", "授权判定出错，已按最保守处理（拦下新开仓）");
                        Log.Error("[license] 闸门异常，已按**拦截**处理（fail-closed）: " + e.Message);
                    }
                    // Only an explicit Allow=false blocks. A gate returning null lets the order
                    // pass.
                    if (decision != null && !decision.Allow)
                    {
                        // Empty code or reason falls back to fixed license wording.
                        string code = string.IsNullOrEmpty(decision.Code) ? "LICENSE_EXPIRED" : decision.Code;
                        string reason = string.IsNullOrEmpty(decision.Reason) ? "授权无效：只放行平仓与保护价" : decision.Reason;
                        Log.Warn($"[license] 拦下 NEW_ORDER（未转发）order_id={orderId} code={code} — {reason}");
                        // The refusal goes only to the issuing sender. The order is not buffered,
                        // routed or broadcast, because continue skips the rest of the loop.
                        try { s.Socket.SendLine(BuildLicenseAck(msgId, orderId, source, code, reason)); } catch { }
                        RaiseTrade(new TradeEvent
                        {
                            FromEa = false, Event = ev, OrderId = orderId, Action = action, OrderType = orderType,
                            Symbol = symbol, Volume = volume, Price = price, Source = source,
                            Status = "BLOCKED", Code = code, Detail = reason, MsgId = msgId,
                        });
                        continue;
                    }
                }

                // SENT means the relay accepted the frame for forwarding, not that any target
                // executed it.
                if (IsOrderEvent(ev))
                {
                    RaiseTrade(new TradeEvent
                    {
                        FromEa = false, Event = ev, OrderId = orderId, Action = action, OrderType = orderType,
                        Symbol = symbol, Volume = volume, Price = price, Source = source,
                        Status = "SENT", MsgId = msgId,
                    });
                }

                // isNewOrder selects whether the per-target switches apply. Every other event
                // reaches every channel.
                bool isNewOrder = ev == "NEW_ORDER";
                BufferedMessage msg = new BufferedMessage
                {
                    GlobalSeq = Interlocked.Increment(ref _globalSeq),
                    SourceSeq = seq,
                    Source = source,
                    Event = ev,
                    MsgId = msgId,
                    OrderId = orderId,
                    Raw = line,
                };
                lock (_gate)
                {
                    // A NEW_ORDER enters HTTP history only while the http switch is on; other
                    // frames always do. Once the count exceeds the larger of 100 and Buffer it is
                    // cut back to the Buffer newest. Example: with Buffer 500, the 501st entry
                    // drops the oldest one.
                    if (!isNewOrder || TargetAcceptsOrders(TargetHttp)) { _history.Add(msg); }
                    if (_history.Count > Math.Max(100, _cfg.Http.Buffer))
                    {
                        _history.RemoveRange(0, _history.Count - _cfg.Http.Buffer);
                    }
                    // Routes are kept for every frame with a msg_id except PING and HELLO. A
                    // repeated msg_id overwrites the mapping.
                    if (!string.IsNullOrEmpty(msgId) && ev != "PING" && ev != "HELLO")
                    {
                        _routeByMsgId[msgId] = source;
                        _routeOrder.AddLast(msgId);
                        // Routes beyond 4000 are evicted oldest-first. An ACK for an evicted
                        // msg_id falls back to reaching every sender.
                        while (_routeOrder.Count > 4000)
                        {
                            string oldest = _routeOrder.First.Value;
                            _routeOrder.RemoveFirst();
                            _routeByMsgId.Remove(oldest);
                        }
                    }
                }
                // The hub receives the isNewOrder flag along with the line.
                if (_downstream != null) _downstream.Broadcast(line, isNewOrder);
                // The file spool skips a NEW_ORDER while its switch is off, but always gets
                // MODIFY, CLOSE, CANCEL and other frames.
                if (!isNewOrder || TargetAcceptsOrders(TargetFile)) { _fileSpool?.AppendDown(line); }
            }
            Log.Info(string.IsNullOrEmpty(s.Source) ? "sender disconnected." : "sender disconnected: source=" + s.Source);
            // Closing again after the loop is harmless and covers exits caused by read errors.
            s.Socket?.Close();
            lock (_gate)
            {
                SenderSession current;
                // The entry is removed only if it still points at this session. A newer connection
                // that took over the same source keeps its registration.
                if (s.Source != null && _senders.TryGetValue(s.Source, out current) && ReferenceEquals(current, s))
                {
                    _senders.Remove(s.Source);
                }
            }
        }

        /// <summary>
        /// The ack_id is the blocked frame's msg_id so the sender can match the refusal to its
        /// order. event_src echoes the sender's source. Only the reason text passes through Escape.
        /// </summary>
        internal string BuildLicenseAck(string blockedMsgId, string orderId, string source, string code, string reason)
        {
            return "{\"v\":1,"
                + $"\"msg_id\":\"{Guid.NewGuid():D}\","
                + $"\"seq\":{NextReplySeq()},"
                + $"\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},"
                + "\"source\":\"RELAY\",\"event\":\"ACK\",\"ack_id\":\"" + blockedMsgId
                + "\",\"status\":\"LICENSE\",\"order_id\":\"" + orderId
                + "\",\"error_code\":\"" + code
                + "\",\"error_msg\":\"" + Escape(reason)
                + "\",\"detail\":\"relay_license_gate\",\"event_src\":\"" + source
                + "\"}";
        }

        /// <summary>
        /// Escapes quote, backslash, newline, carriage return and tab for embedding in a JSON
        /// string. Example: a"b becomes a\"b. Other characters are copied unchanged.
        /// </summary>
        internal static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Echoes the PING's msg_id as ack_id so the sender can pair the PONG with its PING.
        /// </summary>
        internal string BuildPong(string ackId)
        {
            return "{\"v\":1,"
                + $"\"msg_id\":\"{Guid.NewGuid():D}\","
                + $"\"seq\":{NextReplySeq()},"
                + $"\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},"
                + "\"source\":\"RELAY\",\"event\":\"PONG\",\"ack_id\":\"" + ackId
                + "\"}";
        }

        /// <summary>
        /// Lists the hub's current downstream session names, or none when downstream is disabled,
        /// and the source just learned from this sender.
        /// </summary>
        private string BuildHelloAck(string ackId, string source)
        {
            List<string> targets = _downstream != null ? _downstream.SessionNames() : new List<string>();
            return "{\"v\":1,"
                + $"\"msg_id\":\"{Guid.NewGuid():D}\","
                + $"\"seq\":{NextReplySeq()},"
                + $"\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},"
                + "\"source\":\"RELAY\",\"event\":\"HELLO_ACK\",\"ack_id\":\"" + ackId
                + "\",\"server\":\"AtasBridgeRelay/1.0.0\",\"broker\":\"relay@" + Dns.GetHostName()
                + "\",\"targets\":[" + string.Join(",", targets.Select(t => "\"" + t + "\""))
                + "],\"upstream\":\"" + source
                + "\",\"supported_events\":[\"NEW_ORDER\",\"MODIFY\",\"CLOSE\",\"CANCEL\"]}";
        }

        /// <summary>
        /// Invariant culture keeps seq and ts as plain digits regardless of machine locale. It is
        /// static and takes the seq and msg_id as arguments.
        /// </summary>
        public static string BuildSyncRequestLine(long seq, string msgId)
        {
            return "{\"v\":1,\"msg_id\":\"" + msgId
                + "\",\"seq\":" + seq.ToString(CultureInfo.InvariantCulture)
                + ",\"ts\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)
                + ",\"source\":\"RELAY\",\"event\":\"SYNC_REQUEST\"}";
        }

        /// <summary>
        /// The SYNC_REQUEST goes to every TCP target and the file spool. It is not subject to the
        /// accept switches, and a failure is only logged.
        /// </summary>
        private void RequestFreshStateFromTargets(string source)
        {
            try
            {
                string line = BuildSyncRequestLine(NextReplySeq(), Guid.NewGuid().ToString("D"));
                if (_downstream != null) _downstream.Broadcast(line, false);
                _fileSpool?.AppendDown(line);
                Log.Info("发送端已上线（" + source + "）：已请执行端立刻补一帧对账快照（SYNC_REQUEST），免得面板在等 EA 下一拍期间误报「EA 没消息 / 快照已过期」。");
            }
            catch (Exception e)
            {
                Log.Warn("补快照请求失败（已忽略，不影响下单/平仓）：" + e.Message);
            }
        }

        /// <summary>
        /// Exactly the four order events; the comparison is case-sensitive.
        /// </summary>
        private static bool IsOrderEvent(string ev)
        {
            return ev == "NEW_ORDER" || ev == "MODIFY" || ev == "CLOSE" || ev == "CANCEL";
        }

        /// <summary>
        /// Empty fields are left out. Example: NEW_ORDER with only order_id 7 and volume 1 gives
        /// "NEW_ORDER order_id=7 手数=1".
        /// </summary>
        private static string DescribeOrder(string ev, string orderId, string symbol, string action, string orderType, string volume, string price)
        {
            string text = ev;
            if (!string.IsNullOrEmpty(orderId)) { text += " order_id=" + orderId; }
            if (!string.IsNullOrEmpty(symbol)) { text += " 品种=" + symbol; }
            if (!string.IsNullOrEmpty(action)) { text += " " + action; }
            if (!string.IsNullOrEmpty(orderType)) { text += " " + orderType; }
            if (!string.IsNullOrEmpty(volume)) { text += " 手数=" + volume; }
            if (!string.IsNullOrEmpty(price)) { text += " 价=" + price; }
            return text;
        }

        // --------------------------------------------------------------- state snapshot

        public static int StateParseFailureCount
        {
            get { return _stateParseFailures; }
        }

        /// <summary>
        /// Returns null for blank input or any event other than STATE (compared
        /// case-insensitively). Parse errors also give null but are counted and logged.
        /// </summary>
        public static StateSnapshot ParseState(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) { return null; }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(line))
                {
                    JsonElement root = doc.RootElement;
                    if (!string.Equals(Str(root, "event"), "STATE", StringComparison.OrdinalIgnoreCase)) { return null; }
                    // MarginLevel keeps a number as formatted text, falls back to a string value,
                    // and is null when absent.
                    StateSnapshot snap = new StateSnapshot
                    {
                        Source = Str(root, "source"),
                        Target = Str(root, "target"),
                        MarginLevel = Num(root, "margin_level") ?? Str(root, "margin_level"),
                    };
                    JsonElement acct;
                    if (root.TryGetProperty("account", out acct) && acct.ValueKind == JsonValueKind.Object)
                    {
                        JsonElement account = acct;
                        // A permission key counts as blocked only when it is JSON false or the
                        // string "false". A missing key never blocks.
                        bool Blocked(string key)
                        {
                            JsonElement v;
                            if (!account.TryGetProperty(key, out v)) { return false; }
                            if (v.ValueKind == JsonValueKind.False) { return true; }
                            return v.ValueKind == JsonValueKind.String
                                && string.Equals(v.GetString(), "false", StringComparison.OrdinalIgnoreCase);
                        }
                        snap.Login = ToLong(Num(acct, "login") ?? Str(acct, "login"));
                        snap.Server = Str(acct, "server");
                        snap.Company = Str(acct, "company");
                        snap.Currency = Str(acct, "currency");
                        snap.PositionsTotal = ToInt(Num(acct, "positions_total") ?? Str(acct, "positions_total"));
                        snap.OrdersTotal = ToInt(Num(acct, "orders_total") ?? Str(acct, "orders_total"));
                        snap.Balance = ToDouble(Num(acct, "balance") ?? Str(acct, "balance"));
                        snap.Equity = ToDouble(Num(acct, "equity") ?? Str(acct, "equity"));
                        snap.MarginFree = ToDouble(Num(acct, "margin_free") ?? Str(acct, "margin_free"));
                        snap.Profit = ToDouble(Num(acct, "profit") ?? Str(acct, "profit"));
                        snap.DryRun = ToBool(acct, "dry_run");
                        snap.TradeBlocked = Blocked("terminal_trade_allowed") || Blocked("mql_trade_allowed") || Blocked("account_trade_allowed");
                        // When several permissions are off, the reason names the first in order:
                        // terminal, then MQL, then account.
                        snap.TradeBlockedReason = Blocked("terminal_trade_allowed") ? "算法交易没开"
                            : Blocked("mql_trade_allowed") ? "EA 不允许交易"
                            : Blocked("account_trade_allowed") ? "账户禁止交易"
                            : "";
                    }
                    // An absent or null funds_available reads as true.
                    snap.FundsAvailable = ToBool(root, "funds_available", true);
                    JsonElement rows;
                    if (root.TryGetProperty("positions", out rows) && rows.ValueKind == JsonValueKind.Array)
                    {
                        // Rows from positions are marked not pending; rows from orders are marked
                        // pending.
                        foreach (JsonElement row in rows.EnumerateArray()) { snap.Positions.Add(ReadMtRow(row, false)); }
                    }
                    if (root.TryGetProperty("orders", out rows) && rows.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement row in rows.EnumerateArray()) { snap.Orders.Add(ReadMtRow(row, true)); }
                    }
                    return snap;
                }
            }
            catch (Exception e)
            {
                // The snapshot is dropped, and the panel keeps its previous figures until a STATE
                // parses.
                int n = Interlocked.Increment(ref _stateParseFailures);
                Log.Warn("[state] STATE 快照解析失败（第 " + n + " 次）：" + e.GetType().Name + " " + e.Message
                    + " —— 这一份被丢掉了，对账数字会停在这一刻，直到收到一份能解析的");
                return null;
            }
        }

        /// <summary>
        /// Volume is taken from mt_volume. Each numeric field is kept as text from either a number
        /// or a string.
        /// </summary>
        private static MtPosition ReadMtRow(JsonElement e, bool pending)
        {
            return new MtPosition
            {
                OrderId = Str(e, "order_id"),
                Ticket = Num(e, "ticket") ?? Str(e, "ticket"),
                MtSymbol = Str(e, "mt_symbol"),
                Action = Str(e, "action"),
                Volume = Num(e, "mt_volume") ?? Str(e, "mt_volume"),
                Price = Num(e, "price") ?? Str(e, "price"),
                OpenPrice = Num(e, "open_price") ?? Str(e, "open_price"),
                Sl = Num(e, "sl") ?? Str(e, "sl"),
                Tp = Num(e, "tp") ?? Str(e, "tp"),
                Profit = Num(e, "profit") ?? Str(e, "profit"),
                Swap = Num(e, "swap") ?? Str(e, "swap"),
                Pending = pending,
            };
        }

        private static long ToLong(string s)
        {
            long v;
            // Null or non-integer text yields 0, so a missing login reads as 0.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static int ToInt(string s)
        {
            int v;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static double ToDouble(string s)
        {
            double v;
            // Float style with invariant culture accepts "1.5" but not "1,5", which yields 0.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0d;
        }

        /// <summary>
        /// JSON true or false map directly. Any other value counts as true only if its text is
        /// "true" in any case, so the number 1 gives false.
        /// </summary>
        private static bool ToBool(JsonElement o, string key)
        {
            try
            {
                JsonElement v;
                if (!o.TryGetProperty(key, out v)) { return false; }
                if (v.ValueKind == JsonValueKind.True) { return true; }
                if (v.ValueKind == JsonValueKind.False) { return false; }
                return string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Same as the two-argument form, except a missing or null value gives dflt instead of
        /// false.
        /// </summary>
        private static bool ToBool(JsonElement o, string key, bool dflt)
        {
            try
            {
                JsonElement v;
                if (!o.TryGetProperty(key, out v)) { return dflt; }
                if (v.ValueKind == JsonValueKind.Null) { return dflt; }
                if (v.ValueKind == JsonValueKind.True) { return true; }
                if (v.ValueKind == JsonValueKind.False) { return false; }
                return string.Equals(v.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return dflt; }
        }

        // ------------------------------------------------------------ downstream lines

        public void OnDownstreamLine(string targetName, string line)
        {
            // Handles each line a downstream channel returns. The HTTP /ack handler calls it with
            // target name MT4-HTTP.
            string ev = null, ackId = null, status = null, detail = null, code = null, orderId = null;
            string errorMsg = null, ticket = null, mtSymbol = null, mtVolume = null, mtPrice = null, latencyMs = null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(line))
                {
                    JsonElement root = doc.RootElement;
                    ev = Str(root, "event");
                    ackId = Str(root, "ack_id");
                    // A HELLO_ACK's broker string is passed to the hub against this target's name.
                    if (string.Equals(ev, "HELLO_ACK", StringComparison.OrdinalIgnoreCase))
                    {
                        _downstream?.NoteBroker(targetName, Str(root, "broker"));
                    }
                    // ACK fields are extracted only for ACK frames. Status stays null for others,
                    // which keeps them out of the trade event and result logs below.
                    if (string.Equals(ev, "ACK", StringComparison.OrdinalIgnoreCase))
                    {
                        status = Str(root, "status");
                        detail = Str(root, "detail");
                        code = Str(root, "code");
                        orderId = Str(root, "order_id");
                        errorMsg = Str(root, "error_msg");
                        ticket = Num(root, "ticket");
                        mtSymbol = Str(root, "mt_symbol");
                        mtVolume = Num(root, "mt_volume");
                        mtPrice = Num(root, "mt_price");
                        latencyMs = Num(root, "latency_ms");
                    }
                }
            }
            catch
            {
                // A malformed reply is dropped without forwarding to any sender.
                Log.Warn("[" + targetName + "] invalid JSON returned: " + Truncate(line, 200));
                return;
            }
            // Only the first 8 characters of ack_id are logged.
            Log.Traffic("E->R  " + ev + " ack_id=" + Truncate(ackId, 8));

            // STATE is parsed a second time into a snapshot. Target is overwritten with the
            // channel name, and the latest STATE from any target sets the relay-wide trade-blocked
            // flag.
            if (string.Equals(ev, "STATE", StringComparison.OrdinalIgnoreCase))
            {
                StateSnapshot state = ParseState(line);
                if (state != null)
                {
                    state.Target = targetName;
                    lock (_gate)
                    {
                        _targetTradeBlocked = state.TradeBlocked;
                        _targetTradeBlockedReason = state.TradeBlockedReason;
                    }
                    RaiseState(state);
                }
            }

            // Route lookup by ack_id. Frames with no ack_id, an unknown one, or one whose sender
            // has left are sent to every connected sender.
            string route = null;
            if (!string.IsNullOrEmpty(ackId))
            {
                lock (_gate) { _routeByMsgId.TryGetValue(ackId, out route); }
            }
            List<SenderSession> recipients;
            lock (_gate)
            {
                SenderSession owner;
                if (!string.IsNullOrEmpty(route) && _senders.TryGetValue(route, out owner))
                {
                    recipients = new List<SenderSession> { owner };
                }
                else
                {
                    recipients = new List<SenderSession>(_senders.Values);
                }
            }
            // With nobody connected the line is lost. It is counted for the rate-limited warning
            // rather than queued.
            if (recipients.Count == 0)
            {
                NoteUndeliverable(targetName, ev);
                return;
            }
            // The line is forwarded unchanged, exactly as the target sent it.
            foreach (SenderSession r in recipients) { r.Socket?.SendLine(line); }

            if (!string.IsNullOrEmpty(status))
            {
                RaiseTrade(new TradeEvent
                {
                    FromEa = true, Event = ev, OrderId = orderId, Target = targetName, AckId = ackId,
                    Status = status, Code = code, Detail = detail, ErrorMsg = errorMsg, Ticket = ticket,
                    MtSymbol = mtSymbol, MtVolume = mtVolume, MtPrice = mtPrice, LatencyMs = latencyMs,
                });
                // OK is logged as info, IGNORED is not logged, and any other status is a warning
                // carrying the symbol hint when it applies.
                if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
                {
                    string text = "← ACK OK " + targetName + "：MT 已受理";
                    if (!string.IsNullOrEmpty(orderId)) { text += " order_id=" + orderId; }
                    if (!string.IsNullOrEmpty(ticket)) { text += " ticket=" + ticket; }
                    if (!string.IsNullOrEmpty(mtSymbol)) { text += " 品种=" + mtSymbol; }
                    if (!string.IsNullOrEmpty(mtVolume)) { text += " 量=" + mtVolume; }
                    if (!string.IsNullOrEmpty(mtPrice)) { text += " 价=" + mtPrice; }
                    if (!string.IsNullOrEmpty(detail)) { text += " (" + detail + ")"; }
                    if (!string.IsNullOrEmpty(latencyMs)) { text += " 延迟=" + latencyMs + "ms"; }
                    Log.Info(text);
                }
                else if (!status.Equals("IGNORED", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn($"[{targetName}] EA 回执 {status}："
                        + "detail=" + (string.IsNullOrEmpty(detail) ? "(无)" : detail)
                        + " code=" + (string.IsNullOrEmpty(code) ? "(无)" : code)
                        + (string.IsNullOrEmpty(errorMsg) ? "" : " MT 端原话=" + errorMsg)
                        + (string.IsNullOrEmpty(orderId) ? "" : " order_id=" + orderId)
                        + SymbolNotFoundHint(code, errorMsg));
                }
            }

            // The route is removed after the first reply carrying this ack_id. A second reply with
            // the same id finds no route and goes to every sender.
            if (!string.IsNullOrEmpty(ackId))
            {
                lock (_gate) { _routeByMsgId.Remove(ackId); }
            }
        }

        // ------------------------------------------------------------------ HTTP hop

        private void StartHttp()
        {
            // Failures are logged and swallowed, so Run continues with TCP and file channels only.
            try
            {
                _httpListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _httpListener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _httpListener.Bind(new IPEndPoint(IPAddress.Parse(_cfg.Http.Host), _cfg.Http.Port));
                // Backlog of 32. Requests are served on a single background thread.
                _httpListener.Listen(32);
                new Thread(HttpLoop) { IsBackground = true, Name = "http" }.Start();
                Log.Info($"HTTP transport on http://{_cfg.Http.Host}:{_cfg.Http.Port}/  (GET /poll, POST /ack, GET /state)");
                Log.Info("hint: MT4 requires this URL in Tools -> Options -> Expert Advisors -> Allow WebRequest.");
            }
            catch (Exception e)
            {
                Log.Error("HTTP listener failed to start: " + e.Message + "  (MT4 HTTP transport unavailable; TCP transport unaffected)");
            }
        }

        /// <summary>
        /// Returns false when the relay is stopping, or at the 20th consecutive failure, which ends
        /// that accept loop. Otherwise it sleeps 200 ms and the loop retries. Example: 19 retries
        /// add about 3.8 s of back-off before giving up.
        /// </summary>
        public static bool AcceptFailed(string channel, bool running, Exception ex, ref int consecutive)
        {
            if (!running) { return false; }
            consecutive++;
            if (consecutive >= 20)
            {
                Log.Error($"[{channel}] accept 连续失败 {consecutive} 次，这条通道已停止工作：" + ex.Message);
                return false;
            }
            Log.Warn($"[{channel}] accept 失败（第 {consecutive} 次，退避后继续）：" + ex.Message);
            try { Thread.Sleep(200); } catch { }
            return true;
        }

        /// <summary>
        /// Clients are handled one at a time on this thread. A /poll waiting for data delays every
        /// other HTTP request until it returns.
        /// </summary>
        private void HttpLoop()
        {
            int consecutive = 0;
            while (_running)
            {
                Socket c;
                try
                {
                    c = _httpListener.Accept();
                    consecutive = 0;
                }
                catch (Exception e) { if (!AcceptFailed("http", _running, e, ref consecutive)) break; continue; }
                try { HandleHttpClient(c); }
                catch (Exception e) { Log.Warn("HTTP request failed: " + e.Message); }
                finally { try { c.Close(); } catch { } }
            }
        }

        /// <summary>
        /// Reads the request until `\r\n\r\n` (a request may straddle TCP
        /// segments), then the body up to Content-Length. Browser-originated
        /// requests (an `Origin` header) are rejected, as are bodies over
        /// <see cref="MaxHttpBodyBytes"/>. /poll waits at most LongPollMs, checking
        /// the history every 20 ms.
        /// </summary>
        private void HandleHttpClient(Socket client)
        {
            // A request that stalls over 5 s fails the Receive, and the connection is dropped
            // without a response.
            client.ReceiveTimeout = 5000;
            byte[] buf = new byte[16384];
            List<byte> received = new List<byte>();
            int headerEnd = -1;
            while (headerEnd < 0)
            {
                int n;
                try { n = client.Receive(buf, 0, buf.Length, SocketFlags.None); }
                catch { return; }
                // The peer closed before sending a full header block.
                if (n <= 0) { return; }
                for (int i = 0; i < n; i++) { received.Add(buf[i]); }
                headerEnd = IndexOfCrlfCrlf(received);
                // The accumulated request is capped at 64 KiB; past that the client is dropped
                // without a reply.
                if (received.Count > 65536) { return; }
            }

            // Headers are decoded as ASCII from the bytes before the blank line.
            string[] headerLines = Encoding.ASCII.GetString(received.GetRange(0, headerEnd).ToArray())
                .Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = headerLines.Length != 0 ? headerLines[0].Split(' ', StringSplitOptions.None) : new string[0];
            // The request line needs at least a method and a target.
            if (requestLine.Length < 2) { return; }
            string method = requestLine[0];
            string target = requestLine[1];

            int contentLength = 0;
            bool hasOrigin = false;
            foreach (string h in headerLines.Skip(1))
            {
                int colon = h.IndexOf(':');
                if (colon <= 0) { continue; }
                string name = h.Substring(0, colon).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    // An invalid Content-Length leaves 0, and a later header of the same name
                    // overwrites an earlier one.
                    int.TryParse(h.Substring(colon + 1).Trim(), out contentLength);
                }
                else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    hasOrigin = true;
                }
            }
            // Any Origin header at all earns a 403, whatever its value.
            if (hasOrigin)
            {
                WriteHttpResponse(client, 403, "{\"error\":\"browser-originated requests are rejected\"}");
                return;
            }
            if (contentLength > MaxHttpBodyBytes)
            {
                Log.Warn($"[http] 声明请求体 {contentLength} 字节，超过上限 {MaxHttpBodyBytes}，已拒绝。");
                WriteHttpResponse(client, 413, "{\"error\":\"request body too large\"}");
                return;
            }

            // Bytes that arrived after the blank line are the start of the body.
            List<byte> bodyBytes = received.GetRange(headerEnd + 4, received.Count - headerEnd - 4);
            // The body is read until Content-Length bytes are present. A closed or failed read
            // stops early and the partial body is used.
            while (bodyBytes.Count < contentLength)
            {
                int n;
                try { n = client.Receive(buf, 0, buf.Length, SocketFlags.None); }
                catch { break; }
                if (n <= 0) { break; }
                for (int i = 0; i < n; i++) { bodyBytes.Add(buf[i]); }
            }
            string body = Encoding.UTF8.GetString(bodyBytes.ToArray());

            string path = target;
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Query values are percent-decoded; keys are not. A repeated key keeps its last value,
            // and a key without "=" maps to "".
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                path = target.Substring(0, q);
                foreach (string pair in target.Substring(q + 1).Split('&', StringSplitOptions.None))
                {
                    if (pair.Length == 0) { continue; }
                    int eq = pair.IndexOf('=');
                    if (eq < 0) { query[pair] = ""; }
                    else { query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1)); }
                }
            }
            // Trailing slashes are dropped, so "/poll/" matches "/poll" and a bare "/" stays "/".
            path = path.TrimEnd('/');
            if (path.Length == 0) { path = "/"; }

            int status = 200;
            string response;
            if (method == "GET" && path == "/poll")
            {
                string sinceText, waitText;
                long since = ParseLong(query.TryGetValue("since", out sinceText) ? sinceText : null, 0);
                // since defaults to 0. wait is in seconds, defaults to 1, and is capped by
                // LongPollMs. Example: wait=30 with LongPollMs 25000 gives 25000 ms; wait=0
                // returns immediately.
                int waitMs = (int)Math.Min((long)_cfg.Http.LongPollMs, ParseLong(query.TryGetValue("wait", out waitText) ? waitText : null, 1) * 1000);
                Stopwatch sw = Stopwatch.StartNew();
                List<BufferedMessage> batch;
                while (true)
                {
                    lock (_gate)
                    {
                        // Takes up to MaxBatch entries with GlobalSeq above since, oldest first.
                        // The lock is held only while copying.
                        batch = _history.Where(m => m.GlobalSeq > since).Take(_cfg.Http.MaxBatch).ToList();
                    }
                    if (batch.Count > 0 || sw.ElapsedMilliseconds >= waitMs) { break; }
                    // Polls every 20 ms until something arrives or the wait expires.
                    Thread.Sleep(20);
                }
                StringBuilder sb = new StringBuilder();
                // The reply is raw lines, each followed by a newline; it is empty when the wait
                // expired.
                foreach (BufferedMessage m in batch) { sb.Append(m.Raw).Append('\n'); }
                response = sb.ToString();
            }
            else if (method == "POST" && path == "/ack")
            {
                // Each non-blank body line is handled exactly like a line from a TCP target named
                // MT4-HTTP.
                foreach (string raw in body.Split('\n', StringSplitOptions.None))
                {
                    string ackLine = raw.Trim();
                    if (ackLine.Length != 0) { OnDownstreamLine("MT4-HTTP", ackLine); }
                }
                response = "{\"ok\":true}";
            }
            else if (method == "GET" && path == "/state")
            {
                // Serialized under _gate so sender counts and history size come from one
                // consistent moment.
                lock (_gate)
                {
                    response = JsonSerializer.Serialize(new
                    {
                        server = "AtasBridgeRelay/1.0.0",
                        upstream = $"{_cfg.Listen.Host}:{_cfg.Listen.Port}",
                        downstream = _cfg.Downstream.Enabled ? $"{_cfg.Downstream.Host}:{_cfg.Downstream.Port}" : null,
                        targets = _downstream != null ? _downstream.SessionNames() : new List<string>(),
                        senders = _senders.Values.Select(s => new
                        {
                            source = s.Source ?? "(pending HELLO)",
                            last_seq = s.LastSeq,
                            messages = s.MessageCount,
                            connected_sec = (int)(DateTime.UtcNow - s.ConnectedUtc).TotalSeconds,
                        }),
                        history = _history.Count,
                        global_seq = _globalSeq,
                    }, new JsonSerializerOptions { WriteIndented = true });
                }
            }
            else
            {
                status = 404;
                response = "{\"error\":\"not found\"}";
            }
            WriteHttpResponse(client, status, response);
        }

        /// <summary>
        /// Returns the index of the first CR LF CR LF, or -1. The buffer is rescanned from the
        /// start after every chunk.
        /// </summary>
        private static int IndexOfCrlfCrlf(List<byte> data)
        {
            for (int i = 0; i + 3 < data.Count; i++)
            {
                if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10) { return i; }
            }
            return -1;
        }

        /// <summary>Write a UTF-8 JSON response and close the client.</summary>
        private static void WriteHttpResponse(Socket client, int status, string body)
        {
            // Any status other than 200, 403 or 413 is labelled "Not Found". Send errors are
            // ignored, and the caller closes the socket.
            byte[] payload = Encoding.UTF8.GetBytes(body ?? "");
            string head =
                "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 403 ? "Forbidden" : status == 413 ? "Payload Too Large" : "Not Found") + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\n" +
                "Content-Length: " + payload.Length + "\r\n" +
                "Cache-Control: no-store\r\nConnection: close" + "\r\n\r\n";
            try
            {
                client.Send(Encoding.ASCII.GetBytes(head));
                if (payload.Length > 0) client.Send(payload);
            }
            catch { }
        }

        /// <summary>
        /// Null or unparseable text returns dflt.
        /// </summary>
        private static long ParseLong(string s, long dflt)
        {
            long v;
            return long.TryParse(s, out v) ? v : dflt;
        }

        // ------------------------------------------------------------------- helpers

        internal static string Str(JsonElement e, string k)
        {
            JsonElement v;
            // Only JSON strings count. A number, bool or null under the key gives null.
            if (!e.TryGetProperty(k, out v) || v.ValueKind != JsonValueKind.String) { return null; }
            return v.GetString();
        }

        /// <summary>
        /// Gives text for a number, string or bool, and null for a missing key, JSON null, object
        /// or array.
        /// </summary>
        internal static string Num(JsonElement e, string k)
        {
            JsonElement v;
            if (!e.TryGetProperty(k, out v)) { return null; }
            switch (v.ValueKind)
            {
                case JsonValueKind.Number:
                    long l;
                    // Integers that fit a long are printed plainly in invariant culture.
                    if (v.TryGetInt64(out l)) { return l.ToString(CultureInfo.InvariantCulture); }
                    double d;
                    // Other numbers keep at most four decimals. Example: 1.234567 becomes "1.2346"
                    // and 2.50 becomes "2.5".
                    if (v.TryGetDouble(out d)) { return d.ToString("0.####", CultureInfo.InvariantCulture); }
                    return v.GetRawText();
                case JsonValueKind.String:
                    return v.GetString();
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null gives "". Text longer than max keeps max characters plus "...".
        /// </summary>
        internal static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }

        // ----------------------------------------------------------- upstream gate

        /// <summary>Gate that lets every NEW_ORDER through.</summary>
        public static readonly Func<string, string, GateDecision> AllowAllGate =
            (id, raw) => GateDecision.Pass();

        /// <summary>Fail-closed default used when no <see cref="UpstreamGate"/> is set:
        /// every NEW_ORDER is blocked and answered with a LICENSE ACK. MODIFY / CLOSE /
        /// CANCEL never reach a gate.</summary>
        public static readonly Func<string, string, GateDecision> DenyNewOrderGate =
            (id, raw) => GateDecision.Block("LICENSE_NONE", "中继没有可用的授权闸门（fail-closed）：只放行平仓、改单与保护价。");
    }
}

namespace AtasBridgeRelay
{
    /// <summary>
    /// GUI integration tap: a host subscribes to observe what the relay sees,
    /// without coupling the relay to UI types or to its sockets.
    ///
    /// Plain data, no JSON dependency.
    ///
    /// Events are delivered on the relay's own threads; an observer that touches
    /// UI must marshal to its UI thread itself.
    /// </summary>
    public sealed class TradeEvent
    {
        /// <summary>True when this line came back from the EA (ACK);
        /// false when it was traffic the ATAS bridge sent to the relay.</summary>
        public bool FromEa;
        /// <summary>NEW_ORDER / MODIFY / CLOSE / CANCEL / ACK.</summary>
        public string Event;
        /// <summary>
        /// For upstream events this is the frame's order_id; for an ACK it is the order_id the
        /// target reported.
        /// </summary>
        public string OrderId;
        /// <summary>
        /// Set only on target replies, to the downstream channel name the line came from.
        /// </summary>
        public string Target;
        // --- ACK payload (FromEa == true, Event == "ACK") ---
        public string AckId;
        /// <summary>The message id of the upstream event.</summary>
        public string MsgId;
        /// <summary>
        /// SENT or BLOCKED for upstream events; the target's own status text for ACKs.
        /// </summary>
        public string Status;
        /// <summary>
        /// On a BLOCKED event this holds the gate's code; on an ACK it holds the target's code
        /// field.
        /// </summary>
        public string Code;
        public string Detail;
        public string ErrorMsg;
        /// <summary>
        /// The numeric ACK fields are text as Num produced it, null when absent.
        /// </summary>
        public string Ticket;
        public string MtSymbol;
        public string MtVolume;
        public string MtPrice;
        public string LatencyMs;
        // --- Order fields (the ORIGINAL ATAS event, FromEa == false) ---
        public string Action;
        public string OrderType;
        public string Symbol;
        public string Volume;
        public string Price;
        public string Source;
        /// <summary>
        /// Stamped when the object is created, which is when the relay raised the event.
        /// </summary>
        public DateTime AtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Live account snapshot pushed by the EA as <c>STATE</c> documents.
    /// Optional fields the EA omits keep their defaults;
    /// <see cref="Relay.ParseState"/> returns null on broken JSON.
    /// </summary>
    public sealed class StateSnapshot
    {
        /// <summary>
        /// Source as the STATE frame named it; Target is replaced with the channel name before
        /// observers see it.
        /// </summary>
        public string Source;
        public string Target;
        /// <summary>
        /// Numeric account fields default to 0 when absent or unparseable.
        /// </summary>
        public long Login;
        public string Server;
        public string Company;
        public string Currency;
        public double Balance;
        public double Equity;
        public double MarginFree;
        public double Profit;
        public int PositionsTotal;
        /// <summary>
        /// Zero when the EA omits orders_total or sends text that does not parse.
        /// </summary>
        public int OrdersTotal;
        /// <summary>Margin level as the EA pushed it (number or text), null when
        /// the field is absent.</summary>
        public string MarginLevel;
        /// <summary>
        /// True only when account.dry_run is JSON true or the text "true".
        /// </summary>
        public bool DryRun;
        /// <summary>True when any terminal/MQL/account trade permission is off.</summary>
        public bool TradeBlocked;
        /// <summary>Human reason when <c>TradeBlocked</c> is true.</summary>
        public string TradeBlockedReason;
        /// <summary>Value of `funds_available`; true when the field is absent or null.</summary>
        public bool FundsAvailable = true;
        /// <summary>
        /// Stamped at parse time, not taken from the EA frame.
        /// </summary>
        public DateTime AtUtc = DateTime.UtcNow;
        /// <summary>
        /// Filled by ParseState from the positions array; pending orders go to Orders instead.
        /// </summary>
        public readonly List<MtPosition> Positions = new List<MtPosition>();
        public readonly List<MtPosition> Orders = new List<MtPosition>();
    }

    /// <summary>One open position or pending order from the EA STATE snapshot.
    /// Numeric fields are kept as text, null when the EA did not send them.</summary>
    public sealed class MtPosition
    {
        public string OrderId;
        public string Ticket;
        public string MtSymbol;
        public string Action;        // BUY / SELL
        /// <summary>
        /// Taken from mt_volume in the EA row.
        /// </summary>
        public string Volume;        // lots for positions / pending entry vol
        public string Price;
        public string OpenPrice;
        public string Sl;
        public string Tp;
        public string Profit;
        public string Swap;
        /// <summary>
        /// Set by ParseState from which array the row came from.
        /// </summary>
        public bool Pending;         // true = pending order row
    }
}
