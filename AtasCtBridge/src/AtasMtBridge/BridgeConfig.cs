/*
 * Reads the bridge's JSON settings into plain option objects and maps an ATAS instrument code to a
 * per-symbol rule. Load builds a new BridgeConfig and fills each section from its JSON object
 * through the typed readers Str, Int, Bool, Dbl and Dec. Those readers keep the prior value when a
 * key is absent or has the wrong type, and they record such cases as notes in a per-thread list.
 * Resolve picks the longest matching enabled SymbolRule and caches the answer. ReplaceRuntimeData
 * swaps in the rules, defaults, filters and behavior from a newly loaded config and clears that
 * cache under the same lock.
 */
using System.Text.Json;

namespace AtasMtBridge;

/// <summary>
/// Per-symbol mapping and conversion settings. Values a rule's JSON omits are inherited from the
/// defaults rule by ApplySymbol, except Atas, Mt, Reverse and MtSymbolSuffix, which start from the
/// initializers here.
/// </summary>
public sealed class SymbolRule
{
    public string Atas { get; set; } = "";
    public string Mt { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Reverse { get; set; }
    public decimal VolumeRatio { get; set; } = 0.1m;
    public decimal VolumeMultiplier { get; set; } = 1.0m;
    public decimal VolumeMin { get; set; } = 0.01m;
    public decimal VolumeMax { get; set; } = 100m;
    public decimal VolumeStep { get; set; } = 0.01m;
    public VolumeRound VolumeRound { get; set; }
    public PriceMode PriceMode { get; set; }
    public decimal PriceOffset { get; set; }
    public decimal PriceRatio { get; set; } = 1m;
    public SlTpMode SlTpMode { get; set; }
    public decimal SlTpMultiplier { get; set; } = 1m;
    public int MinStopDistancePoints { get; set; }
    public int MaxSlippagePoints { get; set; } = 20;
    public int DigitsOverride { get; set; }
    public string MtSymbolSuffix { get; set; } = "";
    public string CommentPrefix { get; set; } = "ATAS";

    public bool UseDistances => PriceMode == PriceMode.Distance || SlTpMode == SlTpMode.Distance;

    /// <summary>
    /// Matches a contract-month tail: one month letter from the listed set followed by one or two
    /// digits, ignoring case, e.g. "H5" or "z24".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ContractMonthRe =
        new(@"^[FGHJKMNQUVXZ]\d{1,2}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Matches a tail of two to four digits only, e.g. "12" in "ES12" when Atas is "ES".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DigitsOnlyRe =
        new(@"^\d{2,4}$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    private System.Text.RegularExpressions.Regex? _contractMonth;

    private System.Text.RegularExpressions.Regex ContractMonth => _contractMonth ??= ContractMonthRe;

    /// <summary>
    /// Returns true when code or instrument equals Atas ignoring case, or extends it with a
    /// recognized tail. An empty Atas never matches. For code, the tail may start with @, -, _, .,
    /// : or a space, or be a contract month or 2–4 digits. With Atas "ES", "ES@CME" and "ESH5"
    /// match but "ESTX" does not.
    /// </summary>
    public bool Matches(string code, string instrument)
    {
        if (string.IsNullOrEmpty(Atas)) return false;
        if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(instrument)) return false;
        if (string.Equals(code, Atas, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(instrument, Atas, StringComparison.OrdinalIgnoreCase)) return true;
        // Length > Atas.Length guarantees a non-empty tail, so tail[0] below cannot throw.
        if (!string.IsNullOrEmpty(code) && code.Length > Atas.Length &&
            code.StartsWith(Atas, StringComparison.OrdinalIgnoreCase))
        {
            var tail = code.Substring(Atas.Length);
            if (tail[0] == '@' || tail[0] == '-' || tail[0] == '_' || tail[0] == '.' || tail[0] == ':' || tail[0] == ' ')
                return true;
            if (ContractMonth.IsMatch(tail)) return true;
            if (DigitsOnlyRe.IsMatch(tail)) return true;
        }
        // Instrument names accept only a contract-month suffix, not separators or bare digits.
        if (!string.IsNullOrEmpty(instrument) && instrument.Length > Atas.Length &&
            instrument.StartsWith(Atas, StringComparison.OrdinalIgnoreCase))
        {
            var tail = instrument.Substring(Atas.Length);
            if (ContractMonth.IsMatch(tail)) return true;
        }
        return false;
    }

    public static string NormalizeCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        var at = code.IndexOf('@');
        return (at > 0 ? code.Substring(0, at) : code).Trim().ToUpperInvariant();
    }
}

/// <summary>
/// ReadConnection copies these values without range checks, unlike heartbeat, ack timeout and
/// retries.
/// </summary>
public sealed class ReconnectSettings
{
    public bool Enabled { get; set; } = true;
    public int InitialDelayMs { get; set; } = 1000;
    public int MaxDelayMs { get; set; } = 30000;
    public double BackoffFactor { get; set; } = 2.0;
    public bool Jitter { get; set; } = true;
}

public sealed class ConnectionSettings
{
    public string Role { get; set; } = "connect";          // connect | listen
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 8888;
    public int ConnectTimeoutMs { get; set; } = 3000;
    public int SendTimeoutMs { get; set; } = 2000;
    public int HeartbeatSec { get; set; } = 5;
    public int AckTimeoutMs { get; set; } = 3000;
    public int MaxRetries { get; set; } = 5;
    public int ReconcileSec { get; set; } = 30;
    public ReconnectSettings Reconnect { get; set; } = new();

    /// <summary>
    /// Any Role other than "listen" (ignoring case), including a typo, counts as connect.
    /// </summary>
    public bool IsListen => string.Equals(Role, "listen", StringComparison.OrdinalIgnoreCase);
}

public sealed class IdentitySettings
{
    public string ClientId { get; set; } = "ATAS-SIM-01";
    public long Magic { get; set; } = 20260214;
}

public sealed class FiltersSettings
{
    public bool AllowMarket { get; set; } = true;
    public bool AllowLimit { get; set; } = true;
    public bool AllowStop { get; set; } = false;
    public decimal MinVolume { get; set; } = 0m;
    public decimal MaxVolume { get; set; } = 0m;
    public int MaxOrdersPerSymbol { get; set; } = 20;
    public string OnlyCommentPrefix { get; set; } = "";
}

public sealed class BehaviorSettings
{
    public string PartialFillPolicy { get; set; } = "VOLUME_FROM_ORDER";
    /// <summary>
    /// Set by ReadBehavior from unknown_order_policy. Absent or unrecognized text gives Reject.
    /// </summary>
    public UnknownOrderPolicy UnknownOrderPolicy { get; set; }
    public string CloseMode { get; set; } = "POSITION_FIRST";
    public string NettingHedge { get; set; } = "HEDGE";
    public bool CloseOnDisconnect { get; set; } = false;
    public bool DryRun { get; set; } = false;
    public bool MirrorPendingOrders { get; set; } = true;
}

public sealed class BridgeConfig
{
    public int Version { get; set; } = 1;
    public ConnectionSettings Connection { get; set; } = new();
    public IdentitySettings Identity { get; set; } = new();
    /// <summary>
    /// Getter-only, so the list instance is kept and ReplaceRuntimeData refills it in place.
    /// </summary>
    public List<SymbolRule> Symbols { get; } = new();
    public SymbolRule Defaults { get; set; } = new();
    public FiltersSettings Filters { get; set; } = new();
    public BehaviorSettings Behavior { get; set; } = new();

    /// <summary>
    /// Resolve results keyed by "code|instrument" and compared ignoring case. A null result (no
    /// matching rule) is cached too. The dictionary also serves as the lock object for Resolve and
    /// ReplaceRuntimeData.
    /// </summary>
    private readonly Dictionary<string, SymbolRule?> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the enabled rule with the longest Atas among those that match. Inputs differing only
    /// in case share one cache entry, so the result is reused until ReplaceRuntimeData clears the
    /// cache.
    /// </summary>
    public SymbolRule? Resolve(string code, string instrument)
    {
        var cacheKey = code + "|" + instrument;
        // The lock is held during the scan, so a reload cannot change the rules or clear the cache
        // while a result is being computed and stored.
        lock (_cache)
        {
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;
            SymbolRule? best = null;
            foreach (var r in Symbols)
            {
                if (!r.Enabled) continue;
                if (!r.Matches(code, instrument)) continue;
                // The strict > keeps the earliest rule in Symbols when matches have equal length.
                if (best == null || r.Atas.Length > best.Atas.Length) best = r;
            }
            if (best != null && !best.Enabled) best = null;
            _cache[cacheKey] = best;
            return best;
        }
    }

    /// <summary>
    /// Per-user roaming application data folder, under ATAS\Bridge.
    /// </summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ATAS", "Bridge", "bridge-config.json");

    /// <summary>
    /// Set to the path only after the file text parses as JSON; otherwise it keeps its initial
    /// text.
    /// </summary>
    public string LoadedFrom { get; private set; } = "(内置默认)";
    /// <summary>
    /// Null after a load with nothing to report; otherwise a readable summary of why the file was
    /// not used or which entries were ignored.
    /// </summary>
    public string? LoadError { get; private set; }

    /// <summary>
    /// A missing or blank path returns built-in defaults with LoadError set instead of throwing. An
    /// exception while reading or parsing is caught and reported in LoadError. The calling thread's
    /// note list is reset first, so notes from an earlier load on that thread do not leak into this
    /// one.
    /// </summary>
    public static BridgeConfig Load(string path)
    {
        var cfg = new BridgeConfig();
        _parseNotes = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                cfg.LoadError = "配置文件不存在: " + path + "（使用内置默认值）";
                return cfg;
            }
            var raw = File.ReadAllText(path);
            // Comments and trailing commas are tolerated, so hand-edited files with either still
            // parse.
            using var doc = JsonDocument.Parse(raw, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            var root = doc.RootElement;
            cfg.LoadedFrom = path;

            if (root.TryGetProperty("version", out var v) && v.TryGetInt32(out var ver)) cfg.Version = ver;

            if (root.TryGetProperty("connection", out var ce)) ReadConnection(ce, cfg.Connection);
            if (root.TryGetProperty("identity", out var ie)) ReadIdentity(ie, cfg.Identity);
            // Defaults must be read before the rule array because each rule is seeded from
            // cfg.Defaults. Passing Defaults as both target and source overlays the JSON onto the
            // built-in defaults.
            if (root.TryGetProperty("defaults", out var de)) ApplySymbol(de, cfg.Defaults, cfg.Defaults);
            // The desktop app writes the same rules under "rules".
            if ((root.TryGetProperty("symbols", out var se) || root.TryGetProperty("rules", out se)) && se.ValueKind == JsonValueKind.Array)
            {
                // "symbols" wins when both keys exist, even if it is not an array, because the ||
                // stops at the first hit. A non-array value then means no rules are loaded.
                foreach (var s in se.EnumerateArray())
                {
                    var rule = new SymbolRule();
                    ApplySymbol(s, rule, cfg.Defaults);
                    // Rules without an atas value are dropped, since Matches returns false for an
                    // empty Atas.
                    if (!string.IsNullOrWhiteSpace(rule.Atas)) cfg.Symbols.Add(rule);
                }
            }
            if (root.TryGetProperty("filters", out var fe)) ReadFilters(fe, cfg.Filters);
            if (root.TryGetProperty("behavior", out var be)) ReadBehavior(be, cfg.Behavior);

            // Appends any type or enum notes collected while reading. LoadError stays null when
            // there were none.
            cfg.LoadError = BridgeConfig.JoinLoadError(cfg.LoadError, _parseNotes);
        }
        catch (Exception ex)
        {
            // Replaces any notes gathered so far with the exception message.
            cfg.LoadError = "配置文件解析失败: " + ex.Message + "（使用内置默认值）";
        }
        return cfg;
    }

    /// <summary>
    /// Each key falls back to the current value, so absent keys keep the defaults. Connect and send
    /// timeouts, port and reconnect values are taken as given.
    /// </summary>
    private static void ReadConnection(JsonElement e, ConnectionSettings c)
    {
        c.Role = Str(e, "role", c.Role);
        c.Host = Str(e, "host", c.Host);
        c.Port = Int(e, "port", c.Port);
        c.ConnectTimeoutMs = Int(e, "connect_timeout_ms", c.ConnectTimeoutMs);
        c.SendTimeoutMs = Int(e, "send_timeout_ms", c.SendTimeoutMs);
        c.HeartbeatSec = Int(e, "heartbeat_sec", c.HeartbeatSec);
        c.AckTimeoutMs = Int(e, "ack_timeout_ms", c.AckTimeoutMs);
        c.MaxRetries = Int(e, "max_retries", c.MaxRetries);
        c.ReconcileSec = Int(e, "reconcile_sec", c.ReconcileSec);
        if (e.TryGetProperty("reconnect", out var re))
        {
            c.Reconnect.Enabled = Bool(re, "enabled", c.Reconnect.Enabled);
            c.Reconnect.InitialDelayMs = Int(re, "initial_delay_ms", c.Reconnect.InitialDelayMs);
            c.Reconnect.MaxDelayMs = Int(re, "max_delay_ms", c.Reconnect.MaxDelayMs);
            c.Reconnect.BackoffFactor = Dbl(re, "backoff_factor", c.Reconnect.BackoffFactor);
            c.Reconnect.Jitter = Bool(re, "jitter", c.Reconnect.Jitter);
        }
        // These resets happen without a note, so a configured heartbeat_sec of 0 silently becomes
        // 5, an ack_timeout_ms of -1 becomes 3000, and max_retries of -2 becomes 0.
        if (c.HeartbeatSec <= 0) c.HeartbeatSec = 5;
        if (c.AckTimeoutMs <= 0) c.AckTimeoutMs = 3000;
        if (c.MaxRetries < 0) c.MaxRetries = 0;
    }

    private static void ReadIdentity(JsonElement e, IdentitySettings i)
    {
        i.ClientId = Str(e, "client_id", i.ClientId);
        if (e.TryGetProperty("magic", out var m) && m.TryGetInt64(out var mg)) i.Magic = mg;
    }

    private static void ReadFilters(JsonElement e, FiltersSettings f)
    {
        f.AllowMarket = Bool(e, "allow_market", f.AllowMarket);
        f.AllowLimit = Bool(e, "allow_limit", f.AllowLimit);
        f.AllowStop = Bool(e, "allow_stop", f.AllowStop);
        f.MinVolume = Dec(e, "min_volume", f.MinVolume);
        f.MaxVolume = Dec(e, "max_volume", f.MaxVolume);
        f.MaxOrdersPerSymbol = Int(e, "max_orders_per_symbol", f.MaxOrdersPerSymbol);
        f.OnlyCommentPrefix = Str(e, "only_comment_prefix", f.OnlyCommentPrefix);
    }

    private static void ReadBehavior(JsonElement e, BehaviorSettings b)
    {
        b.PartialFillPolicy = Str(e, "partial_fill_policy", b.PartialFillPolicy);
        b.CloseMode = Str(e, "close_mode", b.CloseMode);
        b.NettingHedge = Str(e, "netting_hedge", b.NettingHedge);
        b.CloseOnDisconnect = Bool(e, "close_on_disconnect", b.CloseOnDisconnect);
        b.DryRun = Bool(e, "dry_run", b.DryRun);
        b.MirrorPendingOrders = Bool(e, "mirror_pending_orders", b.MirrorPendingOrders);
        // Unlike the fields above, this does not keep the current value: absent or unrecognized
        // text becomes Reject, and no note is recorded for unrecognized text. Matching ignores
        // case, so "adopt" gives Adopt.
        b.UnknownOrderPolicy = Str(e, "unknown_order_policy", "REJECT").ToUpperInvariant() switch
        {
            "ADOPT" => UnknownOrderPolicy.Adopt,
            "CLOSE_ALL_BY_SYMBOL" => UnknownOrderPolicy.CloseAllBySymbol,
            _ => UnknownOrderPolicy.Reject,
        };
    }

    /// <summary>
    /// Copies the inheritable settings from d into r, then overlays whatever the JSON object e
    /// specifies. For the defaults rule, r and d are the same object, so the copy step changes
    /// nothing.
    /// </summary>
    private static void ApplySymbol(JsonElement e, SymbolRule r, SymbolRule d)
    {
        r.VolumeRatio = d.VolumeRatio;
        r.VolumeMultiplier = d.VolumeMultiplier;
        r.VolumeMin = d.VolumeMin;
        r.VolumeMax = d.VolumeMax;
        r.VolumeStep = d.VolumeStep;
        r.VolumeRound = d.VolumeRound;
        r.PriceMode = d.PriceMode;
        r.PriceOffset = d.PriceOffset;
        r.PriceRatio = d.PriceRatio;
        r.SlTpMode = d.SlTpMode;
        r.SlTpMultiplier = d.SlTpMultiplier;
        r.MinStopDistancePoints = d.MinStopDistancePoints;
        r.MaxSlippagePoints = d.MaxSlippagePoints;
        r.DigitsOverride = d.DigitsOverride;
        r.CommentPrefix = d.CommentPrefix;
        r.Enabled = d.Enabled;

        r.Atas = Str(e, "atas", r.Atas);
        r.Mt = Str(e, "mt", r.Mt);
        r.Enabled = Bool(e, "enabled", r.Enabled);
        r.Reverse = Bool(e, "reverse", r.Reverse);
        r.VolumeRatio = Dec(e, "volume_ratio", r.VolumeRatio);
        r.VolumeMultiplier = Dec(e, "volume_multiplier", r.VolumeMultiplier);
        r.VolumeMin = Dec(e, "volume_min", r.VolumeMin);
        r.VolumeMax = Dec(e, "volume_max", r.VolumeMax);
        r.VolumeStep = Dec(e, "volume_step", r.VolumeStep);
        // When the key is absent, the current mode's upper-cased name is what gets parsed, so a
        // value inherited from defaults carries over.
        r.VolumeRound = ParseVolumeRound(Str(e, "volume_round", r.VolumeRound.ToString().ToUpperInvariant()));
        r.PriceMode = ParsePriceMode(Str(e, "price_mode", r.PriceMode.ToString().ToUpperInvariant()));
        r.PriceOffset = Dec(e, "price_offset", r.PriceOffset);
        r.PriceRatio = Dec(e, "price_ratio", r.PriceRatio);
        r.SlTpMode = ParseSlTpMode(Str(e, "sl_tp_mode", r.SlTpMode.ToString().ToUpperInvariant()));
        r.SlTpMultiplier = Dec(e, "sl_tp_multiplier", r.SlTpMultiplier);
        r.MinStopDistancePoints = Int(e, "min_stop_distance_points", r.MinStopDistancePoints);
        r.MaxSlippagePoints = Int(e, "max_slippage_points", r.MaxSlippagePoints);
        r.DigitsOverride = Int(e, "digits_override", r.DigitsOverride);
        r.MtSymbolSuffix = Str(e, "mt_symbol_suffix", r.MtSymbolSuffix);
        r.CommentPrefix = Str(e, "comment_prefix", r.CommentPrefix);

        // A step of 0 or less becomes 0.01. A non-positive minimum becomes the step, so
        // volume_step 0 with volume_min 0 ends as 0.01 and 0.01. A ratio of exactly 0 becomes 1.
        // Negative ratios and VolumeMax are not adjusted.
        if (r.VolumeStep <= 0m) r.VolumeStep = 0.01m;
        if (r.VolumeMin <= 0m) r.VolumeMin = r.VolumeStep;
        if (r.PriceRatio == 0m) r.PriceRatio = 1m;
    }

    /// <summary>
    /// Unknown or missing text falls back to Absolute. The warning is recorded only for non-blank
    /// text outside the accepted list, so blank strings fall back silently.
    /// </summary>
    private static PriceMode ParsePriceMode(string? s)
    {
        var m = s?.ToUpperInvariant() switch
        {
            "NONE" => PriceMode.None,
            "OFFSET" => PriceMode.Offset,
            "DISTANCE" => PriceMode.Distance,
            "ABSOLUTE" => PriceMode.Absolute,
            _ => PriceMode.Absolute,
        };
        Note(UnknownEnumWarning("price_mode", s, "NONE|OFFSET|DISTANCE|ABSOLUTE", "ABSOLUTE"));
        return m;
    }

    /// <summary>
    /// Same scheme as ParsePriceMode, with Absolute as the fallback.
    /// </summary>
    private static SlTpMode ParseSlTpMode(string? s)
    {
        var m = s?.ToUpperInvariant() switch
        {
            "DISTANCE" => SlTpMode.Distance,
            "ABSOLUTE" => SlTpMode.Absolute,
            _ => SlTpMode.Absolute,
        };
        Note(UnknownEnumWarning("sl_tp_mode", s, "ABSOLUTE|DISTANCE", "ABSOLUTE"));
        return m;
    }

    /// <summary>
    /// Same scheme as ParsePriceMode, with Nearest as the fallback.
    /// </summary>
    private static VolumeRound ParseVolumeRound(string? s)
    {
        var m = s?.ToUpperInvariant() switch
        {
            "DOWN" => VolumeRound.Down,
            "UP" => VolumeRound.Up,
            "NEAREST" => VolumeRound.Nearest,
            _ => VolumeRound.Nearest,
        };
        Note(UnknownEnumWarning("volume_round", s, "NEAREST|UP|DOWN", "NEAREST"));
        return m;
    }

    /// <summary>
    /// Lists, as one joined string, the differences between two configs in connection role
    /// (ignoring case), host, port, client id and magic. Returns empty if either config is null or
    /// nothing differs. These are the settings ReplaceRuntimeData does not carry over.
    /// </summary>
    internal static string DescribeTopologyChange(BridgeConfig? a, BridgeConfig? b)
    {
        if (a == null || b == null) return "";
        var d = new List<string>();
        if (!string.Equals(a.Connection.Role ?? "", b.Connection.Role ?? "", StringComparison.OrdinalIgnoreCase))
            d.Add("连接方式 " + a.Connection.Role + " → " + b.Connection.Role);
        if (!string.Equals(a.Connection.Host ?? "", b.Connection.Host ?? "", StringComparison.Ordinal))
            d.Add("地址 " + a.Connection.Host + " → " + b.Connection.Host);
        if (a.Connection.Port != b.Connection.Port)
            d.Add("上游端口 " + a.Connection.Port + " → " + b.Connection.Port);
        if (!string.Equals(a.Identity.ClientId ?? "", b.Identity.ClientId ?? "", StringComparison.Ordinal))
            d.Add("client_id " + a.Identity.ClientId + " → " + b.Identity.ClientId);
        if (a.Identity.Magic != b.Identity.Magic)
            d.Add("magic " + a.Identity.Magic + " → " + b.Identity.Magic);
        return d.Count > 0 ? string.Join("；", d) : "";
    }

    /// <summary>
    /// Copies symbols, defaults, filters and behavior from a newly loaded config; connection and
    /// identity stay as they were. Symbols is refilled in place, while Defaults, Filters and
    /// Behavior now reference fresh's objects. Holding the cache lock means Resolve sees either the
    /// old or the new rules, and clearing the cache stops old matches being served. A null argument
    /// changes nothing and returns the current rule count.
    /// </summary>
    public int ReplaceRuntimeData(BridgeConfig? fresh)
    {
        if (fresh == null) return Symbols.Count;
        lock (_cache)
        {
            Symbols.Clear(); Symbols.AddRange(fresh.Symbols);
            Defaults = fresh.Defaults;
            Filters = fresh.Filters;
            Behavior = fresh.Behavior;
            _cache.Clear();
            return Symbols.Count;
        }
    }

    /// <summary>
    /// Returns an empty string, meaning no note, for blank values or any value in the |-separated
    /// allowed list, compared trimmed and ignoring case. Otherwise it returns a message naming the
    /// key, the value and the fallback.
    /// </summary>
    internal static string UnknownEnumWarning(string key, string? value, string allowedCsv, string fellBackTo)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        foreach (var a in allowedCsv.Split('|'))
            if (string.Equals(value.Trim(), a, StringComparison.OrdinalIgnoreCase)) return "";
        return $"`{key}` 的值 \"{value}\" 不认识（只认 {allowedCsv.Replace("|", " / ")}）—— 已按 {fellBackTo} 处理，**你写的那个值没有生效**";
    }

    /// <summary>
    /// Empty when the key is absent or of the expected kind. A JSON null, or a number where a
    /// string is wanted, yields a message.
    /// </summary>
    internal static string TypeWarningIfPresent(JsonElement e, string key, JsonValueKind want, string wantName)
    {
        if (!e.TryGetProperty(key, out var v)) return "";
        if (v.ValueKind == want) return "";
        return $"`{key}` 应该是{wantName}，实际是 {v.ValueKind} —— 这一项**没有生效**，用了默认值";
    }

    /// <summary>
    /// Combines the existing error with a count of notes and the first five of them, plus how many
    /// more were left out. With 7 notes it lists 5 and reports 2 more. With no notes it returns
    /// existing unchanged, which may be null.
    /// </summary>
    internal static string JoinLoadError(string? existing, List<string>? notes)
    {
        if (notes == null || notes.Count == 0) return existing!;
        var head = string.Join("；", notes.GetRange(0, Math.Min(5, notes.Count)));
        var more = notes.Count > 5 ? $"（另 {notes.Count - 5} 条同类，见诊断）" : "";
        var add = $"有 {notes.Count} 处配置项没生效：" + head + more;
        return string.IsNullOrEmpty(existing) ? add : existing + " ／ " + add;
    }

    /// <summary>
    /// Per-thread, so Load calls on different threads collect their own notes. Load replaces the
    /// list at its start, and BeginParseNotesForDiagnostics resets it the same way.
    /// </summary>
    [ThreadStatic] private static List<string>? _parseNotes;
    internal static void BeginParseNotesForDiagnostics() { _parseNotes = new List<string>(); }
    /// <summary>
    /// When the thread has no list, this returns a new empty one that is not stored, so adding to
    /// it records nothing.
    /// </summary>
    internal static List<string> ParseNotesForDiagnostics => _parseNotes ?? new List<string>();
    private static void Note(string msg)
    {
        // Ignores empty messages, threads with no list, and anything past 50 entries.
        if (string.IsNullOrEmpty(msg)) return; var n = _parseNotes; if (n == null) return; if (n.Count >= 50) return;
        n.Add(msg);
    }
    /// <summary>
    /// A present non-string value, including null, is noted and the fallback returned.
    /// </summary>
    private static string Str(JsonElement e, string k, string dflt)
    { Note(BridgeConfig.TypeWarningIfPresent(e, k, JsonValueKind.String, "字符串")); return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : dflt; }
    /// <summary>
    /// A number that is not a 32-bit integer, such as 8888.5 or 3000000000, passes the type check
    /// so no note is made, but TryGetInt32 fails and the fallback is kept.
    /// </summary>
    private static int Int(JsonElement e, string k, int dflt)
    { Note(BridgeConfig.TypeWarningIfPresent(e, k, JsonValueKind.Number, "数字"));
      return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var r) ? r : dflt; }
    /// <summary>
    /// Only the true and false literals count. A string "true" or the number 1 keeps the fallback
    /// and adds a note.
    /// </summary>
    private static bool Bool(JsonElement e, string k, bool dflt)
    { if (e.TryGetProperty(k, out var vv) && vv.ValueKind != JsonValueKind.True && vv.ValueKind != JsonValueKind.False) Note($"`{k}` 应该是 true/false，实际是 {vv.ValueKind} —— 这一项**没有生效**，用了默认值");
      return e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : dflt; }
    private static double Dbl(JsonElement e, string k, double dflt)
    { Note(BridgeConfig.TypeWarningIfPresent(e, k, JsonValueKind.Number, "数字"));
      return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var r) ? r : dflt; }
    /// <summary>
    /// Reads the number as decimal, so a value like 0.1 stays exact.
    /// </summary>
    private static decimal Dec(JsonElement e, string k, decimal dflt)
    { Note(BridgeConfig.TypeWarningIfPresent(e, k, JsonValueKind.Number, "数字"));
      return e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var r) ? r : dflt; }
}
