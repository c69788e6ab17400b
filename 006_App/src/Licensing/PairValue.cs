using System.Collections.Generic;

namespace Licensing
{
    internal static class PairValue
    {
        /// <summary>
        /// Retired signing public keys, tried after the current one. None is known, so the list
        /// is empty.
        /// </summary>
        public static List<string> LegacyPublicKeys { get; } = new List<string>();
    }
}
