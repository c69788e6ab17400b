/*
 * Runs a file-based channel between the relay and an EA. Lines for the EA are appended to
 * down.ndjson in the spool directory, and a background thread polls up.ndjson for bytes the EA
 * appends. Start recreates the down file with a relay HELLO, skips old uplink bytes and starts the
 * poll thread; Stop clears _running and waits up to 500 ms for it. Each complete uplink line marks
 * the EA alive: PING gets a pong written down, and other lines go to the Relay. Both files are cut
 * back once they pass MaxBytes, keeping recent lines, under _gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AtasBridgeRelay
{
    /// <summary>
    /// 无代理通道（文件队列）。
    ///
    /// 下行写 `Common\Files\AtasMtBridge\down.ndjson`，EA 写上行 `up.ndjson`，中继轮询读取新增字节。
    /// </summary>
    public sealed class FileSpoolConfig
    {
        public bool Enabled = true;
        public string Dir = "";            // 空 → %APPDATA%\MetaQuotes\Terminal\Common\Files\AtasMtBridge
        /// <summary>
        /// Checked against the down file's running byte count before each append and against the up
        /// file's length after each poll; a line that would cross it makes the down file rotate
        /// first.
        /// </summary>
        public int MaxBytes = 4 * 1024 * 1024;   // 超过则裁剪保留末尾
        /// <summary>
        /// Rotation and the up-file trim both use Math.Max(16, ReplayLines), so at least 16 lines
        /// are kept even if this is set lower.
        /// </summary>
        public int ReplayLines = 400;      // 裁剪时保留的条数
        /// <summary>
        /// PollLoop sleeps at least 5 ms between reads, whatever this is set to.
        /// </summary>
        public int PollMs = 25;
        /// <summary>
        /// EaAlive compares this with the time of the last complete uplink line; with the default,
        /// a line last seen 16 s ago reports the EA as not alive.
        /// </summary>
        public int EaTimeoutMs = 15000;    // EA 多久没写上行文件视为未加载

        /// <summary>
        /// %APPDATA%\MetaQuotes\Terminal\Common\Files\AtasMtBridge（公共目录相对路径）。
        /// </summary>
        public static string DefaultDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                "MetaQuotes", "Terminal", "Common", "Files", "AtasMtBridge");
        }
    }

    /// <summary>
    /// Owns the down and up spool files for one session. ReadUp runs only on the poll thread, and
    /// it alone uses _upPartial and _sawEaOnce. AppendDown is public and takes _gate, so it is
    /// serialized with rotation and up-file trims.
    /// </summary>
    internal sealed class FileSpool
    {
        private const string DownName = "down.ndjson";
        private const string UpName = "up.ndjson";

        private readonly FileSpoolConfig _cfg;
        private readonly Relay _relay;
        private volatile bool _running;
        private Thread _thread;

        /// <summary>
        /// Advanced by the poll thread and reset by trims and by shrink detection; UpOffset reads
        /// it atomically for other threads.
        /// </summary>
        private long _upOffset;          // 已消费上行字节数
        private long _downBytes;         // 当前 down 文件体积
        /// <summary>
        /// Holds Environment.TickCount64 milliseconds; 0 means no line has been seen, which EaAlive
        /// treats as not alive.
        /// </summary>
        private long _lastUpTicks;       // 最近 EA 活跃时刻
        /// <summary>
        /// Counts every non-empty uplink line handled, PINGs and invalid JSON included.
        /// </summary>
        private long _lastUpLines;
        /// <summary>
        /// Incremented only when an unterminated uplink tail over 256 KiB is discarded.
        /// </summary>
        private long _droppedLines;      // 丢弃的行数
        private bool _sawEaOnce;
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the latest appended down lines, capped at Math.Max(16, ReplayLines); rotation
        /// rewrites the down file from it.
        /// </summary>
        private readonly Queue<string> _recent = new Queue<string>();
        private readonly StringBuilder _upPartial = new StringBuilder(); // 已读到、但还没凑够一行的尾巴

        public FileSpool(FileSpoolConfig cfg, Relay relay)
        {
            _cfg = cfg;
            _relay = relay;
        }

        public string SessionName { get { return "file:Common\\Files\\AtasMtBridge"; } }
        /// <summary>
        /// An empty configured Dir falls back to DefaultDir on every access, so Start, DownPath and
        /// UpPath always agree.
        /// </summary>
        public string Dir { get { return string.IsNullOrEmpty(_cfg.Dir) ? FileSpoolConfig.DefaultDir() : _cfg.Dir; } }
        public string DownPath { get { return Path.Combine(Dir, DownName); } }
        public string UpPath { get { return Path.Combine(Dir, UpName); } }
        public bool EaAlive
        {
            get
            {
                var at = Interlocked.Read(ref _lastUpTicks);
                // _running is checked so a stopped spool never reports an alive EA, even if the
                // last line was recent.
                return _running && at != 0 && Environment.TickCount64 - at < _cfg.EaTimeoutMs;
            }
        }
        public long UpOffset { get { return Interlocked.Read(ref _upOffset); } }
        public long UpLines { get { return Interlocked.Read(ref _lastUpLines); } }
        public long DroppedLines { get { return Interlocked.Read(ref _droppedLines); } }

        public void Start()
        {
            // The directory must exist before ResetDown creates the down file in it.
            Directory.CreateDirectory(Dir);
            _running = true;
            ResetDown();   // 新会话：下行文件重建并补一条 HELLO

            // 冷启动从尾部开始：旧会话留下的上行帧不算本次 EA 活跃。
            try
            {
                var fi = new FileInfo(UpPath);
                // Starting at the current end means only lines written after Start count; if the
                // length cannot be read, the offset falls back to 0.
                _upOffset = fi.Exists ? fi.Length : 0;
                if (_upOffset > 0)
                    Log.Info($"[file] cold start: skipping {_upOffset} bytes of previous-session uplink" +
                             " (otherwise the EA would look 'alive' the instant we start).");
            }
            catch
            {
                _upOffset = 0;
            }

            // IsBackground lets the process exit even if the thread is still running when Stop's
            // 500 ms join times out.
            _thread = new Thread(PollLoop) { IsBackground = true, Name = "file-spool" };
            _thread.Start();
            Log.Info("[file] spool dir   : " + Dir);
            Log.Info("[file] down (-> EA): " + DownPath);
            Log.Info("[file] up   (EA ->): " + UpPath);
        }

        public void Stop()
        {
            _running = false;
            try { _thread?.Join(500); } catch { }
        }

        public void AppendDown(string line)
        {
            // Before Start or after Stop, lines are dropped silently, and null or empty lines are
            // never written, so each down line is a non-empty record.
            if (!_running || line == null || line.Length == 0) return;
            lock (_gate)
            {
                try
                {
                    // The byte count includes the newline, so _downBytes tracks the file size.
                    // With MaxBytes at 4 MiB, a 100-byte line arriving at 4,194,250 bytes gives
                    // 4,194,250 + 101 > 4,194,304, so the file rotates before the line is
                    // appended.
                    var bytes = Encoding.UTF8.GetBytes(line + "\n");
                    if (Interlocked.Read(ref _downBytes) + bytes.Length > _cfg.MaxBytes) RotateDownLocked();
                    using (var fs = new FileStream(DownPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    { fs.Write(bytes, 0, bytes.Length); }
                    Interlocked.Add(ref _downBytes, bytes.Length);
                    // The line enters _recent only after the write succeeds, so a later rotation
                    // replays only what reached the file.
                    _recent.Enqueue(line);
                    while (_recent.Count > Math.Max(16, _cfg.ReplayLines)) _recent.Dequeue();
                }
                catch (Exception ex) { Log.Warn("[file] append down failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// 往下行文件写一条中继 HELLO（transport=file）。
        /// </summary>
        public void AppendRelayHello()
        {
            // Each HELLO gets seq 0 and a fresh msg_id; ResetDown calls this right after
            // recreating the file, so every file it creates starts with a HELLO.
            AppendDown("{\"v\":1,"
                + $"\"msg_id\":\"{Guid.NewGuid():D}\","
                + "\"seq\":0,"
                + $"\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},"
                + "\"source\":\"RELAY\",\"event\":\"HELLO\",\"client\":\"AtasBridgeRelay/1.0.0\",\"heartbeat_sec\":10,\"transport\":\"file\"}");
        }

        private void ResetDown()
        {
            lock (_gate)
            {
                // The delete and create run under _gate so no concurrent AppendDown writes in
                // between; _recent is cleared so a later rotation does not replay the previous
                // session.
                try { if (File.Exists(DownPath)) File.Delete(DownPath); using (File.Create(DownPath)) { } _downBytes = 0; _recent.Clear(); }
                catch (Exception ex) { Log.Warn("[file] reset down failed: " + ex.Message); }
            }
            // Written after the lock is released; AppendDown takes _gate on its own.
            AppendRelayHello();
            Log.Info("[file] down file reset; relay HELLO written.");
        }

        /// <summary>
        /// Must be called with _gate held, as AppendDown does. The _recent lines are written to a
        /// temp file that is moved over the down file in one step; on failure the down file is
        /// truncated to empty instead.
        /// </summary>
        private void RotateDownLocked()
        {
            try
            {
                var tmp = DownPath + ".tmp";
                var sb = new StringBuilder();
                foreach (var l in _recent) sb.Append(l).Append('\n');
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Move(tmp, DownPath, true);
                // Re-read from disk because the kept lines are usually far below MaxBytes;
                // _downBytes then matches the new file.
                _downBytes = new FileInfo(DownPath).Length;
                Log.Info($"[file] down file rotated: kept last {_recent.Count} messages, {_downBytes} bytes.");
            }
            catch (Exception ex)
            {
                Log.Warn("[file] rotate failed, falling back to truncate: " + ex.Message);
                try { File.WriteAllText(DownPath, "", new UTF8Encoding(false)); _downBytes = 0; } catch { }
            }
        }

        private void PollLoop()
        {
            while (_running)
            {
                // An exception from one read is logged and polling continues, so a locked or
                // briefly missing file does not stop the channel.
                try { ReadUp(); }
                catch (Exception ex) { Log.Warn("[file] read up failed: " + ex.Message); }
                Thread.Sleep(Math.Max(5, _cfg.PollMs));
            }
        }

        private void ReadUp()
        {
            var fi = new FileInfo(UpPath);
            if (!fi.Exists) return;
            var len = fi.Length;
            if (len < _upOffset)
            {
                // 文件被缩短（极少见：手工删了）。
                Log.Info($"[file] up file shrank ({len} < {_upOffset}); restarting from 0.");
                _upOffset = 0;
                _upPartial.Clear();
            }
            if (len == _upOffset) return;   // 没新字节就别碰数据

            string chunk;
            using (var fs = new FileStream(UpPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(_upOffset, SeekOrigin.Begin);
                // At most 4 MiB is read per poll; a larger backlog is consumed over several polls,
                // each one continuing from the advanced offset.
                var count = (int)Math.Min(len - _upOffset, 4L * 1024 * 1024);
                var buf = new byte[count];
                var got = fs.Read(buf, 0, count);
                _upOffset += got;
                chunk = Encoding.UTF8.GetString(buf, 0, got);
            }
            Interlocked.Exchange(ref _upOffset, _upOffset);

            // The tail left from the previous poll is joined in front, so a line written across
            // two polls is split only once it is complete.
            _upPartial.Append(chunk);
            var text = _upPartial.ToString();
            int start = 0, nl;
            while ((nl = text.IndexOf('\n', start)) >= 0)
            {
                // Trim also removes a trailing \r, so CRLF lines are handled; blank lines are
                // skipped.
                var line = text.Substring(start, nl - start).Trim();
                start = nl + 1;
                if (line.Length > 0) HandleUpLine(line);
            }
            _upPartial.Clear();
            // Only the unterminated remainder is kept for the next poll; for example, text "a\nb"
            // handles "a" and keeps "b".
            if (start < text.Length) _upPartial.Append(text, start, text.Length - start);
            if (_upPartial.Length > 262144)   // 防止没有换行的垃圾把内存吃穿
            {
                _upPartial.Clear(); Interlocked.Increment(ref _droppedLines);
                Log.Warn("[file] up partial line exceeded 256 KiB, discarded.");
            }
            // The trim runs after the new lines are handled, so the offset it rebases already
            // covers them.
            MaybeTrimUp();
        }

        private void HandleUpLine(string line)
        {
            // Any complete line, valid JSON or not, refreshes the alive time, because this runs
            // before parsing.
            Interlocked.Exchange(ref _lastUpTicks, Environment.TickCount64);
            Interlocked.Increment(ref _lastUpLines);
            if (!_sawEaOnce)
            {
                _sawEaOnce = true;
                Log.Info("[" + SessionName + "] MT EA alive on the file channel.");
            }

            string evt = null, msgId = null;
            try
            {
                // Only event and msg_id are read here; the line itself is forwarded unchanged.
                using (var doc = JsonDocument.Parse(line))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("event", out var e) && e.ValueKind == JsonValueKind.String) evt = e.GetString();
                    if (root.TryGetProperty("msg_id", out var m) && m.ValueKind == JsonValueKind.String) msgId = m.GetString();
                }
            }
            catch
            {
                // Invalid JSON is logged with at most 120 characters and is not forwarded.
                Log.Warn("[" + SessionName + "] invalid JSON: " + line.Substring(0, Math.Min(120, line.Length)));
                return;
            }
            if (evt == "PING") { AppendDown(_relay.BuildPong(msgId)); return; }   // EA 的保活心跳，不计入业务统计
            // Every other event, including a line with no event field, is passed on under this
            // session name.
            _relay.OnDownstreamLine(SessionName, line);
        }

        /// <summary>
        /// Runs on the poll thread; _gate is shared with AppendDown and covers the down-file state.
        /// The offset is moved to where the consumed bytes end in the new file, so the lines kept
        /// are not read again and unread lines are still read.
        /// </summary>
        private void MaybeTrimUp()
        {
            lock (_gate)
            {
                try
                {
                    var fi = new FileInfo(UpPath);
                    // Returns early while the up file is at or under MaxBytes, so the whole-file
                    // read below happens only once the limit is passed.
                    if (!fi.Exists || fi.Length <= _cfg.MaxBytes) return;
                    // 保留末尾 ReplayLines 行。
                    var data = File.ReadAllBytes(UpPath);
                    var keep = Math.Max(16, _cfg.ReplayLines);
                    // Bytes past the consumed offset are unread EA output and are always copied
                    // into the new file.
                    var consumed = (int)Math.Min(_upOffset, data.Length);
                    int from = consumed, n = 0;
                    // Scans back from the consumed point counting newlines. The newline ending the
                    // last consumed line is not counted, so breaking at the keep-th newline leaves
                    // exactly keep consumed lines. If there are fewer lines, from reaches 0 and
                    // the whole file is kept.
                    while (from > 0)
                    {
                        if (data[from - 1] == '\n' && from < consumed && ++n >= keep) break;
                        from--;
                    }
                    var tmp = UpPath + ".tmp";
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    { fs.Write(data, from, data.Length - from); }
                    File.Move(tmp, UpPath, true);
                    // For example, consumed 1000 and from 800 give offset 200, which is where the
                    // unread bytes begin in the new file.
                    _upOffset = consumed - from;
                    Log.Info($"[file] up file trimmed to {data.Length - from} bytes ({data.Length - consumed} unread).");
                }
                catch (Exception ex) { Log.Warn("[file] trim up failed: " + ex.Message); }
            }
        }
    }
}
