using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AtasBridgeRelay;
using Peers;
using Msg = Resources.Messages;

namespace App.Tests;

/// <summary>
/// The desktop app's command-line commands as a user starts them: App.exe under Mono with a switch (a
/// Messages getter's switch text), its own data root, home and licence server base (the refusing stand-in).
/// Checks that need Windows may fail here; the report and the exit code must still come back.
/// </summary>
public sealed class CommandLineTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string _root = Path.Combine(Path.GetTempPath(), "cli-tests-" + Guid.NewGuid().ToString("N"));
    readonly LicenseServer _server = new LicenseServer(0, null);
    readonly string _serverBase;
    readonly Dictionary<string, string> _env = new();

    public CommandLineTests()
    {
        _serverBase = _server.Start();
        Directory.CreateDirectory(Path.Combine(_root, "data"));
        Directory.CreateDirectory(Path.Combine(_root, "home"));
    }

    public void Dispose()
    {
        _server.Stop();
        try { Directory.Delete(_root, true); } catch { }
    }

    (int exit, string stdout, string stderr) RunApp(params string[] args) => RunApp(90000, args);

    (int exit, string stdout, string stderr) RunApp(int timeoutMs, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "App.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Bin,
        };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_root, "home", ".config");
        psi.EnvironmentVariables[Msg.ww()] = Path.Combine(_root, "data");
        psi.EnvironmentVariables[Msg.Bpl()] = _serverBase;
        foreach (var pair in _env) psi.EnvironmentVariables[pair.Key] = pair.Value;
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        try
        {
            Assert.True(p.WaitForExit(timeoutMs), "App.exe did not exit within " + timeoutMs / 1000 + " s");
            p.WaitForExit();
            return (p.ExitCode, stdout.Result, stderr.Result);
        }
        finally { if (!p.HasExited) try { p.Kill(); } catch { } }
    }

    [Fact]
    public void SelfCheckSwitchPrintsAParsableJsonReportWithTheFramingSelfTestPassed()
    {
        string framing = null;
        FramingSelfTest.Run((name, pass, detail) => framing = name);

        var (exit, stdout, stderr) = RunApp(Msg.xz());

        using var json = JsonDocument.Parse(stdout);
        var root = json.RootElement;
        var checks = root.GetProperty(Msg.BjZ()).EnumerateArray().ToList();
        int failures = checks.Count(c => c.GetProperty(Msg.Bjy()).GetString() != Msg.GP());
        Assert.Equal(root.GetProperty(Msg.BjX()).GetInt32(), checks.Count);
        Assert.Equal(failures, root.GetProperty(Msg.P()).GetInt32());
        Assert.Equal(failures == 0 ? 0 : 1, exit);
        Assert.Equal(failures == 0 ? Msg.GP() : Msg.Go(), root.GetProperty(Msg.ek()).GetString());
        Assert.Contains(checks, c => c.GetProperty(Msg.BjY()).GetString() == framing && c.GetProperty(Msg.Bjy()).GetString() == Msg.GP());
    }

    [Fact]
    public void LayoutCheckSwitchAuditsTheRunPagesDialogsAndTheOnesAfterThemAndEnds()
    {
        var (exit, stdout, _) = RunApp(300000, Msg.YE());
        // The runtime dialog is audited (under Mono it may not be the active form: a failure line),
        // then closed, so the Symbols connection dialog's probe after it runs too.
        Assert.Contains(Msg.PT() + Msg.HA() + Msg.QN(), stdout);
        Assert.Contains(Msg.PT() + Msg.nb() + Msg.QN(), stdout);
        Assert.Contains("Summary: ", stdout);
        Assert.InRange(exit, 0, 1);
    }

    [Fact]
    public void ScenarioSwitchRunsTheLayoutAuditOnTheSymbolsPageOfTheSavedRules()
    {
        // The layout audit (LayoutAudit.Program.Main, chosen by BNA) reads the Symbols page the saved config fills.
        string config = Path.Combine(_root, "data", Msg.Js(), Msg.wz(), "bridge-config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "{ \"rules\": [ { \"atas\": \"GC\", \"mt\": \"XAUUSD\" }, { \"atas\": \"NQ\", \"mt\": \"NAS100\" } ] }");
        _env[Msg.BNA()] = Msg.ag();

        var (exit, stdout, _) = RunApp(300000, Msg.Yk());

        var lines = stdout.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var checks = lines.Select(l => Regex.Match(l, "^" + Msg.BQu() + "(\\w+?)" + Msg.ad() + "(" + Msg.ae() + "|" + Msg.aE() + ")(.*)"))
            .Where(m => m.Success).ToDictionary(m => m.Groups[1].Value);
        // The rows check passes on the two saved rules and reports their count.
        Assert.Equal(Msg.ae(), checks[Msg.BRc()].Groups[2].Value);
        Assert.StartsWith(Msg.aU() + "2" + Msg.CK(), checks[Msg.BRc()].Groups[3].Value);
        Assert.Contains(Msg.GR() + (exit == 0 ? Msg.GP() : Msg.Go()), lines);
    }
}
