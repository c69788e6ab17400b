using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// ECDSA P-256 checks for the licence blob, the integrity manifest and update manifests. A
    /// public key is the Base64 of its SubjectPublicKeyInfo; a signature is the Base64 of r||s over
    /// the SHA-256 of the UTF-8 text. A key text that is no P-256 public key (the hidden key text is
    /// none) gives no key, which verifies nothing; other malformed input throws, and the callers
    /// count a throw as a failed check.
    /// </summary>
    internal static class Triple
    {
        /// <summary>
        /// The DER header every P-256 SubjectPublicKeyInfo starts with, up to the 0x04 of the
        /// uncompressed point; X and Y (32 bytes each) follow it.
        /// </summary>
        private static readonly byte[] P256Header =
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
            0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };

        public static ECDsa LoadPublicKey(string publicKey)
        {
            byte[] der;
            try { der = Convert.FromBase64String(publicKey); } catch (FormatException) { return null; }
            if (der.Length != P256Header.Length + 64 || !der.Take(P256Header.Length).SequenceEqual(P256Header))
                return null;
            ECParameters parameters = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = der.Skip(P256Header.Length).Take(32).ToArray(),
                    Y = der.Skip(P256Header.Length + 32).ToArray()
                }
            };
            return ECDsa.Create(parameters);
        }

        public static ECDsa a(string publicKey)
        {
            return LoadPublicKey(publicKey);
        }

        public static ECDsa ImportPublicKey(string publicKey)
        {
            return LoadPublicKey(publicKey);
        }

        public static bool VerifySignature(string payload, string signature, ECDsa key)
        {
            if (payload == null || string.IsNullOrEmpty(signature) || key == null)
                return false;
            return key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// Verifies the signature over the blob's exact text.
        /// </summary>
        public static bool A(PairRecord blob, string signature, ECDsa key)
        {
            return blob != null && VerifySignature(blob.Json, signature, key);
        }
    }
}
