// Stands in for the licence/update server the desktop app asks (licence activation, trial, heartbeat,
// update manifest) at the base its environment override names; it refuses everything. An HTTP listener on
// 127.0.0.1 that answers every request with 403 and a JSON body {"error": ..., "code": "REFUSED"} naming
// what was refused; the app surfaces that error and stays unlicensed. It never issues a key, token,
// signature or manifest. It keeps the requests it has seen and prints each request line with its body.
//   Peers license-server [--port=N (0 = any free port)]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Peers;

public sealed class LicenseServer : HttpStandIn
{
    public LicenseServer(int port, Action<string> output) : base("license-server", port, output)
    {
    }

    public static int Run(string[] args)
    {
        var server = new LicenseServer(int.Parse(Program.Opt(args, "port") ?? "0", CultureInfo.InvariantCulture), Console.WriteLine);
        Console.WriteLine("license-server listening on " + server.Start());
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Request lines seen so far ("POST /path"), oldest first.</summary>
    public List<string> Requests => Seen;

    protected override string Describe(HttpListenerRequest request, string body)
    {
        string line = request.HttpMethod + " " + request.Url.AbsolutePath;
        Out(line + (body.Length > 0 ? " " + body : ""));
        return line;
    }

    protected override (int Status, string Json) Answer(string line) =>
        (403, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["error"] = "refused by the licence server stand-in: " + line,
            ["code"] = "REFUSED",
        }));
}
