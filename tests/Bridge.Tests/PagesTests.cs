using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using AtasBridgeRelay;
using LayoutAudit;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The Run, Follow and Symbols pages' jobs through MainForm as the app builds it: its own navigation,
/// buttons and handlers, with a temp data root (override `ww`), config folder (Mono's ApplicationData),
/// licence state key and the refusing licence-server stand-in (override `Bpl`); the relay's ports come
/// from bridge-config.json under the data root, free ones picked here; the indicator and ea stand-ins
/// run in-process.
/// </summary>
[Collection("Process environment")]
public sealed class PagesTests : IDisposable
{
    const int WaitMs = 20000;
    readonly AppEnvironment _env = new AppEnvironment("pages-tests");
    readonly string _savedLogDir = BridgeEnvironment.LogDirOverride;
    readonly bool _savedPersist = Relay.PersistAcceptOrders;
    readonly List<Action> _cleanup = new();
    readonly int _up = Bridge.Tests.RelayTests.FreePort(), _down = Bridge.Tests.RelayTests.FreePort(), _http = Bridge.Tests.RelayTests.FreePort();
    MainForm _form;

    public PagesTests()
    {
        BridgeEnvironment.LogDirOverride = Path.Combine(_env.Root, "logs");
        Relay.PersistAcceptOrders = true;
    }

    public void Dispose()
    {
        for (int i = _cleanup.Count - 1; i >= 0; i--) { try { _cleanup[i](); } catch { } }
        try { _form?.ExitApplication(); _form?.Dispose(); } catch { }
        BridgeEnvironment.LogDirOverride = _savedLogDir;
        Relay.PersistAcceptOrders = _savedPersist;
        _env.Dispose();
    }

    /// <summary>The bridge config the app reads at its start: the relay's ports, a dry run, one rule.</summary>
    void WriteConfig()
    {
        string path = LayoutAudit.BridgeConfig.ResolveConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "{ \"field\": { \"upstreamPort\": " + _up + " }, \"inertKeys\": { \"running\": true },"
            + " \"" + Resources.Messages.g() + "\": { \"" + Resources.Messages.Je() + "\": { \"" + Resources.Messages.iX() + "\": " + _down + " },"
            + " \"" + Resources.Messages.hZ() + "\": { \"" + Resources.Messages.iX() + "\": " + _http + " } },"
            + " \"rules\": [ { \"atas\": \"GC\", \"mt\": \"XAUUSD\", \"ratio\": 1, \"volumeMin\": 0.01 } ] }");
    }

    MainForm Open()
    {
        _form = new MainForm();
        _form.Show();
        Pump(() => _form.IsHandleCreated);
        return _form;
    }

    /// <summary>Runs the UI loop until the condition holds (bounded).</summary>
    static void Pump(Func<bool> done, string what = "condition")
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(WaitMs);
        while (true)
        {
            Application.DoEvents();
            if (done()) return;
            if (DateTime.UtcNow > deadline) throw new Xunit.Sdk.XunitException(what + " not reached within " + WaitMs + " ms");
            Thread.Sleep(20);
        }
    }

    static IEnumerable<Control> All(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);

    static bool Listening(int port)
    {
        try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
        catch { return false; }
    }

    sealed class Seen
    {
        readonly List<string> _lines = new();
        public void Add(string l) { lock (_lines) _lines.Add(l); }
        public string First(Func<string, bool> match) { lock (_lines) return _lines.FirstOrDefault(match); }
    }

    static string Str(string line, string key)
    {
        try { return JsonNode.Parse(line)?[key]?.ToString(); } catch { return null; }
    }

    [Fact]
    public void RunPage_StartRelaysTheStandIns_GateBlocksNewOrders_CloseIsAcked_ModesSwitch_StopFreesThePorts()
    {
        WriteConfig();
        var form = Open();
        form.NavigateToIndex(0);
        var run = form.RunPanel();

        // The runtime dialog's test card: a test order with the relay stopped is refused with the page's own text.
        var details = (Control)typeof(AcceptOrdersPanel).GetField("_runtimeDetails", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(run);
        run.RunTestOrder();
        Assert.Contains(All(details), c => c.Text == Resources.Messages.TestUnconfirmedTag() + Resources.Messages.Separator() + Resources.Messages.aRa()
            + Resources.Messages.DetailSeparator() + Resources.Messages.aRB() + _up + Resources.Messages.bl());

        Find<Button>(form, Resources.Messages.Tm()).PerformClick();
        Pump(() => run.IsRelayRunning() && Listening(_up) && Listening(_down), "relay listening");

        var ea = new Ea { Out = TextWriter.Null, Broker = "Demo-Broker", Login = 5001 };
        ea.Hold("P1", "XAUUSD", "BUY", 1.5m, 2350.25m);
        var eaSeen = new Seen();
        ea.Out = new LineWriter(eaSeen.Add);
        ea.StartTcp("127.0.0.1", _down);
        _cleanup.Add(ea.Stop);
        var (ind, indSeen) = StartIndicator();

        // The account mirror shows the ea's STATE (its server: a row's server comes only from a STATE).
        Pump(() => run.GetMirror().GetLineDetails().Any(d => d.Contains("Demo-Broker")), "mirror row of the ea");

        // The test order and an indicator NEW_ORDER are blocked by the licence gate.
        run.RunTestOrder();
        Pump(() => All(details).Any(c => c.Text.StartsWith(Resources.Messages.TestRejectedTag() + Resources.Messages.Separator()
            + Resources.Messages.BmI() + "LICENSE" + Resources.Messages.acf())), "test order's LICENSE result");
        string buy = ind.Send("{\"event\":\"NEW_ORDER\",\"order_id\":\"N1\",\"symbol\":\"GC\",\"action\":\"BUY\",\"order_type\":\"MARKET\",\"volume\":1}");
        Pump(() => indSeen.First(l => Str(l, "ack_id") == buy) != null, "LICENSE ACK");
        Assert.Equal("LICENSE", Str(indSeen.First(l => Str(l, "ack_id") == buy), "status"));
        Assert.Null(eaSeen.First(l => l.Contains("\"N1\"")));
        var activity = All(run).OfType<ActivityPanel>().Single();
        Pump(() => All(activity).Any(c => (c.AccessibleDescription ?? "").Contains(Resources.Messages.BUX())), "BLOCKED row");
        // An order known only from the EA's reports, whose ack_id is not its own msg_id, still makes a row.
        activity.UpdateRows([new TradeJournal.TradeRecord { FromEa = true, OrderId = "E1", MsgId = "m2", AckId = "m1" }], true);
        Assert.Single(activity.GetRowLayouts());

        // A CLOSE is not gated: it reaches the ea and its ACK comes back.
        string close = ind.Send("{\"event\":\"CLOSE\",\"order_id\":\"P1\",\"symbol\":\"GC\",\"action\":\"SELL\",\"volume\":1.5}");
        Pump(() => indSeen.First(l => Str(l, "ack_id") == close) != null, "CLOSE ACK");
        Assert.Equal("OK", Str(indSeen.First(l => Str(l, "ack_id") == close), "status"));
        Assert.NotNull(eaSeen.First(l => l.StartsWith("<- ") && l.Contains("\"CLOSE\"")));

        var stop = Find<Button>(form, Resources.Messages.TM());
        Pump(() => stop.Visible && stop.Enabled, "Stop shown");
        stop.PerformClick();
        Pump(() => !run.IsRelayRunning() && !Listening(_up) && !Listening(_down) && !Listening(_http), "ports freed");

        // The accept-orders mode buttons (enabled while the relay is stopped) switch the targets in the switch file.
        string switchFile = Relay.AcceptOrdersPath;
        Pump(() => Find<RadioButton>(run, "无头只审计").Enabled, "mode buttons enabled");
        Find<RadioButton>(run, "无头只审计").PerformClick();
        Assert.Contains(Relay.TargetTcpMt + "=1\n", File.ReadAllText(switchFile));
        Assert.Contains(Relay.TargetTcpCt + "=0\n", File.ReadAllText(switchFile));
        Find<RadioButton>(run, "本机手动").PerformClick();
        Assert.Contains(Relay.TargetTcpMt + "=0\n", File.ReadAllText(switchFile));
        Assert.Contains(Relay.TargetTcpCt + "=1\n", File.ReadAllText(switchFile));
    }

    /// <summary>The indicator stand-in on the relay's upstream port, with what it receives.</summary>
    (Indicator ind, Seen indSeen) StartIndicator()
    {
        var ind = new Indicator { Out = TextWriter.Null };
        var indSeen = new Seen();
        ind.Received += indSeen.Add;
        ind.Start("127.0.0.1", _up);
        _cleanup.Add(ind.Stop);
        return (ind, indSeen);
    }

    /// <summary>Starts the relay with the Run page's Start, and the ea (holding the given positions) and indicator stand-ins on its ports.</summary>
    (Ea ea, Indicator ind, Seen indSeen) StartWithPeers(MainForm form, params string[] held)
    {
        form.NavigateToIndex(0);
        Find<Button>(form, Resources.Messages.Tm()).PerformClick();
        Pump(() => form.RunPanel().IsRelayRunning() && Listening(_up) && Listening(_down), "relay listening");
        var ea = new Ea { Out = TextWriter.Null, Broker = "Demo-Broker" };
        foreach (var id in held) ea.Hold(id, "XAUUSD", "BUY", 1.5m, 2350.25m);
        ea.StartTcp("127.0.0.1", _down);
        _cleanup.Add(ea.Stop);
        var (ind, indSeen) = StartIndicator();
        return (ea, ind, indSeen);
    }

    /// <summary>
    /// Answers the modal dialogs the app opens while the test pumps: a file dialog gets the next path
    /// and is confirmed; a message box is closed, its text kept.
    /// </summary>
    System.Windows.Forms.Timer AnswerDialogs(Queue<string> paths, List<string> closed)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Modal && f.Visible).ToList())
            {
                var name = All(f).OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith(".csv"));
                if (name != null && paths.Count > 0)
                {
                    name.Text = paths.Dequeue();
                    All(f).OfType<Button>().First(b => b.DialogResult != DialogResult.Cancel && b.Text.Replace("&", "") != "Cancel").PerformClick();
                }
                else if (name == null)
                {
                    // Mono's message box keeps its text in a field of its form.
                    closed.Add(f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f) as string ?? f.Text);
                    f.Close();
                }
            }
        };
        timer.Start();
        _cleanup.Add(timer.Dispose);
        return timer;
    }

    [Fact]
    public void FollowPage_ListsFiltersAndExportsTheRelaysTrades_ReconciliationShowsTheEasPositions()
    {
        WriteConfig();
        var form = Open();
        var (_, ind, indSeen) = StartWithPeers(form, "F1", "F2");
        string buy = ind.Send("{\"event\":\"NEW_ORDER\",\"order_id\":\"FN\",\"symbol\":\"GC\",\"action\":\"BUY\",\"order_type\":\"MARKET\",\"volume\":1}");
        string close = ind.Send("{\"event\":\"CLOSE\",\"order_id\":\"F1\",\"symbol\":\"GC\",\"action\":\"SELL\",\"volume\":1.5}");
        Pump(() => indSeen.First(l => Str(l, "ack_id") == buy) != null && indSeen.First(l => Str(l, "ack_id") == close) != null, "both ACKs");

        form.NavigateToIndex(1);
        var follow = form.FollowSegment();
        Assert.True(follow.ClickSegment(0));
        var run = form.RunPanel();
        var blotter = All(follow.GetBody(0)).OfType<OrderBlotter>().Single();
        Find<Button>(follow.GetBody(0), "Refresh").PerformClick();
        Pump(() => blotter.CountFor(OrderFilter.Closes) > 0 && blotter.CountFor(OrderFilter.Rejected) > 0, "blotter rows");
        int all = blotter.DisplayCount();
        // The page gets the height it asks for, so the grid is not cut off.
        Pump(() => follow.Height >= follow.GetPreferredHeight() && blotter.Height > 100, "the page's height");

        // The filter pills, clicked where they are painted.
        Assert.True(run.MatchesTradeFilter(OrderFilter.Closes));
        Assert.Equal(OrderFilter.Closes, blotter.CurrentFilter);
        Assert.Equal(blotter.CountFor(OrderFilter.Closes), blotter.DisplayCount());
        Assert.True(blotter.DisplayCount() < all);
        Assert.True(run.MatchesTradeFilter(OrderFilter.Rejected));
        Assert.Equal(blotter.CountFor(OrderFilter.Rejected), blotter.DisplayCount());
        Assert.Contains("FN", blotter.VisibleText());
        Assert.DoesNotContain("F1", blotter.VisibleText());

        // Export through the page's save dialog; a folder that does not exist is refused with the page's own message.
        string csv = Path.Combine(_env.Root, "trades.csv");
        var closed = new List<string>();
        AnswerDialogs(new Queue<string>([Path.Combine(_env.Root, "no-such-folder", "x.csv"), csv]), closed);
        Find<Button>(follow.GetBody(0), "Export").PerformClick();
        Assert.False(File.Exists(Path.Combine(_env.Root, "no-such-folder", "x.csv")));
        Assert.StartsWith("Export failed: DirectoryNotFoundException", Assert.Single(closed));
        Find<Button>(follow.GetBody(0), "Export").PerformClick();
        Assert.Equal("Trade event table exported to:\n" + csv + ".", closed[1]);
        string text = File.ReadAllText(csv);
        Assert.Contains("FN", text);
        Assert.Contains("F1", text);
        Assert.Contains("BLOCKED", text);

        // Reconciliation counts the two positions the ea reported in its STATE.
        Assert.True(follow.ClickSegment(1));
        Find<Button>(follow.GetBody(1), "Refresh").PerformClick();
        Pump(() => run.ReconSummary().Contains(Resources.Messages.aOB() + "2" + Resources.Messages.aOb()), "reconciliation of the ea's positions");
    }

    [Fact]
    public void SymbolsPage_TwoRulesApplied_WrittenWithBackupsToTheConfigAndTheTerminal_ReloadShowsThem()
    {
        WriteConfig();
        string config = LayoutAudit.BridgeConfig.ResolveConfigPath();
        string oldConfig = File.ReadAllText(config);
        // A terminal data folder under the data root's terminal root, holding an older copy of the config.
        string terminal = BridgeEnvironment.CombinePaths(BridgeEnvironment.GetLogRoot(), "A1B2C3");
        Directory.CreateDirectory(Path.Combine(terminal, Resources.Messages.ie()));
        string terminalCopy = Path.Combine(terminal, "MQL5", "Include", "bridge-config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(terminalCopy));
        File.WriteAllText(terminalCopy, "{}");

        var form = Open();
        form.NavigateToIndex(2);
        var symbols = form.SymbolsPage();
        var grid = All(symbols).OfType<EntryGrid>().Single();
        Assert.Equal(1, grid.LineCount());
        Find<Button>(symbols, Resources.Messages.AddLineButton()).PerformClick();
        Find<Button>(symbols, Resources.Messages.AddLineButton()).PerformClick();
        Assert.Equal(3, grid.LineCount());
        var boxes = All(grid).OfType<TextBox>().ToList(); // five a line: ATAS, MT, ratio, suffix, minimum volume
        boxes[5].Text = "NQ"; boxes[6].Text = "NAS100";
        boxes[10].Text = "ES"; boxes[11].Text = "US500";
        All(form).OfType<Button>().First(b => b.Text == Resources.Messages.ApplyButton() && b.Visible).PerformClick();

        foreach (string path in new[] { config, terminalCopy })
        {
            var rules = JsonNode.Parse(File.ReadAllText(path))!["rules"]!.AsArray().Select(r => r!["atas"] + ">" + r["mt"]).ToArray();
            Assert.Equal(new[] { "GC>XAUUSD", "NQ>NAS100", "ES>US500" }, rules);
        }
        Assert.Equal(oldConfig, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(config), "bridge-config.json.bak-*"))));
        Assert.Equal("{}", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(terminalCopy), "bridge-config.json.bak-*"))));

        // Edits not applied are dropped by Reload, which shows the rules of the file again.
        boxes[5].Text = "YM";
        Find<Button>(symbols, Resources.Messages.ReloadButton()).PerformClick();
        Assert.Equal(new[] { "GC>XAUUSD", "NQ>NAS100", "ES>US500" }, grid.GetEntries().Select(r => r.Atas + ">" + r.Infix).ToArray());

        // A port that is no number is refused in the connection dialog: its text is reported and nothing is written.
        string written = File.ReadAllText(config);
        var asked = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        bool typed = false;
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Name == Resources.Messages.ConnectionDialogName());
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != dialog && f != _form && f.Modal);
            if (box != null)
            {
                asked.Add(box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(box) as string);
                box.Close();
            }
            else if (dialog != null && !typed)
            {
                typed = true;
                All(dialog).OfType<TextBox>().First(t => t.Text == _up.ToString()).Text = "80x8";
                // Clicked after this tick returns, so the timer ticks on inside the message box it opens.
                dialog.BeginInvoke(new Action(All(dialog).OfType<Button>().First(b => b.Text == Resources.Messages.ApplyButton()).PerformClick));
            }
            else if (dialog != null) dialog.Close();
        };
        timer.Start();
        _cleanup.Add(timer.Dispose);
        symbols.ShowConnectionDialog(form);
        timer.Stop();
        Assert.Equal(new[] { Resources.Messages.WarningsConfirmPrefix() + "1" + Resources.Messages.WarningsConfirmSuffix() }, asked);
        Assert.Contains(Resources.Messages.ErrorPrefix() + "80x8", symbols.GetResultText());
        Assert.Equal(written, File.ReadAllText(config));
    }

    /// <summary>A TextWriter that hands each written line on.</summary>
    sealed class LineWriter(Action<string> sink) : TextWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
        public override void WriteLine(string value) => sink(value);
    }
}
