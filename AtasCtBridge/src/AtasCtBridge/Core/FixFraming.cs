using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AtasCtBridge.Core
{
    /// <summary>
    /// FIX 4.4 成帧：拼头（8/9/35/49/56/57/34/52）+ 体 + 尾（10），按 BodyLength 从字节流里切出整条报文，
    /// 以及把一条报文解析成 tag → value。字段之间用 SOH（\u0001）分隔，全部是 ASCII。
    /// </summary>
    public static class FixFraming
    {
        public const string BeginString = "FIX.4.4";
        public const char Soh = '\u0001';

        /// <summary>整条报文（含 BodyLength 与 CheckSum）。subId 为空时不写 57。</summary>
        public static byte[] Build(string msgType, int seq, string sender, string target, string subId,
                                   DateTime utc, FixBody body)
        {
            var sb = new StringBuilder();
            Append(sb, FixTag.MsgType, msgType);
            Append(sb, FixTag.SenderCompID, sender);
            Append(sb, FixTag.TargetCompID, target);
            if (!string.IsNullOrEmpty(subId)) Append(sb, FixTag.TargetSubID, subId);
            Append(sb, FixTag.MsgSeqNum, seq.ToString(CultureInfo.InvariantCulture));
            Append(sb, FixTag.SendingTime, utc.ToString("yyyyMMdd-HH:mm:ss.fff", CultureInfo.InvariantCulture));
            if (body != null)
                foreach (var f in body.Fields) Append(sb, f.Key, f.Value);
            string rest = sb.ToString();
            var head = new StringBuilder();
            Append(head, FixTag.BeginString, BeginString);
            // BodyLength counts from the field after it through the SOH before the checksum. A
            // string length equals the byte count only while every value is ASCII.
            Append(head, FixTag.BodyLength, rest.Length.ToString(CultureInfo.InvariantCulture));
            string msg = head.ToString() + rest;
            // The checksum also covers the BeginString and BodyLength fields. Example: a byte sum
            // of 1234 gives 1234 % 256 = 210; a sum of 300 gives 044.
            return Encoding.ASCII.GetBytes(msg + FixTag.CheckSum + "=" + CheckSum(msg) + Soh);
        }

        /// <summary>所有字节之和对 256 取模，三位十进制。</summary>
        public static string CheckSum(string text)
        {
            int sum = 0;
            foreach (var b in Encoding.ASCII.GetBytes(text)) sum += b;
            return (sum % 256).ToString("000", CultureInfo.InvariantCulture);
        }

        static void Append(StringBuilder sb, int tag, string value)
        {
            sb.Append(tag.ToString(CultureInfo.InvariantCulture)).Append('=').Append(value).Append(Soh);
        }

        /// <summary>
        /// 从 buf 里按 BodyLength 切出所有完整报文；不完整的尾巴留在 buf 里等下一次。
        /// 8= 之前的杂字节丢掉；BodyLength 读不出来或尾部不是 10= 的一段从下一个 8= 重新找。
        /// </summary>
        public static IEnumerable<string> Split(ref string buf)
        {
            var list = new List<string>();
            string begin = FixTag.BeginString + "=";
            // The leading SOH makes the BodyLength tag match only at the start of a field, never
            // inside a longer tag that ends in the same digits.
            string lenTag = Soh + FixTag.BodyLength.ToString(CultureInfo.InvariantCulture) + "=";
            string sumTag = FixTag.CheckSum.ToString(CultureInfo.InvariantCulture) + "=";
            while (buf.Length > 0)
            {
                int start = buf.IndexOf(begin, StringComparison.Ordinal);
                if (start < 0) break;
                if (start > 0) buf = buf.Substring(start);
                int lenAt = buf.IndexOf(lenTag, StringComparison.Ordinal);
                if (lenAt < 0) break;
                int lenEnd = buf.IndexOf(Soh, lenAt + lenTag.Length);
                if (lenEnd < 0) break;
                int bodyLen;
                if (!int.TryParse(buf.Substring(lenAt + lenTag.Length, lenEnd - lenAt - lenTag.Length),
                                  NumberStyles.None, CultureInfo.InvariantCulture, out bodyLen))
                {
                    // Stepping past this begin string makes sure the loop always advances; the
                    // next pass looks for a later one.
                    buf = buf.Substring(begin.Length);
                    continue;
                }
                // The body starts at lenEnd + 1, so the checksum field must begin exactly bodyLen
                // characters later.
                int sumAt = lenEnd + 1 + bodyLen;
                // There is not enough data yet, so the loop stops and leaves buf intact for the
                // next read.
                if (buf.Length < sumAt + sumTag.Length) break;
                if (string.CompareOrdinal(buf, sumAt, sumTag, 0, sumTag.Length) != 0)
                {
                    buf = buf.Substring(begin.Length);
                    continue;
                }
                int end = buf.IndexOf(Soh, sumAt);
                if (end < 0) break;
                list.Add(buf.Substring(0, end + 1));
                buf = buf.Substring(end + 1);
            }
            return list;
        }

        /// <summary>tag → value（头字段也在内）。同一 tag 出现多次时留第一次的值。</summary>
        public static Dictionary<int, string> Parse(string raw)
        {
            var fields = new Dictionary<int, string>();
            if (string.IsNullOrEmpty(raw)) return fields;
            foreach (var part in raw.Split(Soh))
            {
                int eq = part.IndexOf('=');
                int tag;
                // NumberStyles.None rejects signs and spaces. The empty piece after the final SOH
                // fails eq <= 0 and is skipped.
                if (eq <= 0 || !int.TryParse(part.Substring(0, eq), NumberStyles.None, CultureInfo.InvariantCulture, out tag)) continue;
                // The first occurrence wins, so a repeating group keeps only its first entry here.
                if (!fields.ContainsKey(tag)) fields[tag] = part.Substring(eq + 1);
            }
            return fields;
        }

        /// <summary>35=1 TestRequest；testReqId 为它的 112（没有时为 null）。</summary>
        public static bool IsTestRequest(Dictionary<int, string> fields, out string testReqId)
        {
            testReqId = null;
            string type;
            if (fields == null || !fields.TryGetValue(FixTag.MsgType, out type) || type != "1") return false;
            fields.TryGetValue(FixTag.TestReqID, out testReqId);
            return true;
        }

        /// <summary>35=0 的体：回应 TestRequest 时带回它的 112，平时为空。</summary>
        public static FixBody HeartbeatBody(string testReqId)
        {
            var body = new FixBody();
            // Only null leaves the field out; an empty TestReqID is echoed back as an empty value.
            if (testReqId != null) body.Add(FixTag.TestReqID, testReqId);
            return body;
        }
    }
}
