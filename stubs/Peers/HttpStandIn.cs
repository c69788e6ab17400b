// The shared part of the HTTP stand-ins (license-server, webhook): an HttpListener on 127.0.0.1 that reads each
// request's body, keeps and prints a line for it, and lets the stand-in answer.
using System.Net;
using System.Text;

namespace Peers;

public abstract class HttpStandIn
{
    readonly int _port;
    readonly string _name;
    protected readonly Action<string> Out;
    readonly List<string> _seen = new();
    HttpListener _listener;
    Thread _thread;

    protected HttpStandIn(string name, int port, Action<string> output)
    {
        _name = name; _port = port; Out = output ?? (_ => { });
    }

    /// <summary>Lines of the requests seen so far, oldest first.</summary>
    protected List<string> Seen { get { lock (_seen) return new List<string>(_seen); } }

    /// <summary>Listens on 127.0.0.1 and answers on a background thread; returns the base URL (no trailing slash).</summary>
    public string Start()
    {
        _listener = Program.ListenHttp(_port, out string baseUrl);
        _thread = new Thread(Serve) { IsBackground = true, Name = _name };
        _thread.Start();
        return baseUrl;
    }

    public void Stop()
    {
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _thread?.Join(2000);
    }

    /// <summary>The line kept and printed for one request.</summary>
    protected abstract string Describe(HttpListenerRequest request, string body);

    /// <summary>Status code and JSON body of the answer to one request, given its line.</summary>
    protected abstract (int Status, string Json) Answer(string line);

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
                string line = Describe(ctx.Request, body);
                lock (_seen) _seen.Add(line);
                var (status, json) = Answer(line);
                byte[] answer = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = answer.Length;
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
            catch (Exception e) { Out(_name + ": " + e.Message); }
        }
    }
}
