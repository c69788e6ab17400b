using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AtasBridgeRelay;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The Run page's risk guard, the Settings page's alerts and the Follow page's trade journal, joined
/// as AcceptOrdersPanel.StartRelay joins them: the relay's gate is RiskGuard.WrapGate around a gate
/// that allows, its trade and state events feed RiskGuard and TradeJournal. Risk settings stay in
/// memory; the data root (notifier settings) and the log folder (journal CSV) are fresh folders.
/// The guard, dispatcher and journal are static, so the class shares the environment's collection.
/// </summary>
[Collection("Process environment")]
public sealed class RiskAndAlertTests : IDisposable
{
    const int WaitMs = 5000;
    readonly string _root = Path.Combine(Path.GetTempPath(), "risk-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Both values are restored in Dispose, so later tests in the collection see the process's own
    /// settings.
    /// </summary>
    readonly string _savedRoot = Environment.GetEnvironmentVariable(Resources.Messages.ww());
    readonly string _savedLogDir = BridgeEnvironment.LogDirOverride;
    readonly List<Action> _cleanup = new List<Action>();

    public RiskAndAlertTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _root);
        BridgeEnvironment.LogDirOverride = Path.Combine(_root, "logs");
        Log.EchoToConsole = false;
        Relay.PersistAcceptOrders = false;
        // The guard keeps nothing on disk, and its state and today's journal are static, so both
        // start empty.
        RiskGuard.PersistEnabled = false;
        RiskGuard.ResetState();
        TradeJournal.ClearToday();
    }

    public void Dispose()
    {
        for (int i = _cleanup.Count - 1; i >= 0; i--) { try { _cleanup[i](); } catch { } }
        // Puts the static guard back to default settings and turns persistence on again for
        // whatever runs next.
        RiskGuard.ApplySettings(new OrderThrottleSettings());
        RiskGuard.ResetState();
        RiskGuard.PersistEnabled = true;
        TradeJournal.ClearToday();
        // Runs before the environment variable is restored, so these settings are written under
        // _root and deleted with it.
        AlertDispatcher.SaveSettings(new NotifierSettings());
        BridgeEnvironment.LogDirOverride = _savedLogDir;
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _savedRoot);
        try { Directory.Delete(_root, true); } catch { }
    }

    /// <summary>
    /// Applies the settings as a side effect. The inner gate allows everything, so any refusal
    /// comes from the guard.
    /// </summary>
    static Func<string, string, GateDecision> Gate(OrderThrottleSettings settings)
    {
        RiskGuard.ApplySettings(settings);
        return RiskGuard.WrapGate(Relay.AllowAllGate);
    }

    static string Order(string ev, string orderId, double volume = 0.5) =>
        "{\"event\":\"" + ev + "\",\"order_id\":\"" + orderId + "\",\"symbol\":\"EURUSD\",\"action\":\"BUY\",\"order_type\":\"MARKET\",\"volume\":"
        + volume.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";

    /// <summary>
    /// Feeds the guard's counters as a relay would, without running one.
    /// </summary>
    static TradeEvent Sent(string orderId) => new TradeEvent { Event = "NEW_ORDER", Status = "SENT", OrderId = orderId };

    /// <summary>The relay on free loopback ports, joined as StartRelay joins it, with the EA and indicator stand-ins.</summary>
    (Indicator, BlockingCollection<string>) StartRelay()
    {
        var cfg = new RelayConfig();
        cfg.Listen.Port = FreePort();
        cfg.Downstream.Port = FreePort();
        // With HTTP and the file channel off, the TCP EA is the only target.
        cfg.Http.Enabled = false;
        cfg.FileChannel.Enabled = false;
        cfg.Logging.Dir = Path.Combine(_root, "relay-logs");
        var relay = new Relay(cfg);
        relay.TradeObserved += TradeJournal.Record;
        relay.TradeObserved += RiskGuard.OnTradeEvent;
        relay.StateObserved += RiskGuard.OnStateSnapshot;
        relay.UpstreamGate = RiskGuard.WrapGate(Relay.AllowAllGate);
        var run = new Thread(relay.Run) { IsBackground = true };
        run.Start();
        // The join is bounded so a relay that won't stop can't hold the run.
        _cleanup.Add(() => { relay.Stop(); run.Join(WaitMs); });
        var ea = new Ea { Out = TextWriter.Null };
        // The relay thread may not be listening yet. Connection refusals are retried until WaitMs
        // has passed, then the SocketException propagates.
        Retry(() => ea.StartTcp("127.0.0.1", cfg.Downstream.Port));
        _cleanup.Add(ea.Stop);
        Until(() => relay.TargetInfos().Any(t => t.Name.StartsWith(ea.Broker)));
        var lines = new BlockingCollection<string>();
        var ind = new Indicator { Out = TextWriter.Null };
        ind.Received += lines.Add;
        Retry(() => ind.Start("127.0.0.1", cfg.Listen.Port));
        _cleanup.Add(ind.Stop);
        return (ind, lines);
    }

    [Fact]
    public void RelayGateBlocksTheNewOrderPastTheDailyCountWhileCloseStillPasses()
    {
        // One order a day: R1 passes and R2 is refused. The CLOSE isn't counted and passes. The
        // one refusal is the one alert.
        RiskGuard.ApplySettings(new OrderThrottleSettings { Enforce = true, MaxOrdersPerDay = 1 });
        var (ind, lines) = StartRelay();

        Assert.Equal("OK", Field(Next(lines, AckOf(ind.Send(Order("NEW_ORDER", "R1")))), "status"));
        string blocked = Next(lines, AckOf(ind.Send(Order("NEW_ORDER", "R2"))));
        Assert.Equal("LICENSE", Field(blocked, "status"));
        Assert.Equal("RISK_ORDERS_PER_DAY", Field(blocked, "error_code"));
        Assert.Equal("OK", Field(Next(lines, AckOf(ind.Send(Order("CLOSE", "R1")))), "status"));
        Assert.Equal(1, RiskGuard.AlertCount());
    }

    [Fact]
    public void MaxLotBlocksOnlyTheOrderAboveIt()
    {
        // A volume equal to the limit passes; only 1.5 is above it.
        var gate = Gate(new OrderThrottleSettings { Enforce = true, MaxLot = 1 });

        Assert.True(gate("L1", Order("NEW_ORDER", "L1", 1)).Allow);
        GateDecision decision = gate("L2", Order("NEW_ORDER", "L2", 1.5));
        Assert.False(decision.Allow);
        Assert.Equal("RISK_MAX_LOT", decision.Code);
    }

    [Fact]
    public void BurstBlocksTheOrderThatWouldExceedItsCountWithinTheWindow()
    {
        // One SENT within the window lets B2 through. After a second SENT, B3 would be the third
        // in 60 s.
        var gate = Gate(new OrderThrottleSettings { Enforce = true, BurstCount = 2, BurstSeconds = 60 });
        RiskGuard.OnTradeEvent(Sent("B1"));
        Assert.True(gate("B2", Order("NEW_ORDER", "B2")).Allow);

        RiskGuard.OnTradeEvent(Sent("B2"));
        Assert.Equal("RISK_BURST", gate("B3", Order("NEW_ORDER", "B3")).Code);
    }

    [Fact]
    public void DailyLossPausesNewOrdersForTheDayEvenAfterEquityRecovers()
    {
        // 10000 to 9600 is a 400 loss, under 500. At 9500 the loss is 500. The pause then holds
        // even though equity recovers to 9900.
        var gate = Gate(new OrderThrottleSettings { Enforce = true, MaxDailyLoss = 500 });
        RiskGuard.OnStateSnapshot(new StateSnapshot { Target = "MT-1", Equity = 10000 });
        RiskGuard.OnStateSnapshot(new StateSnapshot { Target = "MT-1", Equity = 9600 });
        Assert.True(gate("D1", Order("NEW_ORDER", "D1")).Allow);

        RiskGuard.OnStateSnapshot(new StateSnapshot { Target = "MT-1", Equity = 9500 });
        RiskGuard.OnStateSnapshot(new StateSnapshot { Target = "MT-1", Equity = 9900 });
        Assert.True(RiskGuard.IsPaused());
        Assert.Equal("RISK_DAILY_LOSS", gate("D2", Order("NEW_ORDER", "D2")).Code);
    }

    [Fact]
    public void ReportingOnlyLetsTheOrderThroughAndRecordsAnAlert()
    {
        // Report without Enforce: the order above the limit passes, but an alert is recorded.
        var gate = Gate(new OrderThrottleSettings { Report = true, MaxLot = 1 });

        Assert.True(gate("P1", Order("NEW_ORDER", "P1", 2)).Allow);
        Assert.Equal(1, RiskGuard.AlertCount());
        Assert.Contains("P1", RiskGuard.GetRecentAlerts(1)[0]);
    }

    [Fact]
    public void GuardKeepsWhatTheInnerGateBlocks()
    {
        RiskGuard.ApplySettings(new OrderThrottleSettings { Report = true, MaxLot = 1 });
        // The inner gate refuses first. Its code is kept and the guard records no alert.
        GateDecision decision = RiskGuard.WrapGate(Relay.DenyNewOrderGate)("G1", Order("NEW_ORDER", "G1", 2));

        Assert.Equal("LICENSE_NONE", decision.Code);
        Assert.Equal(0, RiskGuard.AlertCount());
    }

    [Fact]
    public void AlertReachesTheWebhookAsGenericJsonAndAsServerChanForm()
    {
        var hook = new Webhook(0, null);
        string url = hook.Start() + "/hook";
        _cleanup.Add(hook.Stop);

        AlertDispatcher.SaveSettings(new NotifierSettings { Webhook = true, Url = url });
        AlertDispatcher.RaiseAlert(AlertKind.RelayRestartGaveUp);
        // The first delivery is awaited before the shape changes, so each alert is checked against
        // the shape it was sent in.
        Until(() => hook.Received.Count == 1);
        AlertDispatcher.SaveSettings(new NotifierSettings { Webhook = true, Url = url, Shape = NotifyShape.ServerChan });
        AlertDispatcher.DispatchAlert(AlertKind.RelayDied, "title-2", "body 2");
        Until(() => hook.Received.Count == 2);

        string generic = hook.Received[0];
        Assert.StartsWith("POST /hook application/json", generic);
        using (var doc = JsonDocument.Parse(generic.Substring(generic.IndexOf('{'))))
        {
            Assert.Equal(nameof(AlertKind.RelayRestartGaveUp), doc.RootElement.GetProperty("kind").GetString());
            Assert.Equal(Resources.Messages.AlertRelayRestartGaveUp(), doc.RootElement.GetProperty("text").GetString());
        }
        Assert.StartsWith("POST /hook application/x-www-form-urlencoded", hook.Received[1]);
        // Form encoding turns the space in "body 2" into '+'.
        Assert.EndsWith(" title=title-2&desp=body+2", hook.Received[1]);
    }

    [Fact]
    public void JournalRecordsTheRelayEventsAndTheBlotterFiltersThem()
    {
        RiskGuard.ApplySettings(new OrderThrottleSettings { Enforce = true, MaxLot = 1 });
        // As after the app's start: nothing has read the day's file yet when the first event is recorded.
        var loaded = typeof(TradeJournal).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Reset again after ClearToday below, so the second GetTodayRecords has to read the CSV
        // back.
        loaded.SetValue(null, false);
        var (ind, lines) = StartRelay();
        Next(lines, AckOf(ind.Send(Order("NEW_ORDER", "J1"))));
        Next(lines, AckOf(ind.Send(Order("NEW_ORDER", "J2", 3))));
        Next(lines, AckOf(ind.Send(Order("CLOSE", "J1"))));
        // Five lines: J2's one BLOCKED record, two from the EA for J1, and the rest from the
        // relay.
        Until(() => TradeJournal.GetTodayCount() == 5);

        List<TradeJournal.TradeRecord> records = TradeJournal.GetTodayRecords();
        Assert.Equal("BLOCKED", records.Single(r => r.OrderId == "J2").Status);
        Assert.Equal(2, records.Count(r => r.FromEa && r.OrderId == "J1"));
        var blotter = new OrderBlotter();
        blotter.SetLines(records);
        blotter.SetFilter(OrderFilter.NewOrders);
        Assert.Equal(2, blotter.DisplayCount());
        blotter.SetFilter(OrderFilter.Closes);
        Assert.Equal(1, blotter.DisplayCount());
        blotter.SetFilter(OrderFilter.All);
        Assert.Equal(5, blotter.DisplayCount());
        // The day's CSV holds the same lines, header first, and reads back with every field.
        Assert.Equal(6, File.ReadAllLines(TradeJournal.GetTodayLogFilePath()).Length);
        TradeJournal.ClearToday();
        loaded.SetValue(null, false);
        // Every field is compared, so anything lost in the CSV round trip shows up.
        string Fields(TradeJournal.TradeRecord r) => string.Join("|", r.Event, r.Status, r.OrderId, r.Detail, r.Price, r.MtPrice, r.LatencyMs, r.Target, r.ErrorMsg);
        Assert.Equal(records.Select(Fields), TradeJournal.GetTodayRecords().Select(Fields));
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void Retry(Action connect)
    {
        var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
        while (true)
        {
            try { connect(); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(50); }
        }
    }

    static void Until(Func<bool> cond)
    {
        var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
        while (!cond()) { if (DateTime.UtcNow > until) throw new TimeoutException(); Thread.Sleep(20); }
    }

    static string Next(BlockingCollection<string> q, Func<string, bool> match)
    {
        var until = DateTime.UtcNow.AddMilliseconds(WaitMs);
        while (q.TryTake(out string item, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (match(item)) return item;
        throw new TimeoutException("no matching line within " + WaitMs + " ms");
    }

    static string Field(string line, string name)
    {
        using var doc = JsonDocument.Parse(line);
        return doc.RootElement.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;
    }

    static Func<string, bool> AckOf(string msgId) => l => Field(l, "event") == "ACK" && Field(l, "ack_id") == msgId;
}
