/*
 * Installs, checks, repairs and removes the files that belong to an install target, and reports
 * each outcome as messages and counters in a SyncReport. TryReadArtifact supplies the expected
 * bytes for an artifact, either from its generator delegate or from an embedded resource. Every
 * status check and every skip decision compares those bytes with the file at Destination by length
 * and SHA-256. GetArtifactStatus feeds GetPackageState, which folds the state of each artifact
 * into one state for the target, and the label and colour helpers map that state for display.
 * InstallPackage writes through WriteFileAtomically and then WriteVersionMarker, while
 * UninstallPackage deletes files and their markers, backing up user-owned files through
 * CopyFileToUniquePath first.
 */
using App;
using Licensing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace LayoutAudit
{
    // ArtifactInstaller - install / verify / repair / uninstall logic for the
    // bridge's physical artifacts. Verification is BYTE-EXACT (size + SHA-256
    // against the embedded copy), so a partially-written or tampered artifact is
    // never mistaken for a good one.
    //
    // Every artifact - embedded or generated - flows through the same
    // verify/install path via ArtifactFile.Generator.
    //
    // Version marker: a companion file next to each installed artifact records
    // the install.
    public static class ArtifactInstaller
    {
        public const string VersionSuffix = ".bridge-version";
        // Diagnostics-only override of the uninstall backup-name suffix.
        internal static string UninstallBackupSuffixForDiagnostics;
        // ---------------------------------------------------------------
        // Source
        // ---------------------------------------------------------------

        // Resolves the bytes for an artifact: a generator (bridge-produced file)
        // or the embedded resource. Returns false with a human-readable reason
        // on failure.
        public static bool TryReadArtifact(ArtifactFile artifact, out byte[] bytes, out string reason)
        {
            // The out values must be set on every path; on success reason stays null, and after a
            // generator failure bytes may be null or an empty array.
            bytes = null;
            reason = null;
            if (artifact == null) { reason = Resources.Messages.Ly(); return false; }
            // A generator takes precedence, so when one is set the embedded resource with the same
            // FileName is never consulted.
            if (artifact.Generator != null)
            {
                // A throwing generator becomes a failure reason built from the file name and the
                // exception message, so callers only ever see false, never the exception.
                try { bytes = artifact.Generator(); }
                catch (Exception ex) { reason = Resources.Messages.LZ() + artifact.FileName + Resources.Messages.ir() + ex.Message; return false; }
                // Empty generator output counts as a failure, but the embedded branch below checks
                // only for null, so an empty embedded resource is accepted.
                if (bytes == null || bytes.Length == 0) { reason = Resources.Messages.LZ() + artifact.FileName + Resources.Messages.Lz(); return false; }
                return true;
            }

            // The expected bytes are looked up by FileName alone; Destination plays no part in
            // choosing them.
            bytes = EmbeddedResources.GetBytes(artifact.FileName);
            if (bytes == null) { reason = Resources.Messages.lA() + artifact.FileName; return false; }
            return true;
        }

        // ---------------------------------------------------------------
        // Verification
        // ---------------------------------------------------------------

        // BYTE-EXACT verification (size + SHA-256). Never a header/size guess.
        // UserOwned artifacts count as up to date once present; matching the
        // embedded seed only changes the note.
        public static BridgeSnapshot GetArtifactStatus(ArtifactFile artifact)
        {
            // Artifact is set before any check, so every returned snapshot names the artifact it
            // describes, including the early returns.
            BridgeSnapshot status = new BridgeSnapshot { Artifact = artifact };

            if (artifact == null)
            {
                status.State = InstallState.Broken;
                status.Note = Resources.Messages.Ly();
                return status;
            }

            byte[] expected;
            string reason;
            // When there are no expected bytes the state is Broken, even if a file exists on disk,
            // because there is nothing to compare it with.
            if (!TryReadArtifact(artifact, out expected, out reason))
            {
                status.State = InstallState.Broken;
                status.Note = reason;
                return status;
            }

            try
            {
                FileInfo info = new FileInfo(artifact.Destination);
                if (!info.Exists)
                {
                    status.State = InstallState.NotInstalled;
                    status.Note = artifact.UserOwned ? Resources.Messages.lB() : Resources.Messages.la();
                    return status;
                }
                // DiskBytes is filled only once the file is known to exist, so it keeps its
                // default on the NotInstalled and Broken returns.
                status.DiskBytes = info.Length;

                if (artifact.UserOwned)
                {
                    // Present and readable; hash-matching the embedded seed is a
                    // bonus, never a requirement.
                    bool seedMatch = info.Length == expected.Length &&
                        string.Equals(EmbeddedResources.ComputeFileSha256(artifact.Destination), EmbeddedResources.ComputeSha256(expected),
                            StringComparison.OrdinalIgnoreCase);
                    // Example: a user-edited file of 900 bytes against a 1,024-byte seed fails the
                    // length test, so no hash is computed, and it is still UpToDate with the
                    // non-seed note.
                    status.State = InstallState.UpToDate;
                    status.Note = seedMatch ? Resources.Messages.lC() : Resources.Messages.lb();
                    return status;
                }

                // The cheap length test comes first: 4,096 bytes on disk against 4,100 expected
                // gives Outdated without reading the file to hash it.
                if (info.Length != expected.Length)
                {
                    status.State = InstallState.Outdated;
                    status.Note = artifact.HasGenerator() ? Resources.Messages.lD() : Resources.Messages.lc();
                    return status;
                }

                bool hashOk = string.Equals(EmbeddedResources.ComputeFileSha256(artifact.Destination), EmbeddedResources.ComputeSha256(expected),
                    StringComparison.OrdinalIgnoreCase);
                // The two digest strings are compared case-insensitively, so equal content that
                // differs only in letter case still counts as a match.
                status.State = hashOk ? InstallState.UpToDate : InstallState.Outdated;
                status.Note = hashOk
                    ? (artifact.HasGenerator() ? Resources.Messages.le() : Resources.Messages.lE())
                    : (artifact.HasGenerator() ? Resources.Messages.lD() : Resources.Messages.ld());
                return status;
            }
            catch (Exception ex)
            {
                // Any failure while reading file info or hashing, such as a locked or inaccessible
                // file, surfaces as Broken with a described error and is not rethrown.
                status.State = InstallState.Broken;
                status.Note = BridgeEnvironment.DescribeError(ex, artifact.Destination);
                return status;
            }
        }

        // Whole-target state over every NON-optional artifact.
        // Any error => Broken; any missing artifact => NotInstalled;
        // any outdated artifact => Outdated.
        public static InstallState GetPackageState(InstallTarget target, out string summary)
        {
            summary = Resources.Messages.c();
            if (target == null) { summary = Resources.Messages.lF(); return InstallState.Broken; }

            int total = 0, upToDate = 0, outdated = 0, missing = 0, broken = 0;
            foreach (ArtifactFile a in target.Artifacts)
            {
                // Optional artifacts are skipped before counting, so their absence or breakage
                // never changes the state of the package.
                if (a.Optional) continue;
                BridgeSnapshot st = GetArtifactStatus(a);
                total++;
                switch (st.State)
                {
                    case InstallState.UpToDate: upToDate++; break;
                    case InstallState.Outdated: outdated++; break;
                    case InstallState.NotInstalled: missing++; break;
                    // Broken, and any other state value, falls here.
                    default: broken++; break;
                }
            }

            // The checks run in order of precedence. For example, with 5 required artifacts: 1
            // broken plus 4 missing gives Broken; 2 missing plus 1 outdated gives NotInstalled,
            // reported as 2 of 5; no missing and 1 outdated gives Outdated. A target with only
            // optional artifacts has total 0 and is Broken.
            if (total == 0) { summary = Resources.Messages.lf(); return InstallState.Broken; }
            if (broken > 0) { summary = Resources.Messages.lG(); return InstallState.Broken; }
            // Only a fully missing target gets the plain not-installed text; a partly missing one
            // gets a count.
            if (missing == total) { summary = Resources.Messages.la(); return InstallState.NotInstalled; }
            if (missing > 0) { summary = Resources.Messages.lg() + missing + Resources.Messages.an() + total + Resources.Messages.bl(); return InstallState.NotInstalled; }
            if (outdated > 0) { summary = Resources.Messages.lH() + outdated + Resources.Messages.an() + total + Resources.Messages.lh(); return InstallState.Outdated; }
            summary = Resources.Messages.lI();
            return InstallState.UpToDate;
        }

        /// <summary>
        /// Any state other than the three named ones gets the broken label, the same fallback used
        /// by the colour helpers below.
        /// </summary>
        public static string GetStateLabel(InstallState s)
        {
            switch (s)
            {
                case InstallState.UpToDate: return Resources.Messages.li();
                case InstallState.Outdated: return Resources.Messages.lJ();
                case InstallState.NotInstalled: return Resources.Messages.la();
                default: return Resources.Messages.lj();
            }
        }

        public static Color GetStateColor(InstallState s)
        {
            switch (s)
            {
                case InstallState.UpToDate: return Theme.StatusOk();
                case InstallState.Outdated: return Theme.StatusWarn();
                case InstallState.NotInstalled: return Theme.StatusIdle();
                default: return Theme.StatusBad();
            }
        }
        /// <summary>
        /// Softer companion to GetStateColor, using the same mapping from state to colour family.
        /// </summary>
        public static Color GetStateAccentColor(InstallState s)
        {
            switch (s)
            {
                case InstallState.UpToDate: return Theme.StatusOkSoft();
                case InstallState.Outdated: return Theme.StatusWarnSoft();
                case InstallState.NotInstalled: return Theme.StatusIdleSoft();
                default: return Theme.StatusBadSoft();
            }
        }

        // ---------------------------------------------------------------
        // Install / Repair
        // ---------------------------------------------------------------

        // Writes every artifact of a target to its Destination. An artifact
        // whose on-disk hash already matches is skipped. The config file is
        // written only when absent, unless overwriteOutdated is set; an existing
        // config is backed up to a timestamped sibling before being replaced.
        public static SyncReport InstallPackage(InstallTarget target, bool overwriteOutdated)
        {
            SyncReport result = new SyncReport();
            if (target == null) { result.AddError(Resources.Messages.lK()); return result; }

            // Every artifact is tried, optional ones included; an unreadable optional artifact
            // becomes a warning, while a required one is recorded as an error, and the loop moves
            // on in both cases.
            foreach (ArtifactFile artifact in target.Artifacts)
            {
                try
                {
                    byte[] bytes;
                    string reason;
                    if (!TryReadArtifact(artifact, out bytes, out reason))
                    {
                        if (artifact.Optional) result.AddWarning(target.DisplayName + Resources.Messages.IJ() + artifact.FileName + Resources.Messages.lk() + reason + Resources.Messages.bl());
                        else result.AddError(target.DisplayName + Resources.Messages.IJ() + reason);
                        continue;
                    }

                    string destDir = Path.GetDirectoryName(artifact.Destination);
                    // GetDirectoryName yields null or empty for a bare file name, hence the guard
                    // before creating the folder.
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                    // The config file is recognised by a case-insensitive name match and bypasses
                    // the hash skip, so when overwriteOutdated is set an identical config is still
                    // backed up and rewritten.
                    if (artifact.FileName.Equals(Resources.Messages.iE(), StringComparison.OrdinalIgnoreCase))
                    {
                        // An existing config is kept whatever its content unless overwriteOutdated
                        // is set; for other artifacts that flag has no effect.
                        if (File.Exists(artifact.Destination) && !overwriteOutdated)
                        {
                            result.Skipped++;
                            result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.lL());
                            continue;
                        }
                        // else: absent or overwrite allowed -> fall through to the install write below.
                    }
                    else if (File.Exists(artifact.Destination) &&
                        string.Equals(EmbeddedResources.ComputeFileSha256(artifact.Destination), EmbeddedResources.ComputeSha256(bytes), StringComparison.OrdinalIgnoreCase))
                    {
                        result.Skipped++;
                        result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.ll());
                        continue;
                    }
                    // A generated artifact that replaces an existing file gets an extra note, with
                    // its Summary added when one is present.
                    if (artifact.HasGenerator() && File.Exists(artifact.Destination))
                    {
                        result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.lM() +
                            (string.IsNullOrEmpty(artifact.Summary) ? Resources.Messages.c() : Resources.Messages.If() + artifact.Summary + Resources.Messages.bl()));
                    }
                    if (artifact.FileName.Equals(Resources.Messages.iE(), StringComparison.OrdinalIgnoreCase) && File.Exists(artifact.Destination))
                    {
                        // The backup name carries a timestamp. Because CopyFileToUniquePath
                        // refuses an existing backup, a second install within the same stamp gets
                        // null here, and the write below still goes ahead with only a different
                        // message.
                        string configBackup = CopyFileToUniquePath(artifact.Destination, DateTime.Now.ToString(Resources.Messages.je()));
                        result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + (configBackup == null ? Resources.Messages.lN() : Resources.Messages.lm() + Path.GetFileName(configBackup)));
                    }

                    // The marker is written after the artifact, and its failures are swallowed, so
                    // Written counts the artifact even when no marker was left.
                    WriteFileAtomically(artifact.Destination, bytes);
                    WriteVersionMarker(artifact.Destination);
                    result.Written++;
                    result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.ln() + BridgeEnvironment.FormatSize(bytes.LongLength) + Resources.Messages.bl() + (artifact.HasGenerator() ? Resources.Messages.lO() : Resources.Messages.c()));
                }
                catch (Exception ex)
                {
                    // An exception affects only this artifact; it is recorded as an error and the
                    // loop continues with the next one.
                    result.AddError(BridgeEnvironment.DescribeError(ex, artifact.Destination));
                }
            }
            return result;
        }

        // Copies an existing file to a timestamped sibling in its ORIGINAL
        // folder (same name + suffix + stamp). Never overwrites an existing
        // backup and never relocates anything. Returns the backup path, or null
        // when nothing was backed up (missing source / copy failed / backup
        // exists). Best-effort: a failed safety copy must not throw.
        public static string CopyFileToUniquePath(string filePath, string stamp)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
                // The backup sits in the same folder as the source, so a file a.cfg with stamp S
                // becomes a.cfg plus the resource suffix plus S.
                string backup = filePath + Resources.Messages.jE() + stamp;
                if (File.Exists(backup)) return null;
                // The copy never overwrites; if a file appears between the existence check and the
                // copy, the copy throws, and the catch turns that into null.
                File.Copy(filePath, backup, false);
                return backup;
            }
            catch { return null; }
        }

        // Atomic write: to a temporary sibling, then swap, so a failure mid-write
        // never leaves a half-written artifact that the next verify would treat
        // as a legitimately small file.
        public static void WriteFileAtomically(string destination, byte[] bytes)
        {
            string dir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // The temporary name is the destination plus a suffix and the first 8 characters of a
            // new GUID, so it stays in the same folder and repeated attempts rarely collide.
            string tmp = destination + Resources.Messages.lo() + Guid.NewGuid().ToString(Resources.Messages.gT()).Substring(0, 8);
            try
            {
                File.WriteAllBytes(tmp, bytes);
                // The two-argument File.Move fails when the target exists, so the old file is
                // removed first.
                if (File.Exists(destination))
                {
                    // Only IOException is swallowed here. The failing Move then propagates to the
                    // caller, and other exceptions, such as denied access, propagate directly.
                    try { File.Delete(destination); }
                    catch (IOException) { /* a held file makes the move below fail */ }
                }
                File.Move(tmp, destination);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this cleanup
                // only does work after a failure, and its own errors are ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // Writes the version marker next to an installed artifact.
        public static void WriteVersionMarker(string destination)
        {
            try
            {
                // The marker is rewritten on each install: a first line from resources and a
                // second with a timestamp, in UTF-8 without a byte-order mark.
                File.WriteAllText(destination + Resources.Messages.js(), Resources.Messages.KX() + Environment.NewLine + Resources.Messages.lP() + DateTime.Now.ToString(Resources.Messages.lp()) + Environment.NewLine, new System.Text.UTF8Encoding(false));
            }
            catch { /* best-effort: the marker is a verification aid, not required */ }
        }

        // First line of the marker (or null when missing/unreadable).
        public static string ReadVersionMarker(string destination)
        {
            try
            {
                // The marker is found with the same suffix that WriteVersionMarker appends.
                string sidecar = destination + Resources.Messages.js();
                if (!File.Exists(sidecar)) return null;
                string[] lines = File.ReadAllLines(sidecar);
                // An empty marker file gives null, just as a missing one does.
                return lines.Length > 0 ? lines[0].Trim() : null;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // Uninstall:
        //  - already-absent files are reported and skipped;
        //  - user-owned files are safety-copied to a timestamped sibling first;
        //    a failed safety copy keeps the file and fails the target;
        //  - the version marker is removed alongside.
        // ---------------------------------------------------------------
        public static List<ArtifactRecord> ListArtifactRecords(IEnumerable<InstallTarget> targets)
        {
            // The result is never null; null targets or null artifacts are skipped, not reported.
            List<ArtifactRecord> list = new List<ArtifactRecord>();
            if (targets == null) return list;
            foreach (InstallTarget t in targets)
            {
                if (t == null) continue;
                foreach (ArtifactFile a in t.Artifacts)
                {
                    if (a == null) continue;
                    bool exists = false;
                    // Errors while checking existence are swallowed and leave Exists false, so
                    // listing never throws for a bad path.
                    try { exists = !string.IsNullOrEmpty(a.Destination) && File.Exists(a.Destination); } catch { }
                    // Each non-null artifact gets one row, optional ones included; Exists is a
                    // snapshot taken at listing time.
                    list.Add(new ArtifactRecord { Target = t.DisplayName, Artifact = a.GetRelativePath(), Destination = a.Destination, UserOwned = a.UserOwned, Exists = exists });
                }
            }
            return list;
        }

        public static SyncReport UninstallPackage(InstallTarget target)
        {
            SyncReport result = new SyncReport();
            if (target == null) { result.AddError(Resources.Messages.lK()); return result; }

            foreach (ArtifactFile artifact in target.Artifacts)
            {
                try
                {
                    // An already-absent file is only reported; it counts neither as written nor as
                    // skipped.
                    if (!File.Exists(artifact.Destination))
                    {
                        result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.lQ());
                        continue;
                    }
                    if (artifact.UserOwned)
                    {
                        // Always backed up before a user-owned removal.
                        string uninstallSuffix = ArtifactInstaller.UninstallBackupSuffixForDiagnostics;
                        if (uninstallSuffix == null)
                            uninstallSuffix = Resources.Messages.lq() + DateTime.Now.ToString(Resources.Messages.je());
                        string backup = CopyFileToUniquePath(artifact.Destination, uninstallSuffix);
                        // If the backup fails, the user file and its marker stay in place and an
                        // error is recorded; the loop then continues with the other artifacts.
                        if (backup == null) { result.AddError(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.lR()); continue; }
                        result.AddInfo(target.DisplayName + Resources.Messages.IJ() + artifact.GetRelativePath() + Resources.Messages.lr() + Path.GetFileName(backup));
                    }
                    // Artifacts that are not user-owned are deleted without any backup.
                    File.Delete(artifact.Destination);
                    // During uninstall, Written counts removed files.
                    result.Written++;
                    result.AddInfo(target.DisplayName + Resources.Messages.lS() + artifact.GetRelativePath());
                    // A marker that cannot be deleted is reported as info only and does not add an
                    // error to the result.
                    try { if (File.Exists(artifact.Destination + Resources.Messages.js())) File.Delete(artifact.Destination + Resources.Messages.js()); }
                    catch (Exception sideEx) { result.AddInfo(target.DisplayName + Resources.Messages.IJ() + Path.GetFileName(artifact.Destination + Resources.Messages.js()) + Resources.Messages.ls() + BridgeEnvironment.DescribeError(sideEx, artifact.Destination + Resources.Messages.js())); }
                }
                catch (Exception ex)
                {
                    result.AddError(BridgeEnvironment.DescribeError(ex, artifact.Destination));
                }
            }
            // The closing message is added even when earlier artifacts produced errors.
            result.AddInfo(target.DisplayName + Resources.Messages.lT());
            return result;
        }

        /// <summary>
        /// add may be null, but target must not be; Failed is combined with OR, so one failing part
        /// marks the merged report as failed.
        /// </summary>
        public static void MergeResults(SyncReport target, SyncReport add)
        {
            if (add == null) return;
            target.Written += add.Written;
            target.Skipped += add.Skipped;
            target.Failed = target.Failed || add.Failed;
            // Messages are appended in order, so merged reports keep the sequence of each target.
            target.Messages.AddRange(add.Messages);
        }

        public static string FormatResultSummary(SyncReport r)
        {
            // The summary shows the failed or succeeded wording, followed by the Written and
            // Skipped counts.
            return (r.Failed ? Resources.Messages.lU() : Resources.Messages.lt()) + Resources.Messages.lu() + r.Written + Resources.Messages.lV() + r.Skipped + Resources.Messages.lv();
        }

        // A ListArtifactRecords row: one artifact + where it lives.
        public sealed class ArtifactRecord
        {
            /// <summary>
            /// Target holds the display name of the target, and Artifact holds the relative path of
            /// the artifact.
            /// </summary>
            public string Target;
            public string Artifact;
            public string Destination;
            public bool UserOwned;
            public bool Exists;
        }
    }
}
