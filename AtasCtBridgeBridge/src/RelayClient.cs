/*
 * Keeps one outbound TCP connection to a relay that carries newline-delimited JSON, and answers
 * what arrives on it. PumpOnce reads one line at a time: HELLO gets a HELLO_ACK, other lines go to
 * DownstreamLogic.Handle and any non-null result is sent back as an ack, otherwise a request's
 * msg_id is remembered by order_id. OnExecutionReport later turns a FIX field map into a reply
 * through DownstreamLogic, attaches that remembered msg_id as ack_id and sends it. Connect must
 * run first; until then Send drops lines silently.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AtasCtBridge.Core;
using AtasMtBridge;

namespace AtasCtBridge.Bridge;

/// <summary>
/// 出站连 AtasCt 中继端口（管道保持不变），口岸 = cTrader。
/// 只对中继说自己家的 AtasMt JSON；收到的行交给 DownstreamLogic.Handle 处理，
/// 对上的回执记 ACK 发回发送端；执行报告经 DownstreamLogic.OnExecutionReport 判定后透传。
/// </summary>
public sealed class RelayClient : IDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly DownstreamLogic _logic;
    private readonly Action<string> _log;
    private readonly EnvelopeBuilder _env;
    private readonly string _broker;
    private readonly long _account;
    /// <summary>
    /// order_id → msg_id of the request still awaiting a report; written by PumpOnce, read and
    /// removed by OnExecutionReport.
    /// </summary>
    private readonly Dictionary<string, string> _pendingMsgIdByOrder = new(StringComparer.Ordinal);

    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    /// <summary>
    /// Shared by HELLO_ACK and every ack built here; NextSeq pre-increments, so the first message
    /// carries 1.
    /// </summary>
    private long _seq;

    private const int LogLineCap = 512;
    public bool Connected => _tcp != null && _tcp.Connected;
    public long Seq => _seq;

    /// <summary>连接是否已被对端关闭（ReadLine 返回 null = FIN）。由 PumpOnce/收报告线程置位。</summary>
    public bool EndOfStream { get; private set; }

    public RelayClient(string host, int port, DownstreamLogic logic, Action<string>? log,
                       string source = "CTRADER-1", string broker = "cTrader", long account = 0)
    {
        _host = host;
        _port = port;
        _logic = logic;
        _log = log ?? (_ => { });
        _env = new EnvelopeBuilder(source, 1);
        _broker = broker;
        _account = account;
    }

    /// <summary>
    /// timeoutMs only sets the read timeout; the connect itself has none here, and its failures
    /// throw to the caller, so true is the only value returned.
    /// </summary>
    public bool Connect(int timeoutMs = 5000)
    {
        EndOfStream = false; // 重新连接时复位，避免沿用上一条连接的 FIN 结论
        _tcp = new TcpClient();
        _tcp.Connect(_host, _port);             // cTrader 出站连 AtasCt 中继端口（管道不变）
        _tcp.ReceiveTimeout = timeoutMs;
        var stream = _tcp.GetStream();
        _reader = new StreamReader(stream, Encoding.UTF8);
        // No BOM, so the relay's first line does not start with a byte-order mark.
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        _log($"[bridge] 已连上中继 {_host}:{_port}（等发送端的 HELLO，由我们回 HELLO_ACK）");
        return true;
    }

    /// <summary>
    /// 回 HELLO_ACK —— 发送端收到 HELLO 后在线等这一下。
    /// event 名必须是 HELLO_ACK（不是 ACK）。
    /// </summary>
    public void SendHelloAck(string? helloMsgId)
    {
        var ack = _env.New("HELLO_ACK", out _);
        ack["seq"] = NextSeq();
        // A HELLO without msg_id is still answered, with an empty ack_id.
        ack["ack_id"] = helloMsgId ?? "";
        ack["server"] = "AtasCtBridge/1.0.0";
        ack["broker"] = _broker;
        ack["account"] = _account;
        ack["heartbeat_sec"] = 5;
        ack["supported_events"] = new JsonArray("NEW_ORDER", "MODIFY", "CLOSE", "CANCEL");
        Send(ack.ToJsonString());
        _log($"[bridge] → HELLO_ACK（ack_id={Short(helloMsgId)}）");
    }

    /// <summary>下行一次：阻塞读一行。返回 null 表示对端关闭（见 EndOfStream）。readLine 遇异常也视作关闭。</summary>
    public string? PumpOnce()
    {
        var line = ReadLineQuiet();
        if (line is null) return null;
        _log($"[bridge] ← {Short(line)}");
        // A line that is not valid JSON throws here and reaches the caller.
        var node = JsonNode.Parse(line);
        if ((string?)node?["event"] == "HELLO")
        {
            // 收 HELLO → 回 HELLO_ACK
            SendHelloAck((string?)node?["msg_id"]);
            return line;
        }
        // The incoming line's msg_id becomes the ack_id of the reply.
        string? upstream = _logic.Handle(line);
        if (upstream != null)
        {
            Send(CompleteAckWithId(upstream, line)); // 记 ACK（原样 + upstream + seq/T/ack_id）
            return line;
        }
        var head = JsonNode.Parse(line);
        string? h1evt = (string?)head?["event"];
        string? h1oid = (string?)head?["order_id"];
        // Only these four events with a non-empty order_id are remembered; a repeated order_id
        // overwrites the earlier msg_id.
        if (!string.IsNullOrEmpty(h1oid) && !string.IsNullOrEmpty(h1evt) &&
            (h1evt == "NEW_ORDER" || h1evt == "CLOSE" || h1evt == "CANCEL" || h1evt == "MODIFY"))
            _pendingMsgIdByOrder[h1oid] = (string?)head!["msg_id"]!;
        return line;
    }

    /// <summary>收报告线程（收到 ER）→ 判定 → 记 ACK → 发回发送端。</summary>
    public void OnExecutionReport(Dictionary<int, string> fields)
    {
        string? ctrader = _logic.OnExecutionReport(fields, _log);
        // TP/SL 由成交触发补挂保护价。
        try
        {
            // Tag 11 is the FIX ClOrdID; protection failures are only logged, so the report reply
            // below is still sent.
            if (fields != null && fields.TryGetValue(11, out var cid) && !string.IsNullOrEmpty(cid) && _logic.TryResolveOrderId(cid, out var oid))
                _logic.LateProtect(oid, _log);
        }
        catch (Exception e)
        {
            _log($"[protect] 补挂保护价出错：{e.GetType().Name} {e.Message}");
        }
        if (ctrader == null) return;
        string? oid2 = null;
        // An unparsable reply or one without order_id is still sent, just with a null ack_id.
        try { oid2 = (string?)JsonNode.Parse(ctrader)?["order_id"]; } catch { }
        string? ackId = null;
        if (!string.IsNullOrEmpty(oid2)) _pendingMsgIdByOrder.TryGetValue(oid2, out ackId);
        if (!string.IsNullOrEmpty(oid2))
        {
            _logic.NoteTerminalAck(oid2, ctrader);
            // Removed after the first reply, so a later report for the same order goes out without
            // an ack_id.
            _pendingMsgIdByOrder.Remove(oid2);
        }
        Send(CompleteAckWithId(ctrader, null, ackId));
    }

    /// <summary>补记拓扑字段。记报告类传入的是报告 JSON（含 order_id），ack_id 优先由调用方传入，否则取 incoming 行。</summary>
    private string CompleteAckWithId(string frag, string? incomingLine, string? ackId = null)
    {
        // An ackId from the caller wins; e.g. OnExecutionReport passes a null line, so only its
        // looked-up ackId can be used.
        if (ackId == null && incomingLine != null)
        {
            try { ackId = (string?)JsonNode.Parse(incomingLine)?["msg_id"]; } catch { }
        }
        var t = DateTime.UtcNow;
        return DownstreamLogic.CompleteAck(frag, ackId, NextSeq(), _env.Source, t);
    }

    public void Send(string line)
    {
        if (_writer is null) return;
        _writer.Write(line); _writer.Write('\n'); _writer.Flush();
    }

    private long NextSeq() => ++_seq;

    /// <summary>安静读一行：EOF → null（且置 EndOfStream）；连接被掐断时异常也按关闭处理。</summary>
    private string? ReadLineQuiet()
    {
        try
        {
            // A read timeout surfaces as IOException and returns null with EndOfStream left false;
            // only a real EOF sets it.
            var l = _reader!.ReadLine();
            if (l == null) EndOfStream = true;
            return l;
        }
        catch (System.IO.IOException) // 连接被掐断：当作关闭
        {
            return null;
        }
        catch (ObjectDisposedException) // Dispose 后再读：流已被释放也按关闭处理
        {
            EndOfStream = true;
            return null;
        }
    }

    /// <summary>
    /// A 600-character line logs its first 512 characters plus a note giving the total of 600.
    /// </summary>
    private static string Short(string? line) =>
        line is null ? "" : (line.Length > LogLineCap ? line[..LogLineCap] + $"…(共 {line.Length} 字符)" : line);

    public void Dispose()
    {
        try { _writer?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        // Clearing the fields makes Connected false and later Send calls no-ops.
        _writer = null; _reader = null; _tcp = null;
    }
}
