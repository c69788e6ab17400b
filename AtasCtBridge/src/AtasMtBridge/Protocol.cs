/*
 * Builds the bridge's JSON message envelopes and turns them into single-line text.
 * EnvelopeBuilder.New creates an object with the version, a fresh GUID msg_id, a placeholder seq
 * of 0, a millisecond UTC timestamp, the source and the event name. Callers add fields with the
 * Json.Set helpers and wrap the object in a BridgeMessage. Materialize stamps the sequence number
 * once and caches the text in RawLine, so a resend reuses the same seq and text.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AtasMtBridge;

/// <summary>
/// One outgoing message. Identity and payload are fixed at construction; Seq, RawLine, SentUtc and
/// Retries can be updated while it is sent.
/// </summary>
public sealed class BridgeMessage
{
    public string MsgId { get; }
    public string Event { get; }
    public string? OrderId { get; }
    public JsonObject Payload { get; }
    public bool ExpectsAck { get; }

    public long Seq { get; set; }
    public string? RawLine { get; set; }
    public DateTime SentUtc { get; set; }
    public int Retries { get; set; }

    public BridgeMessage(string msgId, string eventName, string? orderId, JsonObject payload, bool expectsAck)
    {
        MsgId = msgId;
        Event = eventName;
        OrderId = orderId;
        Payload = payload;
        ExpectsAck = expectsAck;
        SentUtc = DateTime.UtcNow;
    }
}

public sealed class EnvelopeBuilder
{
    private readonly string _source;
    private readonly int _version;

    public EnvelopeBuilder(string source, int version = 1)
    {
        // A blank source falls back to "ATAS".
        _source = string.IsNullOrWhiteSpace(source) ? "ATAS" : source;
        _version = version;
    }

    public string Source => _source;

    public JsonObject New(string eventName, out string msgId)
    {
        msgId = Guid.NewGuid().ToString("D");
        var o = new JsonObject
        {
            ["v"] = _version,
            ["msg_id"] = msgId,
            ["seq"] = 0L,
            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["source"] = _source,
            ["event"] = eventName,
        };
        return o;
    }

    public string Serialize(JsonObject o, long seq)
    {
        // Mutates the passed object, overwriting the placeholder seq.
        o["seq"] = seq;
        return Json.ToCompactLine(o);
    }

    public string Materialize(BridgeMessage msg, long seq)
    {
        // Once serialized, later calls return the cached line and ignore the seq argument.
        if (msg.RawLine != null) return msg.RawLine;
        msg.Seq = seq;
        msg.RawLine = Serialize(msg.Payload, seq);
        return msg.RawLine;
    }
}

public static class Json
{
    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    /// <summary>
    /// Compact output plus these replacements ensure the result contains no line breaks, so one
    /// message is one line of text.
    /// </summary>
    public static string ToCompactLine(JsonNode node) =>
        node.ToJsonString(Compact)
            .Replace("\r", string.Empty)
            .Replace("\n", "\\n");

    /// <summary>
    /// The Set helpers skip null, so optional fields are left out instead of being written as JSON
    /// null.
    /// </summary>
    public static void SetString(JsonObject o, string key, string? value)
    {
        if (value == null) return;
        o[key] = value;
    }

    public static void SetLong(JsonObject o, string key, long? value)
    {
        if (value == null) return;
        o[key] = value.Value;
    }

    public static void SetInt(JsonObject o, string key, int? value)
    {
        if (value == null) return;
        o[key] = value.Value;
    }

    public static void SetBool(JsonObject o, string key, bool? value)
    {
        if (value == null) return;
        o[key] = value.Value;
    }

    public static void SetPrice(JsonObject o, string key, decimal? value)
    {
        if (value == null) return;
        o[key] = (double)value.Value;
    }

    public static void SetVolume(JsonObject o, string key, decimal? value)
    {
        if (value == null) return;
        o[key] = (double)value.Value;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the system locale.
    /// </summary>
    public static string Num(decimal v) => v.ToString(CultureInfo.InvariantCulture);
}
