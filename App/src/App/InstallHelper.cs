/*
 * Keeps, in a small text file under the data root, the value for which the install information
 * dialog was last handled, and shows the dialog again when the built-in Messages.KX() value
 * differs. ReadStoredValue and WriteStoredValue trim values and swallow file errors, NeedsUpdate
 * makes the decision, and ShowInstallDialog ties these together and logs the outcome through
 * AppLogger.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Messages = Resources.Messages;

namespace App
{
    internal static class InstallHelper
    {
        public static string GetConfigFilePath()
        {
            return Path.Combine(BridgeEnvironment.GetDataRoot(), Messages.IE(), Messages.xI());
        }

        public static string ReadStoredValue()
        {
            try
            {
                string path = GetConfigFilePath();
                if (!File.Exists(path))
                    return Messages.c();
                // A missing file or a read error gives Messages.c(), which NeedsUpdate treats like
                // any other stored text.
                return (File.ReadAllText(path) ?? Messages.c()).Trim();
            }
            catch
            {
                return Messages.c();
            }
        }

        public static void WriteStoredValue(string value)
        {
            try
            {
                string path = GetConfigFilePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Creates the parent folder first if needed; write errors are ignored, so the next
                // read may still return the old value.
                File.WriteAllText(path, (value ?? Messages.c()).Trim());
            }
            catch
            {
            }
        }

        public static bool NeedsUpdate(string stored, string current, bool suppressed, bool whenUnknown)
        {
            // Checked in order: suppressed or blank current gives false, blank stored gives
            // whenUnknown, else a mismatch is tested. Stored " v2 " and current "V2" match after
            // trimming with case ignored, so the result is false.
            if (suppressed)
                return false;
            if (string.IsNullOrWhiteSpace(current))
                return false;
            if (string.IsNullOrWhiteSpace(stored))
                return whenUnknown;
            return !string.Equals(stored.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFileInstalled()
        {
            try
            {
                // Same location as the bridge artifact from BuildInstallItems: the cache folder
                // plus Messages.iE().
                return File.Exists(Path.Combine(BridgeEnvironment.GetDataRoot(), Messages.Js(), Messages.jQ(), Messages.iE()));
            }
            catch
            {
                return false;
            }
        }

        public static string BuildInfoText(string stored, string current, string extra)
        {
            var text = new StringBuilder();
            // The first line differs depending on whether a stored value exists, and a null
            // current value is shown as Messages.IG().
            text.AppendLine(string.IsNullOrWhiteSpace(stored)
                ? Messages.xj() + (current ?? Messages.IG()) + Messages.jB()
                : Messages.xi() + stored.Trim() + Messages.xJ() + (current ?? Messages.IG()) + Messages.jB());
            text.AppendLine();
            text.AppendLine(Messages.xK());
            text.AppendLine(Messages.xk());
            text.AppendLine();
            text.AppendLine(Messages.xL());
            text.AppendLine(Messages.xl());
            text.AppendLine(Messages.xM());
            text.AppendLine(Messages.xm());
            // The extra section is added only for non-blank text.
            if (!string.IsNullOrWhiteSpace(extra))
            {
                text.AppendLine();
                text.AppendLine(Messages.xN());
                text.AppendLine(Messages.he() + extra.Trim());
            }
            text.AppendLine();
            text.AppendLine(Messages.xn());
            text.AppendLine(Messages.xO());
            return text.ToString();
        }

        public static void ShowInstallDialog(IWin32Window owner, string extra, bool suppressed)
        {
            if (suppressed)
                return;

            try
            {
                string stored = ReadStoredValue();
                // With no stored value, the dialog appears only if the bridge file exists.
                // Otherwise the current value is recorded quietly so the check does not repeat.
                if (!NeedsUpdate(stored, Messages.KX(), false, IsFileInstalled()))
                {
                    AppLogger.LogWarning(Messages.xo() + (string.IsNullOrEmpty(stored) ? Messages.xP() : stored)
                        + Messages.xp() + IsFileInstalled().ToString() + Messages.bl());
                    WriteStoredValue(Messages.KX());
                    return;
                }

                try
                {
                    MessageBox.Show(owner, BuildInfoText(stored, Messages.KX(), extra), Messages.xQ(),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    AppLogger.LogException(Messages.xq(), ex);
                    // If the dialog fails, nothing is stored, so it will be tried again on the
                    // next call.
                    return;
                }

                // Stored only after the dialog closes, so it will not show again until
                // Messages.KX() changes.
                WriteStoredValue(Messages.KX());
                AppLogger.LogWarning(Messages.xR() + stored + Messages.xr());
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.xS(), ex);
            }
        }
    }
}
