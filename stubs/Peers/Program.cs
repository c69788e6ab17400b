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
            case "fix-server":
                return FixServer.Run(rest);
            case "indicator": return Indicator.Run(rest);
            case "ea": return Ea.Run(rest);
            default:
                Console.Error.WriteLine("usage: Peers <mode> [options]   modes: fix-server indicator ea");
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

    internal static bool Flag(string[] args, string name) =>
        args.Any(a => string.Equals(a, "--" + name, StringComparison.OrdinalIgnoreCase));
}
