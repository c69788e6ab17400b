using Licensing;
using Peers;

namespace App.Tests;

/// <summary>
/// The app's surroundings inside this test process, made fresh: its own data root and config folder (Mono's
/// ApplicationData) named by their environment overrides, its own registry key, and the licence server base
/// naming the refusing stand-in. Dispose puts the process's environment back. The environment is the
/// process's, so classes that use this sit in the "Process environment" collection.
/// </summary>
internal sealed class AppEnvironment : IDisposable
{
    readonly Dictionary<string, string> _savedEnv = new();
    readonly string _savedSubKey = LicenseStateStore.RegistrySubKey;
    internal readonly string Root;
    internal readonly LicenseServer Server = new LicenseServer(0, null);

    internal AppEnvironment(string name)
    {
        Root = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        SetEnv(Resources.Messages.ww(), Path.Combine(Root, "data"));
        SetEnv("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        SetEnv(Resources.Messages.Bpl(), Server.Start());
        LicenseStateStore.RegistrySubKey = "Software\\" + name + "\\" + Guid.NewGuid().ToString("N");
    }

    public void Dispose()
    {
        Server.Stop();
        foreach (var pair in _savedEnv)
            Environment.SetEnvironmentVariable(pair.Key, pair.Value);
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(LicenseStateStore.RegistrySubKey, false); } catch { }
        LicenseStateStore.RegistrySubKey = _savedSubKey;
        try { Directory.Delete(Root, true); } catch { }
    }

    void SetEnv(string name, string value)
    {
        _savedEnv[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }
}
