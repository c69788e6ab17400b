using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using App;
using Messages = Resources.Messages;

namespace Licensing;

/// <summary>
/// Delivers alerts as tray balloons and/or webhook posts, as the notifier settings say. The
/// webhook gets either a generic JSON object (<c>title</c>, <c>text</c>, <c>kind</c>, <c>time</c>)
/// or ServerChan's form fields (<c>title</c>, <c>desp</c>), through the system proxy when asked.
/// </summary>
public static class AlertDispatcher
{
    private static readonly object Gate = new object();
    private static NotifierSettings _settings;

    /// <summary>Shows a balloon (title, body); set by the main window's tray icon.</summary>
    public static Action<string, string> BalloonSink { get; set; }

    public static NotifierSettings GetSettings()
    {
        lock (Gate) return _settings ??= SettingsStore.Load();
    }

    public static void SaveSettings(NotifierSettings settings)
    {
        if (settings == null) return;
        lock (Gate) _settings = settings;
        SettingsStore.Save(settings);
    }

    /// <summary>The tray timer's relay tick; relay alerts come from the run page itself, so nothing is raised here.</summary>
    public static void OnTick(bool runningNow, int downstreamCount, int upstreamCount)
    {
    }

    /// <summary>An alert with the app's title and the kind's own text.</summary>
    public static void RaiseAlert(AlertKind kind) => DispatchAlert(kind, Messages.HX(), Describe(kind));

    private static string Describe(AlertKind kind)
    {
        switch (kind)
        {
            case AlertKind.RelayDied: return Messages.AlertRelayDied();
            case AlertKind.RelayRestarted: return Messages.AlertRelayRestarted();
            case AlertKind.RelayRestartGaveUp: return Messages.AlertRelayRestartGaveUp();
            case AlertKind.NewOrderBlocked: return Messages.AlertNewOrderBlocked();
            case AlertKind.LicenseExpired: return Messages.AlertLicenseExpired();
            default: return Messages.AlertLicenseExpiring();
        }
    }

    public static void DispatchAlert(AlertKind kind, string title, string body)
    {
        NotifierSettings s = GetSettings();
        AppLogger.LogWarning(title + Messages.IA() + body);
        if (s.Balloon)
        {
            try { BalloonSink?.Invoke(title, body); }
            catch { }
        }
        if (s.Webhook && !string.IsNullOrWhiteSpace(s.Url))
        {
            string url = s.Url;
            NotifyShape shape = s.Shape;
            bool proxy = s.UseProxy;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                if (!Post(url, shape, proxy, kind.ToString(), title, body, out string error))
                    AppLogger.LogTagged(Messages.AlertWebhookFailed() + error);
            });
        }
    }

    /// <summary>Posts a test alert to the given webhook now; false with the reason when it was not accepted.</summary>
    public static bool SendTest(string url, NotifyShape shape, bool useProxy, out string error) =>
        Post(url, shape, useProxy, Messages.AlertTestKind(), Messages.HX(), Messages.AlertTestBody(), out error);

    private static bool Post(string url, NotifyShape shape, bool useProxy, string kind, string title, string body, out string error)
    {
        error = null;
        try
        {
            HttpContent content = shape == NotifyShape.ServerChan
                ? new FormUrlEncodedContent(new Dictionary<string, string> { ["title"] = title, ["desp"] = body })
                : new StringContent(new JsonObject
                {
                    ["title"] = title,
                    ["text"] = body,
                    ["kind"] = kind,
                    ["time"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                }.ToJsonString(), Encoding.UTF8, "application/json");
            using (var handler = new HttpClientHandler { UseProxy = useProxy })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
            using (content)
            using (HttpResponseMessage response = client.PostAsync(url.Trim(), content).GetAwaiter().GetResult())
            {
                if (response.IsSuccessStatusCode) return true;
                error = Messages.AlertWebhookStatus() + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                return false;
            }
        }
        catch (Exception ex)
        {
            error = (ex.InnerException ?? ex).Message;
            return false;
        }
    }
}
