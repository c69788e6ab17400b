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

public sealed class LicenseServer
{
    readonly int _port;
    readonly Action<string> _out;
    readonly List<string> _requests = new();
    HttpListener _listener;
    Thread _thread;

    public LicenseServer(int port, Action<string> output)
    {
        _port = port; _out = output ?? (_ => { });
    }

    public static int Run(string[] args)
    {
        var server = new LicenseServer(int.Parse(Program.Opt(args, "port") ?? "0", CultureInfo.InvariantCulture), Console.WriteLine);
        Console.WriteLine("license-server listening on " + server.Start());
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Request lines seen so far ("POST /path"), oldest first.</summary>
    public List<string> Requests { get { lock (_requests) return new List<string>(_requests); } }

    /// <summary>Listens on 127.0.0.1 and answers on a background thread; returns the base URL (no trailing slash).</summary>
    public string Start()
    {
        _listener = Program.ListenHttp(_port, out string baseUrl);
        _thread = new Thread(Serve) { IsBackground = true, Name = "license-server" };
        _thread.Start();
        return baseUrl;
    }

    public void Stop()
    {
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _thread?.Join(2000);
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch { return; }
            try { Refuse(ctx); } catch (Exception e) { _out("license-server: " + e.Message); }
        }
    }

    void Refuse(HttpListenerContext ctx)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        string line = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
        lock (_requests) _requests.Add(line);
        _out(line + (body.Length > 0 ? " " + body : ""));
        byte[] answer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["error"] = "refused by the licence server stand-in: " + line,
            ["code"] = "REFUSED",
        }));
        ctx.Response.StatusCode = 403;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = answer.Length;
        ctx.Response.OutputStream.Write(answer, 0, answer.Length);
        ctx.Response.Close();
    }
}
