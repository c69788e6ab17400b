/*
 * Keeps a tamper-check copy of license counters and revocation fields. SerializeState writes them
 * as key=value lines, with blob and signature reduced to SHA-256 hex. ProtectString encrypts that
 * text with Windows DPAPI plus fixed entropy and returns base64. SaveGuard stores the result in
 * LicenseState.Guard and in the HKCU registry, or in a fallback file. LoadStatus reverses the
 * path: it prefers the in-state guard, else uses the stored copy when its card key matches, and
 * VerifyGuard compares fields, merges counters and reports Mismatch for revocation or unexpected
 * differences. LastBackendForDiagnostics records where the last write landed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using AtasBridgeRelay;
using App;
using Microsoft.Win32;

namespace Licensing
{
    internal static class LicenseStateStore
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER used by both ReadStoredGuard and WriteStoredGuard.
        /// </summary>
        internal static string RegistrySubKey = "Software\\AtasRelay";
        /// <summary>
        /// Passed to both protect and unprotect. Changing it makes every saved guard fail to
        /// decrypt, so LoadStatus then reports Unreadable or Missing.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("atas-mt-bridge-state-v1");

        internal static string LastBackendForDiagnostics = "none";
        private const string RegistryValueName = "state";
        private const string Version = "1";
        /// <summary>
        /// CRYPTPROTECT_UI_FORBIDDEN: DPAPI fails instead of showing a prompt, which matters on
        /// threads with no UI.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        /// <summary>
        /// Windows allocates the output buffer, so callers must release it with LocalFree, which
        /// both wrappers do in finally.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string szDataDescr,
            ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, IntPtr pszDataDescr,
            ref DataBlob pOptionalEntropy, IntPtr pvReserved,
            IntPtr pPromptStruct, int dwFlags, out DataBlob pDataOut);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Writes a header, then fixed key=value lines, each ending in '\n'. Numbers use the
        /// invariant culture so the digits carry no group separators and parse back with
        /// long.TryParse. Blob and signature are stored only as hashes, so a later check can detect
        /// a change but ApplyState cannot restore them.
        /// </summary>
        public static string SerializeState(LicenseState state)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.Messages.BPu());
            sb.Append(Resources.Messages.BPV()).Append(Resources.Messages.EX()).Append('\n');
            sb.Append(Resources.Messages.BPv()).Append(state.RunCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Resources.Messages.BPW()).Append(state.FirstRunUtc.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Resources.Messages.BPw()).Append(state.LastHeartbeatUtc.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Resources.Messages.BPX()).Append(state.SeenServerTimeUtc.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(Resources.Messages.BPx()).Append(state.Revoked ? Resources.Messages.EX() : Resources.Messages.aO()).Append('\n');
            sb.Append(Resources.Messages.BPY()).Append(CleanValue(state.RevokeReason)).Append('\n');
            sb.Append(Resources.Messages.BPy()).Append(CleanValue(state.CardKey)).Append('\n');
            sb.Append(Resources.Messages.BPZ()).Append(HashValue(state.BlobJson)).Append('\n');
            sb.Append(Resources.Messages.BPz()).Append(HashValue(state.Signature)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty becomes c(). Otherwise two substrings are replaced by c() and the result
        /// is trimmed. FindStateMismatches cleans the current value the same way, so both sides
        /// compare alike.
        /// </summary>
        private static string CleanValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Resources.Messages.c();
            return value.Replace(Resources.Messages.ou(), Resources.Messages.c())
                        .Replace(Resources.Messages.aJ(), Resources.Messages.c())
                        .Trim();
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, with each of the 32 bytes formatted using ac() and
        /// concatenated. Null or empty input gives c() instead of a hash.
        /// </summary>
        private static string HashValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return Resources.Messages.c();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString(Resources.Messages.ac()));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Text that parses to nothing gives the single entry BpA(). Each field is checked only
        /// when its key is present, and numeric fields only when they also parse, so absent or
        /// garbled keys are never reported. Numeric entries read prefix, stored value, um(),
        /// current value; for example, stored RunCount 7 against 5 gives prefix + "7" + um() + "5".
        /// </summary>
        public static List<string> FindStateMismatches(string text, LicenseState state)
        {
            List<string> mismatches = new List<string>();
            Dictionary<string, string> values = ParseLines(text);
            if (values == null)
            {
                mismatches.Add(Resources.Messages.BpA());
                return mismatches;
            }

            string raw;
            long stored;
            if (TryGet(values, Resources.Messages.aWE(), out raw) && long.TryParse(raw, out stored) && stored != state.RunCount)
                mismatches.Add(Resources.Messages.Bpa() + stored.ToString() + Resources.Messages.um() + state.RunCount.ToString());
            if (TryGet(values, Resources.Messages.aWc(), out raw) && long.TryParse(raw, out stored) && stored != state.FirstRunUtc)
                mismatches.Add(Resources.Messages.BpB() + stored.ToString() + Resources.Messages.um() + state.FirstRunUtc.ToString());
            if (TryGet(values, Resources.Messages.aWD(), out raw) && long.TryParse(raw, out stored) && stored != state.LastHeartbeatUtc)
                mismatches.Add(Resources.Messages.Bpb() + stored.ToString() + Resources.Messages.um() + state.LastHeartbeatUtc.ToString());
            if (TryGet(values, Resources.Messages.aWd(), out raw) && long.TryParse(raw, out stored) && stored != state.SeenServerTimeUtc)
                mismatches.Add(Resources.Messages.BpC() + stored.ToString() + Resources.Messages.um() + state.SeenServerTimeUtc.ToString());

            string flag;
            if (TryGet(values, Resources.Messages.avy(), out flag))
            {
                // Any stored text other than EX() counts as not revoked.
                bool revoked = flag == Resources.Messages.EX();
                if (revoked != state.Revoked)
                {
                    mismatches.Add(Resources.Messages.Bpc()
                        + (revoked ? Resources.Messages.EX() : Resources.Messages.aO())
                        + Resources.Messages.um()
                        + (state.Revoked ? Resources.Messages.EX() : Resources.Messages.aO()));
                }
            }

            // Text fields compare as cleaned values and blob or signature as hashes, so these
            // entries name the field without showing values.
            if (TryGet(values, Resources.Messages.aWa(), out raw) && !string.Equals(raw, CleanValue(state.RevokeReason), StringComparison.Ordinal))
                mismatches.Add(Resources.Messages.BpD());
            if (TryGet(values, Resources.Messages.avz(), out raw) && !string.Equals(raw, CleanValue(state.CardKey), StringComparison.Ordinal))
                mismatches.Add(Resources.Messages.Bpd());
            if (TryGet(values, Resources.Messages.BpE(), out raw) && !string.Equals(raw, HashValue(state.BlobJson), StringComparison.Ordinal))
                mismatches.Add(Resources.Messages.Bpe());
            if (TryGet(values, Resources.Messages.BpF(), out raw) && !string.Equals(raw, HashValue(state.Signature), StringComparison.Ordinal))
                mismatches.Add(Resources.Messages.Bpf());
            return mismatches;
        }

        /// <summary>
        /// Overwrites state with every counter that parses, plus the revoked flag, revoke reason
        /// and card key. Blob and signature are left alone. Null text or state does nothing.
        /// VerifyGuard re-merges the counters right after calling this.
        /// </summary>
        public static void ApplyState(string text, LicenseState state)
        {
            Dictionary<string, string> values = ParseLines(text);
            if (values == null || state == null)
                return;

            string raw;
            long stored;
            if (TryGet(values, Resources.Messages.aWE(), out raw) && long.TryParse(raw, out stored))
                state.RunCount = stored;
            if (TryGet(values, Resources.Messages.aWc(), out raw) && long.TryParse(raw, out stored))
                state.FirstRunUtc = stored;
            if (TryGet(values, Resources.Messages.aWD(), out raw) && long.TryParse(raw, out stored))
                state.LastHeartbeatUtc = stored;
            if (TryGet(values, Resources.Messages.aWd(), out raw) && long.TryParse(raw, out stored))
                state.SeenServerTimeUtc = stored;
            if (TryGet(values, Resources.Messages.avy(), out raw))
                state.Revoked = raw == Resources.Messages.EX();
            if (TryGet(values, Resources.Messages.aWa(), out raw))
                state.RevokeReason = raw;
            if (TryGet(values, Resources.Messages.avz(), out raw))
                state.CardKey = raw;
        }

        private static bool TryGet(Dictionary<string, string> values, string key, out string value)
        {
            return values.TryGetValue(key, out value);
        }

        /// <summary>
        /// Removes ou() occurrences, splits on '\n', and keeps only lines whose '=' comes after at
        /// least one character. The key is the text before the first '=', so "a=b=c" yields key "a"
        /// and value "b=c". A later duplicate key overwrites an earlier one. With no pairs it
        /// returns null, so blank text and keyless text are treated alike.
        /// </summary>
        private static Dictionary<string, string> ParseLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in text.Replace(Resources.Messages.ou(), Resources.Messages.c()).Split('\n', StringSplitOptions.None))
            {
                if (line.Length == 0)
                    continue;
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return values.Count > 0 ? values : null;
        }

        /// <summary>
        /// Tries the Guard field first, and any decryptable guard there is verified even if it
        /// fails. The registry or file copy is used only when its card key is non-blank and equals
        /// the cleaned current key, so a guard saved for another key is ignored. A non-empty Guard
        /// that failed to decrypt gives Unreadable; anything else falls through to Missing.
        /// </summary>
        public static GuardStatus LoadStatus(LicenseState state, out string detail)
        {
            detail = null;
            if (state == null)
                return GuardStatus.Missing;

            string guard = UnprotectString(state.Guard);
            if (guard != null)
                return VerifyGuard(guard, state, Resources.Messages.BpG(), out detail);

            string stored = UnprotectString(ReadStoredGuard());
            if (stored != null)
            {
                Dictionary<string, string> values = ParseLines(stored);
                string cardKey;
                if (values != null
                    && TryGet(values, Resources.Messages.avz(), out cardKey)
                    && !string.IsNullOrWhiteSpace(cardKey)
                    && string.Equals(cardKey, CleanValue(state.CardKey), StringComparison.Ordinal))
                {
                    return VerifyGuard(stored, state, Resources.Messages.Bpg(), out detail);
                }
            }

            if (!string.IsNullOrEmpty(state.Guard))
            {
                detail = Resources.Messages.BpH();
                return GuardStatus.Unreadable;
            }
            return GuardStatus.Missing;
        }

        public static bool IsRevocationLine(string line)
        {
            return line.StartsWith(Resources.Messages.avy(), StringComparison.Ordinal)
                || line.StartsWith(Resources.Messages.avz(), StringComparison.Ordinal)
                || line.StartsWith(Resources.Messages.aWa(), StringComparison.Ordinal);
        }

        public static bool IsCounterLine(string line)
        {
            return line.StartsWith(Resources.Messages.aWE(), StringComparison.Ordinal)
                || line.StartsWith(Resources.Messages.aWc(), StringComparison.Ordinal)
                || line.StartsWith(Resources.Messages.aWD(), StringComparison.Ordinal)
                || line.StartsWith(Resources.Messages.aWd(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true at the first line that is a revocation line or that is neither a counter
        /// line nor a blob or signature hash line. A null or empty list gives false.
        /// </summary>
        public static bool HasUnknownLine(List<string> lines)
        {
            if (lines == null)
                return false;
            foreach (string line in lines)
            {
                if (IsRevocationLine(line))
                    return true;
                if (!IsCounterLine(line)
                    && !line.StartsWith(Resources.Messages.BpE(), StringComparison.Ordinal)
                    && !line.StartsWith(Resources.Messages.BpF(), StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The four counters are copied before ApplyState overwrites them, because the merge below
        /// needs the values in memory. With no mismatches the result is Ok with a null detail.
        /// </summary>
        private static GuardStatus VerifyGuard(string text, LicenseState state, string source, out string detail)
        {
            detail = null;
            Dictionary<string, string> values = ParseLines(text);
            if (values == null)
            {
                detail = source + Resources.Messages.Bph();
                return GuardStatus.Mismatch;
            }

            long firstRun = state.FirstRunUtc;
            long lastHeartbeat = state.LastHeartbeatUtc;
            long seenServer = state.SeenServerTimeUtc;
            long runCount = state.RunCount;

            List<string> mismatches = FindStateMismatches(text, state);
            if (mismatches.Count == 0)
                return GuardStatus.Ok;

            // Computed before ApplyState changes state, while mismatches still describe the
            // pre-merge values.
            bool tampered = HasUnknownLine(mismatches);
            ApplyState(text, state);

            string raw;
            long stored;
            // Server time and run count keep the larger value, and heartbeat and first run keep
            // the earliest positive one. Example: stored RunCount 7 and current 5 gives 7; stored
            // FirstRun 0 and current 100 gives 100.
            if (TryGet(values, Resources.Messages.aWd(), out raw) && long.TryParse(raw, out stored))
                state.SeenServerTimeUtc = Math.Max(stored, seenServer);
            if (TryGet(values, Resources.Messages.aWE(), out raw) && long.TryParse(raw, out stored))
                state.RunCount = Math.Max(stored, runCount);
            if (TryGet(values, Resources.Messages.aWD(), out raw) && long.TryParse(raw, out stored))
                state.LastHeartbeatUtc = EarliestPositive(stored, lastHeartbeat);
            if (TryGet(values, Resources.Messages.aWc(), out raw) && long.TryParse(raw, out stored))
                state.FirstRunUtc = EarliestPositive(stored, firstRun);

            // Both outcomes list the differences joined by IL(). Only differences found tampered
            // give Mismatch; counter or hash drift alone still returns Ok.
            if (tampered)
            {
                detail = source + Resources.Messages.BpI() + string.Join(Resources.Messages.IL(), mismatches.ToArray());
                return GuardStatus.Mismatch;
            }
            detail = source + Resources.Messages.Bpi() + string.Join(Resources.Messages.IL(), mismatches.ToArray());
            return GuardStatus.Ok;
        }

        /// <summary>
        /// Zero or negative counts as unset: (0, 50) gives 50, (30, 50) gives 30, and if both are
        /// unset the second is returned.
        /// </summary>
        private static long EarliestPositive(long first, long second)
        {
            if (first <= 0L)
                return second;
            if (second <= 0L)
                return first;
            return first >= second ? second : first;
        }

        /// <summary>
        /// If protection fails, the empty result leaves both Guard and the stored copy unchanged.
        /// Guard is set before the write, so the in-memory copy updates even when storage fails.
        /// Exceptions are swallowed.
        /// </summary>
        public static void SaveGuard(LicenseState state)
        {
            if (state == null)
                return;
            try
            {
                string guard = ProtectString(SerializeState(state));
                if (string.IsNullOrEmpty(guard))
                    return;
                state.Guard = guard;
                WriteStoredGuard(guard);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the text and the entropy into unmanaged buffers, calls CryptProtectData without
        /// the local-machine flag, so the default user scope applies, then copies the output out as
        /// base64. Null or empty input, or any failure, returns null.
        /// </summary>
        internal static string ProtectString(string plain)
        {
            if (string.IsNullOrEmpty(plain))
                return null;

            byte[] data = Encoding.UTF8.GetBytes(plain);
            DataBlob input = default(DataBlob);
            DataBlob entropy = default(DataBlob);
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr entropyPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            try
            {
                inputPtr = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, inputPtr, data.Length);
                input.cbData = data.Length;
                input.pbData = inputPtr;

                entropyPtr = Marshal.AllocHGlobal(Entropy.Length);
                Marshal.Copy(Entropy, 0, entropyPtr, Entropy.Length);
                entropy.cbData = Entropy.Length;
                entropy.pbData = entropyPtr;

                DataBlob output;
                if (!CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output))
                    return null;

                // Captured before copying, so finally frees the Windows buffer even if the copy
                // throws.
                outputPtr = output.pbData;
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return Convert.ToBase64String(result);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (outputPtr != IntPtr.Zero)
                    LocalFree(outputPtr);
                if (inputPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(inputPtr);
                if (entropyPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(entropyPtr);
            }
        }

        /// <summary>
        /// Blank or non-base64 input returns null before any native call. Otherwise it mirrors
        /// ProtectString. DPAPI failure returns null, for example for data protected under another
        /// user or with different entropy.
        /// </summary>
        internal static string UnprotectString(string protectedText)
        {
            if (string.IsNullOrWhiteSpace(protectedText))
                return null;

            byte[] data;
            try
            {
                data = Convert.FromBase64String(protectedText);
            }
            catch
            {
                return null;
            }

            DataBlob input = default(DataBlob);
            DataBlob entropy = default(DataBlob);
            IntPtr inputPtr = IntPtr.Zero;
            IntPtr entropyPtr = IntPtr.Zero;
            IntPtr outputPtr = IntPtr.Zero;
            try
            {
                inputPtr = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, inputPtr, data.Length);
                input.cbData = data.Length;
                input.pbData = inputPtr;

                entropyPtr = Marshal.AllocHGlobal(Entropy.Length);
                Marshal.Copy(Entropy, 0, entropyPtr, Entropy.Length);
                entropy.cbData = Entropy.Length;
                entropy.pbData = entropyPtr;

                DataBlob output;
                if (!CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output))
                    return null;

                outputPtr = output.pbData;
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return Encoding.UTF8.GetString(result);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (outputPtr != IntPtr.Zero)
                    LocalFree(outputPtr);
                if (inputPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(inputPtr);
                if (entropyPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(entropyPtr);
            }
        }

        /// <summary>
        /// Fallback guard file, kept in the same IE() folder under the data root that TrialPolicy
        /// uses.
        /// </summary>
        private static string GetFallbackPath()
        {
            return BridgeEnvironment.CombinePaths(new string[]
            {
                BridgeEnvironment.GetDataRoot(),
                Resources.Messages.IE(),
                Resources.Messages.BpJ()
            });
        }

        internal static void DeleteFallbackFile()
        {
            try
            {
                if (File.Exists(GetFallbackPath()))
                    File.Delete(GetFallbackPath());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The registry value wins when it is non-empty; otherwise the fallback file is read and
        /// trimmed. Errors in either step are skipped. Returns null when neither source holds text.
        /// </summary>
        private static string ReadStoredGuard()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
                {
                    if (key != null)
                    {
                        string value = key.GetValue(Resources.Messages.Bpj()) as string;
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                string path = GetFallbackPath();
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    if (!string.IsNullOrEmpty(text))
                        return text.Trim();
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// After a successful registry write, the fallback file is deleted so an older copy cannot
        /// be read later if the registry value disappears. If the registry fails, the guard goes to
        /// the file without a BOM, creating the folder when needed. EK() is recorded on success and
        /// GD() if the file write also fails.
        /// </summary>
        private static void WriteStoredGuard(string guard)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
                {
                    if (key != null)
                    {
                        key.SetValue(Resources.Messages.Bpj(), guard, RegistryValueKind.String);
                        LastBackendForDiagnostics = Resources.Messages.BpK();
                        DeleteFallbackFile();
                        return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                string path = GetFallbackPath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, guard ?? Resources.Messages.c(), new UTF8Encoding(false));
                LastBackendForDiagnostics = Resources.Messages.EK();
            }
            catch
            {
                LastBackendForDiagnostics = Resources.Messages.GD();
            }
        }

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout, a byte count followed by a pointer. The default
        /// sequential layout keeps that field order for marshalling.
        /// </summary>
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }
    }
}
