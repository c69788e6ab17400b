using System.IO;
using System.Text.Json;

namespace Licensing
{
    internal static partial class TrialPolicy
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Null when no state has been saved or it cannot be read; CanAttemptTrial then allows a
        /// try.
        /// </summary>
        public static TrialState LoadState()
        {
            try
            {
                string path = GetStatePath();
                return File.Exists(path) ? JsonSerializer.Deserialize<TrialState>(File.ReadAllText(path), Options) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed.
        /// </summary>
        public static void SaveState(TrialState state)
        {
            try
            {
                string path = GetStatePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(state, Options));
            }
            catch
            {
            }
        }
    }
}
