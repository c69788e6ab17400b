/*
 * Reads an update manifest from JSON and checks it. Parse returns null unless the manifest has a
 * version, an http or https URL, a 64-character hex SHA-256 and a positive size. The optional
 * delta package is kept only when its URL, hash, size and base version are all valid; otherwise
 * all four are cleared together. ToSignedPayload builds a newline-separated string from the parsed
 * fields. VerifySignature passes that string, Sig and the given key to SignatureVerifier. Static
 * helpers compare dotted numeric version strings of up to four parts.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LayoutAudit;

namespace LayoutAudit;

/// <summary>update.json v2 — ECDSA sig over signing string, not the entire JSON body.</summary>
internal sealed class UpdateManifest
{
    /// <summary>
    /// Read from field v. It is 0 when v is absent or not a whole number.
    /// </summary>
    public int FormatVersion;
    public string? Version;
    public string? Url;
    /// <summary>
    /// Always lowercase after Parse, and already checked to be 64 hex characters.
    /// </summary>
    public string? Sha256;
    public long Size;
    public string? Notes;
    public long PublishedAt;
    public string? Sig;
    /// <summary>
    /// Parse either sets all four delta fields, or leaves them all cleared to null and 0.
    /// </summary>
    public string? DeltaUrl;
    public string? DeltaSha256;
    public long DeltaSize;
    public string? DeltaBaseVersion;

    public static UpdateManifest? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Malformed JSON throws here, and the final catch returns null.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // ReadString and ReadLong ignore values of the wrong JSON kind. So "size": "100" reads
            // as 0, and the manifest is rejected below.
            var version = ReadString(r, "version");
            var url = ReadString(r, "url");
            var sha = ReadString(r, "sha256");
            var size = ReadLong(r, "size");
            if (string.IsNullOrWhiteSpace(version))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!IsSha256Hex(sha))
            {
                return null;
            }

            if (size <= 0)
            {
                return null;
            }

            var dUrl = ReadString(r, "deltaUrl");
            var dSha = ReadString(r, "deltaSha256");
            var dSize = ReadLong(r, "deltaSize");
            var dBase = ReadString(r, "deltaBaseVersion");
            var hasDelta = false;
            // A delta with any invalid part, for example deltaSize 0 or a non-http URL, is dropped
            // without rejecting the whole manifest.
            if (!string.IsNullOrWhiteSpace(dUrl) && IsSha256Hex(dSha) && dSize > 0 &&
                !string.IsNullOrWhiteSpace(dBase))
            {
                if (dUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    dUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    hasDelta = true;
                }
            }

            if (!hasDelta)
            {
                dUrl = null;
                dSha = null;
                dSize = 0;
                dBase = null;
            }

            // The main version and URL are trimmed and the hash is lowercased. Delta values are
            // stored as read.
            return new UpdateManifest
            {
                FormatVersion = (int)ReadLong(r, "v"),
                Version = version.Trim(),
                Url = url.Trim(),
                Sha256 = sha!.Trim().ToLowerInvariant(),
                Size = size,
                Notes = ReadString(r, "notes"),
                PublishedAt = ReadLong(r, "publishedAt"),
                Sig = ReadString(r, "sig"),
                DeltaUrl = dUrl,
                DeltaSha256 = dSha,
                DeltaSize = dSize,
                DeltaBaseVersion = dBase,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Octet string the manifest signer must sign (UTF-8 fields, LF-sep).</summary>
    public string ToSignedPayload() =>
        "v2\n"
        + (Version ?? "")
        + "\n"
        + (Sha256 ?? "").ToLowerInvariant()
        + "\n"
        + Size.ToString(CultureInfo.InvariantCulture)
        + "\n"
        + ComputeSha256Hex(Notes ?? "")
        + "\n"
        + Url
        + (string.IsNullOrWhiteSpace(DeltaUrl) || DeltaSize <= 0
            ? ""
            : ("\n"
               + (DeltaSha256 ?? "").ToLowerInvariant()
               + "\n"
               + DeltaSize.ToString(CultureInfo.InvariantCulture)
               + "\n"
               + DeltaBaseVersion
               + "\n"
               + DeltaUrl));

    /// <summary>
    /// Hashes the UTF-8 bytes of the text and returns 64 lowercase hex characters, hashing null as
    /// empty text. ToSignedPayload uses this so that Notes, which may contain newlines, enters the
    /// payload as a single line.
    /// </summary>
    internal static string ComputeSha256Hex(string? text)
    {
        using var h = SHA256.Create();
        var b = h.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
        var sb = new StringBuilder(b.Length * 2);
        foreach (var x in b)
        {
            sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    public static bool IsSha256Hex(string? value)
    {
        // Accepts exactly 64 characters from 0-9, a-f or A-F.
        if (string.IsNullOrEmpty(value) || value.Length != 64)
        {
            return false;
        }

        foreach (var c in value)
        {
            var hex = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!hex)
            {
                return false;
            }
        }

        return true;
    }

    /// <returns>Positive if a newer than b</returns>
    public static int CompareVersions(string a, string b)
    {
        // If either string is not a valid version, the result is 0, as if the two were equal.
        // IsNewerVersion parses both strings first, so an invalid version is never reported as
        // newer.
        if (!TryParseVersion(a, out var pa) || !TryParseVersion(b, out var pb))
        {
            return 0;
        }

        // The shorter version is padded with zeros, so 1.2 equals 1.2.0. Parts compare as numbers,
        // so 1.10 against 1.9 compares 10 with 9 and returns 1.
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            var va = i < pa.Length ? pa[i] : 0;
            var vb = i < pb.Length ? pb[i] : 0;
            if (va != vb)
            {
                return va < vb ? -1 : 1;
            }
        }

        return 0;
    }

    public static bool IsNewerVersion(string? candidate, string? current)
    {
        var ok1 = TryParseVersion(candidate ?? "", out _);
        var ok2 = TryParseVersion(current ?? "", out _);
        // Both strings must parse; otherwise the result is false.
        return ok1 && ok2 && CompareVersions(candidate!, current!) > 0;
    }

    public bool VerifySignature(ECDsa? key)
    {
        // Without a key the manifest counts as unverified.
        if (key is null)
        {
            return false;
        }

        // The payload is rebuilt from the parsed, normalized fields. The signed string must
        // therefore use those same trimmed and lowercased values.
        return SignatureVerifier.Verify(ToSignedPayload(), Sig, key);
    }

    private static bool TryParseVersion(string? text, out int[] v)
    {
        v = [];
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // A version has one to four dot-separated parts, so 1.2.3.4.5 fails.
        var parts = text.Trim().Split('.');
        if (parts.Length is 0 or > 4)
        {
            return false;
        }

        var nums = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None accepts only digits. Signs, spaces, empty parts as in 1..2,
            // suffixes such as 3-beta, and values above int range all fail.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                return false;
            }

            nums[i] = n;
        }

        v = nums;
        return true;
    }

    private static string? ReadString(JsonElement element, string name)
    {
        // Returns null when the property is missing or is not a JSON string.
        if (!element.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return p.GetString();
    }

    private static long ReadLong(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        // Missing, non-number, fractional and out-of-range values all give 0, which Parse rejects
        // as a size.
        return p.TryGetInt64(out var n) ? n : 0;
    }
}
