using System;
using System.IO;
using App;

namespace Licensing
{
    /// <summary>Keeps the close-window preference in a small text file and resolves it.</summary>
    internal static class ActionStorage
    {
        private static string DefaultPath()
        {
            return Path.Combine(BridgeEnvironment.GetConfigDir(), Resources.Messages.CloseActionFile());
        }

        public static string ActionToText(CloseAction action)
        {
            switch (action)
            {
                case CloseAction.Tray: return Resources.Messages.Bij();
                case CloseAction.Exit: return Resources.Messages.BiK();
                default: return Resources.Messages.Bik();
            }
        }

        /// <summary>Tray and Exit by their texts; anything else is the default, Ask.</summary>
        public static CloseAction ParseAction(string text)
        {
            string t = text?.Trim();
            if (t == Resources.Messages.Bij()) return CloseAction.Tray;
            if (t == Resources.Messages.BiK()) return CloseAction.Exit;
            return default(CloseAction);
        }

        /// <summary>The saved action (path null = the app's own file); the default when missing or unreadable.</summary>
        public static CloseAction LoadAction(string path)
        {
            try
            {
                string file = path ?? DefaultPath();
                if (!File.Exists(file)) return default(CloseAction);
                return ParseAction(File.ReadAllText(file));
            }
            catch { return default(CloseAction); }
        }

        public static bool SaveAction(CloseAction action, string path)
        {
            try
            {
                string file = path ?? DefaultPath();
                string dir = Path.GetDirectoryName(file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(file, ActionToText(action));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Without a tray icon, or when headless, the window just closes (Tray and Exit need the
        /// tray, Ask needs a user). Otherwise the saved action stands.
        /// </summary>
        public static CloseDecision ResolveCloseAction(CloseAction action, bool hasTray, bool headless)
        {
            if (!hasTray || headless) return CloseDecision.Close;
            switch (action)
            {
                case CloseAction.Tray: return CloseDecision.Tray;
                case CloseAction.Exit: return CloseDecision.Exit;
                default: return CloseDecision.Ask;
            }
        }
    }
}
