/*
 * Holds the relay's settings with built-in defaults and reads overrides from a JSON file. Load
 * starts from the defaults and, for each known section, copies only keys whose JSON type matches;
 * wrong types, numbers out of range and missing keys leave the default. A missing file keeps all
 * defaults. A parse error is printed to stderr, and whatever was set before the error is returned.
 * Validate is a separate pre-start check that refuses non-loopback listen addresses unless
 * security.allow_remote is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;

namespace AtasBridgeRelay
{
    public sealed class ListenConfig
    {
        public string Host = "127.0.0.1";
        public int Port = 8888;
        public int MaxFrameBytes = 65536;
    }

    public sealed class DownstreamConfig
    {
        public bool Enabled = true;
        public string Host = "127.0.0.1";
        public int Port = 8890;
    }

    public sealed class HttpConfig
    {
        public bool Enabled = true;
        public string Host = "127.0.0.1";   // 默认只绑回环
        public int Port = 8899;
        public int Buffer = 2000;           // 下行消息缓冲条数
        public int LongPollMs = 1000;
        public int MaxBatch = 100;
    }

    public sealed class LoggingConfig
    {
        /// 写入日志文件的最低级别，默认 INFO。
        public int Level = LogLevels.Info;

        /// logging.level 无法识别时的提示文字（此时按 INFO 处理）。
        public string LevelWarning;
        /// 日志目录：空 → 程序目录下的 logs；相对路径相对于程序目录。
        public string Dir = "";
        /// 单文件上限（MB），超过则轮转。
        public int MaxFileMb = 20;
        /// 轮转保留份数（relay.log.1 … .5）。
        public int KeepFiles = 5;
        /// 旧文件保留天数。
        public int KeepDays = 7;
    }

    public sealed class RelayConfig
    {
        /// <summary>
        /// 允许将中继绑定到非回环监听地址。中继协议没有认证，默认关闭。
        /// </summary>
        public bool AllowRemote;

        /// <summary>启动前检查：未允许远程时，任何非回环监听地址都返回错误说明；无问题返回 null。</summary>
        public string Validate()
        {
            // With AllowRemote set, no host is checked.
            if (AllowRemote) return null;
            var bad = new List<string>();
            if (!IsLoopbackHost(Listen.Host)) bad.Add("listen.host=" + Listen.Host);
            // Downstream and HTTP hosts count only when enabled; the listen host is always
            // checked.
            if (Downstream.Enabled && !IsLoopbackHost(Downstream.Host)) bad.Add("downstream.host=" + Downstream.Host);
            if (Http.Enabled && !IsLoopbackHost(Http.Host)) bad.Add("http.host=" + Http.Host);
            if (bad.Count == 0) return null;
            return "拒绝启动：检测到非回环监听（" + string.Join("、", bad) + "）。中继协议没有认证，绑到这些地址等于让能访问该网卡的主机直接下单。确需跨机使用，请在 relay-config.json 加 \"security\": { \"allow_remote\": true }，并用防火墙/内网/VPN 限制来源。";
        }

        private static bool IsLoopbackHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            var h = host.Trim();
            if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
            return IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip);
        }

        public ListenConfig Listen = new ListenConfig();
        public DownstreamConfig Downstream = new DownstreamConfig();
        public HttpConfig Http = new HttpConfig();
        public FileSpoolConfig FileChannel = new FileSpoolConfig();
        public LoggingConfig Logging = new LoggingConfig();
        public string LoadedFrom = "(defaults)";

        public static RelayConfig Load(string path)
        {
            // 配置文件不存在时使用默认值
            var cfg = new RelayConfig();
            // A missing file is not an error: defaults are returned, and LoadedFrom stays
            // "(defaults)".
            if (!File.Exists(path)) return cfg;
            try
            {
                // Comments and trailing commas are accepted, so a hand-edited file with notes
                // still parses.
                using (var doc = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                }))
                {
                    var root = doc.RootElement;
                    // LoadedFrom is set as soon as the JSON parses, before any section is read.
                    cfg.LoadedFrom = path;
                    if (root.TryGetProperty("listen", out var l))
                    {
                        cfg.Listen.Host = Str(l, "host", cfg.Listen.Host);
                        cfg.Listen.Port = Int(l, "port", cfg.Listen.Port);
                        cfg.Listen.MaxFrameBytes = Int(l, "max_frame_bytes", cfg.Listen.MaxFrameBytes);
                    }
                    if (root.TryGetProperty("downstream", out var d))
                    {
                        cfg.Downstream.Enabled = Bool(d, "enabled", cfg.Downstream.Enabled);
                        cfg.Downstream.Host = Str(d, "host", cfg.Downstream.Host);
                        cfg.Downstream.Port = Int(d, "port", cfg.Downstream.Port);
                    }
                    if (root.TryGetProperty("http", out var h))
                    {
                        cfg.Http.Enabled = Bool(h, "enabled", cfg.Http.Enabled);
                        cfg.Http.Host = Str(h, "host", cfg.Http.Host);
                        cfg.Http.Port = Int(h, "port", cfg.Http.Port);
                        cfg.Http.Buffer = Int(h, "buffer", cfg.Http.Buffer);
                        cfg.Http.LongPollMs = Int(h, "long_poll_ms", cfg.Http.LongPollMs);
                        cfg.Http.MaxBatch = Int(h, "max_batch", cfg.Http.MaxBatch);
                    }
                    if (root.TryGetProperty("security", out var sec))
                    {
                        cfg.AllowRemote = Bool(sec, "allow_remote", cfg.AllowRemote);
                    }
                    if (root.TryGetProperty("logging", out var lg))
                    {
                        cfg.Logging.MaxFileMb = Int(lg, "max_file_mb", cfg.Logging.MaxFileMb);
                        cfg.Logging.KeepFiles = Int(lg, "keep_files", cfg.Logging.KeepFiles);
                        cfg.Logging.KeepDays = Int(lg, "keep_days", cfg.Logging.KeepDays);
                        cfg.Logging.Dir = Str(lg, "log_dir", cfg.Logging.Dir);
                        // The null default means a missing key makes TryParse fail without a
                        // warning, because the warning branch needs a non-blank value.
                        string lvl = Str(lg, "level", null);
                        if (LogLevels.TryParse(lvl, out int lvlParsed))
                        {
                            cfg.Logging.Level = lvlParsed;
                        }
                        else if (!string.IsNullOrWhiteSpace(lvl))
                        {
                            cfg.Logging.LevelWarning = "logging.level = \"" + lvl.Trim() + "\" 不是我认识的值（TRAFFIC / DEBUG / INFO / WARN / ERROR），按 INFO 处理。";
                        }
                    }
                    if (root.TryGetProperty("file", out var f))
                    {
                        // The file-channel settings are read from the section keyed "file".
                        cfg.FileChannel.Enabled = Bool(f, "enabled", cfg.FileChannel.Enabled);
                        cfg.FileChannel.Dir = Str(f, "dir", cfg.FileChannel.Dir);
                        cfg.FileChannel.MaxBytes = Int(f, "max_bytes", cfg.FileChannel.MaxBytes);
                        cfg.FileChannel.ReplayLines = Int(f, "replay_lines", cfg.FileChannel.ReplayLines);
                        cfg.FileChannel.PollMs = Int(f, "poll_ms", cfg.FileChannel.PollMs);
                        cfg.FileChannel.EaTimeoutMs = Int(f, "ea_timeout_ms", cfg.FileChannel.EaTimeoutMs);
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed file is not fatal: the error is printed, and any values already
                // applied are returned along with the defaults.
                Console.Error.WriteLine("[ERROR] relay-config.json parse failed: " + ex.Message);
            }
            return cfg;
        }

        private static string Str(JsonElement e, string k, string d)
        {
            return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : d;
        }

        private static int Int(JsonElement e, string k, int d)
        {
            // TryGetInt32 fails for fractions and for values outside the int range, such as 1.5 or
            // 3000000000, which then keep the default.
            return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : d;
        }

        private static bool Bool(JsonElement e, string k, bool d)
        {
            // Only JSON true or false is accepted; a string such as "true" or a number keeps the
            // default.
            return e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : d;
        }
    }
}
