using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using AtasBridgeRelay;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms.VisualStyles;
using Microsoft.Win32;
using App;
using Licensing;

namespace LayoutAudit
{
    /// <summary>
    /// ATAS 配置文件读写工具类
    /// 负责读取和修改ATAS桥接配置文件（bridge-config.json）
    /// 
    /// 功能包括：
    /// - 读取当前ATAS配置文件
    /// - 加载内置配置模板
    /// - 配置文件备份
    /// - 配置对比和变更检测
    /// </summary>
    public static partial class BridgeConfig
    {
        /// <summary> 配置文件名，亦为内嵌模板的资源名。 </summary>
        public const string EmbeddedTemplate = "bridge-config.json";
        /// <summary> 非空时强制使用此路径作为 ATAS 配置文件。 </summary>
        internal static string AtasConfigPathOverrideForDiagnostics = null;

        /// <summary> 覆盖配置文件前所做的带时间戳备份最多保留这么多份，再旧的删掉。 </summary>
        internal const int KeepBackups = 10;

        /// <summary> 设置页顶部来源标签的固定文案。 </summary>
        internal const string SourceLabel = @"当前配置：";

        /// <summary>
        /// 只保留目录下与原文件同名的最新 keep 个备份文件，其余按修改
        /// 时间从新到旧依次删除，返回被删除的文件数；非法参数返回 0，
        /// IO 异常不外抛，绝不让清理影响主备份流程。
        /// </summary>
        internal static int DeleteOldBackups(string path, int keep)
        {
            int ac = 0;
            try
            {
                if (string.IsNullOrEmpty(path) || keep < 1) return 0;
                string ad = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(ad) || !Directory.Exists(ad)) return 0;
                // This matches only backups made by WriteConfigFiles for the same file name, in
                // the same directory.
                string[] ae = Directory.GetFiles(ad, Path.GetFileName(path) + @".bak-*");
                // At or below the limit nothing is deleted.
                if (ae.Length <= keep) return 0;
                List<string> af = new List<string>(ae);
                // The comparison reads the later file's time against the earlier one's, so the
                // list ends up newest first. If a timestamp can't be read, the pair counts as
                // equal and keeps no particular order.
                af.Sort(delegate (string ag, string ah)
                {
                    try
                    {
                        DateTime ai = File.GetLastWriteTimeUtc(ah), aj = File.GetLastWriteTimeUtc(ag);
                        return ai.CompareTo(aj);
                    }
                    catch { return 0; }
                });
                // Indexes below keep are the newest files and are kept. Everything after them is
                // deleted. For example, with 12 backups and keep = 10, indexes 10 and 11 are removed
                // and 2 is returned. A failed delete is skipped and not counted.
                for (int ak = keep; ak < af.Count; ak++)
                {
                    try { File.Delete(af[ak]); ac++; }
                    catch { }
                }
            }
            catch { }
            return ac;
        }

        public static string ResolveConfigPath()
        {
            // A non-empty override always wins over the configured directory.
            if (!string.IsNullOrEmpty(AtasConfigPathOverrideForDiagnostics))
            {
                return AtasConfigPathOverrideForDiagnostics;
            }

            return BridgeEnvironment.CombinePaths(new string[] { BridgeEnvironment.GetConfigDir(), EmbeddedTemplate });
        }

        /// <summary>返回指定 MT 终端目录下的配置文件完整路径；目标为空或类型不是 MT4/MT5 时返回 null。</summary>
        public static string GetTerminalConfigPath(InstallTarget target)
        {
            if (target == null) return null;
            // MT5 terminals keep the file under MQL5\Include, and MT4 terminals under
            // MQL4\Include.
            if (target.Kind == TargetKind.MT5) return BridgeEnvironment.CombinePaths(new string[] { target.Root, @"MQL5", @"Include", EmbeddedTemplate });
            if (target.Kind == TargetKind.MT4) return BridgeEnvironment.CombinePaths(new string[] { target.Root, @"MQL4", @"Include", EmbeddedTemplate });
            return null;
        }

        /// <summary>
        /// 加载配置 JSON 根节点：优先 ATAS 配置文件，其次各终端目录下的配置，最后内嵌模板。
        /// 加载后同步日志设置并提示已停用的键。
        /// ab 返回具体来自哪一份。
        /// </summary>
        public static JsonObject LoadMergedSettings(bool aa, out string ab)
        {
            // Log settings are applied before the warnings are written, so the warnings go out
            // under the level and directory just read.
            JsonObject ac = LoadSettingsSource(aa, out ab);
            ApplyLoggingSettings(ac);
            WarnOnInertValueChanges(ac);
            return ac;
        }

        /// <summary>
        /// 把 runtime 段里的日志相关键同步到进程内日志设置。
        /// 文件里缺键时保留当前值。
        /// </summary>
        public static void ApplyLoggingSettings(JsonObject root)
        {
            if (root == null) return;
            JsonObject ab = root["runtime"] as JsonObject;
            if (ab == null) return;

            AppLogger.MaxFileMb = ReadValue(ab, "logMaxFileMB", AppLogger.MaxFileMb);
            AppLogger.KeepFiles = ReadValue(ab, "logKeepFiles", AppLogger.KeepFiles);
            AppLogger.KeepDays = ReadValue(ab, "logKeepDays", AppLogger.KeepDays);

            string ac = ReadValue(ab, "logLevel", null);
            if (!string.IsNullOrWhiteSpace(ac))
            {
                int ad;
                // Both loggers get the same level, or neither changes if the text is not a valid
                // level.
                if (LogLevels.TryParse(ac, out ad))
                {
                    AppLogger.MinLevel = ad;
                    AtasBridgeRelay.Log.MinLevel = ad;
                }
                else AppLogger.LogPrefixed(@"配置文件中的 logLevel 值无效：" + ac.Trim() + @"，已保持当前日志级别不变");
            }

            string ae = ReadValue(ab, "logDir", null);
            if (!string.IsNullOrWhiteSpace(ae))
            {
                // In a non-interactive run logDir is never saved. Only the reason is logged.
                if (BridgeEnvironment.NonInteractiveRun)
                {
                    // 非交互运行不写用户级设置，只记录原因
                    AppLogger.LogWarning(@"非交互运行，logDir=" + ae.Trim() + @" 不会写入用户级注册表（刷新时保持 " + AppLogger.GetLogDirectory() + @"）");
                }
                else
                {
                    // A non-null return carries the failure reason. The log directory currently in
                    // use stays as it was.
                    string af = AppLogger.SetLogDirectory(ae);
                    if (af != null) AppLogger.LogPrefixed(@"logDir=" + ae.Trim() + @" 无法保存（" + af + @"），刷新时保持 " + AppLogger.GetLogDirectory() + @"；");
                }
            }
        }

        /// <summary>
        /// 检查 inertKeys 段里已不再生效的键：值非空且与缺省值不同的，每项返回一条提示；
        /// 配置里没有 inertKeys 段即返回空列表。
        /// </summary>
        public static List<string> CollectInertValueWarnings(JsonObject root)
        {
            List<string> ab = new List<string>();
            if (root == null) return ab;
            JsonObject ac = root["inertKeys"] as JsonObject;
            if (ac == null) return ab;
            foreach (string[] ad in InertKeys)
            {
                string ae = ad[0], af = ad[1], ag = ad[2];
                string ah = ReadValue(ac, ae, null);
                if (string.IsNullOrWhiteSpace(ah)) continue;
                // A value equal to the default is not reported, after trimming and ignoring case.
                // For example, "100" for wmCloseChordMinHoldMs gives no warning.
                if (string.Equals(ah.Trim(), af, StringComparison.OrdinalIgnoreCase)) continue;
                ab.Add(@"配置项 inertKeys." + ae + @"（当前值 " + ah.Trim() + @"）对应功能已在 v1.8.4 之后停用，填写的值不再起作用，请删除或改回缺省值 " + ag + @"（即 " + af + @"）");
            }
            return ab;
        }

        /// <summary> 上一次记录过的停用键提示；内容不变就不再重复记录 </summary>
        public static readonly List<string> LastInertValueWarnings = new List<string>();

        /// <summary>
        /// 把 inertKeys 段里已不再生效的条目写入日志。
        /// 与上一次的提示完全相同时不再重复记录。
        /// </summary>
        public static void WarnOnInertValueChanges(JsonObject root)
        {
            List<string> ab = CollectInertValueWarnings(root);
            // Warnings count as changed when the count differs or any entry differs ordinally at
            // the same position. The same warnings in a new order count as changed.
            bool ac = (ab.Count != LastInertValueWarnings.Count);
            if (!ac)
            {
                for (int ad = 0; ad < ab.Count; ad++)
                {
                    if (!string.Equals(ab[ad], LastInertValueWarnings[ad], StringComparison.Ordinal))
                    {
                        ac = true;
                        break;
                    }
                }
            }
            // The stored list is replaced even when nothing changed. When all warnings go away,
            // the list becomes empty, so the same warning is logged again if it comes back later.
            LastInertValueWarnings.Clear();
            LastInertValueWarnings.AddRange(ab);
            if (!ac) return;
            foreach (string ae in ab) AppLogger.LogPrefixed(ae);
        }

        /// <summary> 把来源文本规整成标签：空串显示为前缀加"空"，以 @ 起头的原样返回，其余加上前缀 </summary>
        internal static string ResolveRelativePath(string aa, string ab)
        {
            aa = aa ?? string.Empty;
            if (aa.Length == 0) return ab + @"空";
            if (!aa.StartsWith(@"@", StringComparison.Ordinal)) return ab + aa;
            return aa;
        }

        /// <summary>
        /// 按顺序加载配置：ATAS 配置文件 → 各可用终端目录下的配置文件 → 内嵌模板；
        /// 都不可用时返回空配置。ab 返回来源或失败原因。
        /// </summary>
        private static JsonObject LoadSettingsSource(bool aa, out string ab)
        {
            ab = string.Empty;
            string ac = null;
            string ad = null;

            string ae = ResolveConfigPath();

            try
            {
                if (File.Exists(ae))
                {
                    ac = File.ReadAllText(ae, new UTF8Encoding(false));
                    ad = ae;
                }
            }
            catch (Exception af)
            {
                ab = @"无法读取 ATAS 配置文件 " + ae + @"（" + BridgeEnvironment.DescribeError(af, ae);
                ac = null;
            }

            if (ac != null)
            {
                try
                {
                    // The user's file may contain comments and trailing commas. The embedded
                    // template is parsed with default options, and so is IsJsonObject, and both
                    // reject these.
                    JsonObject ag = JsonNode.Parse(ac, default(JsonNodeOptions?), new JsonDocumentOptions
                    {
                        CommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true
                    }) as JsonObject;
                    if (ag != null)
                    {
                        // The "@" prefix marks a path to the user's ATAS file. ResolveRelativePath
                        // returns such text unchanged instead of adding a label prefix.
                        ab = @"@" + ad;
                        return ag;
                    }

                    ab = @"ATAS 配置文件本身不是 JSON 对象";
                }
                catch (Exception ah)
                {
                    ab = @"ATAS 配置文件解析失败：" + ah.Message + @"，已回落到平台安装目录的配置模板";
                }
            }

            // 依次尝试各个可用终端目录下的配置文件
            try
            {
                IEnumerable<InstallTarget> ai = BridgeEnvironment.BuildInstallItems(true);
                foreach (InstallTarget aj in ai)
                {
                    if (aj != null && aj.Available)
                    {
                        string ak = GetTerminalConfigPath(aj);
                        if (!string.IsNullOrEmpty(ak) && File.Exists(ak))
                        {
                            try
                            {
                                JsonObject al = JsonNode.Parse(File.ReadAllText(ak, new UTF8Encoding(false)), default(JsonNodeOptions?), new JsonDocumentOptions
                                {
                                    CommentHandling = JsonCommentHandling.Skip,
                                    AllowTrailingCommas = true
                                }) as JsonObject;
                                if (al != null)
                                {
                                    ab = @"ATAS 配置模板 " + ak;
                                    return al;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            // A missing embedded resource yields an empty object, never null.
            byte[] am = EmbeddedResources.GetBytes(EmbeddedTemplate);
            if (am == null)
            {
                ab = @"内嵌的配置模板不可用，已使用空配置";
                return new JsonObject();
            }

            try
            {
                string an = Encoding.UTF8.GetString(am);
                JsonObject ao = JsonNode.Parse(an, default(JsonNodeOptions?), default(JsonDocumentOptions)) as JsonObject;
                if (ao == null)
                {
                    ab = @"内嵌的配置模板不是 JSON 对象，已使用空配置";
                    return new JsonObject();
                }

                // An earlier failure message about the ATAS file stays in ab. The template label
                // is used only when nothing went wrong before.
                if (ab.Length == 0)
                {
                    ab = @"内嵌的配置模板";
                }
                return ao;
            }
            catch (Exception ap)
            {
                ab = @"内嵌的配置模板解析失败：" + ap.Message;
                return new JsonObject();
            }
        }

        /// <summary>
        /// 把配置树中 field / platform / inertKeys 段的值读入 conn，
        /// 并在配置含 rules 数组时用它重建规则列表 volumeRules。
        /// </summary>
        public static void ApplySettings(JsonObject root, ProxyConfig conn, List<VolumeRule> volumeRules)
        {
            if (root == null) return;

            JsonObject ad = root["field"] as JsonObject;
            if (ad != null)
            {
                conn.Role = ReadValue(ad, "role", conn.Role);
                conn.UpstreamPort = ReadValue(ad, "upstreamPort", conn.UpstreamPort);
            }

            JsonObject ae = root["platform"] as JsonObject;
            if (ae != null)
            {
                conn.ClientId = ReadValue(ae, "clientId", conn.ClientId);
                conn.Magic = ReadValue(ae, "magic", conn.Magic);
            }

            JsonObject af = root["inertKeys"] as JsonObject;
            if (af != null)
            {
                conn.DryRun = ReadValue(af, "running", conn.DryRun);
            }

            // This runs after the field, platform and inertKeys values are read in.
            ApplyDerivedSettings(conn, GetDerivedSettings());

            // Rules are replaced only when the key holds an array. A missing key keeps the current
            // list, and an empty array clears it. Entries that are not objects are skipped.
            JsonArray ag = root["rules"] as JsonArray;
            if (ag != null)
            {
                volumeRules.Clear();
                foreach (JsonNode ah in ag)
                {
                    JsonObject ai = ah as JsonObject;
                    if (ai != null)
                    {
                        VolumeRule aj = new VolumeRule
                        {
                            Enabled = ReadValue(ai, "enabled", true),
                            Atas = ReadValue(ai, "atas", string.Empty),
                            Infix = ReadValue(ai, "mt", string.Empty),
                            Suffix = ReadValue(ai, "suffix", string.Empty),
                            Ratio = ReadValue(ai, "ratio", 0.1m),
                            VolumeMin = ReadValue(ai, "volumeMin", 0.01m),
                            Note = ReadValue(ai, "note", string.Empty)
                        };
                        volumeRules.Add(aj);
                    }
                }
            }

        }

        /// <summary> 把配置树序列化成写文件用的文本形态（缩进、非 ASCII 不转义、结尾补 NewLine） </summary>
        public static string SerializeSettings(JsonObject root)
        {
            JsonSerializerOptions ab = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            // The trailing newline is part of the text that WriteConfigFiles compares against the
            // file on disk.
            return root.ToJsonString(ab) + Environment.NewLine;
        }

        /// <summary>
        /// 描述两个配置快照之间 ATAS 端关键字段的差异及其后果。
        /// 只返回面向用户的一段话，无差异返回空串，由调用方决定要不要打扰用户。
        /// </summary>
        public static string DescribeSettingsDiff(ProxyConfig before, ProxyConfig after)
        {
            if (before == null || after == null) return string.Empty;

            List<string> ac = new List<string>();
            // Role is compared ignoring case, with null treated as empty. ClientId is trimmed and
            // compared ordinally.
            if (!string.Equals(before.Role ?? string.Empty, after.Role ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ac.Add(@"角色：" + DescribeRole(before.Role) + @"→" + DescribeRole(after.Role));
            if (before.UpstreamPort != after.UpstreamPort) ac.Add(@"收下框架入口的连接端口：" + before.UpstreamPort.ToString() + @"→" + after.UpstreamPort.ToString());
            if (before.DownstreamPort != after.DownstreamPort) ac.Add(@"转发端口：" + before.DownstreamPort.ToString() + @"→" + after.DownstreamPort.ToString());
            if (before.HttpPort != after.HttpPort) ac.Add(@"通知端口：" + before.HttpPort.ToString() + @"→" + after.HttpPort.ToString());
            if (!string.Equals((before.ClientId ?? string.Empty).Trim(), (after.ClientId ?? string.Empty).Trim(), StringComparison.Ordinal)) ac.Add(@"作用范围：" + before.ClientId + @"→" + after.ClientId);
            if (before.Magic != after.Magic) ac.Add(@"环境编号：" + before.Magic.ToString() + @"→" + after.Magic.ToString());

            if (ac.Count == 0) return string.Empty;

            // Only port changes add the note about restarting.
            bool ad = (before.UpstreamPort != after.UpstreamPort || before.DownstreamPort != after.DownstreamPort ||
                          before.HttpPort != after.HttpPort);
            List<string> ae = new List<string>();
            ae.Add(@"ATAS 端读取到这次修改");
            ae.Add(@"ATAS 端会在这一轮转发交给下游框架");
            if (ad) ae.Add(@"收下框架只在重启后按新端口监听，重启前不在外部端口口上监听；噢提转发端口停止监听需要ATAS重启收下框架子进程才死验掉");
            if (string.Equals(after.Role, @"enemy", StringComparison.OrdinalIgnoreCase))
                ae.Add(@"从作意见面对真实ATAS交易的主账户观察到本轮发生下的猪场突伏的美国人脱");

            StringBuilder af = new StringBuilder();
            af.Append(@"注意：这个案例动了 ")
              .Append(string.Join(@"、", ac.ToArray()))
              .Append(@" 这几项 ATAS 端关键字段，请理解下面的后果：");
            af.Append(Environment.NewLine);
            for (int ag = 0; ag < ae.Count; ag++)
            {
                af.Append(FormatOrdinal(ag + 1)).Append(@"、").Append(ae[ag]).Append(@"、");
            }
            return af.ToString();
        }

        private static string FormatOrdinal(int aa)
        {
            // Numbers 1 to 10 map to a single character from the string. Larger numbers use digits
            // followed by the separator, so 11 becomes "11、".
            if (aa >= 1 && aa <= @"一二三四五六七八九十".Length)
            {
                return @"一二三四五六七八九十"[aa - 1].ToString();
            }
            return aa.ToString(CultureInfo.InvariantCulture) + @"、";
        }

        private static string DescribeRole(string aa)
        {
            // Any role other than "enemy", including null, gets the first description.
            if (!string.Equals(aa, @"enemy", StringComparison.OrdinalIgnoreCase))
            {
                return @"进去试试吧（只读不写 ATAS 用来）";
            }
            return @"正常连接的这一位 ATAS 的配置文件";
        }

        /// <summary>
        /// 把同一份配置内容写到每个目标路径（忽略空路径和重复路径），目录不存在就新建。
        /// 已有文件且内容不同时，先留一份带时间戳的备份再覆盖。
        /// 每个路径返回一条结果。
        /// </summary>
        public static List<PathResult> WriteConfigFiles(string content, IEnumerable<string> paths)
        {
            List<PathResult> ac = new List<PathResult>();
            HashSet<string> ad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string ae in paths)
            {
                // Empty and repeated paths are skipped before any work and get no entry in the
                // result. Repeats are matched as strings, ignoring case.
                if (string.IsNullOrEmpty(ae) || !ad.Add(ae)) continue;

                PathResult af = new PathResult { Path = ae };
                try
                {
                    string ag = Path.GetDirectoryName(ae);
                    if (!string.IsNullOrEmpty(ag)) Directory.CreateDirectory(ag);

                    if (File.Exists(ae))
                    {
                        try
                        {
                            string ah = File.ReadAllText(ae, new UTF8Encoding(false));
                            // The comparison is ordinal on the whole text, so a difference only in
                            // indentation or the trailing newline still counts as a change and
                            // makes a backup. Identical text gets no backup but is still rewritten
                            // below.
                            if (!string.Equals(ah, content, StringComparison.Ordinal))
                            {
                                // 先留一份带时间戳的备份再覆盖；最多留 KeepBackups 份，防止目录越堆越多
                                string ai = ae + @".bak-" + DateTime.Now.ToString(@"yyyyMMdd-HHmmss");
                                File.Copy(ae, ai, true);
                                // Cleanup runs after the copy, so the backup just made counts
                                // toward the KeepBackups limit.
                                BridgeConfig.DeleteOldBackups(ae, KeepBackups);
                                af.Message = @"已保存：" + ae + @"，原文件已备份为 " + Path.GetFileName(ai) + @"；";
                            }
                        }
                        catch { /* 读原文件失败不影响继续写 */ }
                    }

                    // The file is written as UTF-8 without a byte order mark.
                    ArtifactInstaller.WriteFileAtomically(ae, new UTF8Encoding(false).GetBytes(content));
                    ArtifactInstaller.WriteVersionMarker(ae);
                    af.Ok = true;
                    if (string.IsNullOrEmpty(af.Message)) af.Message = @"已保存：" + ae;
                }
                catch (Exception aj)
                {
                    af.Ok = false;
                    af.Message = BridgeEnvironment.DescribeError(aj, ae);
                }

                ac.Add(af);
            }

            return ac;
        }

        /// <summary>
        /// 只检查文本是否为合法 JSON 且根节点是对象（配置文件顶层必须是对象）；
        /// 不合法时 error 返回原因。
        /// </summary>
        public static bool IsJsonObject(string text, out string error)
        {
            error = null;
            try
            {
                // Only the root kind is checked here. No keys or values are validated.
                using (JsonDocument ac = JsonDocument.Parse(text, default(JsonDocumentOptions)))
                {
                    if (ac.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        error = @"根节点必须是写一个東西：大括号包舀";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ae)
            {
                error = ae.Message;
                return false;
            }
        }

        private static JsonObject CloneObject(JsonObject source)
        {
            if (source == null) return new JsonObject();
            try
            {
                // This deep copy round-trips through text, so the result shares no nodes with source.
                // It returns an empty object if the copy fails.
                JsonObject ab = JsonNode.Parse(source.ToJsonString(), default(JsonNodeOptions?), default(JsonDocumentOptions)) as JsonObject;
                if (ab != null) return ab;
            }
            catch { }
            return new JsonObject();
        }

        private static JsonObject GetOrCreateObject(JsonObject parent, string key)
        {
            // A value under key that is not an object is replaced with an empty object.
            JsonObject ac = parent[key] as JsonObject;
            if (ac == null)
            {
                ac = new JsonObject();
                parent[key] = ac;
            }
            return ac;
        }

        private static string ReadValue(JsonObject obj, string key, string fallback)
        {
            JsonNode ad = obj[key];
            if (ad == null) return fallback;
            try
            {
                // Non-string nodes fall back to their raw JSON text with the quotes trimmed. For
                // example, the number 5 becomes "5".
                return ad.GetValue<string>() ?? fallback;
            }
            catch
            {
                try { return ad.ToJsonString().Trim('"'); } catch { return fallback; }
            }
        }

        private static int ReadValue(JsonObject obj, string key, int fallback)
        {
            JsonNode ad = obj[key];
            if (ad == null) return fallback;
            // A fractional number fails the int read and is truncated through double, so 2.7
            // becomes 2. A string such as "5" fails both reads and the default is kept.
            try { return ad.GetValue<int>(); } catch { }
            try { return (int)ad.GetValue<double>(); } catch { }
            return fallback;
        }

        private static long ReadValue(JsonObject obj, string key, long fallback)
        {
            JsonNode ad = obj[key];
            if (ad == null) return fallback;
            try { return ad.GetValue<long>(); } catch { }
            try { return (long)ad.GetValue<double>(); } catch { }
            return fallback;
        }

        private static bool ReadValue(JsonObject obj, string key, bool fallback)
        {
            JsonNode ad = obj[key];
            if (ad == null) return fallback;
            try { return ad.GetValue<bool>(); }
            catch { return fallback; }
        }

        private static decimal ReadValue(JsonObject obj, string key, decimal fallback)
        {
            JsonNode ad = obj[key];
            if (ad == null) return fallback;
            try { return ad.GetValue<decimal>(); } catch { }
            try { return decimal.Parse(ad.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }

        /// <summary>
        /// Each row holds the key, the value compared against, and the default value shown to the
        /// user in the warning.
        /// </summary>
        private static readonly string[][] InertKeys =
        {
            new string[] { @"wmCloseChordKeyWindow", @"17, 91", @"17,91" },
            new string[] { @"wmCloseChordMinHoldMs", @"100", @"100" },
            new string[] { @"wmCloseChordWindowMs", @"300", @"300" }
        };
    }
}
