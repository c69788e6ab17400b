/*
 * Builds a diagnostic zip from logs, cache and extra-folder files, per-session settings and
 * journals, license details and user notes. CollectAll asks CollectBundleEntries for a list of
 * ExportRequest entries, which holds only inline text or file paths, and puts a header entry in
 * front of it. WriteBundleZip then passes each entry through ReadEntryContent, which reads and
 * decodes the file, can keep only bridge lines, redacts secrets and truncates, and writes the
 * result as a UTF-8 zip entry. SaveBundleAs adds a save dialog and an error message around this.
 * Missing paths are skipped, and unreadable files become placeholder text, so neither aborts the
 * bundle.
 */
namespace LayoutAudit;

using App;
using Licensing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class DiagnosticBundle
{
    /// <summary>
    /// Per-entry cap on the UTF-8 size of the written text: 2 * 1024 * 1024 bytes.
    /// </summary>
    public const int MaxPerFileBytes = 2097152;
    public const string EaLogTag = "[AtasBridge]";

    /// <summary>
    /// Exact file names left out of the cache and extra folders. IsExcludedFileName compares them
    /// after trimming and lowercasing, so entries must be lowercase to match.
    /// </summary>
    internal static readonly string[] NeverInclude = new string[] { Resources.Messages.kl(), Resources.Messages.ma(), Resources.Messages.mB() };

    /// <summary>
    /// Trims and lowercases the name, then excludes it if it starts with one fixed prefix, contains
    /// one fixed substring or equals a NeverInclude entry. A null or blank name returns false
    /// before any of these checks run.
    /// </summary>
    internal static bool IsExcludedFileName(string fileName)
    {
        string name = (fileName ?? Resources.Messages.c()).Trim().ToLowerInvariant();
        if (name.Length == 0)
        {
            return false;
        }

        if (name.StartsWith(Resources.Messages.lW(), StringComparison.Ordinal))
        {
            return true;
        }

        if (name.Contains(Resources.Messages.lw()))
        {
            return true;
        }

        foreach (string excluded in NeverInclude)
        {
            if (name == excluded)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null is treated as empty. A value of four characters or fewer is replaced by the mask alone.
    /// Longer values keep their last four characters after the mask, so "abcdef12" becomes mask +
    /// "ef12".
    /// </summary>
    public static string MaskLastFour(string value)
    {
        string trimmed = (value ?? Resources.Messages.c()).Trim();
        if (trimmed.Length <= 4)
        {
            return Resources.Messages.lX();
        }

        return Resources.Messages.lX() + trimmed.Substring(trimmed.Length - 4);
    }

    /// <summary>
    /// Only a key of exactly four dash-separated groups of four characters is partly shown; any
    /// other shape gives a fixed replacement. For "ABCD-EFGH-IJKL-MNOP" the result is "AB" + fixed
    /// middle + "OP".
    /// </summary>
    public static string MaskLicenseKey(string key)
    {
        string[] groups = (key ?? Resources.Messages.c()).Trim().Split('-', StringSplitOptions.None);
        if (groups.Length != 4)
        {
            return Resources.Messages.lx();
        }

        foreach (string group in groups)
        {
            if (group.Length != 4)
            {
                return Resources.Messages.lx();
            }
        }

        return groups[0].Substring(0, 2) + Resources.Messages.lY() + groups[3].Substring(2);
    }

    /// <summary>
    /// Runs three regex passes in order: mask one captured value, mask license-key-shaped text,
    /// then replace a third pattern with fixed text. Null or empty input returns without any pass.
    /// </summary>
    public static string RedactSecrets(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? Resources.Messages.c();
        }

        // Groups 1–3 and 5 are copied verbatim so the surrounding label and delimiters survive.
        // Only group 4 goes through MaskLastFour.
        string redacted = Regex.Replace(text, Resources.Messages.ly(), (Match match) =>
            match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value + MaskLastFour(match.Groups[4].Value) + match.Groups[5].Value);
        redacted = Regex.Replace(redacted, Resources.Messages.lZ(), (Match match) => MaskLicenseKey(match.Value));
        return Regex.Replace(redacted, Resources.Messages.lz(), Resources.Messages.MA());
    }

    /// <summary>
    /// Splits on two separators, keeps only lines containing the marker, trims their trailing
    /// whitespace and rejoins them with AppendLine. Null or empty input gives the empty fallback.
    /// </summary>
    public static string KeepBridgeLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Resources.Messages.c();
        }

        StringBuilder kept = new StringBuilder();
        foreach (string line in text.Split(new string[] { Resources.Messages.bn(), Resources.Messages.aJ() }, StringSplitOptions.None))
        {
            if (line.IndexOf(Resources.Messages.Ma(), StringComparison.Ordinal) >= 0)
            {
                kept.AppendLine(line.TrimEnd());
            }
        }

        return kept.ToString();
    }

    /// <summary>
    /// Produces the text of the first zip entry: creation time in invariant culture, channel, entry
    /// count and fixed explanatory lines. CollectAll passes a count that already includes this
    /// header.
    /// </summary>
    public static string BuildHeader(DateTime createdAt, string channel, int entryCount)
    {
        StringBuilder header = new StringBuilder();
        header.AppendLine(Resources.Messages.MB());
        header.AppendLine(Resources.Messages.Mb() + createdAt.ToString(Resources.Messages.lp(), CultureInfo.InvariantCulture));
        header.AppendLine(Resources.Messages.MC() + channel);
        header.AppendLine(Resources.Messages.Mc() + entryCount.ToString(CultureInfo.InvariantCulture));
        header.AppendLine();
        header.AppendLine(Resources.Messages.MD());
        header.AppendLine(Resources.Messages.Md());
        header.AppendLine(Resources.Messages.ME());
        header.AppendLine(Resources.Messages.Me());
        header.AppendLine(Resources.Messages.MF());
        header.AppendLine(Resources.Messages.Mf());
        header.AppendLine();
        header.AppendLine(Resources.Messages.MG());
        header.AppendLine(Resources.Messages.Mg());
        header.AppendLine(Resources.Messages.MH());
        return header.ToString();
    }

    /// <summary>
    /// Gathers entries in this order: system info, notes, one file from the app base directory,
    /// three log files, top-level cache files, top-level extra files, then each session's settings
    /// file and journal for the day. No file content is read here.
    /// </summary>
    public static List<ExportRequest> CollectBundleEntries(DateTime day, string cacheDir, string extraDir, string logDir, IEnumerable<string> sessionFolders, string systemInfo, string notes)
    {
        List<ExportRequest> items = new List<ExportRequest>();

        // Null or empty text adds no entry, so blank notes leave no notes file.
        void AddText(string entry, string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            items.Add(new ExportRequest { Entry = entry, Content = content });
        }

        // Only checks that the file exists. Content is read later in ReadEntryContent, so a file
        // deleted in between yields a placeholder. Any exception skips the file, and every file
        // entry is marked for redaction.
        void AddFile(string entry, string path, bool onlyBridgeLines)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            items.Add(new ExportRequest { Entry = entry, SourcePath = path, Redact = true, OnlyBridgeLines = onlyBridgeLines });
        }

        // One stamp names both the day's log file and each session journal.
        string dayStamp = day.ToString(Resources.Messages.Ml(), CultureInfo.InvariantCulture);

        AddText(Resources.Messages.Mh(), systemInfo);
        AddText(Resources.Messages.MI(), notes);
        try
        {
            string localFile = Path.Combine(AppContext.BaseDirectory, Resources.Messages.Mi());
            if (File.Exists(localFile))
            {
                AddFile(Resources.Messages.Mi(), localFile, false);
            }
        }
        catch
        {
        }

        AddFile(Resources.Messages.MJ(), CombineIfAny(logDir, Resources.Messages.Mj()), false);
        AddFile(Resources.Messages.MK(), CombineIfAny(logDir, Resources.Messages.Mk()), false);
        // Uses Path.Combine with a fallback for a null logDir instead of CombineIfAny, so this
        // entry is still attempted when no log folder is given.
        AddFile(Resources.Messages.ML() + dayStamp + Resources.Messages.MM(), Path.Combine(logDir ?? Resources.Messages.c(), Resources.Messages.Mm() + dayStamp + Resources.Messages.MM()), false);

        // Entry names are a folder prefix plus the bare file name. Excluded names are dropped
        // before AddFile.
        if (!string.IsNullOrEmpty(cacheDir) && Directory.Exists(cacheDir))
        {
            foreach (string file in ListFiles(cacheDir))
            {
                if (!IsExcludedFileName(Path.GetFileName(file)))
                {
                    AddFile(Resources.Messages.MN() + Path.GetFileName(file), file, false);
                }
            }
        }

        if (!string.IsNullOrEmpty(extraDir) && Directory.Exists(extraDir))
        {
            foreach (string file in ListFiles(extraDir))
            {
                if (!IsExcludedFileName(Path.GetFileName(file)))
                {
                    AddFile(Resources.Messages.Mn() + Path.GetFileName(file), file, false);
                }
            }
        }

        // Sessions are numbered from 1 in enumeration order, so the third folder gets label suffix
        // "3" instead of its folder name.
        int sessionNumber = 0;
        foreach (string sessionFolder in sessionFolders ?? Enumerable.Empty<string>())
        {
            sessionNumber++;
            string sessionLabel = Resources.Messages.MO() + sessionNumber.ToString(CultureInfo.InvariantCulture);
            // Any exception here skips only the rest of this session; later sessions are still
            // collected.
            try
            {
                // Tries the first subfolder and falls back to the alternate one. If neither
                // exists, AddFile drops the entry.
                string settingsPath = Path.Combine(sessionFolder, Resources.Messages.ie(), Resources.Messages.iF(), Resources.Messages.iE());
                if (!File.Exists(settingsPath))
                {
                    settingsPath = Path.Combine(sessionFolder, Resources.Messages.@if(), Resources.Messages.iF(), Resources.Messages.iE());
                }

                AddFile(Resources.Messages.Mo() + sessionLabel + Resources.Messages.MP(), settingsPath, false);

                // Journal for the requested day, found with the same fallback. It is added with
                // onlyBridgeLines set, so only marker lines are kept.
                string journalPath = Path.Combine(sessionFolder, Resources.Messages.ie(), Resources.Messages.Mp(), dayStamp + Resources.Messages.MQ());
                if (!File.Exists(journalPath))
                {
                    journalPath = Path.Combine(sessionFolder, Resources.Messages.@if(), Resources.Messages.Mp(), dayStamp + Resources.Messages.MQ());
                }

                AddFile(Resources.Messages.Mq() + sessionLabel + Resources.Messages.an() + Path.GetFileName(journalPath), journalPath, true);
            }
            catch
            {
            }
        }

        return items;
    }

    /// <summary>
    /// Returns null without a folder so AddFile skips the entry.
    /// </summary>
    private static string CombineIfAny(string folder, string fileName)
    {
        if (!string.IsNullOrEmpty(folder))
        {
            return Path.Combine(folder, fileName);
        }

        return null;
    }

    /// <summary>
    /// Lists top-level files only. Any error, such as access denied, gives an empty list.
    /// </summary>
    private static List<string> ListFiles(string folder)
    {
        try
        {
            return Directory.GetFiles(folder).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Over the cap, keeps the tail and prefixes a marker. The character count is scaled by the
    /// byte ratio: 3,000,000 characters taking 4,500,000 bytes keep 3,000,000 × 2,097,152 /
    /// 4,500,000 = 1,398,101 characters. This assumes even byte widths, so the cut is an estimate,
    /// not an exact byte cut.
    /// </summary>
    public static string TruncateToLimit(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Resources.Messages.c();
        }

        int byteCount = Encoding.UTF8.GetByteCount(text);
        if (byteCount <= MaxPerFileBytes)
        {
            return text;
        }

        // Uses long because text.Length × 2,097,152 overflows int once the length passes 1,023.
        long estimatedChars = text.Length * (long)MaxPerFileBytes / byteCount;
        // Clamped to at least 1 and at most the whole text.
        int keepChars = (int)Math.Max(1L, Math.Min(estimatedChars, (long)text.Length));
        return Resources.Messages.MR() + text.Substring(text.Length - keepChars);
    }

    /// <summary>
    /// Inline Content is returned as it is, with no redaction or truncation. File entries are read,
    /// decoded, filtered to bridge lines, redacted and truncated in that order. Truncation comes
    /// last, so the cap applies to the final text.
    /// </summary>
    public static string ReadEntryContent(ExportRequest request)
    {
        if (request == null)
        {
            return Resources.Messages.c();
        }

        if (!string.IsNullOrEmpty(request.Content))
        {
            return request.Content;
        }

        if (string.IsNullOrEmpty(request.SourcePath))
        {
            return Resources.Messages.c();
        }

        string text;
        try
        {
            byte[] data;
            // FileShare.ReadWrite lets a log that another writer holds open still be read.
            using (FileStream stream = new FileStream(request.SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The buffer is sized from the length at open. A file that shrinks during the read
                // is cut down to the bytes actually filled.
                data = new byte[stream.Length];
                int filled = 0;
                while (filled < data.Length)
                {
                    int read = stream.Read(data, filled, data.Length - filled);
                    if (read <= 0)
                    {
                        break;
                    }

                    filled += read;
                }

                if (filled < data.Length)
                {
                    Array.Resize(ref data, filled);
                }
            }

            // FF FE is the UTF-16 little-endian byte order mark and EF BB BF is the UTF-8 one; the
            // mark is stripped before decoding. Anything else is decoded as UTF-8.
            bool utf16Bom = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE;
            bool utf8Bom = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF;
            if (utf16Bom)
            {
                text = Encoding.Unicode.GetString(data, 2, data.Length - 2);
            }
            else if (utf8Bom)
            {
                text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
            }
            else
            {
                text = Encoding.UTF8.GetString(data);
            }
        }
        catch
        {
            // Any open, read or decode failure returns fixed placeholder text instead of throwing.
            return Resources.Messages.Mr();
        }

        if (request.OnlyBridgeLines)
        {
            text = KeepBridgeLines(text);
        }

        if (request.Redact)
        {
            text = RedactSecrets(text);
        }

        return TruncateToLimit(text);
    }

    /// <summary>
    /// Writes license lines: the card key as returned, or fixed text when it is empty, and the host
    /// identity through MaskLicenseKey. Any exception records only the exception type name.
    /// </summary>
    public static string BuildSystemInfo()
    {
        StringBuilder info = new StringBuilder();
        try
        {
            LicenseManager license = LicenseManager.Instance();
            info.AppendLine(Resources.Messages.MS() + license.j());
            info.AppendLine(Resources.Messages.Ms() + (string.IsNullOrEmpty(license.GetCardKey()) ? Resources.Messages.MT() : license.GetCardKey()));
            info.AppendLine(Resources.Messages.Mt() + MaskLicenseKey(license.GetHostIdentity()));
        }
        catch (Exception ex)
        {
            info.AppendLine(Resources.Messages.MU() + ex.GetType().Name + Resources.Messages.bl());
        }

        return info.ToString();
    }

    /// <summary>
    /// Keeps subfolders of a fixed path under the data root whose names are exactly 32 characters
    /// long and that contain one of the two subfolders CollectBundleEntries probes. An exception
    /// returns whatever was found so far.
    /// </summary>
    public static List<string> FindSessionFolders()
    {
        List<string> folders = new List<string>();
        try
        {
            string root = Path.Combine(BridgeEnvironment.GetDataRoot(), Resources.Messages.Mu(), Resources.Messages.MV());
            if (!Directory.Exists(root))
            {
                return folders;
            }

            foreach (string folder in Directory.GetDirectories(root))
            {
                if (Path.GetFileName(folder).Length == 32)
                {
                    if (Directory.Exists(Path.Combine(folder, Resources.Messages.ie())) || Directory.Exists(Path.Combine(folder, Resources.Messages.@if())))
                    {
                        folders.Add(folder);
                    }
                }
            }
        }
        catch
        {
        }

        return folders;
    }

    /// <summary>
    /// Returns null on cancel. On a write failure it logs the exception, shows an error box and
    /// returns null. On success it returns the chosen path.
    /// </summary>
    public static string SaveBundleAs(IWin32Window owner, string notes)
    {
        DateTime now = DateTime.Now;
        string targetPath;
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            dialog.Title = Resources.Messages.Mv();
            dialog.Filter = Resources.Messages.MW();
            dialog.FileName = Resources.Messages.Mw() + now.ToString(Resources.Messages.MX(), CultureInfo.InvariantCulture) + Resources.Messages.Mx();
            if (dialog.ShowDialog(owner) != DialogResult.OK)
            {
                return null;
            }

            targetPath = dialog.FileName;
        }

        try
        {
            return WriteBundleZip(targetPath, notes);
        }
        catch (Exception ex)
        {
            AppLogger.LogException(Resources.Messages.MY(), ex);
            MessageBox.Show(owner, Resources.Messages.My() + ex.Message, Resources.Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    /// <summary>
    /// Entries are collected before any existing target is deleted. The delete is needed because
    /// ZipFile.Open in Create mode throws if the file already exists.
    /// </summary>
    public static string WriteBundleZip(string path, string notes)
    {
        List<ExportRequest> entries = CollectAll(DateTime.Now, notes);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (ExportRequest entry in entries)
            {
                string content = ReadEntryContent(entry);
                // Entries with empty content are not written, yet the log line below still counts
                // them.
                if (string.IsNullOrEmpty(content))
                {
                    continue;
                }

                // Writes UTF-8 without a byte order mark. Disposing the writer closes this entry's
                // stream before the next CreateEntry, since a zip being created can have only one
                // open entry stream.
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entry.Entry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                {
                    writer.Write(content);
                }
            }
        }

        AppLogger.LogWarning(Resources.Messages.MZ() + path + Resources.Messages.If() + entries.Count.ToString() + Resources.Messages.Mz());
        return path;
    }

    public static List<ExportRequest> CollectAll(DateTime now, string notes)
    {
        List<ExportRequest> entries = CollectBundleEntries(
            now,
            BridgeEnvironment.GetCacheDir(),
            Path.Combine(BridgeEnvironment.GetDataRoot(), Resources.Messages.IE()),
            BridgeEnvironment.ResolveLogDir(),
            FindSessionFolders(),
            BuildSystemInfo(),
            notes);
        // The header goes in at index 0 after collection so the count is known, and +1 counts the
        // header itself: 12 collected entries give a header count of 13.
        entries.Insert(0, new ExportRequest { Entry = Resources.Messages.mA(), Content = BuildHeader(now, BridgeEnvironment.GetChannelBadge(), entries.Count + 1) });
        return entries;
    }
}
