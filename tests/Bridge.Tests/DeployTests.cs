using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// What the Deploy page's test (ToolPagesTests) does not reach: the supervisor's refusal of a
/// second start while the console bridge (ctrader/ beside the app) runs against the fix-server stand-in.
/// </summary>
[Collection("Process environment")]
public sealed class DeployTests : IDisposable
{
    const string User = "1234567", Pass = "s3cret";
    readonly string _root = Path.Combine(Path.GetTempPath(), "deploy-tests-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, string> _savedEnv = new();
    /// <summary>
    /// Static override, saved so Dispose hands later tests in the collection the value it found.
    /// </summary>
    readonly string _savedLogDir = BridgeEnvironment.LogDirOverride;

    public DeployTests()
    {
        Directory.CreateDirectory(_root);
        SetEnv(Resources.Messages.ww(), _root);
        BridgeEnvironment.LogDirOverride = Path.Combine(_root, "logs");
    }

    public void Dispose()
    {
        foreach (var pair in _savedEnv)
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        BridgeEnvironment.LogDirOverride = _savedLogDir;
        try { Directory.Delete(_root, true); } catch { }
    }

    void SetEnv(string name, string value)
    {
        // This is null when the variable was unset, and setting null removes it, so Dispose
        // restores the unset state too.
        _savedEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    [Fact]
    public void Supervisor_RefusesASecondStartWhileTheConsoleBridgeRuns()
    {
        var server = new FixServer(0, ["41 XAUUSD 2350.25"], [], User, Pass, null);
        int port = server.Start();
        try
        {
            var cfg = new ConnectionSettings { Host = "127.0.0.1", Port = port, UseSsl = false, SenderCompId = "demo." + User, Username = User, Password = Pass };
            SettingsStore.SaveSettings(cfg);

            // Null means started. A second start while the first runs returns the already-running
            // message.
            Assert.Null(ProcessSupervisor.Start(cfg, 1));
            Assert.True(ProcessSupervisor.IsRunning());
            Assert.Equal(Resources.Messages.SupervisorAlreadyRunning(), ProcessSupervisor.Start(cfg, 1));
            Assert.StartsWith(Resources.Messages.SupervisorStopped(), ProcessSupervisor.Stop());
            Assert.False(ProcessSupervisor.IsRunning());
        }
        finally
        {
            // Stops the bridge when an assert failed mid-run, so no console bridge outlives the
            // test.
            if (ProcessSupervisor.IsRunning()) ProcessSupervisor.Stop();
            server.Stop();
        }
    }
}
