using System.Collections.Generic;
using System.IO;
using System.Text;
using AtasBridgeRelay;

namespace AtasMtBridge.Diagnostics
{
    /// <summary>
    /// The per-target accept-new-orders switch file: one <c>key=1</c> or <c>key=0</c> per line, keys as
    /// in <see cref="Relay.TargetKeys"/>. The app writes it and the relay reads it.
    /// </summary>
    public static class TargetAccept
    {
        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ATAS", "Bridge", "accept-orders.txt");

        /// <summary>
        /// Null or empty text gives an empty map. Lines without '=' or with a value other than 1 or 0
        /// are skipped.
        /// </summary>
        public static Dictionary<string, bool> Parse(string text)
        {
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                var key = raw.Substring(0, eq).Trim();
                var value = raw.Substring(eq + 1).Trim();
                if (value == "1" || value == "0") map[key] = value == "1";
            }
            return map;
        }

        /// <summary>A key missing from the map accepts.</summary>
        public static bool Accepts(Dictionary<string, bool> map, string key)
        {
            return !map.TryGetValue(key, out var on) || on;
        }

        public static bool CtAccepts(Dictionary<string, bool> map)
        {
            return Accepts(map, Relay.TargetTcpCt);
        }

        /// <summary>
        /// The MT side is the MT EA over TCP plus the file and HTTP channels, which also feed MT EAs
        /// (as <see cref="Relay.ModePreset"/> groups them); it accepts while any of them does.
        /// </summary>
        public static bool MtAccepts(Dictionary<string, bool> map)
        {
            return Accepts(map, Relay.TargetTcpMt) || Accepts(map, Relay.TargetFile) || Accepts(map, Relay.TargetHttp);
        }

        /// <summary>The map in the file's own format, so Parse reads it back.</summary>
        public static string Snapshot(Dictionary<string, bool> map)
        {
            var sb = new StringBuilder();
            foreach (var kv in map) sb.Append(kv.Key).Append('=').Append(kv.Value ? '1' : '0').Append('\n');
            return sb.ToString();
        }
    }
}
