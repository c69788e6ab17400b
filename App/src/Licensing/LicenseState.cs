/*
 * Plain mutable record of license data that LicenseStateStore serializes, compares against a
 * protected copy and updates. Guard holds that protected copy as text.
 */
using System.Security.Cryptography;
using AtasBridgeRelay;

namespace Licensing
{
    internal sealed class LicenseState
    {
        /// <summary>
        /// Read through GetCorruptLoadCount; nothing in this class changes it.
        /// </summary>
        private static int _corruptLoads;

        public static int GetCorruptLoadCount()
        {
            return _corruptLoads;
        }

        public string BlobJson;
        public string Signature;
        public string CardKey;
        public string Token;
        public long TokenExpireAt;
        public long LastHeartbeatUtc;
        public long FirstRunUtc;
        public bool Revoked;
        public string RevokeReason;
        public long SeenServerTimeUtc;
        public long RunCount;
        /// <summary>
        /// Base64 DPAPI output set by LicenseStateStore.SaveGuard and checked by LoadStatus.
        /// </summary>
        public string Guard;
    }
}
