using System;

namespace App
{
    /// <summary>
    /// The desktop app's entry point: hands the command line to LayoutChecks.RunLauncher, which runs the
    /// command-line commands or starts the window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The app's relays keep their log out of the console (AcceptOrdersPanel.RelayRuntime.cs sets the same before the
            // page's relay starts); the self-check's probe relay would otherwise write into the JSON report's output.
            AtasBridgeRelay.Log.EchoToConsole = false;
            return LayoutChecks.RunLauncher(args);
        }

        /// <summary>Records a failure that the caller chose to survive.</summary>
        internal static void LogBestEffortFailure(string what, Exception ex) => AppLogger.LogException(what, ex);
    }
}
