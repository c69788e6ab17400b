/*
 * Checks an ECDSA signature, given as base64, over the UTF-8 bytes of a payload using SHA-256, and
 * returns false for every missing input or error instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace LayoutAudit;

/// <summary>Checks an ECDSA (SHA-256) signature, base64 encoded, over a UTF-8 payload.</summary>
internal static class SignatureVerifier
{
    public static bool Verify(string payload, string signature, ECDsa key)
    {
        if (payload == null || string.IsNullOrEmpty(signature) || key == null) return false;
        try
        {
            return key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            // Malformed base64 makes Convert.FromBase64String throw, and that lands here as a
            // failed check.
            return false;
        }
    }
}
