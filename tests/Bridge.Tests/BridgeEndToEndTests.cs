using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AtasBridgeRelay;
using Peers;
using Xunit.Abstractions;

namespace Bridge.Tests;

/// <summary>
/// The console bridge as a process between the real relay (started here, gate set here) and fix-server;
/// the indicator stand-in speaks on the relay's upstream port. The relay's log is static, so the class
/// shares the relay tests' collection.
/// </summary>
[Collection("relay")]
public sealed class BridgeEndToEndTests : IDisposable
{
    /// <summary>
    /// Bound on every Next wait, so a line that never comes fails the test after 20 s instead of
    /// hanging it.
    /// </summary>
    const int WaitMs = 20000;
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ctb-e2e-" + Guid.NewGuid().ToString("N"));
    readonly List<Action> _cleanup = new();
    readonly ITestOutputHelper _out;
    readonly Lines _fix = new(), _bridge = new(), _relayLog = new();
    /// <summary>
    /// Both ports are taken before any peer starts. The relay listens on _up for the indicator and
    /// on _down for the console bridge.
    /// </summary>
    readonly int _up = RelayTests.FreePort(), _down = RelayTests.FreePort();
    readonly Action<string> _sink;

    public BridgeEndToEndTests(ITestOutputHelper output)
    {
        _out = output;
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "mapping.json"),
            "{ \"symbols\": [ { \"atas\": \"GC\", \"mt\": \"XAUUSD\" }, { \"atas\": \"NQ\", \"mt\": \"NAS100\" } ] }");
        // These relay settings are static, so they hold for every relay this class starts. The
        // shared "relay" collection keeps the relay tests from running alongside and changing
        // them.
        Log.EchoToConsole = false;
        Relay.PersistAcceptOrders = false;
        // Kept in a field so Dispose takes this very handler off the static sink, and later tests
        // stop feeding this instance's lines.
        _sink = _relayLog.Add;
        Log.Sink += _sink;
    }

    public void Dispose()
    {
        // Newest first, so the bridge and indicator stop before the fix-server and relay they talk
        // to. A throwing step must not stop the rest from running.
        for (int i = _cleanup.Count - 1; i >= 0; i--) { try { _cleanup[i](); } catch { } }
        Log.Sink -= _sink;
        // Both logs go to the test output even on a pass, since a failed Next only says that no
        // line matched.
        _out.WriteLine("---- bridge\n" + _bridge + "---- fix-server\n" + _fix);
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void OneBridgeRun_CarriesEveryCommandBetweenRelayAndFixServer()
    {
        StartRelay();
        StartFixServer("41 BUY 1.50");
        StartBridge("--state-sec=1");
        // The indicator connects only after the bridge is logged on and reaches the relay, so its
        // HELLO_ACK names cTrader as the broker.
        _bridge.Next(l => l.StartsWith("CTB_STATUS\t") && l.Contains("\"logged_on\"") && l.Contains("\"relayOk\":true"));
        var ind = new Upstream(_up, _cleanup);
        ind.Next(l => Ev(l) == "HELLO_ACK" && Str(l, "broker") == "cTrader");

        var buy = ind.Send("NEW_ORDER", Order("A1", "GC", "BUY", "MARKET", 2));
        var fill = ind.Next(l => Str(l, "ack_id") == buy);
        // GC maps to XAUUSD, which the fix-server lists as 41, hence 55=41. A volume of 2 leaves
        // as 38=20 and comes back as mt_volume 0.2. 54=1 is buy and 40=1 is market.
        _fix.Next(l => l.StartsWith("fix-server <- ") && l.Contains("|35=D|") && l.Contains("|55=41|54=1|38=20|40=1|"));
        // The new position's id is read from the fix-server's log, because the protective legs and
        // the close refer to it through 721.
        string pos = Regex.Match(_fix.Next(l => l.Contains("Opened position")), @"Opened position (\d+)").Groups[1].Value;
        // mt_volume is parsed and printed again in invariant culture, so "0.2" and "0.20" compare
        // the same. 2350.25 is the XAUUSD price given to the fix-server.
        Assert.Equal(("ACK", "A1", "OK", "1002", "2350.25", "0.2"), (Ev(fill), Str(fill, "order_id"), Str(fill, "status"), Str(fill, "ticket"),
            Str(fill, "mt_price"), double.Parse(Str(fill, "mt_volume")!).ToString(System.Globalization.CultureInfo.InvariantCulture)));

        ind.Send("SYNC_REQUEST");
        // 1001 is the position seeded by "41 BUY 1.50". The state must list it beside the one just
        // opened.
        ind.Next(l => Ev(l) == "STATE" && l.Contains("\"position_id\":\"1001\"") && l.Contains("\"position_id\":\"" + pos + "\""));

        // The protective legs' reports carry the opposite side; the CLOSE after them must still close.
        ind.Send("MODIFY", "\"order_id\":\"A1\",\"symbol\":\"GC\",\"sl\":2300.5,\"tp\":2400");
        // The stop leg is a sell (54=2) of the same 38=20 as a stop order (40=3) at 99=2300.5,
        // tied to the position by 721.
        _fix.Next(l => l.StartsWith("fix-server <- ") && l.Contains("|54=2|38=20|40=3|") && l.Contains("|99=2300.5|") && l.Contains("|721=" + pos + "|"));
        // The take-profit leg goes as a sell limit (40=2) at 44=2400.
        _fix.Next(l => l.StartsWith("fix-server <- ") && l.Contains("|54=2|38=20|40=2|") && l.Contains("|44=2400|") && l.Contains("|721=" + pos + "|"));
        // Both legs must have come back as Resting before the CLOSE is sent, so the close is
        // tested after the opposite-side reports.
        for (int leg = 0; leg < 2; leg++) _bridge.Next(l => l.Contains("[cTrader] ← ") && l.Contains("|721=" + pos + "|58=Resting|"));
        var close = ind.Send("CLOSE", Order("A1", "GC", "SELL", null, 2));
        Assert.Equal("OK", Str(ind.Next(l => Str(l, "ack_id") == close), "status"));
        _fix.Next(l => l.Contains("|58=Closed position " + pos + "|"));

        ind.Send("NEW_ORDER", Order("L1", "NQ", "BUY", "LIMIT", 1) + ",\"price\":18000");
        _fix.Next(l => l.Contains("|58=Resting|"));
        var cancel = ind.Send("CANCEL", "\"order_id\":\"L1\"");
        var canceled = ind.Next(l => Str(l, "ack_id") == cancel);
        Assert.Equal(("L1", "OK", "canceled"), (Str(canceled, "order_id"), Str(canceled, "status"), Str(canceled, "detail")));
        _fix.Next(l => l.Contains("|58=Canceled|"));
        // fix-server no longer holds it: the second cancel is refused (35=9), and that refusal comes back too.
        var again = ind.Send("CANCEL", "\"order_id\":\"L1\"");
        Assert.Equal("REJECTED", Str(ind.Next(l => Str(l, "ack_id") == again), "status"));

        // ZZ has no entry in mapping.json.
        var unmapped = ind.Send("NEW_ORDER", Order("Z1", "ZZ", "BUY", "MARKET", 1));
        Assert.Equal("SYMBOL_NOT_MAPPED", Str(ind.Next(l => Str(l, "ack_id") == unmapped), "error_code"));
    }

    [Fact]
    public void Once_EndsWithPass()
    {
        StartRelay();
        StartFixServer();
        var p = StartBridge("--once");

        // The untimed WaitForExit after the timed one waits until the redirected output has been
        // read to its end, so the lines below are all there.
        Assert.True(p.WaitForExit(60000), "the console bridge did not end within 60 s");
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        _bridge.Next(l => l.StartsWith("CTB_STATUS\t") && l.Contains("\"stopped\""));
        _bridge.Next(l => l == "CTBRIDGE-HOST: PASS");
    }

    [Fact]
    public void AfterFixDropAndRelayRestart_CloseStillClosesThePosition()
    {
        var stopRelay = StartRelay();
        StartFixServer("41 BUY 1.50");
        var bridge = StartBridge("--state-sec=1", "--drop-after-sec=2");
        _bridge.Next(l => l.Contains("已连上中继"));
        var ind = new Upstream(_up, _cleanup);
        // Lines are matched in order, so the reconcile line found next is the one after the drop.
        _bridge.Next(l => l.Contains("--drop-after-sec=2"));
        _bridge.Next(l => l.Contains("对账完成"));
        // Lines the indicator got before the re-logon are skipped, so the STATE below comes from
        // after it.
        ind.SkipSeen();
        // After the re-logon the state still lists the position, and a CLOSE of it by its id closes it.
        ind.Next(l => Ev(l) == "STATE" && l.Contains("\"position_id\":\"1001\""));
        // The seeded position is closed by its own id with its full 1.5.
        var close = ind.Send("CLOSE", Order("1001", "GC", "SELL", null, 1.5m));
        Assert.Equal("OK", Str(ind.Next(l => Str(l, "ack_id") == close), "status"));
        _fix.Next(l => l.Contains("|58=Closed position 1001|"));

        var buy = ind.Send("NEW_ORDER", Order("A1", "GC", "BUY", "MARKET", 2));
        Assert.Equal("OK", Str(ind.Next(l => Str(l, "ack_id") == buy), "status"));
        string pos = Regex.Match(_fix.Next(l => l.Contains("Opened position")), @"Opened position (\d+)").Groups[1].Value;
        // The new relay uses the same ports. The bridge has to reconnect by itself and still know
        // A1's position.
        stopRelay();
        StartRelay();
        _bridge.Next(l => l.Contains("已连上中继"));
        Assert.False(bridge.HasExited, "the console bridge ended when the relay went away");
        // A new indicator connection is opened, because the old one ended with the stopped relay.
        ind = new Upstream(_up, _cleanup);
        var close2 = ind.Send("CLOSE", Order("A1", "GC", "SELL", null, 2));
        Assert.Equal("OK", Str(ind.Next(l => Str(l, "ack_id") == close2), "status"));
        _fix.Next(l => l.Contains("|58=Closed position " + pos + "|"));
    }

    /// <summary>
    /// Returns JSON members without braces. The volume is written in invariant culture so 1.5 never
    /// turns into "1,5", and order_type is left out when null, as for CLOSE.
    /// </summary>
    static string Order(string id, string symbol, string action, string? type, decimal volume) =>
        "\"order_id\":\"" + id + "\",\"symbol\":\"" + symbol + "\",\"action\":\"" + action + "\""
        + (type == null ? "" : ",\"order_type\":\"" + type + "\"") + ",\"volume\":" + volume.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- peers

    Action StartRelay()
    {
        var cfg = new RelayConfig();
        cfg.Listen.Port = _up;
        cfg.Downstream.Port = _down;
        cfg.Http.Enabled = false;
        cfg.FileChannel.Enabled = false;
        cfg.Logging.Dir = Path.Combine(_dir, "logs");
        var relay = new Relay(cfg);
        relay.UpstreamGate = Relay.AllowAllGate;
        var run = new Thread(relay.Run) { IsBackground = true };
        run.Start();
        // The join is bounded so a stuck relay thread cannot hang Dispose. The thread is a
        // background one, so it cannot keep the test host alive.
        Action stop = () => { relay.Stop(); run.Join(5000); };
        _cleanup.Add(stop);
        // Returns only after the upstream listen line is logged, so the indicator connecting right
        // after does not race the bind.
        _relayLog.Next(l => l.Contains("upstream (ATAS sender) listening on 127.0.0.1:" + _up));
        return stop;
    }

    void StartFixServer(params string[] positions)
    {
        // Port 0 lets the server pick a free port, which Start returns. Symbol lines read "id name
        // price", and positions seeds open positions.
        var server = new FixServer(0, ["1 EURUSD 1.0850", "41 XAUUSD 2350.25", "10 NAS100 18250.5"], positions,
            "1234567", "s3cret", _fix.Add);
        int port = server.Start();
        _cleanup.Add(server.Stop);
        // Written after Start, because the file needs the real port.
        File.WriteAllLines(Path.Combine(_dir, "fix.conf"),
            ["host=127.0.0.1", "port=" + port, "ssl=0", "sendercompid=demo.1234567", "user=1234567", "pass=s3cret"]);
    }

    Process StartBridge(params string[] extra)
    {
        var args = new[] { "--conf=" + Path.Combine(_dir, "fix.conf"), "--relay=127.0.0.1:" + _down, "--config=" + Path.Combine(_dir, "mapping.json") }
            .Concat(extra);
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "AtasCtBridge.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Bin,
        };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, e) => { if (e.Data != null) _bridge.Add(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) _bridge.Add(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _cleanup.Add(() => { try { if (!p.HasExited) p.Kill(); } catch { } p.WaitForExit(5000); p.Dispose(); });
        return p;
    }

    static string? Ev(string line) => Str(line, "event");

    static string? Str(string line, string key)
    {
        // Lines that are not JSON, or lack the key, give null rather than throwing, so a matcher
        // can run over every line.
        try { return JsonNode.Parse(line)?[key]?.ToString(); } catch { return null; }
    }

    /// <summary>Lines seen so far; Next waits (bounded) for the first unread line that matches.</summary>
    sealed class Lines
    {
        readonly List<string> _all = new();
        /// <summary>
        /// Index just past the last match. Each Next resumes here, so one line is never returned
        /// twice.
        /// </summary>
        int _from;

        public void Add(string line) { lock (_all) { _all.Add(line); Monitor.PulseAll(_all); } }

        public string Next(Func<string, bool> match)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(WaitMs);
            lock (_all)
            {
                while (true)
                {
                    // Starts from _from, not from the newest line, so a line that arrived before
                    // the call still matches.
                    for (int i = _from; i < _all.Count; i++)
                        if (match(_all[i])) { _from = i + 1; return _all[i]; }
                    var left = deadline - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while waiting, so Add can run. It returns
                    // false when the time is up.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_all, left))
                        throw new Xunit.Sdk.XunitException("no matching line within " + WaitMs + " ms");
                }
            }
        }

        public void SkipSeen() { lock (_all) _from = _all.Count; }

        public override string ToString() { lock (_all) return string.Join("\n", _all) + "\n"; }
    }

    /// <summary>The indicator stand-in on the relay's upstream port (it sends HELLO first); every received line kept.</summary>
    sealed class Upstream
    {
        readonly Indicator _ind = new() { Out = TextWriter.Null };
        readonly Lines _in = new();

        public Upstream(int port, List<Action> cleanup)
        {
            _ind.Received += _in.Add;
            _ind.Start("127.0.0.1", port);
            cleanup.Add(_ind.Stop);
        }

        /// <summary>Sends one event with the given extra JSON members; returns its msg_id.</summary>
        public string Send(string ev, string members = "") =>
            _ind.Send("{\"event\":\"" + ev + "\"" + (members.Length > 0 ? "," + members : "") + "}");

        public string Next(Func<string, bool> match) => _in.Next(match);

        public void SkipSeen() => _in.SkipSeen();
    }
}
