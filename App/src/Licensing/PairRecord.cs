using System.Text.Json;

namespace Licensing
{
    /// <summary>
    /// The signed licence blob. Json is the exact text the signature covers; the other fields are
    /// read from it and mean nothing until Triple.A has verified that text.
    /// </summary>
    internal sealed class PairRecord
    {
        public string Json;
        public string Machine;
        public long ExpireAt;
        public bool Trial;

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Throws on text that is not a JSON object.
        /// </summary>
        public static PairRecord Parse(string json)
        {
            PairRecord record = JsonSerializer.Deserialize<PairRecord>(json, Options);
            record.Json = json;
            return record;
        }
    }
}
