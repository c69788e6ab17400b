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
        /// Writes conn and volumeRules into root in place and returns root. Keys that are not written here are
        /// kept. warnings gets the inertKeys warnings of the result.
        /// </summary>
        public static JsonObject ApplySettings(JsonObject root, ProxyConfig conn, List<VolumeRule> volumeRules, out List<string> warnings)
        {
            JsonObject fieldSection = GetOrCreateObject(root, "field");
            fieldSection["role"] = conn.Role;
            fieldSection["upstreamPort"] = conn.UpstreamPort;
            JsonObject platformSection = GetOrCreateObject(root, "platform");
            platformSection["clientId"] = conn.ClientId;
            platformSection["magic"] = conn.Magic;
            GetOrCreateObject(root, "inertKeys")["running"] = conn.DryRun;
            // Disabled rules are written too, with their flag.
            JsonArray ruleArray = new JsonArray();
            foreach (VolumeRule rule in volumeRules)
            {
                ruleArray.Add(new JsonObject
                {
                    ["enabled"] = rule.Enabled,
                    ["atas"] = rule.Atas,
                    ["mt"] = rule.Infix,
                    ["suffix"] = rule.Suffix,
                    ["ratio"] = rule.Ratio,
                    ["volumeMin"] = rule.VolumeMin,
                    ["note"] = rule.Note
                });
            }
            root["rules"] = ruleArray;
            warnings = CollectInertValueWarnings(root);
            return root;
        }

        /// <summary> Settings derived from the ones read: none are derived; the ports stay as read. </summary>
        internal static object GetDerivedSettings() => null;

        internal static void ApplyDerivedSettings(ProxyConfig conn, object derived)
        {
        }

        /// <summary> A startup warning is due while the configuration read last holds inertKeys warnings. </summary>
        public static bool HasStartupWarning() => LastInertValueWarnings.Count > 0;

        /// <summary> Nothing in the configuration forces a dry run. </summary>
        public static bool IsDryRunForced() => false;
    }
}
