/*
 * Keeps plug-in artifacts current, gates that work behind a small flag file, manages the per-user
 * Windows startup entry and detects whether the program runs as a portable copy.
 * ArtifactSync.IsEnabled and WriteEnabledFlag share one config file under the bridge data root.
 * RefreshArtifacts walks install targets, hands status checks, reading and atomic writing to
 * ArtifactInstaller, and tallies outcomes into a RefreshReport that DescribeReport and
 * DescribeSummary turn into text. StartupRegistry writes a quoted executable path to the HKCU Run
 * key and confirms each change by reading it back. PortableMode probes once for payload folders
 * beside the executable and caches the answer for its folder and install-info helpers.
 */
using System.Reflection;
using App;

namespace LayoutAudit
{
    /// <summary>
    /// Tally filled by RefreshArtifacts, where each checked artifact lands in one of the four
    /// counters or in Failures. Skipped user-owned or destination-less artifacts appear nowhere.
    /// </summary>
    public sealed class RefreshReport
    {
        public int Refreshed;
        public int UpToDate;
        public int NotOurs;
        public int NotInstalled;
        /// <summary>
        /// True once at least one artifact was rewritten; DescribeSummary picks its wording from
        /// this.
        /// </summary>
        public bool AnyRefreshed
        {
            get { return Refreshed > 0; }
        }
        /// <summary>
        /// One entry per failed artifact: its destination, the If() separator, the reason and the
        /// bl() suffix.
        /// </summary>
        public readonly List<string> Failures = new List<string>();
        /// <summary>
        /// Entries read as the target's display name (or IG() when it has none), then IA(), then
        /// the artifact's file name.
        /// </summary>
        public readonly List<string> RefreshedFiles = new List<string>();
    }

    public static class ArtifactSync
    {
        /// <summary>
        /// The bridge data root joined with the segments IE() and Ie(), recomputed on every access.
        /// </summary>
        public static string GetConfigPath
        {
            get
            {
                return Path.Combine(BridgeEnvironment.GetDataRoot(), Resources.Messages.IE(), Resources.Messages.Ie());
            }
        }

        /// <summary>
        /// Defaults to enabled: a missing file, blank content or any read error all return true, so
        /// only an explicit off value stored in the file turns it off.
        /// </summary>
        public static bool IsEnabled()
        {
            try
            {
                if (!File.Exists(GetConfigPath))
                {
                    return true;
                }
                var text = (File.ReadAllText(GetConfigPath) ?? Resources.Messages.c()).Trim();
                if (text.Length == 0)
                {
                    return true;
                }
                // Off when the trimmed text equals aO() exactly (the value WriteEnabledFlag stores
                // for false) or matches i() or IF() ignoring case. Any other text, including
                // unrecognised values, counts as on.
                return text != Resources.Messages.aO()
                    && !string.Equals(text, Resources.Messages.i(), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(text, Resources.Messages.IF(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Stores EX() for true and aO() for false, creating the parent folder first. Errors are
        /// swallowed, so after a failed write IsEnabled still reads the previous file or falls back
        /// to true.
        /// </summary>
        public static void WriteEnabledFlag(bool a)
        {
            try
            {
                var directory = Path.GetDirectoryName(GetConfigPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(GetConfigPath, a ? Resources.Messages.EX() : Resources.Messages.aO());
            }
            catch { }
        }

        // Rewrite the plug-ins that are already installed, and only those.
        public static RefreshReport RefreshArtifacts(List<InstallTarget> objects)
        {
            // Each artifact goes through a fixed order of checks: on disk, version marker,
            // UpToDate status, Outdated status. The first check that settles the case counts it
            // and moves on. A null list returns an empty report.
            var result = new RefreshReport();
            if (objects == null)
            {
                return result;
            }
            foreach (var item in objects)
            {
                if (item == null || item.Artifacts == null)
                {
                    continue;
                }
                foreach (var artifact in item.Artifacts)
                {
                    // User-owned or destination-less artifacts are skipped without touching any
                    // tally.
                    if (artifact == null || artifact.UserOwned || string.IsNullOrEmpty(artifact.Destination))
                    {
                        continue;
                    }
                    if (!File.Exists(artifact.Destination))
                    {
                        // Never install during a refresh.
                        result.NotInstalled++;
                        continue;
                    }
                    // A present file without a readable version marker is treated as not managed
                    // here, left untouched and counted as NotOurs.
                    if (string.IsNullOrEmpty(ArtifactInstaller.ReadVersionMarker(artifact.Destination)))
                    {
                        result.NotOurs++;
                        continue;
                    }
                    var existing = ArtifactInstaller.GetArtifactStatus(artifact);
                    if (existing.State == InstallState.UpToDate)
                    {
                        result.UpToDate++;
                        continue;
                    }
                    // Any state other than UpToDate or Outdated becomes a failure carrying the
                    // status note. Only Outdated files reach the rewrite below.
                    if (existing.State != InstallState.Outdated)
                    {
                        result.Failures.Add(artifact.Destination + Resources.Messages.If() + existing.Note + Resources.Messages.bl());
                        continue;
                    }
                    byte[] bytes;
                    string error;
                    if (!ArtifactInstaller.TryReadArtifact(artifact, out bytes, out error))
                    {
                        result.Failures.Add(artifact.Destination + Resources.Messages.If() + error + Resources.Messages.bl());
                        continue;
                    }
                    try
                    {
                        // File first, marker second. If the file write throws, the old marker
                        // stays. If the marker write throws, the new file is already in place but
                        // the artifact is still reported under Failures.
                        ArtifactInstaller.WriteFileAtomically(artifact.Destination, bytes);
                        ArtifactInstaller.WriteVersionMarker(artifact.Destination);
                        result.Refreshed++;
                        result.RefreshedFiles.Add((item.DisplayName ?? Resources.Messages.IG()) + Resources.Messages.IA() + artifact.FileName);
                    }
                    catch (Exception e)
                    {
                        result.Failures.Add(artifact.Destination + Resources.Messages.If() + e.Message + Resources.Messages.bl());
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the four counters in fixed order, then the refreshed file list and the failure
        /// count with every failure, each section only when non-empty. A null report yields Ig().
        /// </summary>
        public static string DescribeReport(RefreshReport result)
        {
            if (result == null)
            {
                return Resources.Messages.Ig();
            }
            var text = Resources.Messages.IH() + result.Refreshed.ToString() + Resources.Messages.Ih() + result.UpToDate.ToString() + Resources.Messages.II() + result.NotInstalled.ToString() + Resources.Messages.Ii() + result.NotOurs.ToString();
            if (result.RefreshedFiles.Count > 0)
            {
                text += Resources.Messages.IJ() + string.Join(Resources.Messages.Ij(), result.RefreshedFiles.ToArray());
            }
            if (result.Failures.Count > 0)
            {
                text += Resources.Messages.IK() + result.Failures.Count.ToString() + Resources.Messages.Ik() + string.Join(Resources.Messages.IL(), result.Failures.ToArray()) + Resources.Messages.bl();
            }
            return text;
        }

        /// <summary>
        /// Returns c() when nothing was refreshed and nothing failed, the same value as for a null
        /// report. Example: 2 refreshed and 1 failure gives Il() + "2" + IM() + Im() + "1" + IN().
        /// </summary>
        public static string DescribeSummary(RefreshReport result)
        {
            if (result == null)
            {
                return Resources.Messages.c();
            }
            if (result.AnyRefreshed)
            {
                var answer = Resources.Messages.Il() + result.Refreshed.ToString() + Resources.Messages.IM();
                if (result.Failures.Count > 0)
                {
                    answer += Resources.Messages.Im() + result.Failures.Count.ToString() + Resources.Messages.IN();
                }
                return answer;
            }
            if (result.Failures.Count > 0)
            {
                return Resources.Messages.In() + result.Failures.Count.ToString() + Resources.Messages.IO();
            }
            return Resources.Messages.c();
        }
    }
    // Start-with-Windows registration.
    internal static class StartupRegistry
    {
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER; the value under ValueName holds the launch
        /// command.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string ValueName = "AtasMtBridge";

        // The flag that tells a launch from Windows apart from one the user asked
        // for interactively, so the host can come up without showing the dialog.
        public const string MinimizedSwitch = "--minimized";

        // Quotes the path for the Run value.
        public static string BuildCommand(string path)
        {
            return Resources.Messages.Io() + path + Resources.Messages.IP();
        }

        // Matched against what is stored, never rebuilt.
        public static bool ContainsPath(string value, string path)
        {
            // A blank stored value or a blank path never matches.
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            // Looks for the path wrapped in Io() on both sides, ignoring case, so extra arguments
            // after it in the stored command still allow a match.
            return value.IndexOf(Resources.Messages.Io() + path + Resources.Messages.Io(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null when the Run key or the value is absent, when the value is not a string or
        /// is blank, or when the registry read throws.
        /// </summary>
        public static string ReadRegisteredPath()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    var value = key.GetValue(ValueName) as string;
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the stored command contains this process's current executable path, so an
        /// entry pointing at another copy reads as not registered.
        /// </summary>
        public static bool IsRegistered()
        {
            return ContainsPath(ReadRegisteredPath(), GetExecutablePath());
        }

        /// <summary>
        /// Falls back to the entry assembly's location. If GetEntryAssembly returns null, the
        /// resulting exception is caught and c() is returned.
        /// </summary>
        public static string GetExecutablePath()
        {
            // The executable this process runs from.
            try
            {
                var process = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(process))
                {
                    return process;
                }
            }
            catch { }
            try
            {
                return Assembly.GetEntryAssembly().Location;
            }
            catch
            {
                return Resources.Messages.c();
            }
        }

        // CurrentUser on purpose: admin rights would work and buy nothing for this setting.
        public static bool SetRegistration(bool value, out string text)
        {
            // text stays null on success and carries a message on every false return.
            text = null;
            try
            {
                // CreateSubKey opens the Run key writable, creating it if it is absent.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey, true))
                {
                    if (key == null)
                    {
                        text = Resources.Messages.IQ();
                        return false;
                    }
                    if (value)
                    {
                        key.SetValue(ValueName, BuildCommand(GetExecutablePath()), Microsoft.Win32.RegistryValueKind.String);
                    }
                    else
                    {
                        try
                        {
                            // throwOnMissingValue false makes removing an absent value a no-op.
                            key.DeleteValue(ValueName, false);
                        }
                        catch { }
                    }
                }
                // Verification runs after the key is disposed, reading the value back through
                // IsRegistered, so a change that did not stick returns false instead of true.
                if (value && !IsRegistered())
                {
                    text = Resources.Messages.Iq();
                    return false;
                }
                if (!value && IsRegistered())
                {
                    text = Resources.Messages.IR();
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                text = e.GetType().Name + Resources.Messages.IJ() + e.Message;
                return false;
            }
        }
    }

    internal static class PortableMode
    {
        /// <summary>
        /// Null until the first IsPortable call; afterwards it holds the cached answer.
        /// </summary>
        private static bool? _portable;
        public static bool IsPortable()
        {
            // The payload folders next to the executable are what separates the two
            // hand-out forms; an installed copy keeps them under the shared data root.
            // Cached: the answer cannot change for the running process's lifetime.
            if (_portable.HasValue)
            {
                return _portable.Value;
            }
            var answer = false;
            try
            {
                var directory = Path.GetDirectoryName(Application.ExecutablePath) ?? Resources.Messages.c();
                // Portable when either payload folder exists under HA() beside the executable.
                // Missing folders or any exception leave the answer false.
                answer = Directory.Exists(Path.Combine(directory, Resources.Messages.HA(), Resources.Messages.Ir(), Resources.Messages.IS()))
                    || Directory.Exists(Path.Combine(directory, Resources.Messages.HA(), Resources.Messages.Is()));
            }
            catch { }
            _portable = answer;
            return answer;
        }

        /// <summary>
        /// Returns a fixed value per mode: It() for portable, IT() otherwise.
        /// </summary>
        public static string GetDataFolder()
        {
            if (!IsPortable())
            {
                return Resources.Messages.IT();
            }
            return Resources.Messages.It();
        }

        /// <summary>
        /// Same split as GetDataFolder, with Iu() for portable and IU() otherwise.
        /// </summary>
        public static string GetLogFolder()
        {
            if (!IsPortable())
            {
                return Resources.Messages.IU();
            }
            return Resources.Messages.Iu();
        }

        /// <summary>
        /// Builds IV(), the mode word (IW() portable, Iv() otherwise) and Iw(), then the
        /// executable's folder, or c() if the folder cannot be determined.
        /// </summary>
        public static string GetInstallInfo()
        {
            var directory = Resources.Messages.c();
            try
            {
                directory = Path.GetDirectoryName(Application.ExecutablePath) ?? Resources.Messages.c();
            }
            catch { }
            return Resources.Messages.IV() + (IsPortable() ? Resources.Messages.IW() : Resources.Messages.Iv()) + Resources.Messages.Iw() + directory;
        }
    }
}
