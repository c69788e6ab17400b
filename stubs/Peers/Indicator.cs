// Stands in for the trading platform's indicator (the order sender) on the relay's upstream side: it
// connects to the relay's upstream port, sends HELLO and then the order lines it is given (NEW_ORDER,
// CLOSE, MODIFY, CANCEL, PING, ...; v, msg_id, seq, ts and source are filled in where a line lacks them),
// and prints every line it receives.
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Peers;

public sealed class Indicator
{
    public string Source = "IND-1";
    public TextWriter Out = Console.Out;
    /// <summary>Raised on the reader thread for every line the relay sends.</summary>
    public event Action<string> Received;

    private TcpClient _tcp;
    private StreamWriter _writer;
    private Thread _reader;
    private long _seq;
    private volatile bool _running;

    /// <summary>Connects, starts printing what comes back, and sends HELLO; returns the HELLO's msg_id.</summary>
    public string Start(string host, int port)
    {
        _tcp = new TcpClient(host, port);
        _writer = new StreamWriter(_tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        var reader = new StreamReader(_tcp.GetStream(), new UTF8Encoding(false));
        _running = true;
        _reader = new Thread(() =>
        {
            try
            {
                string l;
                while ((l = reader.ReadLine()) != null) { Out.WriteLine("<- " + l); Received?.Invoke(l); }
            }
            catch (Exception e) { if (_running) Out.WriteLine("indicator: " + e.Message); }
        }) { IsBackground = true, Name = "indicator-read" };
        _reader.Start();
        return Send("{\"event\":\"HELLO\"}");
    }

    /// <summary>Sends one JSON line, filling in the envelope fields it lacks; returns its msg_id.</summary>
    public string Send(string line)
    {
        var o = JsonNode.Parse(line).AsObject();
        o["v"] ??= 1;
        o["msg_id"] ??= Guid.NewGuid().ToString("D");
        o["seq"] ??= Interlocked.Increment(ref _seq);
        o["ts"] ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        o["source"] ??= Source;
        string text = o.ToJsonString();
        lock (_writer) _writer.WriteLine(text);
        Out.WriteLine("-> " + text);
        return (string)o["msg_id"];
    }

    public void Stop()
    {
        _running = false;
        try { _tcp?.Close(); } catch { }
        _reader?.Join(1000);
    }

    /// <summary>
    /// indicator [--host=127.0.0.1] [--port=8888] [--source=IND-1] [--file=LINES] [--wait-sec=5]: sends the
    /// lines of LINES (or of stdin), then prints what arrives for wait-sec more seconds.
    /// </summary>
    internal static int Run(string[] args)
    {
        var ind = new Indicator();
        ind.Source = Program.Opt(args, "source") ?? ind.Source;
        ind.Start(Program.Opt(args, "host") ?? "127.0.0.1", int.Parse(Program.Opt(args, "port") ?? "8888", CultureInfo.InvariantCulture));
        string file = Program.Opt(args, "file");
        using (TextReader lines = file != null ? File.OpenText(file) : Console.In)
        {
            string l;
            while ((l = lines.ReadLine()) != null) { if (l.Trim().Length > 0) ind.Send(l); }
        }
        ind._reader.Join(int.Parse(Program.Opt(args, "wait-sec") ?? "5", CultureInfo.InvariantCulture) * 1000);
        ind.Stop();
        return 0;
    }
}
