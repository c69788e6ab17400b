/*
 * Acts as the remote end of the order bridge: it connects over TCP or watches a spool directory,
 * reads newline-delimited JSON on a background thread and answers each message with a JSON line.
 * ConnectTcp or StartSpool picks the transport, starts ReadLoop and sends a "ready" message.
 * ReadLoop splits bytes into lines for HandleInbound, which chooses a reply by the "type" field
 * and calls Send. A non-null _spoolDir selects the file transport in both reading and sending.
 * Silent, AcceptOrders and RejectCode are read on the reader thread, while OrderCount, LastOrderId
 * and LastError record results.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace App;

/// <summary>
/// MT5-side bridge client: receives order requests and answers them with receipts.
/// </summary>
internal sealed class OrderFeedClient : IDisposable
{
    TcpClient? _tcp;
    NetworkStream? _stream;
    Thread? _reader;
    /// <summary>
    /// Volatile because Dispose clears it on another thread while ReadLoop reads it.
    /// </summary>
    volatile bool _running;
    string? _spoolDir;
    /// <summary>
    /// Byte position in the inbox file already consumed by the spool reader.
    /// </summary>
    long _fileOffset;
    /// <summary>Counts incoming orders but sends no receipt for them.</summary>
    public bool Silent;
    /// <summary>Accept or reject incoming order requests.</summary>
    public bool AcceptOrders = true;
    /// <summary>MT5 retcode to return when AcceptOrders is false.</summary>
    public string RejectCode = "INVALID_REQUEST";
    public string? LastOrderId;
    /// <summary>
    /// Incremented on the reader thread for every order_request, including ones ignored when Silent
    /// is set.
    /// </summary>
    public int OrderCount;
    public string LastError = string.Empty;

    /// <summary>EA connects out to the ATAS TCP listener.</summary>
    public bool ConnectTcp(string host, int port, int timeoutMs = 4000)
    {
        try
        {
            _tcp = new TcpClient { NoDelay = true };
            var ar = _tcp.BeginConnect(host, port, null, null);
            // On timeout, returns false with LastError set and starts no reader.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) { LastError = "Connect timed out."; return false; }
            _tcp.EndConnect(ar);
            _stream = _tcp.GetStream();
            // Set before the thread starts so the loop does not exit at once.
            _running = true;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "bridge-reader" };
            _reader.Start();
            // Sent after the reader is running, so a reply from the peer cannot arrive unread.
            Send("ready", null, static x =>
            {
                x["role"] = "mt5";
                x["terminal"] = "MetaTrader 5";
                x["account"] = 51234567L;
                x["protocol"] = 5;
            });
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    /// <summary>
    /// Uses a file spool directory instead of TCP: inbound lines are polled from the
    /// inbox file, outbound lines are appended to the outbox file.
    /// </summary>
    public bool StartSpool(string directoryPath, int timeoutMs = 4000)
    {
        try
        {
            Directory.CreateDirectory(directoryPath);
            _spoolDir = directoryPath;
            string path = Path.Combine(directoryPath, "inbox.jsonl");
            // Starts at the current end of the inbox, so lines written before start-up are not
            // replayed.
            _fileOffset = File.Exists(path) ? new FileInfo(path).Length : 0;
            _running = true;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "file-spool-reader" };
            _reader.Start();
            Send("ready", null, static x =>
            {
                x["role"] = "mt5";
                x["terminal"] = "MetaTrader 5";
                x["account"] = 51234567L;
                x["protocol"] = 5;
                x["transport"] = "spool";
            });
            return true;
        }
        catch (Exception ex) { LastError = ex.Message; return false; }
    }

    int ReadAvailable(byte[] chunk)
    {
        string path = Path.Combine(_spoolDir!, "inbox.jsonl");
        var info = new FileInfo(path);
        if (!info.Exists) return 0;
        long length = info.Length;
        // A file shorter than the stored offset is treated as replaced and read again from the
        // start.
        if (length < _fileOffset) _fileOffset = 0; // inbox recreated
        if (length <= _fileOffset) return 0;
        // Reads at most one chunk. A 20000-byte file at offset 15000 gives 5000 bytes.
        int wanted = (int)Math.Min(chunk.Length, length - _fileOffset);
        // ReadWrite sharing lets the writer keep appending while this handle is open.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Seek(_fileOffset, SeekOrigin.Begin);
        int n = file.Read(chunk, 0, wanted);
        _fileOffset += n;
        return n;
    }

    void ReadLoop()
    {
        var acc = new System.Collections.Generic.List<byte>();
        var chunk = new byte[8192];
        try
        {
            while (_running)
            {
                int n;
                if (_spoolDir != null)
                {
                    // The spool transport polls every 25 ms when no new bytes exist and never ends
                    // on its own; only Dispose stops it.
                    n = ReadAvailable(chunk);
                    if (n <= 0)
                    {
                        Thread.Sleep(25);
                        continue;
                    }
                }
                else
                {
                    try { n = _stream!.Read(chunk, 0, chunk.Length); }
                    catch { break; }
                    // A TCP read of 0 bytes means the peer closed the connection, which ends the
                    // loop.
                    if (n <= 0) break;
                }
                // Bytes build up across reads, so a line or a multi-byte UTF-8 character split
                // between chunks is rebuilt before decoding.
                for (int i = 0; i < n; i++) acc.Add(chunk[i]);
                while (true)
                {
                    int nl = acc.IndexOf((byte)'\n'); if (nl < 0) break;
                    // Drops one trailing CR, so "a\r\nb" yields the line "a" and leaves "b"
                    // waiting for its newline.
                    int len = nl; if (len > 0 && acc[len - 1] == '\r') len--;
                    string line = Encoding.UTF8.GetString(acc.GetRange(0, len).ToArray());
                    acc.RemoveRange(0, nl + 1);
                    if (line.Trim().Length == 0) continue;
                    // An exception while handling one line is dropped so later lines are still
                    // processed.
                    try { HandleInbound(line); } catch { /* keep the reader alive */ }
                }
            }
        }
        catch { }
    }

    void HandleInbound(string line)
    {
        // Each ParseField call parses the whole line; a line that is not JSON yields null
        // everywhere and ends in the unsupported reply.
        string? t = ParseField(line, "type");
        string? id = ParseField(line, "id");
        string? orderId = ParseField(line, "client_order_id");

        if (t == "ping")
        {
            Send("pong", id, null);
            return;
        }
        if (t == "ready")
        {
            Send("state", id, static x =>
            {
                x["peer"] = "mt5";
                x["terminal"] = "MetaTrader 5";
                x["account"] = 51234567L;
                x["supports"] = new JsonArray("order_request", "order_cancel", "order_modify", "positions");
            });
            return;
        }
        if (t == "order_request")
        {
            // The order is counted and recorded before the Silent check, so silent mode still
            // tracks it.
            OrderCount++;
            LastOrderId = orderId;
            if (Silent) return;

            if (!AcceptOrders)
            {
                Send("receipt", id, x =>
                {
                    x["status"] = "rejected";
                    x["client_order_id"] = orderId;
                    x["code"] = RejectCode;
                    x["message"] = "Order rejected by the bridge.";
                });
                return;
            }

            Send("receipt", id, x =>
            {
                x["status"] = "accepted";
                x["client_order_id"] = orderId;
                x["ticket"] = 173920481L;
                x["symbol"] = "XAUUSD";
                x["volume"] = 1.00;
                x["price"] = 2650.12;
                x["detail"] = "filled";
                x["opened_at"] = 7;
            });
            return;
        }

        // Any other type, including a missing one, gets an "unsupported" receipt.
        Send("receipt", id, x =>
        {
            x["status"] = "unsupported";
            x["client_order_id"] = orderId;
            x["detail"] = "Unknown message type.";
        });
    }

    /// <summary>
    /// Returns null for invalid JSON, a missing field or a non-string value, so a numeric id reads
    /// as null.
    /// </summary>
    static string? ParseField(string line, string field)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty(field, out var p) && p.ValueKind == JsonValueKind.String) return p.GetString();
        }
        catch { }
        return null;
    }

    void Send(string type, string? correlationId, Action<JsonObject>? extra)
    {
        // Every message gets a fresh id and a send time in Unix milliseconds.
        var o = new JsonObject
        {
            ["schema"] = 1,
            ["id"] = Guid.NewGuid().ToString("N"),
            ["seq"] = 1L,
            ["sent_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["origin"] = "mt5-thread",
            ["type"] = type
        };
        // Echoes the request's id so the peer can match the reply to its request.
        if (correlationId != null) o["correlation_id"] = correlationId;
        extra?.Invoke(o);
        try
        {
            // Removes CR and turns LF into the two characters backslash-n, so each record is
            // exactly one line ending in a single newline.
            byte[] line = Encoding.UTF8.GetBytes(
                o.ToJsonString().Replace("\r", string.Empty).Replace("\n", "\\n") +
                "\n");
            if (_spoolDir != null)
            {
                // In spool mode, the outbox is opened in append mode for each message and closed
                // right after.
                using var file = new FileStream(Path.Combine(_spoolDir, "outbox.jsonl"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                file.Write(line, 0, line.Length);
                return;
            }
            _stream!.Write(line, 0, line.Length);
            _stream.Flush();
        }
        catch { }
    }

    public void Dispose()
    {
        // Clears the flag first; closing the stream makes a blocked TCP read fail and end the
        // loop, while the spool loop sees the flag on its next poll.
        _running = false;
        try { _stream?.Close(); } catch { }
        try { _tcp?.Close(); } catch { }
    }
}
