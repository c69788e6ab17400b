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
}
