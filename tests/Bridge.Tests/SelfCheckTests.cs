using System.Text.Json;
using AtasBridgeRelay;
using Licensing;

namespace App.Tests;

/// <summary>
/// The self-check command's target as the launcher calls it (switch xZ: SelfCheckRunner.A with a
/// line sink, then the report; xz: the report as JSON). Checks that need Windows may fail here; the
/// relay's framing self-test must be among them and pass. Its files go to a fresh data root.
/// </summary>
[Collection("Process environment")]
public sealed class SelfCheckTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "selfcheck-tests-" + Guid.NewGuid().ToString("N"));
    readonly string _savedRoot = Environment.GetEnvironmentVariable(Resources.Messages.ww());

    public SelfCheckTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Resources.Messages.ww(), _savedRoot);
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public void SelfCheckReportsEveryCheckWithTheFramingSelfTestPassed()
    {
        string framing = null;
        FramingSelfTest.Run((name, pass, detail) => framing = name);
        var lines = new List<string>();

        int exitCode = SelfCheckRunner.A(lines.Add, out CheckReport report);

        Assert.Contains(report.Checks, c => c.Name == framing && c.Pass);
        Assert.All(report.Checks, c => Assert.False(string.IsNullOrEmpty(c.Name)));
        Assert.Equal(report.IsPassing() ? 0 : 1, exitCode);
        // Every check has its own line in the text report.
        Assert.All(report.Checks, c => Assert.Contains(lines, l => l.Contains(c.Name)));
        using var json = JsonDocument.Parse(SelfCheckRunner.BuildReportJson(report, exitCode == 0));
        Assert.Equal(report.Checks.Count, json.RootElement.GetProperty(Resources.Messages.BjZ()).GetArrayLength());
        Assert.Equal(report.CountFailures(), json.RootElement.GetProperty(Resources.Messages.P()).GetInt32());
    }
}
