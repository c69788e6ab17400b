/*
 * Checks that lines written to one LineSocket from several threads at once arrive whole. A
 * loopback TCP pair is set up, four writer threads each send eight 128 KB lines through SendLine,
 * and a reader thread splits the received bytes on newlines. Every received line must match a sent
 * body, all 32 bodies must arrive, and the reader must not fail. The result goes once through the
 * check callback, and the sockets are closed in finally whether the test passes, fails or throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AtasBridgeRelay
{
    /// <summary>
    /// 启动时的一次性自检：多个线程通过同一个 LineSocket 并发写大帧，
    /// 收端核对收到的每一行是否等于某条完整发出的消息。
    /// </summary>
    public static class FramingSelfTest
    {
        /// <summary>
        /// check 回调参数：检查项名称、是否通过、详情。
        /// </summary>
        public static void Run(Action<string, bool, string> check)
        {
            // A null callback skips the test entirely, so no socket is opened.
            if (check == null) return;
            CheckConcurrentWrites(check);
        }

        /// <summary>
        /// 4 个线程 × 8 帧 × 128 KB，经环回 TCP 并发发送；收到行数与内容都要和发出的一致。
        /// </summary>
        private static void CheckConcurrentWrites(Action<string, bool, string> check)
        {
            const int threads = 4, perThread = 8, bodyBytes = 131072;       // 128KB/行
            Socket listener = null, clientSocket = null, readerSide = null;
            try
            {
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Port 0 lets the OS choose a free loopback port, which is read back from
                // LocalEndPoint.
                listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                listener.Listen(1);
                var port = ((IPEndPoint)listener.LocalEndPoint).Port;
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                clientSocket.Connect(new IPEndPoint(IPAddress.Loopback, port));
                // The listener is closed right after its single accept, since no further
                // connection is needed.
                readerSide = listener.Accept(); listener.Close(); listener = null;
                clientSocket.SendBufferSize = 4096;                  // 小发送缓冲
                readerSide.ReceiveTimeout = 20000;          // 避免条件坏了导致阻塞
                var lineSocket = new LineSocket(clientSocket, 4194304);

                var sent = new List<string>();
                var bodies = new HashSet<string>(StringComparer.Ordinal);
                for (var t = 0; t < threads; t++)
                    for (var i = 0; i < perThread; i++)
                        sent.Add($"T{t}-{i}-" + new string((char)('a' + t), bodyBytes));
                var totalBytes = 0L;
                // Each body's byte count plus one newline is added; "T0-0-" plus 131072 ASCII
                // characters is 131077 bytes, 131078 with the newline, so the reader stops after
                // exactly the expected total.
                foreach (var s in sent) { totalBytes += System.Text.Encoding.UTF8.GetByteCount(s) + 1; bodies.Add(s); }

                // 收端线程：按 \n 切行
                var received = new List<string>();
                var readError = "";
                var reader = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(400);       // 发送端先灌满发送缓冲，再开始读
                        var pending = new List<byte>();
                        var buf = new byte[65536];
                        long readTotal = 0;
                        // The loop ends when totalBytes have arrived, when the peer closes
                        // (Receive returns 0), or when the 20 s receive timeout throws into
                        // readError.
                        while (readTotal < totalBytes)
                        {
                            var n = readerSide.Receive(buf);
                            if (n <= 0) break;
                            readTotal += n;
                            for (var t = 0; t < n; t++)
                            {
                                // Bytes are collected until byte 10 (newline) and then decoded as
                                // one line; bytes after the last newline stay in pending and never
                                // count as a line.
                                if (buf[t] != (byte)10) { pending.Add(buf[t]); continue; }
                                received.Add(Encoding.UTF8.GetString(pending.ToArray()));
                                pending.Clear();
                            }
                        }
                    }
                    catch (Exception ex) { readError = ex.GetType().Name + ": " + ex.Message; }
                }) { IsBackground = true, Name = "framing-reader" };
                reader.Start();

                // 多线程抢发：threads 个线程各自逐行 SendLine
                var writers = new List<Thread>();
                for (var t = 0; t < threads; t++)
                {
                    // Copied so each lambda captures its own thread index instead of the shared
                    // loop variable.
                    var tt = t;
                    var th = new Thread(() =>
                    {
                        for (var i = 0; i < perThread; i++)
                        {
                            var body = $"T{tt}-{i}-" + new string((char)('a' + tt), bodyBytes);
                            lineSocket.SendLine(body);
                        }
                    }) { IsBackground = true, Name = "framing-writer-" + t };
                    writers.Add(th);
                }
                foreach (var th in writers) th.Start();
                // Each join is bounded at 30 s so a stuck writer or reader cannot hang startup;
                // the comparison then runs on whatever was received.
                foreach (var th in writers) th.Join(30000);
                reader.Join(30000);

                var droppedOrDup = new List<string>();
                var okBodies = new HashSet<string>(StringComparer.Ordinal);
                foreach (var r in received)
                {
                    // A line matching a sent body goes into okBodies; any other line is listed by
                    // its length and first 24 characters.
                    if (bodies.Contains(r)) okBodies.Add(r);
                    else droppedOrDup.Add("len=" + r.Length + " head=" + (r.Length > 24 ? r.Substring(0, 24) : r));
                }
                // Passing requires no unmatched line, every distinct body seen at least once, and
                // no read error.
                var ok = droppedOrDup.Count == 0 && okBodies.Count == bodies.Count && readError.Length == 0;
                var detail = "发出 " + bodies.Count + " 帧 / 收到 " + received.Count
                    + " 行 / 完整 " + okBodies.Count
                    + "（Windows 上 Send 整帧一次写完，此项无撕裂判别力；Linux 上才有）"
                    + (droppedOrDup.Count > 0 ? "；**撕裂或未知 " + droppedOrDup.Count + " 行**，例：" + string.Join(" | ", droppedOrDup.GetRange(0, Math.Min(2, droppedOrDup.Count))) : "")
                    + (readError.Length > 0 ? "；读取异常：" + readError : "");
                check("并发写同一条连接不丢帧/不重复（" + threads + " 线程 × " + perThread + " 帧 × " + (bodyBytes / 1024) + "KB；注：Windows 不产生部分写，撕裂判别力仅 Linux 有效）", ok, detail);
            }
            catch (Exception ex)
            {
                // A setup failure, such as a socket error, is reported as a failed check rather
                // than thrown to the caller.
                check("并发写同一条连接不丢帧/不重复", false, ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                try { listener?.Close(); } catch { }
                try { clientSocket?.Close(); } catch { }
                try { readerSide?.Close(); } catch { }
            }
        }
    }
}
