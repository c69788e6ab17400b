/*
 * Works out the folders and files the app uses (data, config, cache, temp and log locations) and
 * checks the machine for installed components and running processes. Most lookups catch their own
 * exceptions and fall back to a default, so callers get a path, a fixed text or false rather than
 * an error. ListPlatforms scans terminal folders under the log root. BuildInstallItems combines
 * those with the fixed indicator and bridge locations into InstallTarget entries, each listing the
 * ArtifactFile items to place. The static LogDirOverride and NonInteractiveRun fields steer
 * ResolveLogDir, which AppLogger uses for its file path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AtasBridgeRelay;
using Messages = Resources.Messages;

namespace App
{
    // ---------------- Version constants -----------------
    public static class BridgeEnvironment
    {
        public const string AppVersion = "1.0.186";
        /// <summary>
        /// Filled on the first GetChannelBadge call and reused for the rest of the process.
        /// </summary>
        private static string _channelBadgeCache;
        public const string AppTitle = "ATAS 桥接助手";
        public const string Mt4WhitelistUrl = "http://127.0.0.1:8899";
        /// <summary>
        /// Set by AppLogger.SetLogDirectory. ResolveLogDir tries it after the non-interactive
        /// candidates and before the folder beside the app.
        /// </summary>
        public static string LogDirOverride;
        /// <summary>
        /// When true, ResolveLogDir first tries a folder beside the app and then one under the temp
        /// path, ahead of any override.
        /// </summary>
        public static bool NonInteractiveRun;

        public static string GetChannelBadge()
        {
            if (_channelBadgeCache == null)
            {
                // Default used when GetConfiguredRoot throws.
                string channel = Messages.wu();
                try
                {
                    channel = Licensing.UpdateManager.GetConfiguredRoot();
                }
                catch
                {
                }
                // Only an exact, case-sensitive match with Messages.wV() selects the Messages.wW()
                // badge. Any other channel, including the default above, gets Messages.wv().
                _channelBadgeCache = channel == Messages.wV() ? Messages.wW() : Messages.wv();
            }
            return _channelBadgeCache;
        }

        public static string GetDataRoot()
        {
            try
            {
                string fromEnv = Environment.GetEnvironmentVariable(Messages.ww());
                // The environment value is used only when it names a directory that already
                // exists. Otherwise the roaming application data folder is used.
                if (!string.IsNullOrWhiteSpace(fromEnv) && Directory.Exists(fromEnv))
                    return fromEnv;
            }
            catch
            {
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public static string GetTempWorkDir()
        {
            try
            {
                // Tried in order: the environment path if writable (returned as a full path), then
                // a subfolder of the temp path, then the temp path itself. The last one is
                // returned without a write check.
                string fromEnv = Environment.GetEnvironmentVariable(Messages.wX());
                if (!string.IsNullOrWhiteSpace(fromEnv) && IsWritableDirectory(fromEnv))
                    return Path.GetFullPath(fromEnv);

                string underTemp = CombinePaths(Path.GetTempPath(), Messages.wx());
                if (IsWritableDirectory(underTemp))
                    return underTemp;
            }
            catch
            {
            }
            return Path.GetTempPath();
        }

        private static bool IsWritableDirectory(string dir)
        {
            // Creates the folder if needed and proves it is writable by writing a probe file. The
            // finally block removes the probe whether or not the write succeeded, and ignores any
            // error while doing so.
            if (string.IsNullOrWhiteSpace(dir))
                return false;

            string probe = null;
            try
            {
                Directory.CreateDirectory(dir);
                // The GUID in the name keeps concurrent probes from colliding with each other or
                // with existing files.
                probe = CombinePaths(dir, Messages.wY() + Guid.NewGuid().ToString(Messages.gT()) + Messages.wy());
                File.WriteAllText(probe, Messages.wZ());
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    if (probe != null && File.Exists(probe))
                        File.Delete(probe);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Root of the app's own data; GetConfigDir and GetCacheDir are subfolders of it.
        /// </summary>
        public static string GetDataDir()
        {
            return CombinePaths(GetDataRoot(), Messages.Js());
        }

        public static string GetConfigDir()
        {
            return CombinePaths(GetDataDir(), Messages.wz());
        }

        public static string GetCacheDir()
        {
            return CombinePaths(GetDataDir(), Messages.jQ());
        }

        public static string GetInstallRoot()
        {
            return Messages.XA();
        }

        public static bool HasInstallMarker()
        {
            try
            {
                // An exception while checking counts as no marker.
                return File.Exists(CombinePaths(GetInstallRoot(), Messages.Xa()));
            }
            catch
            {
                return false;
            }
        }

        public static string GetAppDataDir()
        {
            return CombinePaths(GetDataRoot(), Messages.XB());
        }

        public static string GetAppConfigDir()
        {
            return CombinePaths(GetAppDataDir(), Messages.wz());
        }

        public static string GetInstallState()
        {
            // Three outcomes, checked in order: marker file present, app data folder present
            // without the marker, or neither.
            if (HasInstallMarker())
                return Messages.Xb();
            if (Directory.Exists(GetAppDataDir()))
                return Messages.XC();
            return Messages.Xc();
        }

        public static bool IsChannelInstalled()
        {
            // True when the installed channel text starts with Messages.XD() (ordinal compare) or
            // when the install marker exists.
            return GetInstalledChannel().StartsWith(Messages.XD(), StringComparison.Ordinal) || HasInstallMarker();
        }

        public static string GetLogRoot()
        {
            // Folder whose subfolders ListPlatforms treats as terminal folders.
            return CombinePaths(GetDataRoot(), Messages.Mu(), Messages.MV());
        }

        public static string ResolveLogDir()
        {
            if (NonInteractiveRun)
            {
                string[] candidates =
                {
                    CombinePaths(AppContext.BaseDirectory, Messages.aH(), Messages.Xd()),
                    CombinePaths(Path.GetTempPath(), Messages.XE())
                };
                // The first candidate that can be created wins. If both fail, resolution continues
                // with the override and the normal order.
                foreach (string candidate in candidates)
                {
                    try
                    {
                        Directory.CreateDirectory(candidate);
                        return candidate;
                    }
                    catch
                    {
                    }
                }
            }

            string overrideDir = LogDirOverride;
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                try
                {
                    // An override that cannot be resolved or created is skipped silently.
                    string resolved = LogPaths.Resolve(overrideDir, AppContext.BaseDirectory);
                    Directory.CreateDirectory(resolved);
                    return resolved;
                }
                catch
                {
                }
            }

            try
            {
                string besideApp = CombinePaths(AppContext.BaseDirectory, Messages.aH());
                Directory.CreateDirectory(besideApp);
                return besideApp;
            }
            catch
            {
                // Reached only when the folder beside the app cannot be created. This path is
                // returned even if creating it also fails, so the method always yields a path.
                string fallback = CombinePaths(GetDataRoot(), Messages.IE(), Messages.aH());
                try
                {
                    Directory.CreateDirectory(fallback);
                }
                catch
                {
                }
                return fallback;
            }
        }

        public static string GetLogFilePath()
        {
            return CombinePaths(ResolveLogDir(), Messages.Mj());
        }

        public static string GetCrashLogPath()
        {
            return CombinePaths(ResolveLogDir(), Messages.Mk());
        }

        public static string CombinePaths(params string[] parts)
        {
            // Null and empty parts are skipped and the first non-empty part becomes the base, so
            // CombinePaths(null, "a", "", "b") equals Path.Combine("a", "b"). With no usable part
            // the result is Messages.c(). Path.Combine still lets a rooted later part replace
            // everything before it.
            string result = Messages.c();
            foreach (string part in parts)
            {
                if (!string.IsNullOrEmpty(part))
                    result = result.Length == 0 ? part : Path.Combine(result, part);
            }
            return result;
        }

        public static bool HasBridgeFiles()
        {
            try
            {
                // Either of two fixed file paths counts, and an exception counts as absent.
                return File.Exists(Messages.Xe()) || File.Exists(Messages.XF());
            }
            catch
            {
                return false;
            }
        }

        public static bool IsPlatformRunning()
        {
            try
            {
                // Either of two process names counts as running.
                return IsProcessRunning(Messages.Xf()) || IsProcessRunning(Messages.XG());
            }
            catch
            {
                return false;
            }
        }

        private static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);
            try
            {
                return processes.Length != 0;
            }
            finally
            {
                // Every Process returned by the lookup is disposed, whatever the result, and
                // errors during disposal are ignored.
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public static string GetInstalledChannel()
        {
            try
            {
                // The Messages.Xe() file is checked first, so when both files exist the result is
                // Messages.Xg(). When neither exists, or the check throws, the result is
                // Messages.Xh().
                if (File.Exists(Messages.Xe()))
                    return Messages.Xg();
                if (File.Exists(Messages.XF()))
                    return Messages.XH();
            }
            catch
            {
            }
            return Messages.Xh();
        }

        public static List<string[]> ListPlatforms()
        {
            // Each entry is a three-element array: platform label, terminal folder, and origin
            // text (trimmed file content, or Messages.c() when the file is absent or unreadable).
            var platforms = new List<string[]>();
            try
            {
                string root = GetLogRoot();
                if (!Directory.Exists(root))
                    return platforms;

                foreach (string terminalDir in Directory.GetDirectories(root))
                {
                    string platform = null;
                    try
                    {
                        string name = Path.GetFileName(terminalDir);
                        // Three folder names are excluded, matched without regard to case.
                        if (name.Equals(Messages.XI(), StringComparison.OrdinalIgnoreCase)
                            || name.Equals(Messages.Xi(), StringComparison.OrdinalIgnoreCase)
                            || name.Equals(Messages.XJ(), StringComparison.OrdinalIgnoreCase))
                            continue;

                        // The Messages.ie() subfolder is checked first, so a folder holding both
                        // gets the Messages.By() label. Folders holding neither are skipped.
                        if (Directory.Exists(CombinePaths(terminalDir, Messages.ie())))
                            platform = Messages.By();
                        else if (Directory.Exists(CombinePaths(terminalDir, Messages.@if())))
                            platform = Messages.bB();
                    }
                    catch
                    {
                        // An error on one folder skips only that folder.
                        continue;
                    }

                    if (platform == null)
                        continue;

                    string origin = Messages.c();
                    try
                    {
                        string originFile = CombinePaths(terminalDir, Messages.Xj());
                        if (File.Exists(originFile))
                            origin = File.ReadAllText(originFile).Trim();
                    }
                    catch
                    {
                    }
                    platforms.Add(new string[] { platform, terminalDir, origin });
                }
            }
            catch
            {
            }
            // An exception in the outer scan still returns the entries gathered up to that point.
            return platforms;
        }

        public static List<InstallTarget> BuildInstallItems(bool includeBridge)
        {
            // Targets are added in a fixed order: indicator, X indicator, bridge when requested,
            // then one per terminal in ListPlatforms order.
            var targets = new List<InstallTarget>();

            var indicator = new InstallTarget
            {
                Id = Messages.XK(),
                Kind = TargetKind.AtasIndicator,
                DisplayName = Messages.Xk(),
                Detail = GetInstalledChannel(),
                Root = GetConfigDir(),
                TargetDir = GetConfigDir()
            };
            // Available reflects whether the folders exist or could be created. When false, a note
            // is attached, but the target and its artifact are still listed.
            indicator.Available = EnsureDirectories(indicator.Root, indicator.TargetDir);
            if (!indicator.Available)
                indicator.GroupNote = Messages.XL();
            indicator.Artifacts.Add(new ArtifactFile
            {
                FileName = Messages.qZ(),
                ResourceName = Messages.Xl(),
                SubDir = Messages.c(),
                Destination = CombinePaths(indicator.TargetDir, Messages.qZ())
            });
            targets.Add(indicator);

            var xIndicator = new InstallTarget
            {
                Id = Messages.XM(),
                Kind = TargetKind.AtasXIndicator,
                DisplayName = Messages.Xm(),
                Detail = GetInstallState(),
                Root = GetAppDataDir(),
                TargetDir = GetAppConfigDir()
            };
            // The X indicator counts only when its marker or app data folder already exists; only
            // then are its folders ensured. Otherwise GroupNote names the expected marker path.
            xIndicator.Available = HasInstallMarker() || Directory.Exists(GetAppDataDir());
            if (xIndicator.Available)
            {
                xIndicator.Available = EnsureDirectories(xIndicator.Root, xIndicator.TargetDir);
                if (!xIndicator.Available)
                    xIndicator.GroupNote = Messages.XL();
            }
            else
            {
                xIndicator.GroupNote = Messages.XN() + CombinePaths(GetInstallRoot(), Messages.Xa()) + Messages.bl();
            }
            xIndicator.Artifacts.Add(new ArtifactFile
            {
                FileName = Messages.qZ(),
                ResourceName = Messages.Xl(),
                SubDir = Messages.c(),
                Destination = CombinePaths(xIndicator.TargetDir, Messages.qZ())
            });
            targets.Add(xIndicator);

            // With includeBridge false no bridge target is listed. Its single artifact is flagged
            // UserOwned.
            if (includeBridge)
            {
                var bridge = new InstallTarget
                {
                    Id = Messages.Xn(),
                    Kind = TargetKind.AtasBridge,
                    DisplayName = Messages.XO(),
                    Detail = Messages.Xo(),
                    Root = GetCacheDir(),
                    TargetDir = GetCacheDir()
                };
                bridge.Available = EnsureDirectories(bridge.Root, bridge.TargetDir);
                if (!bridge.Available)
                    bridge.GroupNote = Messages.XL();
                bridge.Artifacts.Add(new ArtifactFile
                {
                    FileName = Messages.iE(),
                    ResourceName = Messages.XP(),
                    SubDir = Messages.c(),
                    Destination = CombinePaths(bridge.TargetDir, Messages.iE()),
                    UserOwned = true
                });
                targets.Add(bridge);
            }

            foreach (string[] platform in ListPlatforms())
            {
                // Entries labelled Messages.By() by ListPlatforms, meaning a Messages.ie()
                // subfolder was found, become MT5 targets; all others become MT4.
                bool isMt5 = platform[0] == Messages.By();
                string terminalDir = platform[1];
                string origin = platform[2];
                string id, platformLabel, mqlDir, primaryDir, configDir;
                TargetKind kind;

                if (isMt5)
                {
                    // The id is a per-platform prefix plus the folder name, so each terminal
                    // folder gets its own id.
                    id = Messages.Xp() + Path.GetFileName(terminalDir);
                    platformLabel = Messages.By();
                    kind = TargetKind.MT5;
                    mqlDir = Messages.ie();
                }
                else
                {
                    id = Messages.Xq() + Path.GetFileName(terminalDir);
                    platformLabel = Messages.bB();
                    kind = TargetKind.MT4;
                    mqlDir = Messages.@if();
                }
                // Both destination folders sit under the platform's subfolder inside the terminal
                // folder.
                primaryDir = CombinePaths(terminalDir, mqlDir, Messages.XQ());
                configDir = CombinePaths(terminalDir, mqlDir, Messages.iF());

                // The display name is the platform label, a separator and the instance label from
                // GetInstanceLabel.
                string displayName = platformLabel + Messages.IA() + GetInstanceLabel(origin, terminalDir);
                var terminal = new InstallTarget
                {
                    Id = id,
                    Kind = kind,
                    DisplayName = displayName,
                    Detail = origin.Length > 0 ? origin : terminalDir,
                    Root = terminalDir,
                    TargetDir = terminalDir
                };
                // The terminal is available only if its platform subfolder exists. An unavailable
                // terminal gets a note naming that subfolder and is deselected.
                terminal.Available = Directory.Exists(CombinePaths(terminalDir, mqlDir));
                if (!terminal.Available)
                {
                    terminal.GroupNote = Messages.XR() + mqlDir + Messages.Xr();
                    terminal.Selected = false;
                }

                // MT5 gets two optional files in primaryDir, while the MT4 branch below adds
                // three. Both add a UserOwned file in configDir and a generated preset, and
                // BuildRunArgs receives true here and false below.
                if (isMt5)
                {
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.Ra(),
                        ResourceName = Messages.XS(),
                        SubDir = mqlDir + Messages.Xs(),
                        Destination = CombinePaths(primaryDir, Messages.Ra()),
                        Optional = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.XT(),
                        ResourceName = Messages.Xt(),
                        SubDir = mqlDir + Messages.Xs(),
                        Destination = CombinePaths(primaryDir, Messages.XT()),
                        Optional = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.iE(),
                        ResourceName = Messages.XP(),
                        SubDir = mqlDir + Messages.XU(),
                        Destination = CombinePaths(configDir, Messages.iE()),
                        UserOwned = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.Km(),
                        SubDir = mqlDir + Messages.Xu(),
                        Destination = BridgeConfig.BuildRunArgs(terminalDir, true),
                        Generator = () => BridgeConfig.SerializeMt4Preset(LayoutAudit.BridgeConfig.LoadMergedSettings(false, out _)),
                        Summary = Messages.XV()
                    });
                }
                else
                {
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.RA(),
                        ResourceName = Messages.Xv(),
                        SubDir = mqlDir + Messages.Xs(),
                        Destination = CombinePaths(primaryDir, Messages.RA()),
                        Optional = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.XW(),
                        ResourceName = Messages.Xw(),
                        SubDir = mqlDir + Messages.Xs(),
                        Destination = CombinePaths(primaryDir, Messages.XW()),
                        Optional = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.XX(),
                        ResourceName = Messages.Xx(),
                        SubDir = mqlDir + Messages.Xs(),
                        Destination = CombinePaths(primaryDir, Messages.XX()),
                        Optional = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.iE(),
                        ResourceName = Messages.XP(),
                        SubDir = mqlDir + Messages.XU(),
                        Destination = CombinePaths(configDir, Messages.iE()),
                        UserOwned = true
                    });
                    terminal.Artifacts.Add(new ArtifactFile
                    {
                        FileName = Messages.Km(),
                        SubDir = mqlDir + Messages.Xu(),
                        Destination = BridgeConfig.BuildRunArgs(terminalDir, false),
                        Generator = () => BridgeConfig.SerializeMt5Preset(LayoutAudit.BridgeConfig.LoadMergedSettings(false, out _)),
                        Summary = Messages.XY()
                    });
                }
                targets.Add(terminal);
            }
            return targets;
        }

        private static bool EnsureDirectories(string root, string targetDir)
        {
            // On any failure, the result is whether targetDir already exists. For example, a root
            // that cannot be created still yields true when the target folder is already there. A
            // null targetDir yields false.
            try
            {
                Directory.CreateDirectory(root);
                if (targetDir != null && targetDir.Length > 0)
                    Directory.CreateDirectory(targetDir);
                return true;
            }
            catch
            {
                return Directory.Exists(targetDir);
            }
        }

        private static string GetInstanceLabel(string origin, string terminalDir)
        {
            // Without origin text the terminal folder's own name is used.
            if (string.IsNullOrEmpty(origin))
                return Path.GetFileName(terminalDir);

            // Uses the last segment of the origin path after trimming trailing separators:
            // "C:\Terms\Alpha\" gives "Alpha". If no separator, or only a leading one, remains,
            // the trimmed text is returned whole.
            string trimmed = origin.TrimEnd(new char[] { '\\', '/' });
            int lastSeparator = trimmed.LastIndexOfAny(new char[] { '\\', '/' });
            if (lastSeparator <= 0)
                return trimmed;
            return trimmed.Substring(lastSeparator + 1);
        }

        public static string DescribeError(Exception error, string path)
        {
            // The order matters: DirectoryNotFoundException and FileNotFoundException derive from
            // IOException, so they must be tested before the general IOException branch.
            if (error is UnauthorizedAccessException)
                return Messages.Xy() + path + Messages.XZ();
            if (error is DirectoryNotFoundException)
                return Messages.Xz() + path;
            if (error is FileNotFoundException)
                return Messages.xA() + path;
            if (error is IOException)
                return Messages.xa() + path + Messages.xB() + error.Message;
            return Messages.xb() + path + Messages.xB() + error.Message;
        }

        public static string FormatSize(long bytes)
        {
            // Below 1024 the count is shown as a whole number. From there up to 1048576 it is
            // shown in KB, so 1536 becomes 1.5 formatted with Messages.Ll(). Larger values are
            // shown in MB.
            if (bytes < 1024L)
                return bytes.ToString() + Messages.xC();
            if (bytes < 1048576L)
                return (bytes / 1024d).ToString(Messages.Ll()) + Messages.xc();
            return (bytes / 1048576d).ToString(Messages.xD()) + Messages.xd();
        }
    }
}
