using System.Diagnostics;
using System.Text;
using System.Text.Json;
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

    (int exit, string stdout, string stderr) RunApp(params string[] args)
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
            Assert.True(p.WaitForExit(90000), "App.exe did not exit within 90 s");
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
}
