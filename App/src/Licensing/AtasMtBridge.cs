/*
 * Sends one test order over TCP as line-delimited JSON and turns the reply into an OrderResult.
 * PlaceOrder connects and starts a background reader thread. That thread splits incoming bytes
 * into lines, parses each one as JSON and files it in a dictionary shared under a lock. PlaceOrder
 * then sends a hello and an order through Send, and after each one polls that dictionary with Wait
 * for the entry keyed by the id Send generated. The order goes out only after the hello is
 * answered. The order reply's status picks the verdict, and LookupMessage explains error codes for
 * rejections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Messages = Resources.Messages;

namespace Licensing
{
    // ---------------------------------------------------------------------
    //  Structured outcome of one test order
    // ---------------------------------------------------------------------
    public sealed class OrderResult
    {
        /// <summary>
        /// Starts as Error, so a result returned before any verdict is assigned reports a failure.
        /// </summary>
        public Verdict Verdict = Verdict.Error;
        public string  Headline = Messages.c();        // human one-line summary
        public string  Detail   = Messages.c();        // longer explanation
        public string  OrderId  = Messages.c();
        /// <summary>
        /// Zero means no ticket was reported; BuildSummary leaves it out in that case.
        /// </summary>
        public long    Ticket;                          // MT position ticket
        public string  Status   = Messages.c();
        public string  ErrorCode= Messages.c();
        public string  ErrorMsg = Messages.c();
        public string  AtasSymbol = Messages.c();
        public string  MtSymbol   = Messages.c();
        public decimal MtVolume;
        public bool    DryRun;
        /// <summary>
        /// Stays zero on the early returns (bad port, failed connect, no hello reply), so the
        /// summary shows no timing for them.
        /// </summary>
        public long    ElapsedMs;

        /// <summary>
        /// Always writes the verdict and headline, then appends each optional part in a fixed
        /// order, only when it is non-empty or non-zero. For example, a rejection with no ticket
        /// and no elapsed time yields verdict, headline, order id, status, symbol and error parts
        /// only.
        /// </summary>
        public string BuildSummary()
        {
            var b = new StringBuilder();
            b.Append(Messages.fU()).Append(Verdict).Append(Messages.NS()).Append(Headline);
            if (!string.IsNullOrEmpty(OrderId))   b.Append(Messages.BlZ()).Append(OrderId);
            if (Ticket != 0)                { b.Append(Messages.Blz()).Append(Ticket); }
            if (!string.IsNullOrEmpty(Status))     b.Append(Messages.BMA()).Append(Status);
            if (!string.IsNullOrEmpty(MtSymbol))   b.Append(Messages.BMa()).Append(MtSymbol);
            if (!string.IsNullOrEmpty(ErrorCode))  b.Append(Messages.BMB()).Append(ErrorCode);
            if (!string.IsNullOrEmpty(ErrorMsg))   b.Append(Messages.BMb()).Append(ErrorMsg);
            if (ElapsedMs > 0)              b.Append(Messages.BMC()).Append(ElapsedMs).Append(Messages.aaL());
            return b.ToString();
        }
    }

    public static class OrderBridge
    {
        public const string Source = "ATAS-TEST";

        /// <summary>
        /// Limit for the order reply; the no-reply headline shows it divided by 1000, so 10
        /// seconds.
        /// </summary>
        private const int AckTimeoutMs     = 10000;
        private const int HelloTimeoutMs   = 5000;
        /// <summary>
        /// Enforced by waiting on the BeginConnect handle, because a plain Connect call has no
        /// timeout parameter.
        /// </summary>
        private const int ConnectTimeoutMs = 4000;

        /// <summary>
        /// Divides atasVolume by contractSize, rounded to two decimals.
        /// Returns false when either input is not positive or the result
        /// rounds to zero or below.
        /// </summary>
        public static bool TryComputeRatio(decimal contractSize,
                                           decimal atasVolume,
                                           out decimal outLots,
                                           out string reason)
        {
            outLots = 0m;
            reason  = Messages.c();

            // On this and the other false returns, reason keeps the value assigned above.
            if (contractSize <= 0m || atasVolume <= 0m)
                return false;

            // The catch turns a decimal overflow into false, as can happen when a tiny
            // contractSize makes the quotient too large.
            try
            {
                // Example: 250 / 100 = 2.5, giving 2.50. 0.5 / 100 = 0.005 rounds away from zero
                // to 0.01. 0.4 / 100 = 0.004 rounds to 0.00 and is rejected below.
                decimal mt = Math.Round(atasVolume / contractSize, 2, MidpointRounding.AwayFromZero);
                if (mt <= 0m)
                    return false;

                outLots = mt;
                // On success, reason holds the lot count formatted with the invariant culture
                // rather than an explanation.
                reason  = mt.ToString(Messages.aPF(), CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        // ---- explanation text for an error code reported in an ACK ----
        public static string LookupMessage(string code)
        {
            if (string.IsNullOrEmpty(code))
                return Messages.BMc();

            // Matching ignores case and surrounding spaces, but the unknown-code fallback below
            // wraps the code exactly as received.
            string key = code.Trim().ToUpperInvariant();
            if (key == Messages.BMD()) return Messages.BMk();
            if (key == Messages.oW())  return Messages.BML();
            if (key == Messages.BMF()) return Messages.BMl();
            if (key == Messages.BMd()) return Messages.BMM();
            if (key == Messages.BME()) return Messages.BMm();
            if (key == Messages.BMH()) return Messages.BMN();
            if (key == Messages.BMJ()) return Messages.BMn();
            if (key == Messages.BMf()) return Messages.BMO();
            if (key == Messages.BMK()) return Messages.BMo();
            if (key == Messages.BMh()) return Messages.BMP();
            if (key == Messages.BMI()) return Messages.BMp();
            if (key == Messages.BMi()) return Messages.BMQ();
            if (key == Messages.BMG()) return Messages.BMq();
            if (key == Messages.BMg()) return Messages.BMR();
            if (key == Messages.BMj()) return Messages.BMr();
            if (key == Messages.BMe()) return Messages.BMS();
            return Messages.BMs() + code + Messages.BMT();
        }

        // -------------------------------------------------------------
        //  One-off ORDER send + ACK wait, on a plain reader thread
        // -------------------------------------------------------------
        public static OrderResult PlaceOrder(string host, int port, string symbol, string mtSymbol, decimal atasVolume, long magic, bool dryRun)
        {
            NetworkStream stream;
            ManualResetEventSlim stop;
            object gate;
            Dictionary<string, JsonObject> byAckId;

            // MtVolume is set to 1 here, and the success detail reports this value as the MT
            // volume.
            var result = new OrderResult
            {
                AtasSymbol = symbol ?? Messages.c(),
                MtSymbol   = mtSymbol ?? Messages.c(),
                MtVolume   = 1m,
                DryRun     = dryRun
            };
            var sw = Stopwatch.StartNew();
            TcpClient client = null;
            try
            {
                // A blank host is replaced by a default, while an out-of-range port ends the call
                // with an Error verdict before any socket is created.
                if (string.IsNullOrWhiteSpace(host))
                    host = Messages.JE();
                if (port <= 0 || port > 65535)
                {
                    result.Verdict  = Verdict.Error;
                    result.Headline = Messages.BMt() + port.ToString();
                    result.Detail   = Messages.BMU();
                    return result;
                }

                // NoDelay sends each small JSON line immediately instead of letting the socket
                // batch it.
                client = new TcpClient { NoDelay = true };
                Thread reader;
                try
                {
                    IAsyncResult connect = client.BeginConnect(host, port, null, null);
                    // A timeout returns NotConnected without throwing; the outer finally still
                    // closes the half-open client.
                    if (!connect.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        result.Verdict  = Verdict.NotConnected;
                        result.Headline = Messages.BMu() + host + Messages.cJ() + port.ToString() + Messages.jB();
                        result.Detail   = Messages.BMV();
                        return result;
                    }
                    // EndConnect raises a refused or failed connection as the SocketException
                    // handled below.
                    client.EndConnect(connect);
                }
                catch (SocketException ex)
                {
                    result.Verdict  = Verdict.NotConnected;
                    result.Headline = Messages.BMu() + host + Messages.cJ() + port.ToString() + Messages.jB();
                    result.Detail   = Messages.BMv() + ex.Message + Messages.BMW();
                    return result;
                }

                stream = client.GetStream();
                // The short read timeout makes Read fail about four times a second, so the reader
                // loop can notice stop; the write timeout bounds Send.
                stream.ReadTimeout  = 250;
                stream.WriteTimeout = 3000;
                // These three objects are shared between the reader thread and Wait: the
                // dictionary is only touched under gate, and stop ends both sides.
                byAckId = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
                gate    = new object();
                stop    = new ManualResetEventSlim(false);

                reader = new Thread(() =>
                {
                    var buf = new List<byte>();
                    var tmp = new byte[8192];
                    try
                    {
                        while (!stop.IsSet)
                        {
                            int n;
                            // A read timeout surfaces as IOException and just restarts the loop
                            // unless stop is set; disposal of the stream ends the thread.
                            try { n = stream.Read(tmp, 0, tmp.Length); }
                            catch (System.IO.IOException) { if (stop.IsSet) break; continue; }
                            catch (ObjectDisposedException) { break; }  // stream was disposed underneath us -- normal shutdown
                            // A zero-byte read means the peer closed the connection, so the thread
                            // stops and later waits simply time out.
                            if (n <= 0) break;
                            for (int i = 0; i < n; i++) buf.Add(tmp[i]);
                            while (true)
                            {
                                // Bytes accumulate across reads until a newline arrives, so a
                                // message split over several packets is rebuilt before decoding.
                                int nl = buf.IndexOf((byte)'\n');
                                if (nl < 0) break;
                                int len = nl;
                                // A trailing carriage return is dropped, so both CRLF and LF line
                                // endings are accepted.
                                if (len > 0 && buf[len - 1] == (byte)'\r') len--;
                                string line = Encoding.UTF8.GetString(buf.GetRange(0, len).ToArray());
                                // The line and its newline are removed even when the line is blank
                                // or unparsable, so a bad line never blocks later ones.
                                buf.RemoveRange(0, nl + 1);
                                if (line.Trim().Length == 0) continue;
                                // A line is filed under its oU() string field when present,
                                // otherwise under its op() string field. Wait looks entries up by
                                // the id Send returned, so a reply is found only through whichever
                                // of these fields holds that id.
                                string type = StringField(line, Messages.oU()), aid = StringField(line, Messages.op());
                                JsonObject json = null;
                                try { json = JsonNode.Parse(line) as JsonObject; } catch { }
                                if (json == null) continue;
                                string key = !string.IsNullOrEmpty(type) ? type : aid;
                                // A later line with the same key overwrites the earlier one.
                                if (!string.IsNullOrEmpty(key)) lock (gate) byAckId[key] = json;
                            }
                        }
                    }
                    catch { }
                });
                // As a background thread it cannot keep the process alive if PlaceOrder never
                // reaches its cleanup.
                reader.IsBackground = true;
                reader.Name = Messages.BMw();
                reader.Start();

                try
                {
                    // The hello uses sequence 1 and the order sequence 2. No order is sent unless
                    // the hello reply arrives within HelloTimeoutMs.
                    string helloId = Send(stream, Messages.on(), null, Messages.BMX(), 1L, o =>
                    {
                        o[Messages.BjN()] = Messages.BVF();
                        o[Messages.BjO()] = 5;
                        o[Messages.Bjo()] = 0L;
                    });
                    if (Wait(byAckId, gate, helloId, HelloTimeoutMs, stop) == null)
                    {
                        result.Verdict  = Verdict.NoAck;
                        result.Headline = Messages.BMx() + HelloTimeoutMs.ToString() + Messages.BMY();
                        result.Detail   = Messages.BMy();
                        return result;
                    }

                    // The order id uses local time, so two orders made within one unit of the
                    // format's resolution get the same id.
                    result.OrderId = Messages.BMZ() + DateTime.Now.ToString(Messages.je(), CultureInfo.InvariantCulture);
                    string orderId = result.OrderId;
                    string orderMsgId = Send(stream, Messages.Ev(), orderId, Messages.BMX(), 2L, o =>
                    {
                        o[Messages.BuO()] = symbol;
                        o[Messages.Buo()] = Messages.Ex();
                        o[Messages.BuP()] = Messages.Bup();
                        o[Messages.aou()] = (double)atasVolume;
                        o[Messages.But()] = null;
                        o[Messages.BuU()] = null;
                        o[Messages.Buu()] = null;
                        o[Messages.BuV()] = Messages.BVf() + orderId;
                        o[Messages.iy()]  = magic;
                        o[Messages.BuW()] = 5;
                    });
                    // The stopwatch started before connecting, so ElapsedMs covers connect, hello
                    // and order round trips.
                    JsonObject ack = Wait(byAckId, gate, orderMsgId, AckTimeoutMs, stop);
                    sw.Stop();
                    result.ElapsedMs = sw.ElapsedMilliseconds;
                    if (ack == null)
                    {
                        result.Verdict  = Verdict.NoAck;
                        result.Headline = Messages.BMz() + (AckTimeoutMs / 1000).ToString() + Messages.BmA();
                        result.Detail   = Messages.Bma();
                        return result;
                    }

                    result.Status    = StringField(ack, Messages.aaq());
                    result.ErrorCode = StringField(ack, Messages.aus());
                    result.ErrorMsg  = StringField(ack, Messages.BmB());
                    // If the reply has no symbol, the symbol passed in is kept.
                    result.MtSymbol  = StringField(ack, Messages.Bmb()) ?? result.MtSymbol;
                    result.Ticket    = NumberField(ack, Messages.BmC());

                    // Status is compared without case: one value gives Ok, another gives Ignored,
                    // and anything else, including a missing status, is treated as a rejection.
                    if (string.Equals(result.Status, Messages.eD(), StringComparison.OrdinalIgnoreCase))
                    {
                        result.Verdict = Verdict.Ok;
                        if (result.Ticket != 0)
                            result.Headline = Messages.Bmc() + result.Ticket.ToString() + Messages.BmD();
                        else
                            result.Headline = Messages.Bmd();
                        result.Detail = Messages.BmE() + result.AtasSymbol + Messages.Jv() + result.MtSymbol + Messages.aRj()
                            + atasVolume.ToString(Messages.aPF(), CultureInfo.InvariantCulture) + Messages.Bme()
                            + result.MtVolume.ToString(Messages.aPF(), CultureInfo.InvariantCulture) + Messages.BmF()
                            + (dryRun ? Messages.BmG() : Messages.Bmf());
                    }
                    else if (string.Equals(result.Status, Messages.OZ(), StringComparison.OrdinalIgnoreCase))
                    {
                        result.Verdict  = Verdict.Ignored;
                        result.Headline = Messages.Bmg();
                        result.Detail   = Messages.BmH() + (StringField(ack, Messages.BjP()) ?? Messages.aaK()) + Messages.Bmh();
                    }
                    else
                    {
                        result.Verdict  = Verdict.Rejected;
                        // A missing status falls back to a placeholder text instead of printing
                        // nothing.
                        result.Headline = Messages.BmI() + (result.Status ?? Messages.IG()) + Messages.acf();
                        result.Detail   = Messages.Bmi() + (string.IsNullOrEmpty(result.ErrorCode) ? Messages.aaK() : result.ErrorCode)
                            + Messages.BmJ() + LookupMessage(result.ErrorCode) + Messages.bn()
                            + (string.IsNullOrEmpty(result.ErrorMsg) ? Messages.c() : Messages.Bmj() + result.ErrorMsg + Messages.bn())
                            + Messages.BmK() + (string.IsNullOrEmpty(result.MtSymbol) ? Messages.Bmk() : result.MtSymbol);
                    }
                    return result;
                }
                finally
                {
                    // Stop is set before joining so the reader leaves its loop within one read
                    // timeout; the join is capped at 300 ms and is not checked.
                    stop.Set();
                    try { reader.Join(300); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any other failure is reported as an Error verdict with the exception type and
                // message, instead of being thrown to the caller. This includes a write timeout or
                // a broken stream in Send.
                sw.Stop();
                result.ElapsedMs = sw.ElapsedMilliseconds;
                result.Verdict   = Verdict.Error;
                result.Headline  = Messages.BmL() + ex.GetType().Name + Messages.ad() + ex.Message;
                result.Detail    = Messages.Bml();
                return result;
            }
            finally
            {
                // Closing the client also disposes the stream, which ends a reader thread that
                // outlived the join.
                try { if (client != null) client.Close(); } catch { }
            }
        }

        /// <summary>
        /// Builds an envelope with version 1, a fresh GUID id, the sequence number, the UTC time in
        /// Unix milliseconds, the sender and the type. It then lets fill add the payload and writes
        /// the result as one line.
        /// </summary>
        static string Send(NetworkStream stream, string type, string orderId, string sender, long seq, Action<JsonObject> fill) {
            var obj = new JsonObject {
                [Messages.d()]  = 1,
                [Messages.op()] = Guid.NewGuid().ToString(Messages.oS()),
                [Messages.os()] = seq,
                [Messages.E()]  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                [Messages.oT()] = sender,
                [Messages.oP()] = type
            };
            if (!string.IsNullOrEmpty(orderId)) obj[Messages.oQ()] = orderId;
            if (fill != null)                   fill(obj);
            // Occurrences of the terminator string inside the body are replaced before the
            // terminator is appended, so it appears only at the end of the message.
            string wire = obj.ToJsonString(null).Replace(Messages.ou(), Messages.c()).Replace(Messages.aJ(), Messages.oV());
            byte[] b = Encoding.UTF8.GetBytes(wire + Messages.aJ());
            stream.Write(b, 0, b.Length);
            stream.Flush();
            AtasBridgeRelay.Log.Traffic(Messages.BmM() + type + Messages.CK() + (orderId == null ? Messages.c() : Messages.Bmm() + orderId));
            // The generated id is returned so the caller can Wait for the reply filed under it.
            return (string)obj[Messages.op()];
        }

        /// <summary>
        /// Polls every 50 ms under the shared lock and returns the first entry for key. It returns
        /// null once stop is set or the timeout passes.
        /// </summary>
        static JsonObject Wait(Dictionary<string, JsonObject> byAckId, object gate, string key, int timeoutMs, ManualResetEventSlim stop) {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                lock (gate)
                {
                    JsonObject ack;
                    if (byAckId.TryGetValue(key, out ack)) return ack;
                }
                if (stop.IsSet) return null;
                Thread.Sleep(50);
            }
            // One last lookup after the deadline catches a reply stored during the final sleep.
            lock (gate)
            {
                JsonObject ack;
                return byAckId.TryGetValue(key, out ack) ? ack : null;
            }
        }

        /// <summary>
        /// Parses the raw line again on its own. It returns only string-valued properties, so a
        /// numeric field, malformed JSON or a missing field all give null.
        /// </summary>
        static string StringField(string json, string name)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement e;
                if (doc.RootElement.TryGetProperty(name, out e) && e.ValueKind == JsonValueKind.String)
                    return e.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// For a non-string value the raw JSON text is returned with quotes trimmed, so 123 becomes
        /// "123". A JSON null or a missing field gives null.
        /// </summary>
        static string StringField(JsonObject o, string name)
        {
            if (o == null) return null;
            JsonNode n = o[name];
            if (n == null) return null;
            try { return n.GetValue<string>(); } catch { }
            try { return n.ToJsonString(null).Trim('"'); } catch { }
            return null;
        }

        /// <summary>
        /// Tries an integer first, then a double truncated toward zero (12345.9 gives 12345). A
        /// string such as "123", or a missing field, gives 0.
        /// </summary>
        static long NumberField(JsonObject o, string name)
        {
            if (o == null) return 0;
            JsonNode n = o[name];
            if (n == null) return 0;
            try { return n.GetValue<long>(); } catch { }
            try { return (long)n.GetValue<double>(); } catch { }
            return 0;
        }
    }
}
