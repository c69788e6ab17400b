using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AtasBridgeRelay;
using Peers;

namespace Bridge.Tests;

/// <summary>
/// The real relay on free loopback ports with the stand-in indicator and EA. The relay's log, accept
/// switches and sink are static, so these tests share one class and run one after another.
/// </summary>
[Collection("relay")]
public sealed class RelayTests : IDisposable
{
    private const int WaitMs = 5000;
    /// <summary>
    /// A per-instance folder keeps each test's spool, logs and accept-switch file apart, since
    /// xUnit builds a new instance for every test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<Action> _cleanup = new List<Action>();
    private readonly BlockingCollection<string> _log = new BlockingCollection<string>();
    private readonly Action<string> _sink;

    public RelayTests()
    {
        Directory.CreateDirectory(_dir);
        // These switches are static, so each test sets them again rather than relying on what an
        // earlier test left.
        Log.EchoToConsole = false;
        Relay.PersistAcceptOrders = false;
        Relay.AcceptOrdersPathOverride = Path.Combine(_dir, "accept-orders.txt");
        _sink = _log.Add;
        // The sink is static. It is unhooked in Dispose so a later test's queue never receives
        // this test's lines.
        Log.Sink += _sink;
    }

    public void Dispose()
    {
        // Cleanups run in reverse order of registration, so the indicator and EA stop before the
        // relay they connected to. One failing cleanup doesn't stop the rest.
        for (int i = _cleanup.Count - 1; i >= 0; i--) { try { _cleanup[i](); } catch { } }
        Log.Sink -= _sink;
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// The port is free only at the moment of the check. Nothing reserves it until the relay binds
    /// it.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private RelayConfig Config()
    {
        var cfg = new RelayConfig();
        cfg.Listen.Port = FreePort();
        cfg.Downstream.Port = FreePort();
        cfg.Http.Port = FreePort();
        cfg.FileChannel.Dir = Path.Combine(_dir, "spool");
        cfg.Logging.Dir = Path.Combine(_dir, "logs");
        return cfg;
    }

    /// <summary>Starts Run on a thread and waits for its "listening" line; the gate is the caller's.</summary>
    private Relay Start(RelayConfig cfg, Func<string, string, GateDecision> gate)
    {
        // The gate may be null; WithoutAGateNewOrderIsBlockedButCloseStillPasses relies on that.
        var relay = new Relay(cfg) { UpstreamGate = gate };
        var run = new Thread(relay.Run) { IsBackground = true };
        run.Start();
        // Bounded, so a relay that hangs fails its test instead of holding the run.
        _cleanup.Add(() => { var t = new Thread(() => { relay.Stop(); run.Join(); }) { IsBackground = true }; t.Start(); t.Join(WaitMs); });
        // Next drops every non-matching line it takes, so start-up lines logged before "listening"
        // are gone from _log after this.
        Next(_log, l => l.Contains("upstream (ATAS sender) listening"));
        return relay;
    }

    private (Indicator, BlockingCollection<string>) Indicator(RelayConfig cfg, string source = "IND-1")
    {
        var lines = new BlockingCollection<string>();
        var ind = new Indicator { Source = source, Out = TextWriter.Null };
        ind.Received += lines.Add;
        ind.Start("127.0.0.1", cfg.Listen.Port);
        _cleanup.Add(ind.Stop);
        return (ind, lines);
    }

    private Ea TcpEa(Relay relay, RelayConfig cfg)
    {
        var ea = new Ea { Out = TextWriter.Null };
        ea.StartTcp("127.0.0.1", cfg.Downstream.Port);
        _cleanup.Add(ea.Stop);
        // The broker is known once the EA's HELLO_ACK has been handled.
        Until(() => relay.TargetInfos().Any(t => t.Name.StartsWith(ea.Broker)));
        return ea;
    }

    /// <summary>
    /// Items that don't match are removed and lost, so waits on one queue must ask for items in the
    /// order they arrive. Queued items are still checked after the deadline; it throws only once
    /// the queue is empty.
    /// </summary>
    private static T Next<T>(BlockingCollection<T> q, Func<T, bool> match, int ms = WaitMs)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        // The remaining time can go negative. TryTake treats -1 as wait forever and rejects other
        // negatives, so it is clamped to 0.
        while (q.TryTake(out T item, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (match(item)) return item;
        throw new TimeoutException("no matching item within " + ms + " ms");
    }

    private static void Until(Func<bool> cond)
    {
        var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
        while (!cond()) { if (DateTime.UtcNow > until) throw new TimeoutException(); Thread.Sleep(20); }
    }

    /// <summary>
    /// String values come back unquoted and other kinds as raw JSON text, so a numeric and a string
    /// ticket compare alike. An absent field gives null.
    /// </summary>
    private static string F(string line, string name)
    {
        using var doc = JsonDocument.Parse(line);
        return doc.RootElement.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
    }

    private static Func<string, bool> AckOf(string msgId) => l => F(l, "event") == "ACK" && F(l, "ack_id") == msgId;

    private static string Order(string ev, string orderId) =>
        "{\"event\":\"" + ev + "\",\"order_id\":\"" + orderId + "\",\"symbol\":\"EURUSD\",\"action\":\"BUY\",\"order_type\":\"MARKET\",\"volume\":0.5,\"price\":1.1}";

    /// <summary>
    /// Reads until the relay closes the connection. ReceiveTimeout makes ReadToEnd throw after
    /// WaitMs if the relay keeps it open.
    /// </summary>
    private static string Http(int port, string request)
    {
        using var c = new TcpClient("127.0.0.1", port);
        c.ReceiveTimeout = WaitMs;
        var s = c.GetStream();
        var bytes = Encoding.UTF8.GetBytes(request);
        s.Write(bytes, 0, bytes.Length);
        return new StreamReader(s, Encoding.UTF8).ReadToEnd();
    }

    /// <summary>
    /// extraHeaders must end each header with "\r\n"; the final "\r\n" ends the header block.
    /// </summary>
    private static string Get(int port, string path, string extraHeaders = "") =>
        Http(port, "GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + extraHeaders + "\r\n");

    [Fact]
    public void NewOrderReachesEaAndItsAckComesBackByAckId()
    {
        var cfg = Config();
        var relay = Start(cfg, Relay.AllowAllGate);
        var trades = new BlockingCollection<TradeEvent>();
        relay.TradeObserved += trades.Add;
        TcpEa(relay, cfg);
        var (ind, lines) = Indicator(cfg);
        string msgId = ind.Send(Order("NEW_ORDER", "A1"));
        string ack = Next(lines, AckOf(msgId));
        Assert.Equal("OK", F(ack, "status"));
        Assert.Equal("EURUSD", F(ack, "mt_symbol"));
        var fromEa = Next(trades, t => t.FromEa);
        // The EA's own trade event carries the same ticket the relay put in the ACK.
        Assert.Equal(F(ack, "ticket"), fromEa.Ticket);
    }

    [Fact]
    public void WithoutAGateNewOrderIsBlockedButCloseStillPasses()
    {
        var cfg = Config();
        var relay = Start(cfg, null);
        var trades = new BlockingCollection<TradeEvent>();
        relay.TradeObserved += trades.Add;
        TcpEa(relay, cfg);
        var (ind, lines) = Indicator(cfg);
        string newId = ind.Send(Order("NEW_ORDER", "B1"));
        // With a null gate the NEW_ORDER is refused with status LICENSE and reported as a BLOCKED
        // trade.
        Assert.Equal("LICENSE", F(Next(lines, AckOf(newId)), "status"));
        Assert.Equal("B1", Next(trades, t => t.Status == "BLOCKED").OrderId);
        string closeId = ind.Send(Order("CLOSE", "B1"));
        // The EA holds no B1 (the NEW_ORDER never reached it), so it answers the CLOSE itself.
        Assert.Equal("EA", F(Next(lines, AckOf(closeId)), "source"));
    }

    [Fact]
    public void EaStateRaisesStateObserved()
    {
        var cfg = Config();
        var relay = Start(cfg, Relay.AllowAllGate);
        var states = new BlockingCollection<StateSnapshot>();
        relay.StateObserved += states.Add;
        TcpEa(relay, cfg);
        var (ind, lines) = Indicator(cfg);
        string ticket = F(Next(lines, AckOf(ind.Send(Order("NEW_ORDER", "C1")))), "ticket");
        // A newly learned source makes the relay ask the targets for a STATE.
        Indicator(cfg, "IND-2");
        // Snapshots without the position are skipped until one holding C1's position arrives.
        var state = Next(states, s => s.Positions.Count == 1);
        Assert.Equal(ticket, state.Positions[0].Ticket);
        Assert.Equal(1, state.Login);
    }

    [Fact]
    public void TargetSwitchedOffNoLongerGetsNewOrders()
    {
        var cfg = Config();
        var relay = Start(cfg, Relay.AllowAllGate);
        TcpEa(relay, cfg);
        // Switched off before the indicator connects, so no NEW_ORDER can reach the EA first.
        relay.SetTargetAcceptOrders(Relay.TargetTcpMt, false);
        var (ind, lines) = Indicator(cfg);
        string newId = ind.Send(Order("NEW_ORDER", "D1"));
        string closeId = ind.Send(Order("CLOSE", "D1"));
        // Both travel the same queue: had the NEW_ORDER reached the EA, the CLOSE would find D1.
        string ack = Next(lines, l => AckOf(closeId)(l) || AckOf(newId)(l));
        Assert.Equal(closeId, F(ack, "ack_id"));
        Assert.Equal("UNKNOWN_ORDER", F(ack, "code"));
    }

    [Fact]
    public void HttpPollAckAndStateAnswer()
    {
        var cfg = Config();
        Start(cfg, Relay.AllowAllGate);
        var (ind, lines) = Indicator(cfg);
        string msgId = ind.Send(Order("NEW_ORDER", "E1"));
        // wait=0 makes each poll answer at once. Until repeats it until the order is queued for
        // HTTP.
        Until(() => Get(cfg.Http.Port, "/poll?since=0&wait=0").Contains(msgId));
        string ack = "{\"event\":\"ACK\",\"ack_id\":\"" + msgId + "\",\"status\":\"OK\",\"order_id\":\"E1\"}";
        // Content-Length uses the character count. That equals the byte count only because ack is
        // ASCII.
        string posted = Http(cfg.Http.Port, "POST /ack HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + ack.Length + "\r\n\r\n" + ack);
        Assert.StartsWith("HTTP/1.1 200 OK", posted);
        Assert.Equal("OK", F(Next(lines, AckOf(msgId)), "status"));
        // The match includes the space after the colon, so it depends on how /state formats its
        // JSON.
        Assert.Contains("\"source\": \"IND-1\"", Get(cfg.Http.Port, "/state"));
    }

    [Fact]
    public void FileChannelWritesDownAndRoutesUpAck()
    {
        var cfg = Config();
        // With the TCP downstream off, the file channel is the only target for the NEW_ORDER.
        cfg.Downstream.Enabled = false;
        Start(cfg, Relay.AllowAllGate);
        string down = Path.Combine(cfg.FileChannel.Dir, "down.ndjson");
        // Read without waiting: the HELLO must already be in down.ndjson when Start returns.
        Assert.Contains("\"event\":\"HELLO\"", File.ReadAllText(down));
        var ea = new Ea { Out = TextWriter.Null };
        ea.StartFile(cfg.FileChannel.Dir);
        _cleanup.Add(ea.Stop);
        var (ind, lines) = Indicator(cfg);
        string msgId = ind.Send(Order("NEW_ORDER", "F1"));
        Assert.Equal("OK", F(Next(lines, AckOf(msgId)), "status"));
        Assert.Contains(msgId, File.ReadAllText(down));
    }

    [Fact]
    public void RelayLogIsWritten()
    {
        var cfg = Config();
        Start(cfg, Relay.AllowAllGate);
        Indicator(cfg);
        string log = Path.Combine(cfg.Logging.Dir, "relay.log");
        Until(() => File.ReadAllText(log).Contains("HELLO received (source=IND-1)"));
        Assert.Contains("AtasBridgeRelay 1.0.0", File.ReadAllText(log));
    }

    [Fact]
    public void AcceptSwitchFileIsReloadedAndSavedBack()
    {
        // Run is never called, so no port is bound. Only the accept-switch methods are used.
        var relay = new Relay(Config());
        // ctrader is left out of the file; with the other three off, the mode becomes CT only.
        File.WriteAllText(Relay.AcceptOrdersPath, "mt=0\nfile=0\nhttp=0\n");
        Assert.True(relay.TickAcceptOrdersReload());
        Assert.Equal(Relay.ModeCtOnly, relay.TargetMode);
        // Turned on only after the reload. The next test's constructor turns it off again.
        Relay.PersistAcceptOrders = true;
        relay.SetTargetAcceptOrders(Relay.TargetTcpCt, false);
        Assert.True(relay.SaveAcceptOrdersToFile());
        var read = Relay.ParseAcceptOrders(Relay.ReadAcceptOrdersFile(Relay.AcceptOrdersPath));
        // Sorted so the check doesn't depend on the order of the parsed pairs.
        Assert.Equal(new[] { "ctrader=False", "file=False", "http=False", "mt=False" }, read.Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x));
    }

    // ------------------------------------------------------------- faults mended

    /// <summary>GetStatus (relay lock, then hub lock) polled while EAs report brokers (hub lock, then relay lock).</summary>
    [Fact]
    public void GetStatusDoesNotDeadlockWithBrokerReports()
    {
        var cfg = Config();
        var relay = Start(cfg, Relay.AllowAllGate);
        // Raw clients rather than Ea, so the HELLO_ACK reports can be sent in a tight loop.
        var clients = Enumerable.Range(0, 4).Select(_ => new TcpClient("127.0.0.1", cfg.Downstream.Port)).ToList();
        _cleanup.Add(() => clients.ForEach(c => c.Close()));
        long polls = 0;
        bool stop = false;
        var poller = new Thread(() => { while (!stop) { relay.GetStatus(); Interlocked.Increment(ref polls); } }) { IsBackground = true };
        var senders = clients.Select(c => new Thread(() =>
        {
            var w = new StreamWriter(c.GetStream()) { NewLine = "\n", AutoFlush = true };
            try { while (!stop) w.WriteLine("{\"event\":\"HELLO_ACK\",\"broker\":\"MetaQuotes-Demo\"}"); } catch { }
        }) { IsBackground = true }).ToList();
        // All four must be counted before the load starts, so every sender is reporting while
        // GetStatus is polled.
        Until(() => relay.GetStatus().DownstreamCount == clients.Count);
        poller.Start();
        senders.ForEach(t => t.Start());
        try
        {
            // 15 rounds of 200 ms give 3 s under load. A lock-up fails the round in which
            // GetStatus stops advancing.
            for (int i = 0; i < 15; i++)
            {
                long before = Interlocked.Read(ref polls);
                Thread.Sleep(200);
                Assert.True(Interlocked.Read(ref polls) > before, "GetStatus stalled");
            }
        }
        finally { stop = true; }
    }

    [Fact]
    public void FailedStartReleasesTheHttpPort()
    {
        var cfg = Config();
        // A plain file stands where the spool's parent folder should be, so creating the spool
        // folder fails and Run throws.
        string blocker = Path.Combine(_dir, "a-file");
        File.WriteAllText(blocker, "");
        cfg.FileChannel.Dir = Path.Combine(blocker, "spool");
        var relay = new Relay(cfg) { UpstreamGate = Relay.AllowAllGate };
        Assert.Throws<InvalidOperationException>(relay.Run);
        // Binding the same HTTP port succeeds only if the failed Run released it; otherwise Start
        // throws SocketException.
        var l = new TcpListener(IPAddress.Loopback, cfg.Http.Port);
        l.Start();
        l.Stop();
    }

    [Fact]
    public void FileChannelPongAnswersThePingsMsgId()
    {
        var cfg = Config();
        Start(cfg, Relay.AllowAllGate);
        // A PING written as the EA writes it. The PONG's ack_id must echo this msg_id.
        string ping = "{\"v\":1,\"msg_id\":\"ping-1\",\"source\":\"EA\",\"event\":\"PING\"}\n";
        File.AppendAllText(Path.Combine(cfg.FileChannel.Dir, "up.ndjson"), ping);
        string down = Path.Combine(cfg.FileChannel.Dir, "down.ndjson");
        Until(() => File.ReadAllText(down).Contains("\"event\":\"PONG\""));
        string pong = File.ReadAllLines(down).First(x => x.Contains("\"event\":\"PONG\""));
        Assert.Equal("ping-1", F(pong, "ack_id"));
    }

    /// <summary>More than one poll's read (4 MiB) arrives at once: the up file is trimmed with its last line still unread.</summary>
    [Fact]
    public void FileChannelTrimKeepsTheUpLinesNotYetRead()
    {
        var cfg = Config();
        Start(cfg, Relay.AllowAllGate);
        string up = Path.Combine(cfg.FileChannel.Dir, "up.ndjson");
        // 46000 lines of 100 bytes make 4,600,000 bytes, above the 4,194,304 of one read, so the
        // PING lies beyond the first read. The file is written under another name and moved in, so
        // the relay never sees it half written.
        File.WriteAllText(up + ".new", string.Concat(Enumerable.Repeat(new string(' ', 99) + "\n", 46000))
            + "{\"v\":1,\"msg_id\":\"ping-2\",\"source\":\"EA\",\"event\":\"PING\"}\n");
        File.Move(up + ".new", up);
        string down = Path.Combine(cfg.FileChannel.Dir, "down.ndjson");
        Until(() => File.ReadAllText(down).Contains("\"ack_id\":\"ping-2\""));
    }

    [Fact]
    public void HttpRefusalSaysForbidden()
    {
        var cfg = Config();
        Start(cfg, Relay.AllowAllGate);
        // The same GET without Origin is answered in HttpPollAckAndStateAnswer; only the Origin
        // header differs.
        Assert.StartsWith("HTTP/1.1 403 Forbidden\r\n", Get(cfg.Http.Port, "/state", "Origin: http://127.0.0.1\r\n"));
    }
}
