using System.Net;
using System.Net.Sockets;
using System.Text;
using AtasBridgeRelay;
using LayoutAudit;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The licence gate as the app joins it: LicenseManager against the refusing licence-server stand-in,
/// named by the server base's environment override. Each test gets its own data root, config folder
/// (Mono's ApplicationData) and registry key, so no state of a real install is read or written.
/// The environment is the process's, so the class sits in the collection every test that sets it shares.
/// </summary>
[Collection("Process environment")]
public sealed class LicensingTests : IDisposable
{
    readonly AppEnvironment _env = new AppEnvironment("licensing-tests");
    string _root => _env.Root;
    LicenseServer _server => _env.Server;

    public void Dispose() => _env.Dispose();

    [Fact]
    public void ActivationIsRefusedByTheServerAndTheStatusStaysUnlicensed()
    {
        var license = new LicenseManager();
        license.K();

        bool ok = license.Activate("ABCD-EFGH-JKLM-NPQR", out string message);

        Assert.False(ok);
        Assert.Equal(TripleRecord.Unlicensed, license.GetStatus());
        Assert.Contains("403", message);
        Assert.Contains("refused", message);
        Assert.Single(_server.Requests);
        Assert.StartsWith("POST /", _server.Requests[0]);
        Assert.False(license.CheckGate("order-1", "{}").Allow);
    }

    [Fact]
    public void RelayGateBlocksNewOrderWithLicenseAckWhileCloseGoesThrough()
    {
        int port = FreePort();
        var cfg = new RelayConfig();
        cfg.Listen.Port = port;
        cfg.Downstream.Enabled = false;
        cfg.Http.Enabled = false;
        cfg.FileChannel.Enabled = false;
        cfg.Logging.Dir = Path.Combine(_root, "logs");
        var relay = new Relay(cfg);
        new LicenseManager().AttachRelay(relay);
        var trades = new List<TradeEvent>();
        relay.TradeObserved += e => { lock (trades) trades.Add(e); };
        var thread = new Thread(relay.Run) { IsBackground = true };
        thread.Start();
        try
        {
            using var client = Connect(port);
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.UTF8);
            Send(stream, Frame(1, "HELLO", "hello-1", null));
            Send(stream, Frame(2, "NEW_ORDER", "new-1", "A1"));
            Send(stream, Frame(3, "CLOSE", "close-1", "A1"));

            string ack = ReadUntil(reader, l => l.Contains("\"ack_id\":\"new-1\""));
            Assert.Contains("\"status\":\"LICENSE\"", ack);
            Assert.Contains("\"error_code\":\"Unlicensed\"", ack);
            Assert.True(WaitFor(() => { lock (trades) return trades.Any(t => t.Event == "CLOSE"); }));
            lock (trades)
            {
                Assert.Equal("BLOCKED", trades.Single(t => t.Event == "NEW_ORDER").Status);
                Assert.Equal("SENT", trades.Single(t => t.Event == "CLOSE").Status);
            }
        }
        finally
        {
            relay.Stop();
            thread.Join(5000);
        }
    }

    [Fact]
    public void TrialIsNotTriedTwiceWithinTenMinutes()
    {
        new LicenseManager().RunHeartbeat();
        // A second instance stands for the next start of the program: the try is kept on disk.
        var next = new LicenseManager();
        next.RunHeartbeat();

        Assert.Single(_server.Requests);
    }

    [Fact]
    public void StateIsTrustedOnlyWhileItsGuardMatches()
    {
        // The first start saves the state with its guard; the next start finds them matching.
        new LicenseManager().K();
        var next = new LicenseManager();
        next.K();
        Assert.Equal(GuardStatus.Ok, next.GetStateStatus());
        Assert.Equal(TripleRecord.Unlicensed, next.GetStatus());

        // An edit of the state file (another card key) no longer matches the sealed guard.
        var options = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        string path = LicenseManager.GetStatePath();
        var state = System.Text.Json.JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path), options);
        Assert.False(string.IsNullOrEmpty(state.Guard));
        state.CardKey = "EEEE-FFFF-GGGG-HHHH";
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(state, options));
        string edited = File.ReadAllText(path);

        var license = new LicenseManager();
        license.K();

        Assert.Equal(GuardStatus.Mismatch, license.GetStateStatus());
        Assert.Equal(TripleRecord.Invalid, license.GetStatus());
        GateDecision decision = license.CheckGate("order-1", "{}");
        Assert.False(decision.Allow);
        Assert.Equal("Invalid", decision.Code);
        // Nothing is sealed over the untrusted state: the file is left as it was.
        Assert.Equal(edited, File.ReadAllText(path));
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static TcpClient Connect(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { return new TcpClient("127.0.0.1", port); }
            catch (SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(50); }
        }
    }

    static string Frame(int seq, string ev, string msgId, string orderId) =>
        "{\"v\":1,\"seq\":" + seq + ",\"event\":\"" + ev + "\",\"msg_id\":\"" + msgId + "\",\"source\":\"ATAS-TEST\""
        + (orderId == null ? "" : ",\"order_id\":\"" + orderId + "\",\"symbol\":\"EURUSD\",\"action\":\"BUY\",\"order_type\":\"MARKET\",\"volume\":0.01")
        + "}";

    static void Send(NetworkStream stream, string line)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        stream.Write(bytes, 0, bytes.Length);
    }

    static string ReadUntil(StreamReader reader, Func<string, bool> match)
    {
        var read = Task.Run(() =>
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                if (match(line)) return line;
            return null;
        });
        Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "no matching line within 10 s");
        Assert.NotNull(read.Result);
        return read.Result;
    }

    static bool WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
