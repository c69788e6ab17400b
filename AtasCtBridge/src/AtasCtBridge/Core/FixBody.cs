using System.Collections.Generic;
using System.Globalization;

namespace AtasCtBridge.Core
{
    /// <summary>
    /// FIX 报文体：按加入顺序保存的 (tag, value)，不含头（8/9/35/49/56/57/34/52）和尾（10）。
    /// 同一个 tag 可以出现多次（重复组），Get 返回第一次出现的值。
    /// </summary>
    public sealed class FixBody
    {
        readonly List<KeyValuePair<int, string>> _fields = new List<KeyValuePair<int, string>>();

        /// <summary>
        /// This is the live list, not a copy. Changes made through Fields alter the body, and Build
        /// writes the fields in this order.
        /// </summary>
        public IList<KeyValuePair<int, string>> Fields { get { return _fields; } }

        public FixBody Add(int tag, string value)
        {
            // Null becomes empty, so the tag is still sent, with nothing after the equals sign.
            _fields.Add(new KeyValuePair<int, string>(tag, value ?? ""));
            return this;
        }

        public FixBody Add(int tag, int value)
        {
            return Add(tag, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>第一次出现的值；没有这个 tag 时为 null。</summary>
        public string Get(int tag)
        {
            foreach (var f in _fields)
                if (f.Key == tag) return f.Value;
            return null;
        }
    }
}
