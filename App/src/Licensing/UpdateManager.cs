using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App;
using LayoutAudit;
using Messages = Resources.Messages;

namespace Licensing;

/// <summary>
/// Self-update: fetches the signed update manifest from the server base, downloads the package
/// (or the delta against this version), keeps it as a pending update, and installs it over the
/// app folder at the next start after checking its signature and hash. Existing files that the
/// package replaces are kept in a backup folder until the next start.
/// </summary>
internal static class UpdateManager
{
    /// <summary>What PlanDownload chose: the full package or the delta from this version.</summary>
    public sealed class DownloadPlan
    {
        public bool IsDelta { get; internal set; }
        public string Url { get; internal set; }
        public string Sha256 { get; internal set; }
        public long Size { get; internal set; }
    }

    /// <summary>A downloaded package waiting to be installed: its signed manifest, the file and the hash it must have.</summary>
    public sealed class PendingUpdate
    {
        public string ManifestJson { get; set; }
        public string ZipPath { get; set; }
        public string Version { get; set; }
        /// <summary>Hash of ZipPath; the manifest's package hash when not given.</summary>
        public string Sha256 { get; set; }
    }

    /// <summary>When set, the pending-update record is kept in this file instead.</summary>
    public static string PendingPathOverride { get; set; }

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    // ---------------- channels ----------------

    /// <summary>The two channels by name, any letter case and spaces; anything else is no channel (null).</summary>
    public static string NormalizeChannel(string channel)
    {
        string c = (channel ?? "").Trim();
        if (string.Equals(c, Messages.wV(), StringComparison.OrdinalIgnoreCase)) return Messages.wV();
        if (string.Equals(c, Messages.wu(), StringComparison.OrdinalIgnoreCase)) return Messages.wu();
        return null;
    }

    /// <summary>The first of the given values that names a channel; the default channel when none does.</summary>
    public static string ResolveRoot(string first, string second, string third) =>
        NormalizeChannel(first) ?? NormalizeChannel(second) ?? NormalizeChannel(third) ?? Messages.wu();

    public static string GetConfiguredRoot() => ResolveRoot(Environment.GetEnvironmentVariable(Messages.Bha()), null, null);

    public static string GetChannelSuffix(string channel) => NormalizeChannel(channel) == Messages.wV() ? Messages.BhE() : Messages.Bhe();

    // ---------------- files ----------------

    public static string GetUpdateRoot() => BridgeEnvironment.CombinePaths(BridgeEnvironment.GetDataDir(), Messages.UpdateDirName());

    /// <summary>The pending-update record.</summary>
    public static string GetManifestPath() =>
        !string.IsNullOrEmpty(PendingPathOverride) ? PendingPathOverride : Path.Combine(GetUpdateRoot(), Messages.BHc());

    private static string GetDownloadDir()
    {
        string fromEnv = Environment.GetEnvironmentVariable(Messages.aXs());
        return string.IsNullOrWhiteSpace(fromEnv) ? GetUpdateRoot() : fromEnv;
    }

    private static string StoredVersionPath() => Path.Combine(GetUpdateRoot(), Messages.UpdateOfferedVersionFileName());

    /// <summary>The last version offered to the user, or null.</summary>
    public static string GetStoredVersion()
    {
        try { return File.Exists(StoredVersionPath()) ? File.ReadAllText(StoredVersionPath()).Trim() : null; }
        catch { return null; }
    }

    public static void SetStoredVersion(string version)
    {
        try
        {
            Directory.CreateDirectory(GetUpdateRoot());
            File.WriteAllText(StoredVersionPath(), version ?? "");
        }
        catch { }
    }

    /// <summary>Newer than the running version and, when a version was already offered, newer than that one too.</summary>
    public static bool IsNewerVersion(string candidate, string current, string stored) =>
        UpdateManifest.IsNewerVersion(candidate, current) && (string.IsNullOrWhiteSpace(stored) || UpdateManifest.IsNewerVersion(candidate, stored));

    public static void SavePendingUpdate(PendingUpdate pending)
    {
        string path = GetManifestPath();
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(pending), new UTF8Encoding(false));
    }

    /// <summary>The pending update, or null when there is none or its record cannot be read.</summary>
    public static PendingUpdate LoadPendingUpdate()
    {
        try
        {
            string path = GetManifestPath();
            if (!File.Exists(path)) return null;
            PendingUpdate p = JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(path, Encoding.UTF8));
            return p == null || string.IsNullOrEmpty(p.ManifestJson) || string.IsNullOrEmpty(p.ZipPath) ? null : p;
        }
        catch { return null; }
    }

    public static void ClearPendingUpdate()
    {
        try { if (File.Exists(GetManifestPath())) File.Delete(GetManifestPath()); }
        catch { }
    }

    // ---------------- fetch and download ----------------

    /// <summary>
    /// Fetches and checks the channel's signed manifest. The app's default base follows the
    /// licence server base (and its override). Returns null with the reason in error.
    /// </summary>
    public static UpdateManifest FetchManifest(string baseUrl, ECDsa key, out string raw, out string error)
    {
        raw = null;
        error = null;
        try
        {
            string root = (baseUrl == Messages.ve() ? LicenseConfig.GetServerBase() : baseUrl ?? "").TrimEnd('/');
            string url = root + "/" + Messages.UpdateManifestPath() + GetChannelSuffix(GetConfiguredRoot());
            using (HttpResponseMessage response = Http.GetAsync(url).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode) { error = Messages.UpdateFetchFailed() + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture); return null; }
                raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            return CheckManifest(raw, key, out error);
        }
        catch (Exception ex)
        {
            error = Messages.UpdateFetchFailed() + ex.Message;
            return null;
        }
    }

    private static UpdateManifest CheckManifest(string json, ECDsa key, out string error)
    {
        error = null;
        UpdateManifest manifest = UpdateManifest.Parse(json);
        if (manifest == null) { error = Messages.UpdateManifestInvalid(); return null; }
        if (!manifest.VerifySignature(key)) { error = Messages.UpdateSignatureInvalid(); return null; }
        return manifest;
    }

    /// <summary>The delta when the manifest offers one from the running version, else the full package.</summary>
    public static DownloadPlan PlanDownload(UpdateManifest manifest)
    {
        bool delta = !string.IsNullOrEmpty(manifest.DeltaUrl) && manifest.DeltaSize > 0
            && string.Equals(manifest.DeltaBaseVersion, Messages.KX(), StringComparison.Ordinal);
        return delta
            ? new DownloadPlan { IsDelta = true, Url = manifest.DeltaUrl, Sha256 = manifest.DeltaSha256, Size = manifest.DeltaSize }
            : new DownloadPlan { IsDelta = false, Url = manifest.Url, Sha256 = manifest.Sha256, Size = manifest.Size };
    }

    public static void DownloadPackage(Stream source, UpdateManifest manifest, string manifestJson, out string error) =>
        DownloadPackageWithProgress(source, manifest, manifestJson, null, out error);

    public static void DownloadPackageWithProgress(Stream source, UpdateManifest manifest, string manifestJson, Action<long, long> progress, out string error) =>
        StorePackage(source, manifest, manifest.Url, manifest.Sha256, manifest.Size, manifestJson, progress, out error);

    /// <summary>
    /// Copies the package bytes to the download folder and records them as the pending update
    /// when their hash is the expected one; a mismatch keeps nothing.
    /// </summary>
    public static void StorePackage(Stream source, UpdateManifest manifest, string url, string sha256, long size, string manifestJson, Action<long, long> progress, out string error)
    {
        error = null;
        string dir = GetDownloadDir();
        string final = Path.Combine(dir, manifest.Version + Messages.UpdatePackageSuffix());
        string part = final + Messages.lo();
        try
        {
            Directory.CreateDirectory(dir);
            long done = 0;
            progress?.Invoke(0, size);
            using (FileStream target = File.Create(part))
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, n);
                    done += n;
                    progress?.Invoke(done, size);
                }
            }
            if (!string.Equals(EmbeddedResources.ComputeFileSha256(part), sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                error = Messages.UpdateHashMismatch() + url;
                return;
            }
            if (File.Exists(final)) File.Delete(final);
            File.Move(part, final);
            SavePendingUpdate(new PendingUpdate { ManifestJson = manifestJson, ZipPath = final, Version = manifest.Version, Sha256 = sha256.ToLowerInvariant() });
        }
        catch (Exception ex)
        {
            try { if (File.Exists(part)) File.Delete(part); } catch { }
            error = ex.Message;
        }
    }

    /// <summary>
    /// Checks for and downloads an update: from a manifest file when source is one, otherwise
    /// from the server base. Returns null with a summary when a package is pending, else the error.
    /// </summary>
    public static string RunUpdate(string source, ECDsa key, Action<long, long> progress, out string summary)
    {
        summary = null;
        try
        {
            string json;
            string error;
            UpdateManifest manifest = File.Exists(source)
                ? CheckManifest(json = File.ReadAllText(source, Encoding.UTF8), key, out error)
                : FetchManifest(source, key, out json, out error);
            if (manifest == null) return error;
            if (!UpdateManifest.IsNewerVersion(manifest.Version, Messages.KX())) { summary = Messages.UpdateUpToDate() + Messages.KX(); return null; }
            DownloadPlan plan = PlanDownload(manifest);
            using (Stream body = Http.GetStreamAsync(plan.Url).GetAwaiter().GetResult())
                StorePackage(body, manifest, plan.Url, plan.Sha256, plan.Size, json, progress, out error);
            if (error != null) return error;
            summary = Messages.UpdateDownloaded() + manifest.Version;
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public static string FormatByteProgress(long done, long total) =>
        BridgeEnvironment.FormatSize(done) + (total > 0 ? Messages.an() + BridgeEnvironment.FormatSize(total) : "");

    public static string FormatProgress(string version, long got, long total) =>
        Messages.vE() + version + Messages.IA()
        + (total > 0 ? (got * 100 / total).ToString(CultureInfo.InvariantCulture) + "%" + Messages.IA() : Messages.UpdateSizeUnknown())
        + FormatByteProgress(got, total);

    // ---------------- install ----------------

    /// <summary>A relative path inside the install folder: no root, drive, parent step or empty part.</summary>
    public static bool IsSafeEntryPath(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry)) return false;
        if (entry.StartsWith("/", StringComparison.Ordinal) || entry.StartsWith("\\", StringComparison.Ordinal) || entry.IndexOf(':') >= 0) return false;
        foreach (string part in entry.TrimEnd('/').Split('/', '\\'))
            if (part.Length == 0 || part == "..") return false;
        return true;
    }

    private static string BackupDir(string installDir) => Path.Combine(installDir, Messages.BHG());

    /// <summary>
    /// Installs the pending package over installDir after checking the manifest signature, the
    /// package hash and every entry path. Returns the installed version, or null with the reason.
    /// </summary>
    public static string InstallPendingUpdate(string installDir, ECDsa key, out string error)
    {
        error = null;
        PendingUpdate pending = LoadPendingUpdate();
        if (pending == null) return null;
        try
        {
            UpdateManifest manifest = CheckManifest(pending.ManifestJson, key, out error);
            if (manifest == null) return null;
            string expected = string.IsNullOrEmpty(pending.Sha256) ? manifest.Sha256 : pending.Sha256;
            if (!File.Exists(pending.ZipPath) || !string.Equals(EmbeddedResources.ComputeFileSha256(pending.ZipPath), expected, StringComparison.OrdinalIgnoreCase))
            {
                error = Messages.UpdateHashMismatch() + pending.ZipPath;
                return null;
            }
            using (ZipArchive zip = ZipFile.OpenRead(pending.ZipPath))
            {
                ZipArchiveEntry unsafeEntry = zip.Entries.FirstOrDefault(e => !IsSafeEntryPath(e.FullName));
                if (unsafeEntry != null) { error = Messages.UpdateUnsafeEntry() + unsafeEntry.FullName; return null; }
                string backup = BackupDir(installDir);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    string target = Path.Combine(installDir, entry.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (File.Exists(target))
                    {
                        string saved = Path.Combine(backup, entry.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(saved));
                        File.Copy(target, saved, true);
                    }
                    entry.ExtractToFile(target, true);
                }
                Directory.CreateDirectory(backup);
            }
            ClearPendingUpdate();
            return manifest.Version;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>Removes the backup of the previous update from installDir; returns how many files and folders went.</summary>
    public static int PurgeDirectory(string installDir)
    {
        string backup = BackupDir(installDir);
        if (!Directory.Exists(backup)) return 0;
        int count = Directory.GetFileSystemEntries(backup, "*", SearchOption.AllDirectories).Length + 1;
        Directory.Delete(backup, true);
        return count;
    }

    /// <summary>At start: installs a pending update, or else clears the previous update's backup.</summary>
    public static string ApplyUpdate(string installDir, ECDsa key, out string error)
    {
        error = null;
        if (LoadPendingUpdate() != null) return InstallPendingUpdate(installDir, key, out error);
        try { PurgeDirectory(installDir); }
        catch (Exception ex) { error = ex.Message; }
        return null;
    }
}
