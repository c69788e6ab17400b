using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using App;
using AtasBridgeRelay;
using Messages = Resources.Messages;

namespace Licensing;

/// <summary>
/// Risk limits on new orders, wrapped around the relay's upstream gate: the daily loss (from the
/// terminals' equity since the day's first snapshot), the lot size, the orders per day and the
/// burst (orders within a number of seconds). A breach is recorded as an alert when reporting or
/// enforcing; only when enforcing is the NEW_ORDER blocked, and a daily-loss breach then pauses
/// new orders for the rest of the day.
/// </summary>
public static class RiskGuard
{
    // Relay protocol values (Relay.cs), not display texts.
    private const string NewOrderEvent = "NEW_ORDER";
    private const string SentStatus = "SENT";
    private const int MaxAlerts = 200;

    private static readonly object Gate = new object();
    private static OrderThrottleSettings _settings;
    private static DateTime _day = DateTime.Today;
    private static int _ordersToday;
    private static readonly Queue<DateTime> _recentOrdersUtc = new Queue<DateTime>();
    private static readonly Dictionary<string, double> _dayStartEquity = new Dictionary<string, double>(StringComparer.Ordinal);
    private static readonly Dictionary<string, double> _equity = new Dictionary<string, double>(StringComparer.Ordinal);
    private static bool _paused;
    private static readonly List<string> _alerts = new List<string>();

    /// <summary>When false, settings changes stay in memory and the settings file is left alone.</summary>
    public static bool PersistEnabled { get; set; } = true;

    public static string SettingsFilePath() => BridgeEnvironment.CombinePaths(BridgeEnvironment.GetConfigDir(), Messages.RiskSettingsFileName());

    /// <summary>A copy of the current limits (read from the settings file the first time).</summary>
    public static OrderThrottleSettings GetSettings()
    {
        lock (Gate) return Copy(Current());
    }

    public static void ApplySettings(OrderThrottleSettings settings)
    {
        if (settings == null) return;
        lock (Gate)
        {
            _settings = Copy(settings);
            if (!PersistEnabled) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath()));
                File.WriteAllText(SettingsFilePath(), JsonSerializer.Serialize(_settings), new UTF8Encoding(false));
            }
            catch (Exception ex) { AppLogger.LogTagged(Messages.RiskSettingsSaveFailed() + ex.Message); }
        }
    }

    private static OrderThrottleSettings Current()
    {
        if (_settings != null) return _settings;
        _settings = new OrderThrottleSettings();
        try
        {
            if (PersistEnabled && File.Exists(SettingsFilePath()))
                _settings = JsonSerializer.Deserialize<OrderThrottleSettings>(File.ReadAllText(SettingsFilePath())) ?? _settings;
        }
        catch { }
        return _settings;
    }

    private static OrderThrottleSettings Copy(OrderThrottleSettings s) => new OrderThrottleSettings
    {
        Report = s.Report, Enforce = s.Enforce, MaxDailyLoss = s.MaxDailyLoss, MaxLot = s.MaxLot,
        MaxOrdersPerDay = s.MaxOrdersPerDay, BurstCount = s.BurstCount, BurstSeconds = s.BurstSeconds
    };

    /// <summary>Forgets the day's orders, equity baselines, pause and alerts.</summary>
    public static void ResetState()
    {
        lock (Gate)
        {
            _day = DateTime.Today;
            _ordersToday = 0;
            _recentOrdersUtc.Clear();
            _dayStartEquity.Clear();
            _equity.Clear();
            _paused = false;
            _alerts.Clear();
        }
    }

    private static void RollDay()
    {
        if (_day == DateTime.Today) return;
        _day = DateTime.Today;
        _ordersToday = 0;
        _dayStartEquity.Clear();
        _paused = false;
    }

    /// <summary>Counts each NEW_ORDER the relay forwarded.</summary>
    public static void OnTradeEvent(TradeEvent evt)
    {
        if (evt == null || evt.FromEa || evt.Event != NewOrderEvent || evt.Status != SentStatus) return;
        lock (Gate)
        {
            RollDay();
            _ordersToday++;
            _recentOrdersUtc.Enqueue(DateTime.UtcNow);
        }
    }

    /// <summary>Follows each terminal's equity against its first snapshot of the day.</summary>
    public static void OnStateSnapshot(StateSnapshot snapshot)
    {
        if (snapshot == null || string.IsNullOrEmpty(snapshot.Target) || snapshot.Equity <= 0) return;
        lock (Gate)
        {
            RollDay();
            if (!_dayStartEquity.ContainsKey(snapshot.Target)) _dayStartEquity[snapshot.Target] = snapshot.Equity;
            _equity[snapshot.Target] = snapshot.Equity;
            OrderThrottleSettings s = Current();
            if (s.MaxDailyLoss > 0 && !_paused && DailyLoss() >= s.MaxDailyLoss && (s.Report || s.Enforce))
            {
                AddAlert(Messages.RiskDailyLossReason() + DailyLoss().ToString(Messages.aPF(), CultureInfo.InvariantCulture));
                if (s.Enforce) _paused = true;
            }
        }
    }

    private static double DailyLoss()
    {
        double loss = 0;
        foreach (KeyValuePair<string, double> start in _dayStartEquity)
            if (_equity.TryGetValue(start.Key, out double now)) loss += start.Value - now;
        return Math.Max(0, loss);
    }

    /// <summary>Puts the limits in front of the given gate; what it blocks stays blocked.</summary>
    public static Func<string, string, GateDecision> WrapGate(Func<string, string, GateDecision> inner)
    {
        return (orderId, line) =>
        {
            GateDecision decision = inner == null ? Relay.DenyNewOrderGate(orderId, line) : inner(orderId, line);
            if (decision != null && !decision.Allow) return decision;
            lock (Gate)
            {
                RollDay();
                OrderThrottleSettings s = Current();
                string code = null, reason = null;
                double lots = ReadVolume(line);
                DateTime now = DateTime.UtcNow;
                while (_recentOrdersUtc.Count > 0 && (s.BurstSeconds <= 0 || (now - _recentOrdersUtc.Peek()).TotalSeconds > s.BurstSeconds))
                    _recentOrdersUtc.Dequeue();
                if (_paused || (s.MaxDailyLoss > 0 && DailyLoss() >= s.MaxDailyLoss))
                { code = "RISK_DAILY_LOSS"; reason = Messages.RiskDailyLossReason() + DailyLoss().ToString(Messages.aPF(), CultureInfo.InvariantCulture); }
                else if (s.MaxLot > 0 && lots > s.MaxLot)
                { code = "RISK_MAX_LOT"; reason = Messages.RiskMaxLotReason() + lots.ToString(CultureInfo.InvariantCulture); }
                else if (s.MaxOrdersPerDay > 0 && _ordersToday >= s.MaxOrdersPerDay)
                { code = "RISK_ORDERS_PER_DAY"; reason = Messages.RiskOrdersPerDayReason() + _ordersToday.ToString(CultureInfo.InvariantCulture); }
                else if (s.BurstCount > 0 && s.BurstSeconds > 0 && _recentOrdersUtc.Count >= s.BurstCount)
                { code = "RISK_BURST"; reason = Messages.RiskBurstReason() + _recentOrdersUtc.Count.ToString(CultureInfo.InvariantCulture); }
                if (code == null || !(s.Report || s.Enforce)) return decision;
                AddAlert(reason + Messages.IA() + orderId);
                return s.Enforce ? GateDecision.Block(code, reason) : decision;
            }
        };
    }

    /// <summary>The order's volume from its NEW_ORDER line (number or text); 0 when absent.</summary>
    private static double ReadVolume(string line)
    {
        try
        {
            JsonNode v = JsonNode.Parse(line ?? "")?["volume"];
            return v != null && double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }
        catch { return 0; }
    }

    private static void AddAlert(string text)
    {
        _alerts.Add(DateTime.Now.ToString(Messages.LG(), CultureInfo.InvariantCulture) + Messages.IA() + text);
        if (_alerts.Count > MaxAlerts) _alerts.RemoveAt(0);
        AppLogger.LogWarning(text);
    }

    public static bool IsPaused()
    {
        lock (Gate) { RollDay(); return _paused; }
    }

    public static int AlertCount()
    {
        lock (Gate) return _alerts.Count;
    }

    /// <summary>The newest alerts first, at most count.</summary>
    public static List<string> GetRecentAlerts(int count)
    {
        lock (Gate) return Enumerable.Reverse(_alerts).Take(Math.Max(0, count)).ToList();
    }

    /// <summary>The day so far: orders, loss against the limits, and whether new orders are paused.</summary>
    public static string BuildStatusText()
    {
        lock (Gate)
        {
            RollDay();
            OrderThrottleSettings s = Current();
            return (_paused ? Messages.RiskPaused : s.Enforce ? Messages.RiskEnforced : Messages.RiskObserving)
                + Messages.IA() + Messages.RiskOrdersToday() + _ordersToday.ToString(CultureInfo.InvariantCulture)
                + (s.MaxOrdersPerDay > 0 ? Messages.an() + s.MaxOrdersPerDay.ToString(CultureInfo.InvariantCulture) : "")
                + Messages.IA() + Messages.RiskLossToday() + DailyLoss().ToString(Messages.aPF(), CultureInfo.InvariantCulture)
                + (s.MaxDailyLoss > 0 ? Messages.an() + s.MaxDailyLoss.ToString(Messages.aPF(), CultureInfo.InvariantCulture) : "");
        }
    }

    /// <summary>The raw state, for the diagnostics line.</summary>
    public static string BuildDiagnostics()
    {
        lock (Gate)
        {
            OrderThrottleSettings s = Current();
            return string.Join(Messages.IA(), s.Report, s.Enforce, s.MaxDailyLoss.ToString(CultureInfo.InvariantCulture), s.MaxLot.ToString(CultureInfo.InvariantCulture),
                s.MaxOrdersPerDay, s.BurstCount, s.BurstSeconds, _ordersToday, _recentOrdersUtc.Count, _paused, _alerts.Count);
        }
    }
}
