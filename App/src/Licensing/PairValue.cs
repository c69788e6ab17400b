using System.Collections.Generic;

namespace Licensing
{
    internal static class PairValue
    {
        /// <summary>
        /// Retired signing public keys, tried after the current one. None is known, so the list
        /// is empty, and it is read-only.
        /// </summary>
        public static IReadOnlyList<string> LegacyPublicKeys { get; } = new string[0];
    }
}
