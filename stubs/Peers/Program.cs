// Stand-ins for the peers the bridge talks to: each mode replaces one outside program (see README.md).
namespace Peers;

internal static class Program
{
    private static int Main(string[] args)
    {
        string mode = args.Length > 0 ? args[0] : "";
        string[] rest = args.Skip(1).ToArray();
        switch (mode)
        {
            case "fix-server": return FixServer.Run(rest);
            case "indicator": return Indicator.Run(rest);
            case "ea": return Ea.Run(rest);
            case "license-server": return LicenseServer.Run(rest);
            case "webhook": return Webhook.Run(rest);
            default:
                Console.Error.WriteLine("usage: Peers <mode> [options]   modes: fix-server indicator ea license-server webhook");
                return 2;
        }
    }

    /// <summary>Value of --name=value, or null.</summary>
    internal static string Opt(string[] args, string name)
    {
        foreach (var a in args)
            if (a.StartsWith("--" + name + "=", StringComparison.OrdinalIgnoreCase))
                return a.Substring(name.Length + 3);
        return null;
    }

    /// <summary>An HttpListener on 127.0.0.1:port (0 = any free port), started; baseUrl has no trailing slash.</summary>
    internal static System.Net.HttpListener ListenHttp(int port, out string baseUrl)
    {
        if (port == 0)
        {
            // HttpListener cannot bind port 0: take a free port from the system first.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        baseUrl = "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        return listener;
    }

    internal static bool Flag(string[] args, string name) =>
        args.Any(a => string.Equals(a, "--" + name, StringComparison.OrdinalIgnoreCase));
}
