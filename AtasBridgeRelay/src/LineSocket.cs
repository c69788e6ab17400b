using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace AtasBridgeRelay
{
    // Newline-delimited UTF-8 frames over a TCP socket.
    // ReadLine blocks up to timeoutMs then returns: a line, "" (timeout), or null (closed).
    internal sealed class LineSocket
    {
        readonly Socket _socket;
        readonly byte[] _buf = new byte[8192];
        readonly List<byte> _pending = new List<byte>(8192);
        readonly int _maxFrame;
        const int SendTimeoutMs = 5000;
        readonly object _sendGate = new object();

        public LineSocket(Socket socket, int maxFrameBytes)
        {
            _socket = socket;
            _maxFrame = maxFrameBytes;
            // A peer that stops reading must not be able to wedge our threads
            // in a blocking send.
            try { _socket.SendTimeout = SendTimeoutMs; } catch { }
        }

        public bool IsConnected
        {
            get { try { return _socket != null && _socket.Connected; } catch { return false; } }
        }

        /// <summary>
        /// A line is returned as soon as one is buffered, without touching the socket, so several
        /// lines from one receive are handed out on successive calls.
        /// </summary>
        public string ReadLine(int timeoutMs)
        {
            while (true)
            {
                var nl = _pending.IndexOf((byte)'\n');
                if (nl >= 0)
                {
                    var end = nl;
                    // Only a CR directly before the LF is stripped; a CR elsewhere stays in the
                    // text.
                    if (end > 0 && _pending[end - 1] == 0x0D) end--;   // tolerate CRLF
                    var line = Encoding.UTF8.GetString(_pending.GetRange(0, end).ToArray());
                    _pending.RemoveRange(0, nl + 1);
                    return line;
                }
                bool ready;
                // Poll takes microseconds, so timeoutMs is scaled by 1000; 5000 ms becomes 5000000
                // µs.
                try { ready = _socket.Poll(timeoutMs * 1000, SelectMode.SelectRead); }
                catch { return null; }
                if (!ready) return string.Empty;    // timeout, nothing buffered yet
                int available;
                try { available = _socket.Available; }
                catch { return null; }
                // Poll reports readable with nothing available when the peer has closed, so zero
                // here is treated as end of stream rather than retried.
                if (available <= 0) return null;    // gracefully closed
                int received;
                // Reading at most Available bytes, capped at the 8192-byte buffer, keeps Receive
                // from blocking after Poll said data was ready.
                try { received = _socket.Receive(_buf, 0, Math.Min(_buf.Length, available), SocketFlags.None); }
                catch { return null; }
                if (received <= 0) return null;     // gracefully closed
                for (int i = 0; i < received; i++) _pending.Add(_buf[i]);

                // No newline yet: a bounded buffer turns a malformed/hostile peer
                // into a clean disconnect rather than unbounded memory growth.
                if (_pending.Count > _maxFrame && _pending.IndexOf((byte)'\n') < 0)
                {
                    Log.Error($"frame exceeds {_maxFrame} bytes without a newline - protocol error, buffer dropped.");
                    _pending.Clear();
                    return null;
                }
            }
        }

        /// <summary>
        /// Any send failure, including the 5-second send timeout, returns false instead of
        /// throwing; the caller decides whether to drop the peer.
        /// </summary>
        public bool SendLine(string line)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(line + "\n");
                // The lock keeps concurrent senders from interleaving partial frames on the wire.
                lock (_sendGate)
                {
                    int sent = 0;
                    // Send may accept fewer bytes than offered, so it loops until the whole frame
                    // is written.
                    while (sent < bytes.Length)
                        sent += _socket.Send(bytes, sent, bytes.Length - sent, SocketFlags.None);
                }
                return true;
            }
            catch { return false; }
        }

        public void Close()
        {
            // Shutdown comes before Close so both directions are ended; each step is guarded so
            // one failing still lets the other run.
            try { _socket?.Shutdown(SocketShutdown.Both); } catch { }
            try { _socket?.Close(); } catch { }
        }
    }
}
