namespace Licensing
{
    internal static class Pair
    {
        /// <summary>
        /// The card key as it is stored and sent: trimmed and upper-cased. Null gives null.
        /// </summary>
        public static string b(string cardKey)
        {
            return cardKey?.Trim().ToUpperInvariant();
        }
    }
}
