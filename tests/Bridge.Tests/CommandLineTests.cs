using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AtasBridgeRelay;
using Peers;
using Msg = Resources.Messages;

namespace App.Tests;

/// <summary>
/// The desktop app's command-line commands as a user starts them: App.exe under Mono with a switch (a
/// Messages getter's name), its own data root, home and licence server base (the refusing stand-in).
/// Checks that need Windows may fail here; the report and the exit code must still come back.
/// </summary>
public sealed class CommandLineTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string _root = Path.Combine(Path.GetTempPath(), "cli-tests-" + Guid.NewGuid().ToString("N"));
    readonly LicenseServer _server = new LicenseServer(0, null);
    readonly string _serverBase;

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
}

/// <summary>
/// The scenario command's target (switch Yk: Licensing.ScenarioRunner.Run) with the environment
/// variable that selects the layout audit, LayoutAudit.Program.Main: it opens the main window under
/// Xvfb, walks its steps and prints a pass/fail line per check and a last verdict line. The switch
/// itself is matched case-insensitively and never reaches Yk past YK, so the target is called here.
/// </summary>
[Collection("Process environment")]
public sealed class ScenarioCommandTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "scenario-tests-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, string> _savedEnv = new();

    public ScenarioCommandTests()
    {
        Directory.CreateDirectory(_root);
        SetEnv(Msg.ww(), _root);
        SetEnv(Msg.BNA(), Msg.ag());
    }

    public void Dispose()
    {
        foreach (var pair in _savedEnv)
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        try { Directory.Delete(_root, true); } catch { }
    }

    void SetEnv(string name, string value)
    {
        _savedEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    [Fact]
    public void LayoutAuditScenarioPrintsItsChecksAndAVerdictThatMatchesTheExitCode()
    {
        var output = new StringWriter();
        TextWriter savedOut = Console.Out;
        int exit = -1;
        Exception error = null;
        var thread = new Thread(() => { try { exit = Licensing.ScenarioRunner.Run(null); } catch (Exception ex) { error = ex; } }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        Console.SetOut(output);
        try
        {
            thread.Start();
            Assert.True(thread.Join(120000), "the layout audit did not finish within 120 s");
        }
        finally { Console.SetOut(savedOut); }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();

        var lines = output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        var checks = lines.Select(l => Regex.Match(l, "^" + Msg.BQu() + "\\w+?" + Msg.ad() + "(" + Msg.ae() + "|" + Msg.aE() + ")"))
            .Where(m => m.Success).ToList();
        Assert.NotEmpty(checks);
        bool passed = checks.All(m => m.Groups[1].Value == Msg.ae());
        Assert.Equal(passed ? 0 : 1, exit);
        Assert.Contains(Msg.GR() + (passed ? Msg.GP() : Msg.Go()), lines);
    }
}
