using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// The deploy payloads embedded in the app (indicator, expert advisors, config template), looked
/// up by file name among the assembly's manifest resources, plus SHA-256 helpers.
/// </summary>
public static class EmbeddedResources
{
    private static readonly Dictionary<string, byte[]> Cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The names the app asks for: the artifacts BridgeEnvironment installs, the config template
    /// and the files the status report compares.
    /// </summary>
    private static string[] ExpectedNames() => new[]
    {
        Messages.qZ(), Messages.iE(), Messages.Ra(), Messages.XT(), Messages.RA(), Messages.XW(), Messages.XX(),
        LayoutAudit.BridgeConfig.EmbeddedTemplate, Messages.BridgeConfigFileName, Messages.Mt5EaFileName, Messages.Mt4EaFileName
    };

    /// <summary>
    /// Bytes of the resource named exactly so, or ending in "." + name (the default manifest
    /// naming); null when the app carries no such resource.
    /// </summary>
    public static byte[] GetBytes(string resourceName)
    {
        if (string.IsNullOrEmpty(resourceName)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(resourceName, out byte[] cached)) return cached;
            Assembly asm = typeof(EmbeddedResources).Assembly;
            string match = asm.GetManifestResourceNames().FirstOrDefault(n =>
                string.Equals(n, resourceName, StringComparison.OrdinalIgnoreCase)
                || n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            using (Stream s = asm.GetManifestResourceStream(match))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                Cache[resourceName] = bytes;
                return bytes;
            }
        }
    }

    public static string ComputeSha256(byte[] content)
    {
        using (SHA256 sha = SHA256.Create())
            return ToHex(sha.ComputeHash(content ?? new byte[0]));
    }

    public static string ComputeFileSha256(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path))
            return ToHex(sha.ComputeHash(fs));
    }

    private static string ToHex(byte[] hash)
    {
        var sb = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>One line per expected resource: name, size and SHA-256 (missing ones are left out).</summary>
    public static string BuildManifest()
    {
        var sb = new StringBuilder();
        foreach (string name in ExpectedNames())
        {
            byte[] bytes = GetBytes(name);
            if (bytes != null) sb.AppendLine(name + "  " + BridgeEnvironment.FormatSize(bytes.LongLength) + "  " + ComputeSha256(bytes));
        }
        return sb.ToString();
    }

    public static List<string> MissingResources() => ExpectedNames().Where(n => GetBytes(n) == null).Distinct().ToList();

    /// <summary>Reads every expected resource once, so later lookups come from memory.</summary>
    public static void Preload()
    {
        try { foreach (string name in ExpectedNames()) GetBytes(name); }
        catch { }
    }
}
