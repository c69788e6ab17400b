/*
 * Builds and parses the one-line text messages exchanged with the bridge host. Each message is a
 * marker word, a tab, then a compact JSON object. CTB_STATUS lines carry session health, and
 * CTB_TEST lines carry the result of a connection probe. The builders write every field, turning
 * null strings into empty ones and times into Unix milliseconds. The parsers turn these lines back
 * into StatusResult and TestResult, and return null instead of throwing when a line lacks the
 * marker, has no JSON after it, or fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LayoutAudit;

namespace LayoutAudit;

public static class ProtocolMessages
{
    public const string StatusMarker = "CTB_STATUS";
    public const string TestMarker = "CTB_TEST";
    public const string AdapterExeRelPath = "ctrader\\AtasCtBridge.exe";
    public const string ConfFileName = "ctrader-fix.conf";
    public const string HostLogFileName = "ctrader-host.log";
    public const string DefaultHost = "demo.cfixapi.com";
    public const int DefaultPort = 5212;
    public const string DefaultTargetCompId = "cServer";
    public const string DefaultSubId = "TRADE";
    public const int DefaultHeartbeatSec = 30;
    /// <summary>
    /// The default sub-ID comes first. IsDefaultTarget matches only that entry.
    /// </summary>
    public static readonly string[] SubIds = [DefaultSubId, "QUOTE"];

    /// <summary>
    /// Wire values for the session field. LocalizeSessionState maps each of these six to display
    /// text.
    /// </summary>
    public const string SessionStarting = "starting";
    public const string SessionConnected = "connected";
    public const string SessionLoggedOn = "logged_on";
    public const string SessionFailed = "failed";
    public const string SessionStopped = "stopped";
    public const string SessionReconnecting = "reconnecting";

    /// <summary>
    /// Input is trimmed and compared ignoring case, so " trade " matches. Null becomes empty and
    /// does not match.
    /// </summary>
    public static bool IsDefaultTarget(string? subId) =>
        string.Equals((subId ?? "").Trim(), DefaultSubId, StringComparison.OrdinalIgnoreCase);

    /// <param name="noBom">True = UTF-8 without BOM; false = null.</param>
    public static Encoding? SelectEncoding(bool noBom) => noBom ? new UTF8Encoding(encoderShouldEmitUTF8Identifier: false) : null;

    /// <summary>One CTB_STATUS v1 line.</summary>
    public static string BuildStatusMessage(
        string? session, DateTime timestamp,
        DateTime? heartbeatUtc, string? error, int positions, string? relay, bool relayOk = true)
    {
        // Field v marks format version 1. An absent heartbeat is written as 0, which ParseTsMs
        // reads back as null rather than as the epoch.
        var o = new JsonObject
        {
            ["v"] = 1,
            ["ts"] = ToUnixMs(timestamp),
            ["session"] = session ?? "",
            ["hbUtc"] = heartbeatUtc.HasValue ? ToUnixMs(heartbeatUtc.Value) : 0L,
            ["error"] = error ?? "",
            ["positions"] = positions,
            ["relay"] = relay ?? "",
            ["relayOk"] = relayOk,
        };
        // ToJsonString writes unindented JSON with newlines inside strings escaped, so the whole
        // message stays on one line, as the parser expects.
        return StatusMarker + "\t" + o.ToJsonString();
    }

    /// <summary>
    /// The value is converted to UTC first, and ToUniversalTime treats a DateTime of unspecified
    /// kind as local time.
    /// </summary>
    private static long ToUnixMs(DateTime value) =>
        new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeMilliseconds();

    /// <summary>Parses CTB_STATUS line; returns null if not a status line.</summary>
    public static StatusResult? ParseStatusMessage(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        // Only trailing CR/LF is removed. Leading whitespace before the marker makes the line
        // count as not a status line.
        var line = text.TrimEnd('\r', '\n');
        if (!line.StartsWith(StatusMarker, StringComparison.Ordinal))
        {
            return null;
        }

        // Any tabs or spaces between the marker and the JSON are skipped. A bare marker with
        // nothing after it is rejected just below.
        var rest = line.Substring(StatusMarker.Length).TrimStart('\t', ' ');
        if (rest.Length == 0)
        {
            return null;
        }

        // Malformed JSON makes JsonNode.Parse throw, and the catch below turns that into null.
        try
        {
            // A valid JSON value that is not an object, such as an array or a number, also yields
            // null.
            var o = JsonNode.Parse(rest) as JsonObject;
            if (o == null)
            {
                return null;
            }

            var dto = new StatusResult();
            // Missing string fields read as empty. Timestamps that are missing, not whole numbers,
            // zero or negative become null.
            dto.Session = ReadString(o, "session");
            dto.Error = ReadString(o, "error");
            dto.Relay = ReadString(o, "relay");
            dto.TsUtc = ParseTsMs(o, "ts");
            dto.HeartbeatUtc = ParseTsMs(o, "hbUtc");
            var jr = o["relayOk"];
            // relayOk defaults to true when absent. Only a value whose text is "false" in any
            // letter case clears it, whether it is a boolean or a string.
            dto.RelayOk = jr is null || !string.Equals(jr.ToString(), "false", StringComparison.OrdinalIgnoreCase);
            var jp = o["positions"];
            // Positions keeps the StatusResult default of -1 when the field is absent or not a
            // whole number, for example 2.5.
            if (jp is not null && int.TryParse(
                    jp.ToString(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var p))
            {
                dto.Positions = p;
            }

            return dto;
        }
        catch
        {
            return null;
        }
    }

    public static string BuildTestMessage(bool ok, string? stage, string? error, string? account, int symbols, int positions, long ms, IEnumerable<string>? missing)
    {
        var o = new JsonObject
        {
            ["v"] = 1,
            ["ts"] = ToUnixMs(DateTime.UtcNow),
            ["ok"] = ok,
            ["stage"] = stage ?? "",
            ["error"] = error ?? "",
            ["account"] = account ?? "",
            ["symbols"] = symbols,
            ["positions"] = positions,
            ["ms"] = ms,
        };
        // Null and empty names are dropped, so the missing array is always written, possibly
        // empty.
        var arr = new JsonArray();
        if (missing is not null)
        {
            foreach (var m in missing)
            {
                if (!string.IsNullOrEmpty(m))
                {
                    arr.Add(m);
                }
            }
        }

        o["missing"] = arr;
        return TestMarker + "\t" + o.ToJsonString();
    }

    public static TestResult? ParseTestMessage(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var line = text.TrimEnd('\r', '\n');
        if (!line.StartsWith(TestMarker, StringComparison.Ordinal))
        {
            return null;
        }

        var rest = line.Substring(TestMarker.Length).TrimStart('\t', ' ');
        if (rest.Length == 0)
        {
            return null;
        }

        try
        {
            var o = JsonNode.Parse(rest) as JsonObject;
            if (o is null)
            {
                return null;
            }

            var head = new TestResult();
            // ok is true only when its text is "true", so a missing or non-boolean ok field reads
            // as failure.
            head.Ok = string.Equals(ReadString(o, "ok"), "true", StringComparison.OrdinalIgnoreCase);
            head.Stage = ReadString(o, "stage");
            head.Error = ReadString(o, "error");
            head.Account = ReadString(o, "account");
            // Positions falls back to -1 when absent, matching the TestResult default. Symbols and
            // ms fall back to 0.
            head.Symbols = ReadInt(o, "symbols", 0);
            head.Positions = ReadInt(o, "positions", -1);
            head.Ms = ReadInt(o, "ms", 0);
            // A missing or non-array missing field leaves the list empty, and null items are
            // skipped.
            if (o["missing"] is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    if (item is not null)
                    {
                        head.Missing.Add(item.ToString());
                    }
                }
            }

            return head;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the fallback for an absent field, or for one whose text is not a whole number within
    /// int range. For example, 12 gives 12 and 1.5 gives the fallback.
    /// </summary>
    private static int ReadInt(JsonObject obj, string name, int fallback)
    {
        var n = obj[name];
        if (n is null)
        {
            return fallback;
        }

        return int.TryParse(
                n.ToString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v)
            ? v
            : fallback;
    }

    /// <summary>
    /// Absent fields give an empty string. For a string value, JsonNode.ToString returns the text
    /// without quotes.
    /// </summary>
    private static string ReadString(JsonObject obj, string name)
    {
        var n = obj[name];
        return n is null ? "" : n.ToString();
    }

    private static DateTime? ParseTsMs(JsonObject obj, string name)
    {
        var n = obj[name];
        if (n is null)
        {
            return null;
        }

        if (!long.TryParse(
                n.ToString(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var ms))
        {
            return null;
        }

        // Zero and negative values mean no time, which is how BuildStatusMessage encodes a missing
        // heartbeat.
        if (ms <= 0)
        {
            return null;
        }

        // Milliseconds outside the DateTimeOffset range make FromUnixTimeMilliseconds throw, and
        // that is mapped to null.
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Known states map to display text. Any other non-empty value is returned unchanged, and null
    /// or empty gives an empty string.
    /// </summary>
    public static string LocalizeSessionState(string? state)
    {
        return state switch
        {
            SessionStarting => "Starting",
            SessionConnected => "Connected",
            SessionLoggedOn => "Logged on",
            SessionFailed => "Failed",
            SessionStopped => "Stopped",
            SessionReconnecting => "Reconnecting",
            _ => string.IsNullOrEmpty(state) ? "" : state,
        };
    }
}
