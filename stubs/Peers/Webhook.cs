// Stands in for the chat service that receives the desktop app's alert notifications (the webhook URL set
// on the Settings page, generic JSON or ServerChan form posts). An HTTP listener on 127.0.0.1 that prints
// each request it receives (method, path, content type, body), keeps them, and answers 200 with {"code":0}.
//   Peers webhook [--port=N (0 = any free port)]
using System.Globalization;
using System.Net;

namespace Peers;

public sealed class Webhook : HttpStandIn
{
    public Webhook(int port, Action<string> output) : base("webhook", port, output)
    {
    }

    public static int Run(string[] args)
    {
        var hook = new Webhook(int.Parse(Program.Opt(args, "port") ?? "0", CultureInfo.InvariantCulture), Console.WriteLine);
        Console.WriteLine("webhook listening on " + hook.Start());
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Requests seen so far, oldest first: "POST /path content-type body".</summary>
    public List<string> Received => Seen;

    protected override string Describe(HttpListenerRequest request, string body)
    {
        string line = request.HttpMethod + " " + request.Url.PathAndQuery + " " + (request.ContentType ?? "") + " " + body;
        Out(line);
        return line;
    }

    protected override (int Status, string Json) Answer(string line) => (200, "{\"code\":0}");
}
