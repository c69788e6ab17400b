/*
 * Holds connection settings, a parsed-message wrapper and a FIX session over TCP with optional TLS
 * 1.2. Connect opens the socket and sends logon, and WaitLogon pumps until a 35=A reply or a
 * rejection. After that, callers alternate Send and Pump, and Pump answers test requests and sends
 * heartbeats itself. Every outbound message, including those Pump sends, takes the next number
 * from the shared _seq counter. _buf carries partial frames between reads. FixSessionPolicy holds
 * the timing and numbering rules as pure functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using AtasCtBridge.Core;

namespace AtasCtBridge.Fix
{
    public sealed class FixConfig
    {
        /// <summary>
        /// SenderCompId, Username and Password have no defaults; they go straight into the header
        /// and logon body.
        /// </summary>
        public string Host = "demo.cfixapi.com";
        public int Port = 5212;
        public bool UseSsl = true;
        public string SenderCompId;
        public string TargetCompId = "cServer";
        public string SubId = "TRADE";
        public string Username;
        public string Password;
        /// <summary>
        /// Sent as tag 108 at logon and also drives HeartbeatDue.
        /// </summary>
        public int HeartbeatSec = 30;
        public int ConnectTimeoutMs = 15000;
    }

    public sealed class FixMessage
    {
        public string Raw;
        public Dictionary<int, string> Fields;
        /// <summary>
        /// Null when Fields is null or has no tag 35.
        /// </summary>
        public string Type { get { string t; return Fields != null && Fields.TryGetValue(35, out t) ? t : null; } }
    }

    /// <summary>
    /// FIX 会话：TCP+SSL → Logon(35=A) → Heartbeat → 收发。
    /// </summary>
    public sealed class FixSession : IDisposable
    {
        readonly FixConfig _cfg;
        readonly Action<string> _log;
        TcpClient _tcp;
        SslStream _ssl;
        /// <summary>
        /// Text received but not yet split into complete frames; reset on each Connect.
        /// </summary>
        string _buf = "";
        int _seq;                       // 单账户单日全局递增（手册 1.3 节第 1 条）
        /// <summary>
        /// Starts at construction time and is updated by every Send, so heartbeat timing counts
        /// from the last outbound message.
        /// </summary>
        DateTime _lastSendUtc = DateTime.UtcNow;
        bool _closed;

        public bool LoggedOn { get; private set; }
        public int Seq { get { return _seq; } }
        public string LastError { get; private set; }
        public bool Closed { get { return _closed; } }
        public DateTime? LastHeartbeatUtc { get; private set; }

        public FixSession(FixConfig cfg, Action<string> log)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _log = log ?? delegate { };
        }

        /// <summary>连接并发送 Logon。不会重置已有 Seq。</summary>
        public void Connect(DateTime utcNow)
        {
            // Resets the closed flag and buffer but not _seq, so a reconnect continues numbering
            // from the last message sent.
            _closed = false;
            _buf = "";
            _tcp = new TcpClient();
            _tcp.Connect(_cfg.Host, _cfg.Port);
            // Bounds each blocking read to about 1 s. Pump's deadline loop relies on this to
            // regain control.
            _tcp.ReceiveTimeout = 1000;
            if (_cfg.UseSsl)
            {
                // 云端证书名与主机名不一致：只放过名称不符，证书链仍须有效。
                _ssl = new SslStream(_tcp.GetStream(), false, (s, cert, chain, err) =>
                    err == SslPolicyErrors.None || err == SslPolicyErrors.RemoteCertificateNameMismatch);
                // Allows TLS 1.2 only, with no revocation check.
                _ssl.AuthenticateAsClient(_cfg.Host, null,
                    System.Security.Authentication.SslProtocols.Tls12, false);
                _log("[cTrader] TLS " + _ssl.SslProtocol + "（" + _cfg.Host + ":" + _cfg.Port + "）");
            }
            var body = new FixBody()
                .Add(98, "0")                       // EncryptMethod 固定 0
                .Add(108, _cfg.HeartbeatSec)
                .Add(553, _cfg.Username)            // Username = ID（手册 1.4）
                .Add(554, _cfg.Password);           // Password = Token
            // Logon goes out as the first message of the connection, numbered from the current
            // _seq.
            Send("A", body, utcNow);
        }

        /// <summary>连接/IO 层死了：记下原因并断开 TCP。</summary>
        public void ForceDrop(string why)
        {
            // Keeps the given reason, or a default text, for LastError; then clears state and
            // closes streams, ignoring close errors.
            LastError = string.IsNullOrEmpty(why) ? "连接被主动断开" : why;
            _closed = true; LoggedOn = false;
            try { if (_ssl != null) _ssl.Dispose(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            _ssl = null; _tcp = null;
        }

        public void Send(string msgType, FixBody body, DateTime utcNow)
        {
            // Increments before building, so the first message of a fresh session is number 1.
            _seq = FixSessionPolicy.NextSeq(_seq);
            var bytes = FixFraming.Build(msgType, _seq, _cfg.SenderCompId, _cfg.TargetCompId,
                                         _cfg.SubId, utcNow, body);
            var raw = Encoding.ASCII.GetString(bytes);
            // Masking affects only the logged copy; the bytes written still carry the password.
            if (!string.IsNullOrEmpty(_cfg.Password)) raw = raw.Replace(_cfg.Password, "******");
            _log("[cTrader] → " + raw.Replace('\u0001', '|'));
            Write(bytes);
            _lastSendUtc = utcNow;
            // LastHeartbeatUtc tracks only 35=0 sends, while _lastSendUtc tracks every send.
            if (msgType == "0") LastHeartbeatUtc = utcNow;
        }

        void Write(byte[] bytes)
        {
            // Writes through TLS when present, otherwise to the raw network stream.
            if (_ssl != null) { _ssl.Write(bytes, 0, bytes.Length); _ssl.Flush(); return; }
            _tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// 读取并解析收到的消息。
        /// **连接正常关闭（收到 0 字节）时立即标记连接失效并返回**，绝不能像接收超时
        /// 那样吞掉继续读。
        /// </summary>
        public List<FixMessage> Pump(int milliseconds, DateTime utcNow)
        {
            // Reads for up to milliseconds and returns every complete message seen. On a close it
            // returns what was gathered so far, with the session marked closed.
            var msgs = new List<FixMessage>();
            var deadline = utcNow.AddMilliseconds(milliseconds);
            while (DateTime.UtcNow < deadline)
            {
                var chunk = ReadOnce();
                if (chunk == null)
                {
                    // ReadOnce 返回 null = 对端关闭连接或连接出错。
                    LastError = "服务器关闭了连接";
                    _closed = true;
                    LoggedOn = false;
                    break;
                }
                // Marks where this round's messages start, so each test request is answered
                // exactly once.
                int fresh = msgs.Count;
                if (chunk.Length > 0)
                {
                    _buf += Encoding.ASCII.GetString(chunk);
                    // Split removes complete frames from _buf through the ref and leaves any
                    // partial tail for the next read.
                    foreach (var raw in FixFraming.Split(ref _buf))
                    {
                        var m = new FixMessage { Raw = raw, Fields = FixFraming.Parse(raw) };
                        _log("[cTrader] ← " + raw.Replace('\u0001', '|'));
                        msgs.Add(m);
                    }
                }
                for (int i = fresh; i < msgs.Count; i++)
                {
                    string testId;
                    // The reply heartbeat carries the request's id so the peer can match it.
                    if (FixFraming.IsTestRequest(msgs[i].Fields, out testId))
                        Send("0", FixFraming.HeartbeatBody(testId), DateTime.UtcNow);
                }
                // Timed heartbeats start only after LoggedOn is set; none are sent while WaitLogon
                // is still waiting.
                if (LoggedOn && FixSessionPolicy.HeartbeatDue(_lastSendUtc, DateTime.UtcNow, _cfg.HeartbeatSec))
                    Send("0", FixFraming.HeartbeatBody(null), DateTime.UtcNow);
                if (DateTime.UtcNow >= deadline) break;
            }
            return msgs;
        }

        byte[] ReadOnce()
        {
            // Reads at most 8192 bytes per call. Larger messages are assembled across calls
            // through _buf.
            var buf = new byte[8192];
            try
            {
                int n = _ssl != null ? _ssl.Read(buf, 0, buf.Length) : _tcp.GetStream().Read(buf, 0, buf.Length);
                if (n <= 0) return null;                  // **正常对端关闭**：不得当作“没数据”继续
                var trimmed = new byte[n];
                Array.Copy(buf, trimmed, n);
                return trimmed;
            }
            catch (IOException ex)
            {
                var se = ex.InnerException as SocketException;
                // A socket error other than timeout or would-block is treated as a close. Any
                // other IOException falls through to the empty-result path.
                if (se != null && se.SocketErrorCode != SocketError.TimedOut && se.SocketErrorCode != SocketError.WouldBlock)
                    return null;
                // 接收超时 = 1 秒内没有数据，**不是**事件；这是本方法**唯一**允许返回空体的路径。
                return new byte[0];
            }
        }

        /// <summary>等到收到 Logon（35=A）或超时。收到 35=5/j/3 视为被拒。</summary>
        public bool WaitLogon(DateTime utcNow, int timeoutMs = 15000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                // Messages in the same batch after the 35=A or rejection are not processed.
                foreach (var m in Pump(1000, DateTime.UtcNow))
                {
                    if (m.Type == "A") { LoggedOn = true; return true; }
                    if (m.Type == "5"
                        || m.Type == "j" || m.Type == "3")
                    {
                        string text;
                        m.Fields.TryGetValue(58, out text);
                        // Uses the text in tag 58 when present, otherwise the message type.
                        LastError = "Logon 被拒：" + (text ?? m.Type);
                        return false;
                    }
                }
                // Checked after each round; keeps Pump's more specific error if one was set.
                if (_closed) { LastError = LastError ?? "连接在登录之前就断了"; return false; }
            }
            LastError = "等 Logon 超时";
            return false;
        }

        public void Logout(DateTime utcNow)
        {
            // Sends 35=5 and listens 500 ms for the reply. Any failure is ignored so logout never
            // throws.
            try { Send("5", new FixBody(), utcNow); Pump(500, DateTime.UtcNow); } catch { }
            LoggedOn = false;
        }

        public void Dispose()
        {
            try { if (_ssl != null) _ssl.Dispose(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            // Safe to call more than once; fields are nulled after closing.
            _ssl = null; _tcp = null; LoggedOn = false; _closed = true;
        }
    }

    /// <summary>
    /// 纯策略，不碰网络 —— 测试用。
    /// </summary>
    public static class FixSessionPolicy
    {
        /// <summary>超过 HeartBtInt × 0.6 秒（至少 5 秒）没发任何东西就该发 35=0。</summary>
        public static bool HeartbeatDue(DateTime lastSendUtc, DateTime nowUtc, int heartbeatSec)
        {
            // With 30 s the threshold is 18 s. With 5 s, 3 s is raised to 5 s, and 0 or a negative
            // value is treated as 30.
            var due = heartbeatSec <= 0 ? 30 : heartbeatSec;
            return (nowUtc - lastSendUtc).TotalSeconds >= Math.Max(5, due * 0.6);
        }

        /// <summary>
        /// Any non-positive value restarts numbering at 1.
        /// </summary>
        public static int NextSeq(int current) { return current <= 0 ? 1 : current + 1; }

        /// <summary>重连后是否必须跑 Reconcile（拿断连期间成交）：凡是曾经登录成功过就必须。</summary>
        public static bool MustReconcileAfterReconnect(bool everLoggedOn) { return everLoggedOn; }

        /// <summary>
        /// 重连退避（毫秒）：从 baseMs 起按 2 的幂增长，封顶 maxMs。
        /// </summary>
        public static int ReconnectDelayMs(int attempt, int baseMs = 2000, int maxMs = 60000)
        {
            // Out-of-range arguments are coerced: base 2000, max no lower than base, attempt at
            // least 1.
            if (baseMs <= 0) baseMs = 2000;
            if (maxMs < baseMs) maxMs = baseMs;
            if (attempt < 1) attempt = 1;
            // Attempt 6 gives 2000 << 5 = 64000, capped to 60000. Past 16 it returns maxMs without
            // shifting.
            if (attempt > 16) return maxMs;
            var d = (long)baseMs << (attempt - 1);   // 2s,4s,8s,16s,32s,60s...
            return d > maxMs ? maxMs : (int)d;
        }
    }
}
