using System;
using System.Linq;
using System.Windows.Forms;
using App;
using Licensing;

namespace LayoutAudit
{
    /// <summary>Help actions of the settings dialog and the tray menu: the help note and the folders it points to.</summary>
    internal static class HelpActions
    {
        private static MainForm Main(object owner)
        {
            return owner as MainForm ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        }

        /// <summary>Opens the app's own folder.</summary>
        public static void OpenAppFolder(object owner) { Main(owner)?.OpenFolder(AppContext.BaseDirectory); }

        /// <summary>Opens the app's data folder.</summary>
        public static void OpenDataFolder(SettingsForm form) { Main(form)?.OpenFolder(BridgeEnvironment.GetDataRoot()); }

        /// <summary>The note shown beside the help buttons.</summary>
        public static string HelpNote() { return Resources.Messages.HelpNote(); }
    }
}
