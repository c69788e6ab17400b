// Stands in for the broker's FIX 4.4 trading server that the console bridge (AtasCtBridge.exe) logs on to:
// a plain-TCP acceptor on 127.0.0.1 (the bridge runs with ssl=0). It holds real state: the symbols of the
// file it is given (lines "<id> <name> <price>") and the positions it has opened (optionally seeded from
// --positions=<file>, lines "<symbol id> <BUY|SELL> <lots>"). Market orders fill at the symbol's price and
// open a position, or, with 721 given, add to, reduce or close that position; limit and stop orders rest
// until canceled. Quantities on the wire are hundredths of a lot. One client at a time; a client may
// reconnect. Every message received or sent is printed as one line.
//   Peers fix-server --symbols=<file> [--port=N (0 = any free port)] [--user=U] [--pass=P] [--positions=<file>]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AtasCtBridge.Core;

namespace Peers;

public sealed class FixServer
{
    sealed class Symbol { public string Id, Name; public decimal Price; }
    sealed class Position { public string Id, SymbolId, Side; public long Qty; }
    sealed class Order { public string OrderId, ClOrdId, SymbolId, Side, OrdType, PosId, Px; public long Qty; }

    readonly int _port;
    readonly string _user, _pass;
    readonly Action<string> _out;
    readonly List<Symbol> _symbols = new();
    readonly Dictionary<string, Position> _positions = new(StringComparer.Ordinal);
    readonly Dictionary<string, Order> _resting = new(StringComparer.Ordinal);
    int _nextId = 1000;
    int _seq;
    string _sender, _target;
    TcpListener _listener;
    TcpClient _client;
    Thread _thread;
    volatile bool _stopping;

    /// <param name="user">null = any username is accepted; the same for pass.</param>
    public FixServer(int port, IEnumerable<string> symbolLines, IEnumerable<string> positionLines,
                     string user, string pass, Action<string> output)
    {
        _port = port; _user = user; _pass = pass; _out = output ?? (_ => { });
        foreach (var w in Words(symbolLines))
            _symbols.Add(new Symbol { Id = w[0], Name = w[1], Price = decimal.Parse(w[2], CultureInfo.InvariantCulture) });
        foreach (var w in Words(positionLines))
        {
            var p = new Position { Id = NextId(), SymbolId = w[0], Side = Side(w[1]), Qty = Hundredths(w[2]) };
            _positions[p.Id] = p;
        }
    }

    public static int Run(string[] args)
    {
        string symbols = Program.Opt(args, "symbols"), positions = Program.Opt(args, "positions");
        if (symbols == null)
        {
            Console.Error.WriteLine("usage: Peers fix-server --symbols=<file> [--port=N] [--user=U] [--pass=P] [--positions=<file>]");
            return 2;
        }
        var server = new FixServer(int.Parse(Program.Opt(args, "port") ?? "0", CultureInfo.InvariantCulture),
            File.ReadAllLines(symbols), positions == null ? null : File.ReadAllLines(positions),
            Program.Opt(args, "user"), Program.Opt(args, "pass"), Console.WriteLine);
        Console.WriteLine("fix-server listening on 127.0.0.1:" + server.Start());
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>Binds 127.0.0.1 and serves clients on a background thread; returns the bound port.</summary>
    public int Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start();
        _thread = new Thread(AcceptLoop) { IsBackground = true, Name = "fix-server" };
        _thread.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop()
    {
        _stopping = true;
        try { _listener?.Stop(); } catch { }
        try { _client?.Close(); } catch { }
        _thread?.Join(2000);
    }

    void AcceptLoop()
    {
        while (!_stopping)
        {
            try { _client = _listener.AcceptTcpClient(); }
            catch { return; }
            try { Serve(_client.GetStream()); }
            catch (Exception e) { if (!_stopping) _out("fix-server connection ended: " + e.GetType().Name + " " + e.Message); }
            finally { try { _client.Close(); } catch { } }
        }
    }

    void Serve(NetworkStream stream)
    {
        _seq = 0;
        bool loggedOn = false;
        string buf = "";
        var chunk = new byte[8192];
        while (true)
        {
            int n = stream.Read(chunk, 0, chunk.Length);
            if (n <= 0) { _out("fix-server client closed the connection"); return; }
            buf += Encoding.ASCII.GetString(chunk, 0, n);
            foreach (var raw in FixFraming.Split(ref buf))
            {
                _out("fix-server <- " + raw.Replace(FixFraming.Soh, '|'));
                // Incoming MsgSeqNum is never checked in this stub. A FIX 4.4 acceptor answers a
                // sequence gap with a ResendRequest (35=2).
                if (!Handle(stream, FixFraming.Parse(raw), ref loggedOn)) return;
            }
        }
    }

    /// <summary>Answers one message; false = the connection is to be closed.</summary>
    bool Handle(NetworkStream s, Dictionary<int, string> f, ref bool loggedOn)
    {
        string type = Get(f, FixTag.MsgType);
        if (type == "A")
        {
            _sender = Get(f, FixTag.TargetCompID); _target = Get(f, FixTag.SenderCompID);
            if ((_user != null && Get(f, FixTag.Username553) != _user) || (_pass != null && Get(f, FixTag.Password554) != _pass))
            {
                Send(s, "5", new FixBody().Add(FixTag.Text58, "Logon refused: wrong username or password"));
                return false;
            }
            loggedOn = true;
            Send(s, "A", new FixBody().Add(FixTag.EncryptMethod98, "0").Add(FixTag.HeartBtInt108, Get(f, FixTag.HeartBtInt108) ?? "30"));
            return true;
        }
        if (!loggedOn)
        {
            Send(s, "5", new FixBody().Add(FixTag.Text58, "Not logged on"));
            return false;
        }
        string testReqId;
        // This stub sends a Heartbeat only in answer to a TestRequest. A FIX 4.4 counterparty also
        // sends one after every HeartBtInt interval with no traffic.
        if (FixFraming.IsTestRequest(f, out testReqId)) Send(s, "0", FixFraming.HeartbeatBody(testReqId));
        else if (type == "5") { Send(s, "5", new FixBody()); return false; }
        else if (type == "x") SecurityList(s, Get(f, FixTag.SecurityReqID));
        else if (type == "AN") PositionReports(s, Get(f, FixTag.PosReqID));
        else if (type == "D") NewOrder(s, f);
        else if (type == "F") Cancel(s, f);
        return true;
    }

    void SecurityList(NetworkStream s, string reqId)
    {
        var body = new FixBody().Add(FixTag.SecurityReqID, reqId).Add(FixTag.NoRelatedSym, _symbols.Count);
        foreach (var sym in _symbols) body.Add(FixTag.Symbol, sym.Id).Add(FixTag.SymbolName, sym.Name);
        Send(s, "y", body);
    }

    /// <summary>One 35=AP per position held; with none, one AP with 728=2 (no positions).</summary>
    void PositionReports(NetworkStream s, string reqId)
    {
        if (_positions.Count == 0)
            Send(s, "AP", new FixBody().Add(FixTag.PosReqID, reqId).Add(FixTag.PosReqResult, 2));
        foreach (var p in _positions.Values.ToList())
            Send(s, "AP", new FixBody().Add(FixTag.PosReqID, reqId).Add(FixTag.PosMaintRptID, p.Id).Add(FixTag.Symbol, p.SymbolId)
                .Add(FixTag.LongQty, p.Side == FixEnum.SideBuy ? p.Qty.ToString(CultureInfo.InvariantCulture) : "0")
                .Add(FixTag.ShortQty, p.Side == FixEnum.SideSell ? p.Qty.ToString(CultureInfo.InvariantCulture) : "0"));
    }

    void NewOrder(NetworkStream s, Dictionary<int, string> f)
    {
        long qty;
        long.TryParse(Get(f, FixTag.OrderQty), NumberStyles.None, CultureInfo.InvariantCulture, out qty);
        var o = new Order
        {
            OrderId = NextId(), ClOrdId = Get(f, FixTag.ClOrdID), SymbolId = Get(f, FixTag.Symbol), Side = Get(f, FixTag.Side),
            OrdType = Get(f, FixTag.OrdType), PosId = Get(f, FixTag.PosMaintRptID), Qty = qty,
            Px = Get(f, FixTag.OrdType) == FixEnum.OrdTypeStop ? Get(f, FixTag.StopPx) : Get(f, FixTag.Price),
        };
        var sym = _symbols.Find(x => x.Id == o.SymbolId);
        Position pos = null;
        if (o.PosId != null) _positions.TryGetValue(o.PosId, out pos);
        string why = sym == null ? "Unknown symbol " + o.SymbolId
                   : qty <= 0 ? "Bad quantity"
                   : o.Side != FixEnum.SideBuy && o.Side != FixEnum.SideSell ? "Bad side"
                   : o.OrdType != FixEnum.OrdTypeMarket && o.OrdType != FixEnum.OrdTypeLimit && o.OrdType != FixEnum.OrdTypeStop ? "Unsupported order type"
                   : o.OrdType != FixEnum.OrdTypeMarket && string.IsNullOrEmpty(o.Px) ? "Price missing"
                   : o.PosId != null && pos == null ? "Position not found: " + o.PosId
                   : pos != null && pos.SymbolId != o.SymbolId ? "Position " + pos.Id + " is on another symbol"
                   : pos != null && o.OrdType == FixEnum.OrdTypeMarket && pos.Side != o.Side && qty > pos.Qty ? "Quantity exceeds position " + pos.Id
                   : null;
        if (why != null) { Exec(s, o, null, "8", "8", 0, null, why); return; }
        Exec(s, o, null, "0", "0", 0, null, o.OrdType == FixEnum.OrdTypeMarket ? "Accepted" : "Resting");
        if (o.OrdType != FixEnum.OrdTypeMarket) { _resting[o.OrderId] = o; return; }
        string text;
        if (pos == null)
        {
            pos = new Position { Id = NextId(), SymbolId = o.SymbolId, Side = o.Side, Qty = qty };
            _positions[pos.Id] = pos;
            o.PosId = pos.Id;
            text = "Opened position " + pos.Id;
        }
        else if (pos.Side == o.Side) { pos.Qty += qty; text = "Added to position " + pos.Id; }
        else if ((pos.Qty -= qty) > 0) text = "Reduced position " + pos.Id;
        else { _positions.Remove(pos.Id); text = "Closed position " + pos.Id; }
        Exec(s, o, null, "F", "2", qty, sym.Price.ToString(CultureInfo.InvariantCulture), text);
    }

    /// <summary>Finds the resting order by 37, else by 41; cancels it, or answers 35=9.</summary>
    void Cancel(NetworkStream s, Dictionary<int, string> f)
    {
        string orderId = Get(f, FixTag.OrderID), orig = Get(f, FixTag.OrigClOrdID), cl = Get(f, FixTag.ClOrdID);
        Order o = null;
        if (orderId != null) _resting.TryGetValue(orderId, out o);
        else o = _resting.Values.FirstOrDefault(x => x.ClOrdId == orig);
        if (o == null)
        {
            Send(s, "9", new FixBody().Add(FixTag.OrderID, orderId ?? "NONE").Add(FixTag.ClOrdID, cl).Add(FixTag.OrigClOrdID, orig)
                .Add(FixTag.OrdStatus, "8").Add(FixTag.Text58, "Unknown order"));
            return;
        }
        _resting.Remove(o.OrderId);
        string origCl = o.ClOrdId;
        o.ClOrdId = cl;
        Exec(s, o, origCl, "4", "4", 0, null, "Canceled");
    }

    /// <summary>35=8 for order o with the tags the bridge reads; lastQty (32) in hundredths, px the fill price (6).</summary>
    void Exec(NetworkStream s, Order o, string origClOrdId, string execType, string ordStatus, long lastQty, string px, string text)
    {
        var body = new FixBody().Add(FixTag.OrderID, o.OrderId).Add(FixTag.ClOrdID, o.ClOrdId);
        if (origClOrdId != null) body.Add(FixTag.OrigClOrdID, origClOrdId);
        body.Add(FixTag.ExecType, execType).Add(FixTag.OrdStatus, ordStatus).Add(FixTag.Symbol, o.SymbolId).Add(FixTag.Side, o.Side)
            .Add(32, lastQty.ToString(CultureInfo.InvariantCulture)).Add(6, px ?? "0");
        if (o.PosId != null) body.Add(FixTag.PosMaintRptID, o.PosId);
        Send(s, "8", body.Add(FixTag.Text58, text));
    }

    void Send(NetworkStream s, string type, FixBody body)
    {
        var bytes = FixFraming.Build(type, ++_seq, _sender ?? "cServer", _target, null, DateTime.UtcNow, body);
        _out("fix-server -> " + Encoding.ASCII.GetString(bytes).Replace(FixFraming.Soh, '|'));
        s.Write(bytes, 0, bytes.Length);
    }

    string NextId() => (++_nextId).ToString(CultureInfo.InvariantCulture);

    static string Get(Dictionary<int, string> f, int tag) => f.TryGetValue(tag, out var v) ? v : null;

    static string Side(string word) =>
        string.Equals(word, BridgeAction.Sell, StringComparison.OrdinalIgnoreCase) ? FixEnum.SideSell : FixEnum.SideBuy;

    static long Hundredths(string lots) => (long)Math.Round(decimal.Parse(lots, CultureInfo.InvariantCulture) * 100m);

    /// <summary>Whitespace-separated words of each line; blank lines and lines starting with # are skipped.</summary>
    static IEnumerable<string[]> Words(IEnumerable<string> lines) =>
        (lines ?? Enumerable.Empty<string>()).Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
            .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
}
