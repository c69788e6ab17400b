using System.Diagnostics;
using System.Text;
using LayoutAudit;
using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The Deploy, Registration and update jobs through the app's own classes: install targets found in
/// a platform and terminal folder tree made here (under the data root the app's override names),
/// installed and uninstalled as the Deploy page does; the FIX settings file and the real console
/// bridge (ctrader/ beside the app) against the fix-server stand-in, once as `--test` and once
/// supervised; the update check against the refusing licence-server stand-in; the registration
/// script's stand-in under Node.js.
/// </summary>
[Collection("Process environment")]
public sealed class DeployTests : IDisposable
{
    const string User = "1234567", Pass = "s3cret";
    const int WaitMs = 60000;
    readonly string _root = Path.Combine(Path.GetTempPath(), "deploy-tests-" + Guid.NewGuid().ToString("N"));
    readonly Dictionary<string, string> _savedEnv = new();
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
        _savedEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>A terminal data folder under the data root's terminal root, with the given MQL folder (none when null).</summary>
    string Terminal(string name, string mqlDir)
    {
        string dir = BridgeEnvironment.CombinePaths(BridgeEnvironment.GetLogRoot(), name);
        Directory.CreateDirectory(mqlDir == null ? dir : Path.Combine(dir, mqlDir));
        return dir;
    }

    [Fact]
    public void InstallTargets_FoundInTheTree_InstallWritesTheArtifactsAndUninstallRemovesThem()
    {
        Directory.CreateDirectory(BridgeEnvironment.GetAppDataDir());
        string mt5 = Terminal("A1B2C3", Resources.Messages.ie());
        string mt4 = Terminal("D4E5F6", Resources.Messages.@if());
        File.WriteAllText(Path.Combine(mt4, Resources.Messages.Xj()), "terminal4-origin");
        Terminal(Resources.Messages.XI(), Resources.Messages.ie());
        Terminal("NoMqlFolder", null);

        var targets = BridgeEnvironment.BuildInstallItems(true);

        Assert.Equal(new[] { TargetKind.AtasIndicator, TargetKind.AtasXIndicator, TargetKind.AtasBridge },
            targets.Take(3).Select(t => t.Kind).ToArray());
        Assert.Equal(new[] { mt4, mt5 }.OrderBy(r => r).ToArray(), targets.Skip(3).Select(t => t.Root).OrderBy(r => r).ToArray());
        Assert.Equal(TargetKind.MT5, targets.Single(t => t.Root == mt5).Kind);
        Assert.Equal("terminal4-origin", targets.Single(t => t.Root == mt4).Detail);
        Assert.All(targets, t => Assert.True(t.Available, t.DisplayName + ": " + t.GroupNote));

        foreach (var t in targets)
        {
            var report = ArtifactInstaller.InstallPackage(t, false);
            Assert.False(report.Failed, string.Join("\n", report.Messages));
            Assert.Equal(InstallState.UpToDate, ArtifactInstaller.GetPackageState(t, out _));
        }
        var artifacts = targets.SelectMany(t => t.Artifacts).ToList();
        Assert.All(artifacts, a => Assert.Equal(
            a.HasGenerator() ? a.Generator() : EmbeddedResources.GetBytes(a.FileName), File.ReadAllBytes(a.Destination)));
        Assert.All(artifacts.Where(a => a.FileName == Resources.Messages.iE()),
            a => Assert.Equal("{}", File.ReadAllText(a.Destination).Trim()));
        Assert.Empty(EmbeddedResources.MissingResources());

        var records = ArtifactInstaller.ListArtifactRecords(targets);
        Assert.All(records, r => Assert.True(r.Exists, r.Destination));
        foreach (var t in targets)
            Assert.False(ArtifactInstaller.UninstallPackage(t).Failed);

        Assert.All(artifacts, a => Assert.False(File.Exists(a.Destination), a.Destination));
        Assert.All(artifacts, a => Assert.False(File.Exists(a.Destination + Resources.Messages.js())));
        // The user-owned config copies are kept as a backup beside the removed file.
        Assert.All(artifacts.Where(a => a.UserOwned),
            a => Assert.Single(Directory.GetFiles(Path.GetDirectoryName(a.Destination), a.FileName + Resources.Messages.jE() + "*")));
        Assert.All(targets, t => Assert.Equal(InstallState.NotInstalled, ArtifactInstaller.GetPackageState(t, out _)));
    }

    static ConnectionSettings Settings(int port, string pass) => new ConnectionSettings
    {
        Host = "127.0.0.1", Port = port, UseSsl = false, SenderCompId = "demo." + User, Username = User, Password = pass,
    };

    FixServer StartFixServer(out int port)
    {
        var server = new FixServer(0, ["1 EURUSD 1.0850", "41 XAUUSD 2350.25", "10 NAS100 18250.5"], ["41 BUY 1.50"], User, Pass, null);
        port = server.Start();
        // The Symbols page's mapping file, which both runs of the console bridge are given.
        string mapping = LayoutAudit.BridgeConfig.ResolveConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(mapping));
        File.WriteAllText(mapping, "{ \"symbols\": [ { \"atas\": \"GC\", \"mt\": \"XAUUSD\" } ] }");
        return server;
    }

    [Fact]
    public void ConnectionTest_WritesTheFixConfAndReadsTheConsoleBridgesResult()
    {
        var server = StartFixServer(out int port);
        try
        {
            SettingsStore.SaveSettings(Settings(port, Pass));
            Assert.StartsWith(BridgeEnvironment.GetDataDir(), SettingsStore.SettingsFilePath());
            var saved = SettingsStore.LoadSettings(out string statusLine);
            Assert.Equal("", statusLine);
            Assert.Equal((port, false, User, Pass), (saved.Port, saved.UseSsl, saved.Username, saved.Password));

            var done = new ManualResetEventSlim();
            TestResult result = null;
            string detail = null;
            SettingsStore.RunCliCommand(["GC", "ZZ"], (r, d) => { result = r; detail = d; done.Set(); });

            Assert.True(done.Wait(WaitMs + 10000), "no result from the console bridge's --test");
            Assert.True(result != null, detail);
            Assert.True(result.Ok, result.Stage + ": " + result.Error);
            Assert.Equal((User, 3, 1), (result.Account, result.Symbols, result.Positions));
            Assert.StartsWith("ZZ", Assert.Single(result.Missing));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void ConnectionTest_WrongPassword_GivesTheLogonFailure()
    {
        var server = StartFixServer(out int port);
        try
        {
            SettingsStore.SaveSettings(Settings(port, "not-the-password"));
            var done = new ManualResetEventSlim();
            TestResult result = null;
            SettingsStore.RunCliCommand(null, (r, _) => { result = r; done.Set(); });

            Assert.True(done.Wait(WaitMs + 10000), "no result from the console bridge's --test");
            Assert.NotNull(result);
            Assert.False(result.Ok);
            Assert.Equal("logon", result.Stage);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void Supervisor_StartsTheConsoleBridge_SeesItLogOn_AndStopsIt()
    {
        var server = StartFixServer(out int port);
        var statuses = new System.Collections.Concurrent.BlockingCollection<StatusResult>();
        Action<StatusResult> onStatus = statuses.Add;
        ProcessSupervisor.SubscribeLog(onStatus);
        try
        {
            var cfg = Settings(port, Pass);
            SettingsStore.SaveSettings(cfg);

            Assert.Null(ProcessSupervisor.Start(cfg, 1));
            Assert.True(ProcessSupervisor.IsRunning());
            Assert.Equal(Resources.Messages.SupervisorAlreadyRunning(), ProcessSupervisor.Start(cfg, 1));
            var deadline = DateTime.UtcNow.AddMilliseconds(WaitMs);
            StatusResult status = null;
            while ((status == null || status.Session != ProtocolMessages.SessionLoggedOn)
                   && statuses.TryTake(out status, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds))) { }
            Assert.Equal(ProtocolMessages.SessionLoggedOn, status?.Session);
            Assert.Equal(ProtocolMessages.SessionLoggedOn, ProcessSupervisor.GetLastStatus().Session);

            Assert.StartsWith(Resources.Messages.SupervisorStopped(), ProcessSupervisor.Stop());
            Assert.False(ProcessSupervisor.IsRunning());
            Assert.Contains(ProtocolMessages.SessionLoggedOn, File.ReadAllText(SettingsStore.LogFilePath(), Encoding.UTF8));
        }
        finally
        {
            ProcessSupervisor.UnsubscribeLog(onStatus);
            if (ProcessSupervisor.IsRunning()) ProcessSupervisor.Stop();
            server.Stop();
        }
    }

    /// <summary>
    /// The app's callers load the update key (Messages.vK) first, which holds no key here; the check
    /// itself gets no key, which only a manifest would need.
    /// </summary>
    [Fact]
    public void UpdateCheck_RefusedByTheServer_GivesTheErrorWithoutAManifest()
    {
        var licenseServer = new LicenseServer(0, null);
        SetEnv(Resources.Messages.Bpl(), licenseServer.Start());
        try
        {
            var manifest = UpdateManager.FetchManifest(Resources.Messages.ve(), null, out string raw, out string error);

            Assert.Null(manifest);
            Assert.Null(raw);
            Assert.Contains("403", error);
            Assert.StartsWith("GET /", Assert.Single(licenseServer.Requests));
            Assert.NotNull(UpdateManager.RunUpdate(Resources.Messages.ve(), null, null, out string summary));
            Assert.Null(summary);
            Assert.Equal(2, licenseServer.Requests.Count);
            Assert.Null(UpdateManager.LoadPendingUpdate());
        }
        finally { licenseServer.Stop(); }
    }

    [Fact]
    public void Registration_RunsTheScriptUnderNode_AndReadsTheDemoLogin()
    {
        var status = NodeRuntime.InspectRuntime(null);
        Assert.True(status.Ready, status.Problem);

        var results = new List<LineResult>();
        int lines = 0;
        using (var p = Process.Start(NodeRuntime.CreateStartInfo(status.NodePath, status.Dir, 30, false))!)
        {
            try
            {
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null)
                {
                    lines++;
                    var r = NodeRuntime.ParseAuthResponse(line);
                    if (r.Kind != null) results.Add(r);
                }
                Assert.True(p.WaitForExit(WaitMs));
                Assert.Equal(0, p.ExitCode);
            }
            finally { if (!p.HasExited) try { p.Kill(); } catch { } }
        }

        var result = Assert.Single(results);
        Assert.True(lines > 1);
        Assert.Equal(Resources.Messages.K(), result.Kind);
        Assert.Matches("^[0-9]{8}$", result.Account.UserId);
        Assert.False(string.IsNullOrEmpty(result.Account.Password));
        Assert.Equal(30, result.Account.Days);
    }
}
