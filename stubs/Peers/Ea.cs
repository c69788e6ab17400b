// Stands in for a trading terminal's expert advisor (the MT EA) on the relay's downstream side: it dials
// into the relay's downstream TCP port (or, with --file-dir, works the file channel: tails down.ndjson and
// appends to up.ndjson), sends HELLO_ACK with its broker, answers each order with an ACK, keeps the
// positions and pending orders it opened so SYNC_REQUEST gets a STATE of them, and sends a PING every
// --ping-sec seconds so the relay keeps the link. --positions gives the positions the terminal already holds.
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Peers;

public sealed class Ea
{
    public string Broker = "MetaQuotes-Demo";
    public long Login = 1;
    public decimal Balance = 10000m;
    public int PingSec = 10;
    public TextWriter Out = Console.Out;

    private sealed class Row
    {
        public string OrderId, Symbol, Action;
        public long Ticket;
        public decimal Volume;
        public decimal? Price, Sl, Tp;
    }

    private readonly object _gate = new object();
    private readonly Dictionary<string, Row> _positions = new Dictionary<string, Row>();
    private readonly Dictionary<string, Row> _pending = new Dictionary<string, Row>();
    private long _nextTicket = 100000, _seq;
    private volatile bool _running;
    private TcpClient _tcp;
    private StreamWriter _writer;
    private string _upPath;
    private Thread _reader, _pinger;

    /// <summary>A position the terminal already holds when it starts (a line of --positions: id symbol BUY|SELL lots price).</summary>
    public void Hold(string orderId, string symbol, string action, decimal volume, decimal price)
    {
        lock (_gate) _positions[orderId] = new Row { OrderId = orderId, Symbol = symbol, Action = action, Volume = volume, Price = price, Ticket = ++_nextTicket };
    }

    /// <summary>Dials the relay's downstream port and starts answering.</summary>
    public void StartTcp(string host, int port)
    {
        _tcp = new TcpClient(host, port);
        _writer = new StreamWriter(_tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        var reader = new StreamReader(_tcp.GetStream(), new UTF8Encoding(false));
        Begin(() => { string l; while (_running && (l = reader.ReadLine()) != null) Handle(l); });
    }

    /// <summary>Works the file channel in <paramref name="dir"/>, reading down.ndjson from its current end.</summary>
    public void StartFile(string dir)
    {
        string downPath = Path.Combine(dir, "down.ndjson");
        _upPath = Path.Combine(dir, "up.ndjson");
        long offset = File.Exists(downPath) ? new FileInfo(downPath).Length : 0;
        Begin(() =>
        {
            string partial = "";
            while (_running)
            {
                Thread.Sleep(25);
                if (!File.Exists(downPath)) continue;
                using var fs = new FileStream(downPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The relay recreates down.ndjson at its start: a shorter file is read from its start.
                if (fs.Length < offset) { offset = 0; partial = ""; }
                fs.Seek(offset, SeekOrigin.Begin);
                var buf = new byte[fs.Length - offset];
                int got = fs.Read(buf, 0, buf.Length);
                offset += got;
                string[] parts = (partial + Encoding.UTF8.GetString(buf, 0, got)).Split('\n');
                partial = parts[parts.Length - 1];
                for (int i = 0; i < parts.Length - 1; i++) Handle(parts[i]);
            }
        });
    }

    private void Begin(Action readLoop)
    {
        _running = true;
        Send(HelloAck(null));
        _reader = new Thread(() => { try { readLoop(); } catch (Exception e) { if (_running) Out.WriteLine("ea: " + e.Message); } })
            { IsBackground = true, Name = "ea-read" };
        _reader.Start();
        _pinger = new Thread(() =>
        {
            try { while (_running) { Thread.Sleep(PingSec * 1000); if (_running) Send(Line("PING", null)); } }
            catch (ThreadInterruptedException) { }
        }) { IsBackground = true, Name = "ea-ping" };
        _pinger.Start();
    }

    public void Stop()
    {
        _running = false;
        try { _tcp?.Close(); } catch { }
        _pinger?.Interrupt();
        _reader?.Join(1000);
    }

    /// <summary>Blocks until the link ends (the relay closed the TCP connection, or Stop).</summary>
    public void Wait() => _reader?.Join();

    private void Handle(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        Out.WriteLine("<- " + text);
        JsonNode root;
        try { root = JsonNode.Parse(text); } catch { return; }
        string ev = Str(root, "event"), msgId = Str(root, "msg_id"), orderId = Str(root, "order_id");
        switch (ev)
        {
            case "HELLO": Send(HelloAck(msgId)); break;
            case "SYNC_REQUEST": Send(State(msgId)); break;
            case "NEW_ORDER": Send(NewOrder(root, msgId, orderId)); break;
            case "CLOSE": Send(Close(root, msgId, orderId)); break;
            case "MODIFY":
            case "CANCEL": Send(ModifyOrCancel(root, ev, msgId, orderId)); break;
        }
    }

    private JsonObject NewOrder(JsonNode root, string msgId, string orderId)
    {
        string type = (Str(root, "order_type") ?? "MARKET").ToUpperInvariant();
        var row = new Row
        {
            OrderId = orderId, Symbol = Str(root, "symbol"), Action = Str(root, "action"),
            Volume = Dec(root, "volume") ?? 0m, Price = Dec(root, "price"), Sl = Dec(root, "sl"), Tp = Dec(root, "tp"),
        };
        lock (_gate)
        {
            row.Ticket = ++_nextTicket;
            (type == "MARKET" ? _positions : _pending)[orderId ?? row.Ticket.ToString(CultureInfo.InvariantCulture)] = row;
        }
        return Ack(msgId, orderId, "OK", null, row, row.Volume, row.Price);
    }

    /// <summary>Closes the whole position, or the part given by volume when it is less than held.</summary>
    private JsonObject Close(JsonNode root, string msgId, string orderId)
    {
        decimal closed;
        Row row;
        lock (_gate)
        {
            if (orderId == null || !_positions.TryGetValue(orderId, out row)) return Ack(msgId, orderId, "REJECTED", "UNKNOWN_ORDER", null, null, null);
            decimal? want = Dec(root, "volume");
            closed = want.HasValue && want.Value > 0 && want.Value < row.Volume ? want.Value : row.Volume;
            row.Volume -= closed;
            if (row.Volume == 0) _positions.Remove(orderId);
        }
        return Ack(msgId, orderId, "OK", null, row, closed, Dec(root, "price") ?? row.Price);
    }

    /// <summary>MODIFY sets the stops of a position or pending order; CANCEL deletes a pending order.</summary>
    private JsonObject ModifyOrCancel(JsonNode root, string ev, string msgId, string orderId)
    {
        Row row = null;
        lock (_gate)
        {
            bool found = orderId != null && (_pending.TryGetValue(orderId, out row) || ev == "MODIFY" && _positions.TryGetValue(orderId, out row));
            if (!found) return Ack(msgId, orderId, "REJECTED", "UNKNOWN_ORDER", null, null, null);
            if (ev == "CANCEL") _pending.Remove(orderId);
            else { row.Sl = Dec(root, "sl") ?? row.Sl; row.Tp = Dec(root, "tp") ?? row.Tp; }
        }
        return Ack(msgId, orderId, "OK", null, row, row.Volume, row.Price);
    }

    private JsonObject HelloAck(string ackId)
    {
        var o = Line("HELLO_ACK", ackId);
        o["broker"] = Broker;
        return o;
    }

    private JsonObject Ack(string msgId, string orderId, string status, string code, Row row, decimal? volume, decimal? price)
    {
        var o = Line("ACK", msgId);
        o["status"] = status;
        o["order_id"] = orderId;
        o["code"] = code;
        o["ticket"] = row?.Ticket;
        o["mt_symbol"] = row?.Symbol;
        o["mt_volume"] = volume;
        o["mt_price"] = price;
        o["latency_ms"] = 0;
        return o;
    }

    private JsonObject State(string msgId)
    {
        var o = Line("STATE", msgId);
        var positions = new JsonArray();
        var orders = new JsonArray();
        lock (_gate)
        {
            foreach (var r in _positions.Values) positions.Add(StateRow(r));
            foreach (var r in _pending.Values) orders.Add(StateRow(r));
            o["account"] = new JsonObject
            {
                ["login"] = Login, ["server"] = Broker, ["company"] = Broker, ["currency"] = "USD",
                ["balance"] = Balance, ["equity"] = Balance, ["margin_free"] = Balance,
                ["positions_total"] = _positions.Count, ["orders_total"] = _pending.Count,
            };
        }
        o["positions"] = positions;
        o["orders"] = orders;
        return o;
    }

    private static JsonObject StateRow(Row r) => new JsonObject
    {
        ["order_id"] = r.OrderId, ["ticket"] = r.Ticket, ["mt_symbol"] = r.Symbol,
        ["action"] = r.Action, ["mt_volume"] = r.Volume, ["price"] = r.Price, ["open_price"] = r.Price, ["sl"] = r.Sl, ["tp"] = r.Tp,
    };

    private JsonObject Line(string ev, string ackId)
    {
        var o = new JsonObject
        {
            ["v"] = 1, ["msg_id"] = Guid.NewGuid().ToString("D"), ["seq"] = Interlocked.Increment(ref _seq),
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["source"] = "EA", ["event"] = ev,
        };
        if (ackId != null) o["ack_id"] = ackId;
        return o;
    }

    private void Send(JsonObject o)
    {
        string text = o.ToJsonString();
        lock (_gate)
        {
            if (_upPath != null)
                using (var fs = new FileStream(_upPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                { var b = Encoding.UTF8.GetBytes(text + "\n"); fs.Write(b, 0, b.Length); }
            else _writer.WriteLine(text);
        }
        Out.WriteLine("-> " + text);
    }

    private static string Str(JsonNode n, string k) => n?[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    private static decimal? Dec(JsonNode n, string k) =>
        n?[k] is JsonValue v && decimal.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>ea [--host=127.0.0.1] [--port=8890 | --file-dir=DIR] [--broker=NAME] [--ping-sec=10] [--positions=FILE]</summary>
    internal static int Run(string[] args)
    {
        var ea = new Ea();
        ea.Broker = Program.Opt(args, "broker") ?? ea.Broker;
        ea.PingSec = int.Parse(Program.Opt(args, "ping-sec") ?? "10", CultureInfo.InvariantCulture);
        string held = Program.Opt(args, "positions");
        if (held != null)
            foreach (var f in File.ReadAllLines(held).Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 5))
                ea.Hold(f[0], f[1], f[2], decimal.Parse(f[3], CultureInfo.InvariantCulture), decimal.Parse(f[4], CultureInfo.InvariantCulture));
        string dir = Program.Opt(args, "file-dir");
        if (dir != null) ea.StartFile(dir);
        else ea.StartTcp(Program.Opt(args, "host") ?? "127.0.0.1", int.Parse(Program.Opt(args, "port") ?? "8890", CultureInfo.InvariantCulture));
        ea.Wait();
        return 0;
    }
}
