/*
 * Computes a short content fingerprint of a file, a byte array or a UTF-8 string. Each input is
 * hashed with SHA-256, and Hex keeps the first four hash bytes as eight lowercase hex characters.
 * Of returns an empty string when the path is empty, the file is missing or the read fails, and
 * Display turns that empty result into placeholder text.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AtasMtBridge.Diagnostics
{
    /// <summary>
    /// 工具文件的内容指纹（SHA-256 前 4 字节 → 8 位十六进制）。
    /// </summary>
    public static class ConfigFingerprint
    {
        /// <summary>hex 字符数。</summary>
        public const int HexChars = 8;   // SHA-256 前 8 位（4 字节），够辨认、不占屏

        /// <summary>
        /// 内容指纹（取前 4 字节）；失败或文件不存在返回 ""。
        /// </summary>
        public static string Of(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return "";
                if (!File.Exists(path)) return "";
                // FileShare.ReadWrite lets the hash be taken while another process still has the
                // file open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha = SHA256.Create())
                {
                    return Hex(sha.ComputeHash(fs));
                }
            }
            catch { return ""; }
        }

        public static string OfBytes(byte[] bytes)
        {
            if (bytes == null) bytes = new byte[0];
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        public static string OfText(string text)
        {
            return OfBytes(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>读不到时显示占位文字。</summary>
        public static string Display(string fingerprint)
        {
            return string.IsNullOrEmpty(fingerprint) ? "(读不到)" : fingerprint;
        }

        private static string Hex(byte[] hash)
        {
            var s = new StringBuilder(HexChars);
            // HexChars / 2 bytes at two hex digits each give exactly HexChars characters, so 4
            // bytes become 8 characters; a shorter hash stops the loop early.
            for (var i = 0; i < HexChars / 2 && i < hash.Length; i++) s.Append(hash[i].ToString("x2"));
            return s.ToString();
        }
    }
}
