/*
 * Checks the application directory once per process and caches the outcome. EnsureChecked runs
 * CheckDirectory on the base directory, records a status and a detail text, and also stores a
 * short hash of the running module. GetStatus, GetDetail and GetModuleHash each trigger that check
 * on first use and then return the cached values. VerifyRecord accepts a signed IntegrityRecord
 * whose signature matches the current key or any legacy key.
 */
using System;


using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LayoutAudit;
using Resources;

namespace Licensing
{
/// <summary>
/// A signed record: canonical text, its signature and a key id, with the format version defaulting
/// to 1.
/// </summary>
internal sealed class IntegrityRecord
{
    public int Version = 1;
    public string KeyId;
    public string Canonical;
    public string Sig;
}

internal static partial class IntegrityCheck
{
    public const string FileName = "integrity.json";
    private const string CanonicalFirstLine = "atb-integrity";
    private const string CanonicalVersion = "v=1";
    internal const bool PackagedBuild = true;

    private static bool _checked;
    private static string _detail;
    private static string _moduleHash;
    public const string NotPackagedNotice = "开发构建（未打包）：不校验程序文件完整性 —— 正式安装包会自动校验，这一条不是问题。";

    // Computed once and cached.
    public static IntegrityStatus GetStatus()
    {
        EnsureChecked();
        return _status;
    }

    public static string GetDetail()
    {
        EnsureChecked();
        return _detail;
    }

    // First 16 hex digits of the SHA-256 of the running assembly file.
    public static string GetModuleHash()
    {
        EnsureChecked();
        return _moduleHash;
    }

    // Runs the full check at most once per process and caches the result.
    public static void EnsureChecked()
    {
        if (_checked)
        {
            return;
        }
        // The flag is set before the check runs, so a failed check is not retried. An exception is
        // recorded as Modified together with its message.
        _checked = true;
        try
        {
            _status = CheckDirectory(AppContext.BaseDirectory, out _detail);
        }
        catch (Exception ex)
        {
            _status = IntegrityStatus.Modified;
            _detail = Messages.IntegrityErrorPrefix() + ex.Message;
        }
        // The module hash is computed even when the directory check failed.
        _moduleHash = ComputeModuleHash();
    }

    // Uses the running assembly's own location, falling back to the packaged
    // module file name in the application directory.
    private static string ComputeModuleHash()
    {
        try
        {
            string path = typeof(IntegrityCheck).Assembly.Location;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, Messages.ModuleFileName());
            }
            if (!File.Exists(path))
            {
                return null;
            }
            string hash = HashFile(path);
            // Keeps the first 16 characters, or returns a shorter hash whole; null means no module
            // file was found or hashing failed.
            return hash.Length >= 16 ? hash.Substring(0, 16) : hash;
        }
        catch
        {
            return null;
        }
    }

    public static IntegrityStatus CheckDirectory(string contentRoot, out string detail)
    {
        // Forwards to the overload with the flag set to true.
        return CheckDirectory(contentRoot, true, out detail);
    }

    /// <summary>
    /// Tries the current public key, then each legacy key in order, and returns true on the first
    /// signature match. Any exception during key import or verification gives false.
    /// </summary>
    private static bool VerifyRecord(IntegrityRecord man)
    {
        try
        {
            using (ECDsa current = Triple.ImportPublicKey(Messages.SigningPublicKey()))
            {
                if (Triple.VerifySignature(man.Canonical, man.Sig, current))
                {
                    return true;
                }
            }
            foreach (string retired in PairValue.LegacyPublicKeys)
            {
                using (ECDsa key = Triple.ImportPublicKey(retired))
                {
                    if (Triple.VerifySignature(man.Canonical, man.Sig, key))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
        }
        return false;
    }

    private static string HashFile(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream s = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(s);
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                // Formats each byte of the SHA-256 digest with the shared byte format and appends
                // them in order.
                sb.Append(hash[i].ToString(Messages.HashByteFormat()));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The default until EnsureChecked assigns the real result.
    /// </summary>
    private static IntegrityStatus _status = IntegrityStatus.Absent;
}
}
