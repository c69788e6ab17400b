/*
 * Accepts TCP connections from execution-side clients, gives each accepted socket its own session
 * object and thread, and keeps a locked registry of live sessions. Outgoing lines go out through
 * Broadcast, which copies the registry. For new entries it skips any session whose broker maps to
 * a target that Relay reports as closed to orders. Each session queues its lines, and its thread
 * takes turns sending that queue to the socket and passing received lines to Relay. Sessions
 * report their broker through NoteBroker and remove themselves from the registry through the
 * onClosed callback when their loop ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace AtasBridgeRelay;

/// <summary>
/// EA 侧（MT4/5 一侧）下行 TCP 入口：监听 → 每条执行端会话一条线程 → 行协议收发 → 交给 <see cref="Relay"/> 路由。
/// 含会话注册表、按目标送单、换库托盘状态等方法。
/// </summary>
internal sealed class DownstreamHub
{
    private readonly DownstreamConfig _cfg;
    private readonly Relay _relay;

    private Socket? _listener;
    /// <summary>
    /// Volatile because AcceptLoop reads it on its own thread while Start and Stop set it from
    /// other threads.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Incremented only under _gate, so each session name ends in a unique #n starting at #1.
    /// </summary>
    private int _counter;

    private readonly List<DownstreamSession> _sessions = new();
    /// <summary>
    /// Guards _sessions; code that iterates outside the lock works on a copy taken under it.
    /// </summary>
    private readonly object _gate = new();

    public DownstreamHub(DownstreamConfig cfg, Relay relay)
    {
        _cfg = cfg;
        _relay = relay;
    }

    public void Start()
    {
        _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        _listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Bind(new IPEndPoint(IPAddress.Parse(_cfg.Host), _cfg.Port));
        _listener.Listen(16);
        // Set before the accept thread starts so that AcceptLoop does not exit on its first check.
        _running = true;
        var t = new Thread(AcceptLoop) { IsBackground = true, Name = "downstream" };
        t.Start();
    }

    public void Stop()
    {
        _running = false;
        // Closing the listener makes a blocked Accept throw, and AcceptFailed then sees _running
        // already false.
        try { _listener?.Close(); } catch { }
        lock (_gate)
        {
            foreach (var s in _sessions) s.Close();
            _sessions.Clear();
        }
    }

    public void Broadcast(string line, bool isNewEntry)
    {
        List<DownstreamSession> snap;
        // The copy lets Enqueue run without holding _gate and keeps Remove from altering the list
        // during iteration.
        lock (_gate) snap = new List<DownstreamSession>(_sessions);
        foreach (var s in snap)
        {
            // Only new-entry lines are filtered by target; every other line goes to every session.
            if (isNewEntry)
            {
                var broker = s.Broker;
                var key = Relay.TargetKeyForBrokerOrNull(broker);
                // An empty key means the broker is not known yet; the line is still queued, and
                // the warning is logged once per session.
                if (key.Length == 0)
                {
                    if (!s.WarnedUnknownBroker)
                    {
                        s.WarnedUnknownBroker = true;
                        Log.Warn(
                            $"[{s.Name}] 这个执行端还没报告身份（HELLO_ACK 里的 broker），新开仓仍会发给它 —— " +
                            "要精确控制「哪个执行端接单」，请确认它连上后回了 HELLO_ACK{broker}");
                    }
                }
                else if (!_relay.TargetAcceptsOrders(key))
                {
                    // 按目标隔离：只挡这一个产品的新开仓，别的执行端照常收（按会话即可，别的会话还会轮到）。
                    Log.Info($"[{s.Name}] 新开仓按「执行端接单」开关跳过（broker={broker} → 目标={key} 是关的）");
                    // Skips only this session; the loop goes on with the remaining sessions.
                    continue;
                }
            }
            s.Enqueue(line);
        }
    }

    /// <summary>记下某条会话上报的经纪商名片（HELLO_ACK 的 broker），供送单按目标判断。</summary>
    public void NoteBroker(string sessionName, string broker)
    {
        if (string.IsNullOrWhiteSpace(broker)) return;
        // The key and the accept flag are computed before the lock, so these Relay calls never run
        // while _gate is held.
        var key = Relay.TargetKeyForBroker(broker);
        var accepts = _relay.TargetAcceptsOrders(key);
        lock (_gate)
        {
            foreach (var s in _sessions)
            {
                // Names are unique through _counter, so at most one session matches.
                if (string.Equals(s.Name, sessionName, StringComparison.Ordinal))
                {
                    s.NoteBroker(broker);
                    // 身份一旦报到就明示一次——执行端「请求连接」的成败全靠这条落没落，掩盖掉反而难查。
                    Log.Info($"[{sessionName}] 执行端身份：broker={broker} → 目标={key}（接单={(accepts ? "是" : "否")}）");
                    return;
                }
            }

            // Reached when no registered session has this name, for example one that has already
            // removed itself.
            Log.Warn($"[{sessionName}] 收到 broker={broker} 但找不到这条会话（身份没记上，" +
                     $"新开仓会按默认目标 = mt 处理）");
        }
    }

    /// <summary>换库托盘状态。</summary>
    public List<RelayTargetInfo> Infos()
    {
        List<DownstreamSession> snap;
        lock (_gate) snap = new List<DownstreamSession>(_sessions);
        var list = new List<RelayTargetInfo>();
        foreach (var s in snap)
        {
            var key = Relay.TargetKeyForBroker(s.Broker);
            list.Add(new RelayTargetInfo
            {
                Key = key,
                // 优先用经纪商名片里上报的产品名，没上报过就退回会话名
                Name = string.IsNullOrEmpty(s.Broker) ? s.Name : s.Broker + " · " + s.Name,
                Channel = "TCP",
                Online = true,
                AcceptOrders = _relay.TargetAcceptsOrders(key),
            });
        }
        return list;
    }

    /// <summary>当前所有会话的展示名快照。</summary>
    public List<string> SessionNames()
    {
        // ToList copies the names under the lock, so callers get a list that does not change
        // afterwards.
        lock (_gate) return _sessions.Select(s => s.Name).ToList();
    }

    private void AcceptLoop()
    {
        int failures = 0;
        while (_running)
        {
            Socket? sock;
            try
            {
                sock = _listener!.Accept();
                // Resetting on success makes failures count only consecutive Accept errors, which
                // AcceptFailed updates by ref.
                failures = 0;
            }
            catch (Exception e)
            {
                // 瞬时错误（EAGAIN/EINTR/被中断）绝不能立刻 return —— 那会让 accept 线程死掉，
                // 新的 EA 永远连不上、托盘仍显示「连接中」，就是「重启 relay 才被连上」的根因。见 Relay.AcceptFailed。
                if (!Relay.AcceptFailed("downstream", _running, e, ref failures)) break;
                continue;
            }

            DownstreamSession s;
            lock (_gate)
            {
                var name = $"{_cfg.Host}:{_cfg.Port}#{++_counter}";
                s = new DownstreamSession(name, sock, _relay, Remove);
                // Registered before its thread starts, so the session can receive broadcasts at
                // once.
                _sessions.Add(s);
            }
            var t = new Thread(s.Run) { IsBackground = true, Name = "downstream-session" };
            // Attached before Start, so the thread reference is set before Run begins.
            s.AttachThread(t);
            t.Start();
        }
    }

    // 被 DownstreamSession 的 onClosed 回调（在会话线程里）调用；只动注册表，对 _sessions 上锁。
    internal void Remove(DownstreamSession session)
    {
        // List.Remove of a session that is not present does nothing, which covers sessions Stop
        // has already cleared.
        lock (_gate) _sessions.Remove(session);
    }
}

/// <summary>一条执行端 TCP 连接的会话：同一线程里轮流把送单队列发出去、把上行行交给中继路由。</summary>
internal sealed class DownstreamSession
{
    private readonly Socket _socket;
    private readonly LineSocket _lines;
    private readonly Relay _relay;
    private readonly Action<DownstreamSession>? _onClosed;
    /// <summary>
    /// Volatile because Close can be called from Broadcast or Stop threads while Run reads it.
    /// </summary>
    private volatile bool _running = true;
    private Thread? _thread;

    // 「满送不出」（#193）—— 防一条下行连接死掉后队列满了再也送不进去，新开仓直接被丢。
    private const int StallSeconds = 10;
    /// <summary>
    /// These drop counters are read and written under lock(_queue), while _lastSentTick is written
    /// by the session thread.
    /// </summary>
    private long _dropCount;
    private long _dropFirstTick;
    private long _dropLastLoggedTick;
    private long _lastSentTick;

    public string Name { get; }
    public string? Broker { get; private set; }

    // 经纪商身份 → 目标 key（<see cref="Relay.TargetKeyForBroker"/>），供按产品挡新开仓（#191）。
    public bool WarnedUnknownBroker;

    public void NoteBroker(string broker)
    {
        // Whitespace-only input is ignored, so a broker that was set earlier stays as it was.
        if (!string.IsNullOrWhiteSpace(broker)) Broker = broker.Trim();
    }

    // 队列上限：慢执行端时防内存无限涨（超限丢新消息并记一次）
    private readonly BlockingCollection<string> _queue =
        new(new ConcurrentQueue<string>(), 10000);

    public DownstreamSession(string name, Socket socket, Relay relay, Action<DownstreamSession>? onClosed = null)
    {
        Name = name;
        _socket = socket;
        _lines = new LineSocket(socket, 65536);
        _relay = relay;
        _onClosed = onClosed;
        // 建会话即是「对端活着」的起点（真实送出会更新它）。
        _lastSentTick = Environment.TickCount64;
    }

    public void AttachThread(Thread t) => _thread = t;

    public void Enqueue(string line)
    {
        // After Close, lines are discarded without being counted as drops.
        if (!_running || _queue.IsAddingCompleted) return;
        try
        {
            // With no timeout, TryAdd returns false at once when 10000 lines are already queued.
            if (!_queue.TryAdd(line)) NoteDropped();
        }
        catch
        {
            // 会话已关，忽略
        }
    }

    private void NoteDropped()
    {
        // 入队满了再也送不进去的常图在「下行这条连接死了 → 队列持续涨满 → 新开仓直接被丢」（#193 教训）。
        // 这里补硬指标 ①累计丢弃条数 ②计数首条本地时刻 + 限频记录 ③满得送不出去就主动断这条连接。
        try
        {
            long now = Environment.TickCount64;
            long count, first;
            bool due;
            lock (_queue)
            {
                // The first drop records when the count started.
                if (_dropCount == 0) { _dropFirstTick = now; _dropLastLoggedTick = 0; }
                _dropCount++;
                count = _dropCount;
                first = _dropFirstTick;
                due = Relay.ShouldLogDrop(now, _dropLastLoggedTick, count);
                if (due) _dropLastLoggedTick = now;
            }
            if (due)
            {
                // Integer division: first at 5000 ms and now at 17500 ms gives 12 seconds.
                long spanSec = (now - first) / 1000;
                Log.Warn($"[{Name}] downstream queue full, message dropped." +
                         (count > 1 ? $"（已累计丢弃 {count} 条，跨度约 {spanSec} 秒；同样的告警最多每 10 秒一条）" : ""));
            }
            // Checked on every drop, using the time since the last successful send with a 10000 ms
            // limit.
            if (Relay.ShouldDropStalledDownstream(now, _lastSentTick, StallSeconds * 1000L))
            {
                Log.Warn($"[{Name}] downstream stalled：队列满且 {StallSeconds} 秒没有送出过任何消息 —— " +
                         $"断开这个会话（EA 会重连；没被确认的事件由发送端重发补齐）。");
                // Close makes Run's loop end, and its finally block then removes the session from
                // the hub.
                Close();
            }
        }
        catch
        {
            // 监控本身不能反过来影响现有路由，吞掉
        }
    }

    public void Close()
    {
        _running = false;
        // CompleteAdding makes later Enqueue calls return early, and closing the socket stops a
        // pending read.
        try { _queue.CompleteAdding(); } catch { }
        try { _socket?.Close(); } catch { }
    }

    public void Run()
    {
        Log.Info($"[{Name}] MT EA connected.");
        var lastRecv = DateTime.UtcNow;
        int forwarded = 0;
        try
        {
            // One thread does both jobs: it empties the queue, then waits briefly for one incoming
            // line, and repeats.
            while (_running && _lines.IsConnected)
            {
                while (_queue.TryTake(out var l))
                {
                    if (!_lines.SendLine(l)) { Log.Warn($"[{Name}] send failed."); return; }
                    forwarded++;
                    // Fresh send times keep NoteDropped's stall check from closing a session that
                    // is still sending.
                    _lastSentTick = Environment.TickCount64;
                }

                var line = _lines.ReadLine(20);
                // Null means the connection closed; an empty string means no line arrived during
                // the wait and is not routed.
                if (line == null) { Log.Warn($"[{Name}] connection closed (forwarded {forwarded} messages)."); return; }
                if (line.Length > 0)
                {
                    // Only received lines reset the 120-second idle timer; sending does not.
                    lastRecv = DateTime.UtcNow;
                    _relay.OnDownstreamLine(Name, line);
                }

                if ((DateTime.UtcNow - lastRecv).TotalSeconds > 120)
                {
                    Log.Warn($"[{Name}] no traffic for 120s, dropping the connection.");
                    return;
                }
            }
        }
        catch (Exception e)
        {
            Log.Warn($"[{Name}] session error: {e.Message}");
        }
        finally
        {
            // Runs on every exit, including the early returns inside the loop.
            _running = false;
            try { _socket?.Close(); } catch { }
            // 先把自己从会话注册表摘掉，再打断线日志 —— 避免托盘在「摘掉」之前刷一次旧状态、断一瞬才恢复。
            try { _onClosed?.Invoke(this); } catch { }
            Log.Info($"[{Name}] MT EA disconnected.");
        }
    }
}
