// Stands in for the chat service that receives the desktop app's alert notifications (the webhook URL set
// on the Settings page, generic JSON or ServerChan form posts). An HTTP listener on 127.0.0.1 that prints
// each request it receives (method, path, content type, body), keeps them, and answers 200 with {"code":0}.
//   Peers webhook [--port=N (0 = any free port)]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peers;

public sealed class Webhook
{
    readonly int _port;
    readonly Action<string> _out;
    readonly List<string> _received = new();
    HttpListener _listener;
    Thread _thread;

    public Webhook(int port, Action<string> output)
    {
        _port = port; _out = output ?? (_ => { });
    }

    public static int Run(string[] args)
    {
        var hook = new Webhook(int.Parse(Program.Opt(args, "port") ?? "0", CultureInfo.InvariantCulture), Console.WriteLine);
        Console.WriteLine("webhook listening on " + hook.Start());
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Requests seen so far, oldest first: "POST /path content-type body".</summary>
    public List<string> Received { get { lock (_received) return new List<string>(_received); } }

    /// <summary>Listens on 127.0.0.1 on a background thread; returns the base URL (no trailing slash).</summary>
    public string Start()
    {
        _listener = Program.ListenHttp(_port, out string baseUrl);
        _thread = new Thread(Serve) { IsBackground = true, Name = "webhook" };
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
            try
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string line = ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " "
                    + (ctx.Request.ContentType ?? "") + " " + body;
                lock (_received) _received.Add(line);
                _out(line);
                byte[] answer = Encoding.UTF8.GetBytes("{\"code\":0}");
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = answer.Length;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
            catch (Exception e) { _out("webhook: " + e.Message); }
        }
    }
}
