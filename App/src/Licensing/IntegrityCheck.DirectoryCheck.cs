using System;
using System.IO;
using System.Text.Json;
using Resources;

namespace Licensing
{
internal static partial class IntegrityCheck
{
    /// <summary>
    /// Checks contentRoot against its signed integrity.json: the record's signature, then each
    /// "sha256 relative-path" line of its canonical text after the two header lines. An unpackaged
    /// build checks nothing.
    /// </summary>
    private static IntegrityStatus CheckDirectory(string contentRoot, bool packaged, out string detail)
    {
        detail = null;
        if (!packaged)
        {
            detail = NotPackagedNotice;
            return IntegrityStatus.Absent;
        }
        string path = Path.Combine(contentRoot, FileName);
        if (!File.Exists(path))
        {
            detail = Messages.IntegrityErrorPrefix() + FileName;
            return IntegrityStatus.Absent;
        }
        var record = JsonSerializer.Deserialize<IntegrityRecord>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
        if (record == null || string.IsNullOrEmpty(record.Canonical) || !VerifyRecord(record))
        {
            detail = Messages.IntegrityErrorPrefix() + FileName;
            return IntegrityStatus.Modified;
        }
        string[] lines = record.Canonical.Replace("\r", "").Split('\n');
        if (lines.Length < 2 || lines[0] != CanonicalFirstLine || lines[1] != CanonicalVersion)
        {
            detail = Messages.IntegrityErrorPrefix() + FileName;
            return IntegrityStatus.Modified;
        }
        for (int i = 2; i < lines.Length; i++)
        {
            int space = lines[i].IndexOf(' ');
            if (space <= 0) continue;
            string file = Path.Combine(contentRoot, lines[i].Substring(space + 1));
            if (!File.Exists(file) || !string.Equals(App.EmbeddedResources.ComputeFileSha256(file), lines[i].Substring(0, space), StringComparison.OrdinalIgnoreCase))
            {
                detail = Messages.IntegrityErrorPrefix() + lines[i].Substring(space + 1);
                return IntegrityStatus.Modified;
            }
        }
        return IntegrityStatus.Verified;
    }
}
}
