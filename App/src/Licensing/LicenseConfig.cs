/*
 * Resolves licensing settings from environment variables and the per-user application data folder:
 * the server base address, whether enforcement applies, how a flag string counts as "on", and
 * where local data lives. Every variable name and fallback text comes from Resources.Messages
 * accessors.
 */
using System;
using System.IO;

namespace Licensing
{
    internal static class LicenseConfig
    {
        public const string DefaultServerBase = "http://203.0.113.10";
        public const string EnvEnforce = "ATB_LICENSE_ENFORCE";
        public const int HeartbeatMinutes = 10;

        /// <summary>
        /// A non-blank override variable wins and loses all trailing '/' characters, so "x//"
        /// becomes "x" and callers can append a path that starts with '/'. Otherwise the ve() text
        /// is returned as it stands.
        /// </summary>
        public static string GetServerBase()
        {
            string value = Environment.GetEnvironmentVariable(Resources.Messages.Bpl());
            if (!string.IsNullOrWhiteSpace(value))
                return value.TrimEnd('/');
            return Resources.Messages.ve();
        }

        public static bool IsEnforced()
        {
            return IsEnforceValueAllowed(Environment.GetEnvironmentVariable(Resources.Messages.Zl()));
        }

        internal static bool IsEnforceValueAllowed(string value)
        {
            return true;
        }

        /// <summary>
        /// Null or whitespace is false. The trimmed value must equal aO() exactly (case-sensitive)
        /// or match one of three other strings ignoring case, so "  X  " is tested as "X".
        /// </summary>
        internal static bool IsTruthyFlag(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            string trimmed = value.Trim();
            return trimmed == Resources.Messages.aO()
                || string.Equals(trimmed, Resources.Messages.i(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, Resources.Messages.Wn(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, Resources.Messages.IF(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins ApplicationData with two subfolder names. No directory is created here.
        /// </summary>
        public static string GetDataDirectory()
        {
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.Messages.IE()),
                Resources.Messages.ma());
        }
    }
}
