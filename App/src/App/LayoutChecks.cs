/*
 * Runs the launcher. It reads the command-line arguments and either runs one console command and
 * returns its exit code, or starts the windowed app. Console flags are tested in a fixed order, so
 * the first flag that matches wins, and each of those branches attaches a console first. The
 * windowed path uses a named mutex and a named event to keep one instance running and to let a
 * later launch wake that instance. It then applies a pending update (which may relaunch the app),
 * refreshes artifacts, sets the theme, hooks the global exception handlers and runs MainForm. The
 * rest of the file holds helpers for classifying exceptions, relaunching, placing the window by
 * monitor DPI, and reading arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace App
{
    internal static partial class LayoutChecks
    {
        // Named mutex enforces a single app instance.
        private const string MutexName = @"Global\AtasMtBridgeApp.SingleInstance.v1";
        // Named event that a second instance sets to ask the running one to show itself.
        private const string SignalName = @"Global\AtasMtBridgeApp.Activate.v1";

        /// <summary>
        /// The main form once it has been created. NotifyMainWindow and ShowFatalError read it and
        /// may run off the UI thread, so both check it for null and disposal before use.
        /// </summary>
        private static MainForm _main;
        /// <summary>
        /// Set when the single-instance check creates the mutex. RunLauncher's finally block
        /// releases and disposes it after the message loop ends; the second-instance path returns
        /// before that block.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// When true, the process runs a non-interactive command and must not
        /// rewrite the theme preference.
        /// </summary>
        internal static bool SuppressThemePrefWrite;

        /// <summary>
        /// These are the Win32 message numbers 0x020A, 0x0231 and 0x0232 written in decimal.
        /// </summary>
        private const int WM_MOUSEWHEEL = 522;
        private const int WM_ENTERSIZEMOVE = 561;
        private const int WM_EXITSIZEMOVE = 562;

        /// <summary>
        /// Takes a flag that chooses which monitor to return when the point is on none; the value 2
        /// used below is MONITOR_DEFAULTTONEAREST.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint MonitorFromPoint(NativePoint point, uint flags);

        /// <summary>
        /// Returns an HRESULT, where 0 means success. A dpiType of 0 asks for the effective DPI,
        /// the value that reflects the user's scaling setting.
        /// </summary>
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// On success, an awareness of 0 means the process is DPI-unaware and sees virtualized
        /// coordinates.
        /// </summary>
        [DllImport("shcore.dll")]
        private static extern int GetProcessDpiAwareness(nint process, out int awareness);

        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(nint process, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        /// <summary>
        /// Returns the process exit code: 0 after a normal run or a successful command, and 1 or
        /// another nonzero code when a command fails or startup throws. A second instance returns 0
        /// as soon as it has signalled the first one.
        /// </summary>
        [STAThread]
        internal static int RunLauncher(string[] args)
        {
            // Any failure here is ignored, and startup continues in whatever DPI mode is already
            // in effect.
            try
            {
                // Use the modern Windows high-DPI mode so text stays sharp when
                // the window is moved between monitors with different scaling.
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            }
            catch
            {
            }
            Theme.DetectSystemDpi();
            // True when any argument is present other than the start-minimized flag, the
            // post-update flag, or the parent-id flag with its value. For example, args [YQ,
            // "1234", Yt] gives false, so a relaunched copy still counts as interactive.
            BridgeEnvironment.NonInteractiveRun = HasUnrecognizedArgs(args);
            if (BridgeEnvironment.NonInteractiveRun)
            {
                // Stops command-line runs from overwriting the user's saved theme choice.
                SuppressThemePrefWrite = true;
            }
            AppLogger.Initialize();
            EmbeddedResources.Preload();

            bool runChecks = HasArgument(args, Messages.xZ());
            bool jsonReport = HasArgument(args, Messages.xz());
            bool statusReport = HasArgument(args, Messages.YA());

            if (runChecks || jsonReport)
            {
                ConsoleAttach.TryAttachConsole();
                // In JSON mode the sink is null, so no progress lines mix into the single JSON
                // document printed afterwards. Otherwise each check line goes straight to stdout.
                Action<string> sink = jsonReport ? null : new Action<string>(Console.WriteLine);
                CheckReport report;
                int exitCode;
                try
                {
                    // If the run throws, the method returns 1 and prints no report at all, not
                    // even a partial one.
                    exitCode = SelfCheckRunner.Run(sink, out report);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(Messages.Ya() + ex);
                    AppLogger.LogException(Messages.YB(), ex);
                    return 1;
                }
                if (jsonReport)
                {
                    // The pass flag comes from the exit code alone: it is true only when exitCode
                    // is 0.
                    Console.WriteLine(SelfCheckRunner.BuildReportJson(report, exitCode == 0));
                }
                else
                {
                    Console.Out.Flush();
                }
                return exitCode;
            }

            if (statusReport)
            {
                ConsoleAttach.TryAttachConsole();
                ShowStatusReport();
                return 0;
            }

            // The branches from here down are tested in order and each one returns. If the user
            // passes two command flags, only the earlier branch runs.
            if (HasArgument(args, Messages.Yb()))
            { ConsoleAttach.TryAttachConsole(); return c(); }
            if (HasArgument(args, Messages.YC()))
            { ConsoleAttach.TryAttachConsole(); return CaptureScreenshot(); }
            if (HasArgument(args, Messages.Yc()))
            { ConsoleAttach.TryAttachConsole(); return d(); }

            // GetArgumentValue returns null only when the flag is absent. A bare flag at the end
            // of the list yields Messages.c() instead, so validation still runs.
            string validationKey = GetArgumentValue(args, Messages.YD());
            if (validationKey != null)
            {
                ConsoleAttach.TryAttachConsole();
                return RunValidation(validationKey);
            }

            string screenshotDir = GetArgumentValue(args, Messages.Yd());
            if (screenshotDir != null)
            {
                ConsoleAttach.TryAttachConsole();
                return CaptureScreenshots(screenshotDir);
            }

            // The two bools choose the check mode. The Ye and Yf flags both lead to
            // RunChecks(true, false).
            if (HasArgument(args, Messages.YE()))
            { ConsoleAttach.TryAttachConsole(); return RunChecks(true, true); }
            if (HasArgument(args, Messages.Ye()))
            { ConsoleAttach.TryAttachConsole(); return RunChecks(true, false); }
            if (HasArgument(args, Messages.YF()))
            { ConsoleAttach.TryAttachConsole(); return RunChecks(false, false); }
            if (HasArgument(args, Messages.Yf()))
            { ConsoleAttach.TryAttachConsole(); return RunChecks(true, false); }
            if (HasArgument(args, Messages.YG()))
            { ConsoleAttach.TryAttachConsole(); return RunRelayCheck(args); }
            if (HasArgument(args, Messages.Yg()))
            { ConsoleAttach.TryAttachConsole(); return CheckAllFiles(); }
            if (HasArgument(args, Messages.YH()))
            { ConsoleAttach.TryAttachConsole(); return RunConfigCheck(); }
            if (HasArgument(args, Messages.Yh()))
            { ConsoleAttach.TryAttachConsole(); return ColumnWidths.PrintReport(); }

            if (HasArgument(args, Messages.YI()))
            {
                ConsoleAttach.TryAttachConsole();
                return ShowStatus();
            }

            if (HasArgument(args, Messages.Yi()))
            {
                ConsoleAttach.TryAttachConsole();
                Theme.QuietDialogsForDiagnostics = true;
                return RunAllChecks();
            }

            if (HasArgument(args, Messages.YJ()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunResizeBenchmark();
            }

            if (HasArgument(args, Messages.Yj()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunLayoutCheck();
            }

            if (HasArgument(args, Messages.YK()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunDragBenchmark();
            }

            if (HasArgument(args, Messages.Yk()))
            {
                ConsoleAttach.TryAttachConsole();
                // The scenario name is taken from the next argument or from the inline
                // name-plus-separator form. If neither is present, ScenarioRunner receives
                // Messages.c().
                return ScenarioRunner.Run(GetArgumentValue(args, Messages.Yk()));
            }

            if (HasArgument(args, Messages.YL()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunStagedCheck();
            }

            if (HasArgument(args, Messages.Yl()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunSmokeTest();
            }

            if (HasArgument(args, Messages.YM()))
            {
                ConsoleAttach.TryAttachConsole();
                return ExportReport(GetArgumentValue(args, Messages.YM()));
            }

            if (HasArgument(args, Messages.Ym()))
            {
                ConsoleAttach.TryAttachConsole();
                return ListArtifacts();
            }

            if (HasArgument(args, Messages.YN()))
            {
                ConsoleAttach.TryAttachConsole();
                return ShowReleaseInfo(GetArgumentValue(args, Messages.YN()));
            }

            if (HasArgument(args, Messages.Yn()))
            {
                ConsoleAttach.TryAttachConsole();
                return CheckInstallation(GetArgumentValue(args, Messages.Yn()));
            }

            if (HasArgument(args, Messages.YO()))
            {
                ConsoleAttach.TryAttachConsole();
                return VerifyManifest(GetArgumentValue(args, Messages.YO()), GetArgumentValue(args, Messages.Yo()));
            }

            if (HasArgument(args, Messages.YP()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunSelfTest();
            }

            if (HasArgument(args, Messages.Yp()))
            {
                ConsoleAttach.TryAttachConsole();
                return RunSignatureCheck(GetArgumentValue(args, Messages.Yp()));
            }

            // This runs before the mutex is created. A copy started by RelaunchSibling therefore
            // waits for its parent to exit instead of finding the mutex still held and quitting as
            // a second instance.
            WaitForParentExit(GetArgumentValue(args, Messages.YQ()));

            bool allowMultiInstance = HasArgument(args, Messages.Yq());
            // EventWaitHandle objects intentionally primarily stay open for app lifetime.
            EventWaitHandle activationSignal = null;
            // With the multi-instance flag, neither the mutex nor the event is created. No
            // activation listener starts, and other copies cannot bring this window forward.
            if (!allowMultiInstance)
            {
                bool isFirst;
                try
                {
                    // Creates the mutex with initial ownership requested. isFirst comes back true
                    // only when the call created the mutex.
                    _mutex = new Mutex(true, MutexName, out isFirst);
                    isFirst = isFirst && InstanceLock.Claim(MutexName); // Mono: named mutexes stay in their process
                }
                catch
                {
                    // If the mutex cannot be created, startup carries on without single-instance
                    // protection. _mutex may then be null, and the finally block skips it.
                    isFirst = true; // mutex unavailable; proceed as single process
                }

                if (!isFirst)
                {
                    // Another copy is already running: ask it to show itself then exit.
                    AppLogger.LogWarning(Messages.Yr());
                    try
                    {
                        InstanceLock.Signal(MutexName); // Mono: the named event below is never found
                        EventWaitHandle existing;
                        // The event exists only if the first instance managed to create it. If it
                        // cannot be opened, the activation request is dropped quietly.
                        if (EventWaitHandle.TryOpenExisting(SignalName, out existing))
                        {
                            activationSignal = existing;
                            activationSignal.Set();
                        }
                    }
                    catch
                    {
                    }
                    // The second instance exits here before any UI, update or theme work runs.
                    return 0;
                }

                try
                {
                    // Auto-reset event: each Set() wakes one waiter, used to bring
                    // the window forward when a second instance is launched.
                    activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName, out bool signalFirst);
                    InstanceLock.Forward(activationSignal); // Mono: a second copy's signal arrives by loopback
                }
                catch { }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // The key is disposed as soon as the update step finishes.
                using (ECDsa updateKey = Triple.a(Messages.vK()))
                {
                    string updateError;
                    // Returns the applied version, or null when nothing was applied. Problems come
                    // back through updateError, and an error does not stop startup.
                    string appliedVersion = UpdateManager.ApplyUpdate(AppContext.BaseDirectory, updateKey, out updateError);
                    if (!string.IsNullOrEmpty(updateError))
                    {
                        AppLogger.LogWarning(Messages.Ys() + updateError);
                    }
                    if (appliedVersion != null)
                    {
                        AppLogger.LogWarning(appliedVersion + Messages.YT());
                        // The app relaunches only when a version was applied and the post-update
                        // flag is absent. RelaunchSibling adds that flag to the new copy, so the
                        // new copy logs YU instead of relaunching again. For example, version
                        // "2.1" without the flag relaunches, and the relaunched copy does not.
                        if (HasValueWithoutFlag(appliedVersion, HasArgument(args, Messages.Yt())))
                        {
                            // On success RelaunchSibling ends this process. If it fails, it
                            // returns false and this process keeps starting up on its own.
                            RelaunchSibling(Messages.Yt());
                        }
                        else
                        {
                            AppLogger.LogWarning(Messages.YU());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning(Messages.Yu() + ex.Message);
            }

            // Artifact refresh is skipped for the listed console commands. It runs only when
            // ArtifactSync reports it is enabled.
            if (!IsConsoleCommand(args) && ArtifactSync.IsEnabled())
            {
                try
                {
                    RefreshReport refresh = ArtifactSync.RefreshArtifacts(BridgeEnvironment.BuildInstallItems(true));
                    // The summary text is kept in _startupNotice. Refresh results and failures go
                    // only to the log, never to an error dialog.
                    _startupNotice = ArtifactSync.DescribeSummary(refresh);
                    if (refresh.AnyRefreshed || refresh.Failures.Count > 0)
                    {
                        AppLogger.LogWarning(Messages.YV() + ArtifactSync.DescribeReport(refresh));
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(Messages.Yv() + ex.Message);
                }
            }

            // The returned bool sets dark or classic mode both in the app's Theme and in the
            // WinForms color mode, so the two cannot disagree.
            bool darkMode = ThemePrefNeedsWrite();
            Theme.SetDarkMode(darkMode);
            try
            {
#pragma warning disable WFO5001
                Application.SetColorMode(darkMode ? SystemColorMode.Dark : SystemColorMode.Classic);
#pragma warning restore WFO5001
            }
            catch
            {
            }

            // Sends UI-thread exceptions to the ThreadException handler instead of ending the
            // process. WinForms requires this to be set before any window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += EventHandlerCache.Instance.OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += EventHandlerCache.Instance.OnUnhandledException;
            TaskScheduler.UnobservedTaskException += EventHandlerCache.Instance.OnUnobservedTaskException;

            try
            {
                _main = new MainForm();
                _main.PersistBounds = true;
                _main.RestoreWindowBounds();
                // With this flag the window starts minimized and hidden from the taskbar.
                // OnMainShown is attached to the Shown event alongside the startup handler.
                if (HasArgument(args, Messages.YW()))
                {
                    try
                    {
                        _main.ShowInTaskbar = false;
                        _main.WindowState = FormWindowState.Minimized;
                    }
                    catch
                    {
                    }
                    _main.Shown += EventHandlerCache.Instance.OnMainShown;
                }
                // The handler holds the original args and runs when the main form is first shown.
                StartupHandler startup = new StartupHandler();
                startup.args = args;
                _main.Shown += startup.OnStartup;
                // The event is non-null here only when this process created it. Under the
                // multi-instance flag, or if creation failed, no listener starts.
                if (activationSignal != null)
                {
                    StartSignalListener(activationSignal);
                }

                Theme.FocusTracker.Install();
                // Blocks until the main form closes.
                Application.Run(_main);
            }
            catch (Exception ex)
            {
                // Showing the error and logging it are guarded separately, so a failure in one
                // does not stop the other.
                ShowFatalError(ex, Messages.Yw());
                AppLogger.LogException(Messages.Yw(), ex);
                return 1;
            }
            finally
            {
                // This block runs after a normal exit and after a fatal error. Each cleanup step
                // has its own try, so a failure saving run state does not leave the mutex held.
                try
                {
                    if (_main != null)
                    {
                        _main.SaveRunState();
                    }
                }
                catch { }
                try { if (activationSignal != null) activationSignal.Dispose(); } catch { }
                try
                {
                    if (_mutex != null)
                    {
                        // ReleaseMutex throws if this thread does not own the mutex. The catch
                        // absorbs that, but then Dispose on the next line is skipped.
                        _mutex.ReleaseMutex();
                        _mutex.Dispose();
                    }
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Starts a background thread that waits for the activation signal set
        /// by a second instance.
        /// </summary>
        private static void StartSignalListener(EventWaitHandle signal)
        {
            // SignalLoop carries the event handle into the thread. The thread is a background
            // thread, so it cannot keep the process alive after Application.Run returns.
            SignalLoop loop = new SignalLoop();
            loop.signal = signal;
            Thread listener = new Thread(loop.WaitLoop);
            listener.IsBackground = true;
            listener.Name = Messages.YX();
            listener.Start();
        }

        /// <summary>
        /// Callable from any thread. BeginInvoke queues the activation onto the UI thread, and
        /// exceptions such as a destroyed form handle are swallowed.
        /// </summary>
        private static void NotifyMainWindow()
        {
            try
            {
                if (_main == null || _main.IsDisposed) return;
                _main.BeginInvoke(new MethodInvoker(EventHandlerCache.Instance.ActivateMainWindow));
            }
            catch { }
        }

        /// <summary>
        /// True only when ex is non-null, GetInnerExceptions yields at least one exception for it,
        /// and every exception yielded is benign. An empty sequence gives false, so nothing counts
        /// as benign by default.
        /// </summary>
        internal static bool IsBenignChain(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }
            bool any = false;
            foreach (Exception inner in GetInnerExceptions(ex))
            {
                any = true;
                if (!IsBenignException(inner))
                {
                    return false;
                }
            }
            return any;
        }

        private static bool IsBenignException(Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                return true;
            }
            if (ex is ObjectDisposedException)
            {
                return true;
            }
            // Only socket errors from an aborted, interrupted or shut-down socket count as benign.
            // Every other socket error code is treated as a real failure.
            if (ex is SocketException socketException)
            {
                SocketError code = socketException.SocketErrorCode;
                switch (code)
                {
                    case SocketError.OperationAborted:
                    case SocketError.Interrupted:
                        return true;
                }
                return code == SocketError.Shutdown;
            }
            // 0x800703E3 = ERROR_OPERATION_ABORTED, 0x800704C7 = ERROR_CANCELLED
            return ex is IOException && (ex.HResult == -2147023901 || ex.HResult == -2147023673);
        }

        /// <summary>
        /// Joins every exception that GetInnerExceptions yields as "type name, separator, message",
        /// with a delimiter between entries. A null exception gives the fixed Yx text.
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            if (ex == null)
            {
                return Messages.Yx();
            }
            StringBuilder text = new StringBuilder();
            foreach (Exception inner in GetInnerExceptions(ex))
            {
                if (text.Length > 0)
                {
                    text.Append(Messages.Tx());
                }
                text.Append(inner.GetType().Name).Append(Messages.ad()).Append(inner.Message);
            }
            return text.ToString();
        }

        /// <summary>
        /// For example, ("2.1", false) gives true, while ("2.1", true) and ("  ", false) give
        /// false. Whitespace-only values count as empty.
        /// </summary>
        internal static bool HasValueWithoutFlag(string value, bool flag)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            return !flag;
        }

        /// <summary>
        /// For example, process id 4321 with extra argument X gives [YQ, "4321", X]. The invariant
        /// culture keeps the id in plain digits, so TryParse in WaitForParentExit reads it back.
        /// </summary>
        internal static List<string> BuildRelaunchArgs(int processId, string extraArg)
        {
            List<string> result = new List<string> { Messages.YQ(), processId.ToString(CultureInfo.InvariantCulture) };
            if (!string.IsNullOrEmpty(extraArg))
            {
                result.Add(extraArg);
            }
            return result;
        }

        /// <summary>
        /// Returns the result of RelaunchSibling with Messages.c() as the extra argument. On
        /// success the process exits inside that call, so only false ever comes back.
        /// </summary>
        internal static bool IsSilentLaunch()
        {
            return RelaunchSibling(Messages.c());
        }

        /// <summary>
        /// Starts the executable named by YY from the base directory, passing this process's id,
        /// then calls Environment.Exit(0). The return of true is therefore never reached, and
        /// callers only see false, either when the file is missing or when starting the process
        /// throws.
        /// </summary>
        private static bool RelaunchSibling(string extraArg)
        {
            try
            {
                string exePath = Path.Combine(AppContext.BaseDirectory, Messages.YY());
                if (!File.Exists(exePath))
                {
                    AppLogger.LogWarning(Messages.Yy() + exePath + Messages.YZ());
                    return false;
                }
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = AppContext.BaseDirectory,
                    UseShellExecute = false
                };
                // ArgumentList quotes each entry separately, so a path or value that contains
                // spaces arrives in the child as a single argument.
                foreach (string arg in BuildRelaunchArgs(Process.GetCurrentProcess().Id, extraArg))
                {
                    startInfo.ArgumentList.Add(arg);
                }
                Process.Start(startInfo);
                AppLogger.LogWarning(Messages.Yz() + GetExecutableVersion() + Messages.yA());
                Environment.Exit(0);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.LogWarning(Messages.ya() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Falls back to the IG text when the file has no version resource or cannot be read.
        /// </summary>
        private static string GetExecutableVersion()
        {
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, Messages.YY()));
                return string.IsNullOrEmpty(info.FileVersion) ? Messages.IG() : info.FileVersion;
            }
            catch
            {
                return Messages.IG();
            }
        }

        /// <summary>
        /// Returns at once when the text is absent, not a number, or not positive. If the process
        /// is already gone, GetProcessById throws and the catch turns that into no wait. Otherwise
        /// it waits at most 15 seconds and logs whether the process exited.
        /// </summary>
        private static void WaitForParentExit(string processIdText)
        {
            int processId;
            if (!int.TryParse(processIdText, out processId) || processId <= 0)
            {
                return;
            }
            try
            {
                using (Process parent = Process.GetProcessById(processId))
                {
                    bool exited = parent.WaitForExit(15000);
                    AppLogger.LogWarning(Messages.yB() + processId.ToString() + Messages.bl() + (exited ? Messages.yC() : Messages.yb()));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the exception first, then shows an error box that includes the log file path.
        /// Logging and the dialog are guarded separately, so a logging failure still shows the box.
        /// </summary>
        private static void ShowFatalError(Exception ex, string context)
        {
            try
            {
                AppLogger.LogException(context, ex);
            }
            catch
            {
            }
            try
            {
                MessageBoxShower shower = new MessageBoxShower();
                shower.text = context + Messages.yc()
                    + (ex == null ? Messages.Yx() : ex.GetType().Name + Messages.ad() + ex.Message)
                    + Messages.yD()
                    + (AppLogger.GetCurrentLogPath() ?? BridgeEnvironment.GetLogFilePath());
                shower.form = _main;
                // An owned dialog is used only when the form has a live handle. Off the UI thread
                // it is queued with BeginInvoke, and if the form has no handle an ownerless box is
                // shown instead.
                if (shower.form != null && !shower.form.IsDisposed && shower.form.IsHandleCreated)
                {
                    if (shower.form.InvokeRequired)
                    {
                        shower.form.BeginInvoke(new MethodInvoker(shower.ShowMessage));
                    }
                    else
                    {
                        MessageBox.Show(shower.form, shower.text, Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    MessageBox.Show(shower.text, Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Exit codes: 2 when no package path is given, 1 when RunUpdate returns an error string,
        /// and 0 when it returns null and prints its summary.
        /// </summary>
        private static int RunSignatureCheck(string packagePath)
        {
            Console.WriteLine(Messages.yd());
            Console.WriteLine();
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                Console.WriteLine(Messages.yE());
                return 2;
            }
            string summary;
            string error;
            using (ECDsa key = Triple.a(Messages.vK()))
            {
                error = UpdateManager.RunUpdate(packagePath, key, EventHandlerCache.Instance.LogPair, out summary);
            }
            if (error != null)
            {
                Console.WriteLine(Messages.ye() + error);
                return 1;
            }
            Console.WriteLine(summary);
            Console.WriteLine(Messages.yF());
            return 0;
        }

        /// <summary>
        /// An environment variable in "x,y" form takes priority. Otherwise the method picks a
        /// non-primary screen with a working area of at least 800x500, preferring the highest DPI
        /// scale and breaking ties by area, and returns a point 40 px inside its top-left corner.
        /// If no screen qualifies or anything throws, it returns the given defaults.
        /// </summary>
        internal static Point GetStartupLocation(int defaultX, int defaultY)
        {
            Point fallback;
            try
            {
                string spec = Environment.GetEnvironmentVariable(Messages.yf());
                if (!string.IsNullOrEmpty(spec))
                {
                    // For example, "100,200" gives (100, 200). "100", "a,b" and "1,2,3" fail the
                    // checks and fall through to the screen search.
                    string[] parts = spec.Split(',', StringSplitOptions.None);
                    int x, y;
                    if (parts.Length == 2 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y))
                    {
                        return new Point(x, y);
                    }
                }
            }
            catch
            {
            }
            fallback = new Point(defaultX, defaultY);
            try
            {
                Screen best = null;
                double bestScale = -1d;
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.Primary)
                    {
                        continue;
                    }
                    if (screen.WorkingArea.Width < 800 || screen.WorkingArea.Height < 500)
                    {
                        continue;
                    }
                    double scale = GetScreenScale(screen);
                    // Scales within 0.01 of each other count as equal. For example, with screens
                    // at 1.5 and 1.25 the 1.5 screen wins, while two screens at 1.25 are decided
                    // by the area test below.
                    if (best == null)
                    {
                        best = screen;
                        bestScale = scale;
                    }
                    else if (scale > bestScale + 0.01)
                    {
                        best = screen;
                        bestScale = scale;
                    }
                    else if (Math.Abs(scale - bestScale) <= 0.01)
                    {
                        // The product is computed in long, so very large working areas cannot
                        // overflow int.
                        long area = (long)screen.WorkingArea.Width * (long)screen.WorkingArea.Height;
                        long bestArea = (long)best.WorkingArea.Width * (long)best.WorkingArea.Height;
                        if (area > bestArea)
                        {
                            best = screen;
                        }
                    }
                }
                if (best == null)
                {
                    return fallback;
                }
                Rectangle workArea = best.WorkingArea;
                int margin = 40;
                return new Point(workArea.X + margin, workArea.Y + margin);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Samples a point 10 px inside the screen's top-left corner and divides its DPI by 96. For
        /// example, 144 DPI gives 1.5. Any failure or a zero DPI gives 1.0.
        /// </summary>
        private static double GetScreenScale(Screen screen)
        {
            try
            {
                NativePoint point = new NativePoint { x = screen.Bounds.X + 10, y = screen.Bounds.Y + 10 };
                uint dpiX = 96u;
                uint dpiY = 96u;
                // Passes flag 2 (nearest monitor) and dpiType 0 (effective DPI); a return of 0
                // means success.
                if (GetDpiForMonitor(MonitorFromPoint(point, 2u), 0, out dpiX, out dpiY) == 0 && dpiX > 0u)
                {
                    return dpiX / 96d;
                }
            }
            catch
            {
            }
            return 1d;
        }

        /// <summary>
        /// Returns 1 for a DPI-unaware process, where Windows already scales the window, so pixel
        /// sizes are left unchanged.
        /// </summary>
        private static float GetPointScale(Point point)
        {
            if (!IsProcessDpiAware())
            {
                return 1f;
            }
            try
            {
                nint monitor = MonitorFromPoint(new NativePoint { x = point.X, y = point.Y }, 2u);
                uint dpiX = 96u;
                uint dpiY = 96u;
                if (GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0 && dpiX > 0u)
                {
                    return (float)dpiX / 96f;
                }
            }
            catch
            {
            }
            return 1f;
        }

        /// <summary>
        /// Returns true only when the query succeeds and reports something other than unaware. A
        /// failed query counts as unaware.
        /// </summary>
        private static bool IsProcessDpiAware()
        {
            try
            {
                int awareness = 0;
                if (GetProcessDpiAwareness(Process.GetCurrentProcess().Handle, out awareness) == 0)
                {
                    return awareness != 0;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// A null control uses the point (0,0), so the scale comes from the monitor nearest the
        /// origin.
        /// </summary>
        private static Size ScaleSize(int width, int height, Control control)
        {
            return ScaleSize(width, height, control == null ? new Point(0, 0) : control.Location);
        }

        private static Size ScaleSize(int width, int height, Point location)
        {
            float scale = GetPointScale(location);
            if (scale <= 0f)
            {
                scale = 1f;
            }
            // For example, 400x300 at scale 1.25 becomes 500x375. A scale of 0 or below is treated
            // as 1 so the size never collapses.
            return new Size((int)Math.Round((double)(width * scale)), (int)Math.Round((double)(height * scale)));
        }

        /// <summary>
        /// A case-insensitive exact match against each argument, skipping null entries. An inline
        /// "name=value" argument does not count as the flag.
        /// </summary>
        private static bool HasArgument(string[] args, string name)
        {
            if (args == null)
            {
                return false;
            }
            foreach (string arg in args)
            {
                if (arg != null && arg.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty entries and the start-minimized and post-update flags are skipped. The parent-id
        /// flag also skips the value after it. Any other argument makes the run non-interactive.
        /// </summary>
        private static bool HasUnrecognizedArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.IsNullOrEmpty(arg)
                    || arg.Equals(Messages.YW(), StringComparison.OrdinalIgnoreCase)
                    || arg.Equals(Messages.Yt(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (arg.Equals(Messages.YQ(), StringComparison.OrdinalIgnoreCase))
                {
                    i++;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool HasCommandWork(string[] args)
        {
            return HasUnrecognizedArgs(args);
        }

        /// <summary>
        /// Only the flags listed here, plus yG, count as console commands. The result is used only
        /// to skip artifact refresh.
        /// </summary>
        private static bool IsConsoleCommand(string[] args)
        {
            if (HasArgument(args, Messages.yG()))
            {
                return true;
            }
            return HasArgument(args, Messages.xZ())
                || HasArgument(args, Messages.xz())
                || HasArgument(args, Messages.Yi())
                || HasArgument(args, Messages.YJ())
                || HasArgument(args, Messages.Yf())
                || HasArgument(args, Messages.Ye())
                || HasArgument(args, Messages.YE())
                || HasArgument(args, Messages.YF())
                || HasArgument(args, Messages.Yd())
                || HasArgument(args, Messages.YP())
                || HasArgument(args, Messages.Yh())
                || HasArgument(args, Messages.YI());
        }

        /// <summary>
        /// Accepts two forms: the name followed by a separate value, or the name joined to its
        /// value in one argument, where the name and one following character are cut off. The next
        /// argument is returned even if it looks like another flag. An absent flag gives null, and
        /// a bare flag at the end gives Messages.c().
        /// </summary>
        private static string GetArgumentValue(string[] args, string name)
        {
            if (args == null)
            {
                return null;
            }
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == null)
                {
                    continue;
                }
                if (arg.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 >= args.Length)
                    {
                        return Messages.c();
                    }
                    return args[i + 1];
                }
                if (arg.StartsWith(name + Messages.yg(), StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(name.Length + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Prints the saved notifier settings and the startup-registration state, then sends a test
        /// notification. Returns 1 when no URL is configured or the send fails, and 0 otherwise.
        /// </summary>
        private static int ShowStatus()
        {
            Console.WriteLine(Messages.yH());
            Console.WriteLine();
            NotifierSettings settings = SettingsStore.Load();
            Console.WriteLine(Messages.yh() + SettingsStore.GetSettingsPath());
            Console.WriteLine(Messages.he() + (settings.Balloon ? Messages.yi() : Messages.yI()) + Messages.yJ());
            Console.WriteLine(Messages.he() + (settings.Webhook ? Messages.yi() : Messages.yI()) + Messages.yj());
            Console.WriteLine(Messages.yK() + (settings.Shape == NotifyChannel.ServerChan ? Messages.yL() : Messages.yk()));
            Console.WriteLine(Messages.yl() + (string.IsNullOrWhiteSpace(settings.Url) ? Messages.yM() : settings.Url));
            Console.WriteLine(Messages.ym() + (settings.UseProxy ? Messages.UB() : Messages.yN()));
            Console.WriteLine(Messages.he() + (settings.AutoRestartRelay ? Messages.yi() : Messages.yI()) + Messages.yn());
            Console.WriteLine(Messages.he() + (StartupRegistry.IsRegistered() ? Messages.yo() : Messages.yO()) + Messages.yP() + (StartupRegistry.ReadRegisteredPath() ?? Messages.MT()) + Messages.bl());
            Console.WriteLine();
            if (string.IsNullOrWhiteSpace(settings.Url))
            {
                Console.WriteLine(Messages.yp());
                Console.WriteLine(Messages.yQ());
                return 1;
            }
            string error;
            bool sent = AlertDispatcher.SendTest(settings.Url, settings.Shape, settings.UseProxy, out error);
            Console.WriteLine(sent ? Messages.yR() : (Messages.yq() + error));
            Console.WriteLine(sent ? Messages.yS() : Messages.yr());
            return sent ? 0 : 1;
        }

        /// <summary>
        /// With the output-path flag, the activation form is shown non-modally and messages are
        /// pumped twice around a 200 ms pause so it paints before being drawn to a PNG. Without the
        /// flag the form runs modally. License details are printed afterwards in both cases, and
        /// any exception gives exit code 1.
        /// </summary>
        private static int CaptureScreenshot()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                LicenseManager.Instance().K();
                string outputPath = GetArgumentValue(Environment.GetCommandLineArgs(), Messages.yv());
                LicenseManager license;
                using (Licensing.ActivationForm form = new Licensing.ActivationForm())
                {
                    if (outputPath == null)
                    {
                        form.ShowDialog();
                    }
                    else
                    {
                        form.Show();
                        Application.DoEvents();
                        Thread.Sleep(200);
                        Application.DoEvents();
                        using (Bitmap bitmap = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bitmap, new Rectangle(0, 0, form.Width, form.Height));
                            bitmap.Save(outputPath, ImageFormat.Png);
                        }
                        form.Close();
                    }
                }
                license = LicenseManager.Instance();
                license.K();
                Console.WriteLine(Messages.yW() + license.j());
                Console.WriteLine(Messages.yw() + license.GetHostIdentity());
                Console.WriteLine(Messages.yX() + license.GetCardKey());
                Console.WriteLine(Messages.yx() + license.GetServerBaseUrl());
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Messages.yY() + ex.GetType().Name + Messages.ad() + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// The exit code follows the bool result of the call made with the key: 0 for true and 1
        /// for false. The returned message is printed either way.
        /// </summary>
        private static int RunValidation(string key)
        {
            LicenseManager license = LicenseManager.Instance();
            Console.WriteLine(Messages.ZP() + license.GetServerBaseUrl() + Messages.Zp());
            string message;
            bool ok = license.A(key, out message);
            Console.WriteLine((ok ? Messages.Zq() : Messages.ZQ()) + message);
            Console.WriteLine(Messages.Mt() + license.GetHostIdentity());
            return ok ? 0 : 1;
        }
    }
}
