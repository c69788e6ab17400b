/*
 * Runs the console bridge executable under mono against a FIX server and checks its exit codes and
 * marker lines. The server is either the in-process FixServer or Peers.exe started as its own
 * process. The remaining tests call FixFraming, BridgeToFix, OrderMap and DownstreamLogic
 * directly. Each test instance writes symbol, position and mapping files into its own temp folder,
 * and Conf adds a fresh conf file there on every call. RunBridge merges stdout and stderr into one
 * string, so assertions can search either stream.
 */
extern alias host;
using System.Diagnostics;
using System.Text;
using host::AtasCtBridge.Core;
using Peers;

namespace Bridge.Tests;

/// <summary>The console bridge (AtasCtBridge.exe) against the fix-server stand-in, and the FIX rules it rests on.</summary>
public sealed class ConsoleBridgeTests : IDisposable
{
    /// <summary>
    /// The same credentials go to the server and into every conf file, so logon succeeds only when
    /// Conf is handed Pass.
    /// </summary>
    const string User = "1234567", Pass = "s3cret";
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, removed again
    /// in Dispose.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ctb-" + Guid.NewGuid().ToString("N"));

    public ConsoleBridgeTests()
    {
        Directory.CreateDirectory(_dir);
        // Three symbol lines are why the test job expects Symbols = 3; the single position refers
        // to id 41 (XAUUSD), giving Positions = 1.
        File.WriteAllLines(Path.Combine(_dir, "symbols.txt"), ["1 EURUSD 1.0850", "41 XAUUSD 2350.25", "10 NAS100 18250.5"]);
        File.WriteAllLines(Path.Combine(_dir, "positions.txt"), ["41 BUY 1.50"]);
        // Only GC and NQ are mapped, so "--expect=GC,ZZ" yields exactly one missing entry, the one
        // for ZZ.
        File.WriteAllText(Path.Combine(_dir, "mapping.json"),
            "{ \"symbols\": [ { \"atas\": \"GC\", \"mt\": \"XAUUSD\" }, { \"atas\": \"NQ\", \"mt\": \"NAS100\" } ] }");
    }

    public void Dispose()
    {
        // Delete failures are swallowed so cleanup cannot fail a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void TestJob_AgainstFixServer_LogsOnCountsAndChecksMapping()
    {
        var server = new FixServer(0, File.ReadAllLines(Path.Combine(_dir, "symbols.txt")),
            File.ReadAllLines(Path.Combine(_dir, "positions.txt")), User, Pass, null);
        try
        {
            // The server was created with port 0; Start returns the port it actually bound.
            int port = server.Start();
            var (exit, output) = RunBridge("--test", "--conf=" + Conf(port, Pass), "--config=" + Path.Combine(_dir, "mapping.json"), "--expect=GC,ZZ");

            Assert.Equal(0, exit);
            Assert.Contains("CTBRIDGE-TEST: PASS", output);
            Assert.Contains("GC -> XAUUSD", output);
            // TestLine picks out the single marker line, and ParseTestMessage turns it into fields
            // such as Ok, Symbols, Positions and Missing.
            var test = LayoutAudit.ProtocolMessages.ParseTestMessage(TestLine(output));
            Assert.NotNull(test);
            Assert.True(test!.Ok);
            Assert.Equal(3, test.Symbols);
            Assert.Equal(1, test.Positions);
            Assert.Single(test.Missing);
            Assert.StartsWith("ZZ", test.Missing[0]);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void TestJob_WrongPassword_FailsAtLogonWithExit1()
    {
        var server = StartServerProcess(out int port);
        try
        {
            // The server runs as a separate process here; a wrong password must fail at the
            // "logon" stage with exit code 1.
            var (exit, output) = RunBridge("--test", "--conf=" + Conf(port, "not-the-password"));

            Assert.Equal(1, exit);
            Assert.Contains("CTBRIDGE-TEST: FAIL", output);
            Assert.Equal("logon", LayoutAudit.ProtocolMessages.ParseTestMessage(TestLine(output))!.Stage);
        }
        finally { try { server.Kill(); } catch { } server.Dispose(); }
    }

    [Fact]
    public void ConfWithoutPassword_StopsWithExit2()
    {
        // Passing null leaves out the pass= line entirely.
        var (exit, output) = RunBridge("--conf=" + Conf(1, null));

        Assert.Equal(2, exit);
        Assert.Contains("CTBRIDGE-HOST: FAIL", output);
    }

    [Fact]
    public void Build_WritesBodyLengthAndCheckSum()
    {
        string raw = Encoding.ASCII.GetString(FixFraming.Build("A", 7, "S", "T", "TRADE", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc),
            new FixBody().Add(98, "0").Add(108, 30)));

        Assert.StartsWith("8=FIX.4.4\u00019=", raw);
        // "8=FIX.4.4" plus SOH is 10 characters, so this SOH ends the 9= field; its digits start
        // at index 12, and bodyStart - 13 drops the SOH. With "...9=85^", bodyStart is 15 and
        // Substring(12, 2) gives "85".
        int bodyStart = raw.IndexOf('\u0001', 10) + 1;
        int trailer = raw.LastIndexOf("10=", StringComparison.Ordinal);
        Assert.Equal(raw.Substring(12, bodyStart - 13), (trailer - bodyStart).ToString());
        // The checksum is the byte sum of everything before "10=", mod 256, padded to three
        // digits: a sum of 1306 gives 1306 % 256 = 26, written "026".
        Assert.Equal((Encoding.ASCII.GetBytes(raw.Substring(0, trailer)).Sum(b => b) % 256).ToString("000"), raw.Substring(trailer + 3, 3));
        // Header fields come in the order 35, 49, 56, 57, 34, 52, with a millisecond timestamp,
        // followed by the body fields in Add order.
        Assert.Equal("35=A\u000149=S\u000156=T\u000157=TRADE\u000134=7\u000152=20260102-03:04:05.000\u000198=0\u0001108=30\u0001",
            raw.Substring(bodyStart, trailer - bodyStart));
    }

    [Fact]
    public void Split_KeepsAPartialMessageUntilItIsComplete()
    {
        string first = Frame("y", new FixBody().Add(55, "1").Add(1007, "EURUSD"));
        string second = Frame("AP", new FixBody().Add(721, "1001").Add(704, "150"));
        string stream = first + second;
        // Every cut point is tried, so the first chunk may end mid-tag, mid-value or exactly
        // between the two messages. Split must return only complete messages and leave the rest in
        // buf through the ref parameter.
        for (int cut = 1; cut < stream.Length; cut++)
        {
            string buf = stream.Substring(0, cut);
            var got = FixFraming.Split(ref buf).ToList();
            buf += stream.Substring(cut);
            got.AddRange(FixFraming.Split(ref buf));

            Assert.Equal(new[] { first, second }, got);
            Assert.Equal("", buf);
        }
    }

    [Fact]
    public void BridgeToFix_RefusesAMissingSymbol()
    {
        var now = DateTime.UtcNow;
        // One call gets an empty symbol and the other gets null; both must be refused without
        // building a body.
        var results = new[]
        {
            BridgeToFix.Close("c2", "", "SELL", 1m, "1001", now, "1"),
            BridgeToFix.NewProtectiveStop("c3", null, "1", 1m, 2300m, "1001", now),
        };
        Assert.All(results, r => { Assert.False(r.Ok); Assert.Null(r.Body); Assert.Equal("SYMBOL_NOT_MAPPED", r.ErrorCode); });
    }

    [Fact]
    public void Reconcile_KeepsTheOrderOfAPositionTheServerStillHolds()
    {
        var map = new OrderMap();
        // The execution report ties order A1 to position 1003. A reconcile that still lists 1003
        // must keep that link.
        map.OnOrderSent("ctb-2", "A1");
        map.OnExecutionReport("ctb-2", "1002", "1003", "1");

        // The console bridge hands over the server's position ids as (id, id) pairs.
        map.OnReconcile([new KeyValuePair<string, string>("1003", "1003")]);

        Assert.True(map.TryGetPosition("A1", out var pos));
        Assert.Equal("1003", pos);
    }

    [Fact]
    public void Modify_WhenTheStopCannotBeSent_StillPlacesTheTarget()
    {
        var map = new OrderMap();
        map.OnOrderSent("ctb-1", "A1");
        map.OnExecutionReport("ctb-1", "1002", "1003", "1");
        var fix = new StopRefusingChannel();
        int next = 0;
        // The resolver maps only GC, to "41"; order ids come out as ctb-m1, ctb-m2 and so on.
        var logic = new host::AtasCtBridge.Bridge.DownstreamLogic(fix, map, (Func<string, string>)(s => s == "GC" ? "41" : null),
            () => "ctb-m" + ++next, () => DateTime.UtcNow);

        // The MODIFY carries both sl and tp. The stop send throws, so the ack reports
        // FIX_SEND_FAILED, yet the limit target (40=2, price 2400, position 1003) must still be
        // the one body sent.
        string ack = logic.Handle("{\"event\":\"MODIFY\",\"msg_id\":\"m1\",\"order_id\":\"A1\",\"symbol\":\"GC\",\"volume\":1,\"sl\":2300.5,\"tp\":2400}");

        Assert.Contains("\"error_code\":\"FIX_SEND_FAILED\"", ack);
        var target = Assert.Single(fix.Sent);
        Assert.Equal(("2", "2400", "1003"), (target.Get(40), target.Get(44), target.Get(721)));
    }

    /// <summary>A FIX link whose send of a stop order (40=3) fails.</summary>
    sealed class StopRefusingChannel : host::AtasCtBridge.Bridge.IFixChannel
    {
        public readonly List<FixBody> Sent = new();
        public string Send(string msgType, FixBody body)
        {
            // Stop orders throw; every other body is recorded and answered with its tag 11 value.
            if (body.Get(40) == "3") throw new IOException("link broken");
            Sent.Add(body);
            return body.Get(11);
        }
    }

    static string Frame(string type, FixBody body) =>
        Encoding.ASCII.GetString(FixFraming.Build(type, 1, "cServer", "C", null, DateTime.UtcNow, body));

    /// <summary>
    /// Single throws unless exactly one line begins with the marker and a tab.
    /// </summary>
    static string TestLine(string output) =>
        output.Split('\n').Select(l => l.TrimEnd('\r')).Single(l => l.StartsWith(LayoutAudit.ProtocolMessages.TestMarker + "\t", StringComparison.Ordinal));

    string Conf(int port, string? pass)
    {
        string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".conf");
        File.WriteAllLines(path, new[] { "host=127.0.0.1", "port=" + port, "ssl=0", "sendercompid=demo.1234567", "user=" + User }
            .Concat(pass == null ? [] : ["pass=" + pass]));
        return path;
    }

    static ProcessStartInfo Mono(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Bin,
        };
        // MONO_IOMAP=all makes Mono resolve paths case-insensitively and accept backslash
        // separators.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return psi;
    }

    static (int exit, string output) RunBridge(params string[] args)
    {
        using var p = Process.Start(Mono("AtasCtBridge.exe", args))!;
        // Both pipes are read asynchronously before waiting, so the child cannot stall on a full
        // output buffer.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        try
        {
            Assert.True(p.WaitForExit(60000), "the console bridge did not exit within 60 s");
            // The untimed WaitForExit also waits for the redirected streams to reach end of file,
            // so the Result values below are complete.
            p.WaitForExit();
            return (p.ExitCode, stdout.Result + stderr.Result);
        }
        finally { if (!p.HasExited) try { p.Kill(); } catch { } }
    }

    /// <summary>Peers.exe fix-server as its own process on a free port, read from its first line.</summary>
    Process StartServerProcess(out int port)
    {
        var p = Process.Start(Mono("Peers.exe", ["fix-server", "--port=0", "--symbols=" + Path.Combine(_dir, "symbols.txt"), "--user=" + User, "--pass=" + Pass]))!;
        var first = p.StandardOutput.ReadLineAsync();
        // Waits up to 20 s for the first stdout line, which must announce the listening address.
        if (!first.Wait(20000) || first.Result == null || !first.Result.Contains("listening on 127.0.0.1:"))
        {
            try { p.Kill(); } catch { }
            throw new InvalidOperationException("fix-server did not start: " + first.Status);
        }
        port = int.Parse(first.Result.Substring(first.Result.LastIndexOf(':') + 1));
        // Stdout keeps being drained in the background so the server never blocks on a full pipe;
        // the task is deliberately not awaited.
        p.StandardOutput.ReadToEndAsync();
        return p;
    }
}
