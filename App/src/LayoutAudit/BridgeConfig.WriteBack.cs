using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace LayoutAudit
{
    /// <summary>
    /// Writing settings back into the configuration tree: the reverse of ApplySettings(aa, ab, ac),
    /// under the same keys.
    /// </summary>
    public static partial class BridgeConfig
    {
        /// <summary>
        /// Writes ab and ac into aa in place and returns aa. Keys that are not written here are
        /// kept. ad gets the inertKeys warnings of the result.
        /// </summary>
        public static JsonObject ApplySettings(JsonObject aa, ProxyConfig ab, List<VolumeRule> ac, out List<string> ad)
        {
            JsonObject ae = GetOrCreateObject(aa, "field");
            ae["role"] = ab.Role;
            ae["upstreamPort"] = ab.UpstreamPort;
            JsonObject af = GetOrCreateObject(aa, "platform");
            af["clientId"] = ab.ClientId;
            af["magic"] = ab.Magic;
            GetOrCreateObject(aa, "inertKeys")["running"] = ab.DryRun;
            // Disabled rules are written too, with their flag.
            JsonArray ag = new JsonArray();
            foreach (VolumeRule ah in ac)
            {
                ag.Add(new JsonObject
                {
                    ["enabled"] = ah.Enabled,
                    ["atas"] = ah.Atas,
                    ["mt"] = ah.Infix,
                    ["suffix"] = ah.Suffix,
                    ["ratio"] = ah.Ratio,
                    ["volumeMin"] = ah.VolumeMin,
                    ["note"] = ah.Note
                });
            }
            aa["rules"] = ag;
            ad = CollectInertValueWarnings(aa);
            return aa;
        }

        /// <summary> Settings derived from the ones read: none are derived; the ports stay as read. </summary>
        internal static object GetDerivedSettings() => null;

        internal static void ApplyDerivedSettings(ProxyConfig ab, object ac)
        {
        }

        /// <summary> A startup warning is due while the configuration read last holds inertKeys warnings. </summary>
        public static bool HasStartupWarning() => LastInertValueWarnings.Count > 0;

        /// <summary> Nothing in the configuration forces a dry run. </summary>
        public static bool IsDryRunForced() => false;
    }
}
