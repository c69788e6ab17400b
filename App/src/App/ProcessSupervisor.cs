using System.Diagnostics;
using System.Globalization;
using System.Text;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace App;

/// <summary>
/// Starts, watches and stops the console bridge (<c>ctrader\AtasCtBridge.exe</c> beside the app).
/// Its output goes to the host log; CTB_STATUS lines go to the status subscribers, every other
/// line to the log subscribers; an exit nobody asked for goes to the exit subscribers.
/// </summary>
public static class ProcessSupervisor
{
    private static readonly object Gate = new object();
    private static Process _process;
    private static StatusResult _lastStatus;
    private static bool _stopRequested;
    private static Action<StatusResult> _statusHandlers;
    private static Action<string> _lineHandlers;
    private static Action<string> _exitHandlers;

    public static void SubscribeLog(Action<StatusResult> handler) { lock (Gate) _statusHandlers += handler; }
    public static void UnsubscribeLog(Action<StatusResult> handler) { lock (Gate) _statusHandlers -= handler; }
    public static void SubscribeLog(Action<string> handler) { lock (Gate) _lineHandlers += handler; }
    public static void UnsubscribeLog(Action<string> handler) { lock (Gate) _lineHandlers -= handler; }
    public static void SubscribeExited(Action<string> handler) { lock (Gate) _exitHandlers += handler; }
    public static void UnsubscribeExited(Action<string> handler) { lock (Gate) _exitHandlers -= handler; }

    public static bool IsRunning()
    {
        lock (Gate)
        {
            try { return _process != null && !_process.HasExited; }
            catch { return false; }
        }
    }

    public static int GetProcessId()
    {
        lock (Gate)
        {
            try { return _process != null && !_process.HasExited ? _process.Id : 0; }
            catch { return 0; }
        }
    }

    public static StatusResult GetLastStatus() { lock (Gate) return _lastStatus; }

    /// <summary>
    /// Starts the console bridge on the saved settings file, relaying to the given downstream
    /// port. Returns null when it started, otherwise why not.
    /// </summary>
    public static string Start(ConnectionSettings cfg, int downstreamPort)
    {
        if (!SettingsStore.ValidateSettings(cfg, out string err)) return err;
        lock (Gate)
        {
            if (IsRunning()) return Messages.SupervisorAlreadyRunning();
            string exe = SettingsStore.FindSettingsFile();
            if (!File.Exists(exe)) return Messages.SupervisorExeMissing() + exe;
            try
            {
                var p = new Process { StartInfo = SettingsStore.CreateStartInfo(SettingsStore.BuildArguments(downstreamPort)), EnableRaisingEvents = true };
                p.OutputDataReceived += (_, e) => OnLine(e.Data);
                p.ErrorDataReceived += (_, e) => OnLine(e.Data);
                p.Exited += (_, _) => OnExited(p);
                _lastStatus = null;
                _stopRequested = false;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                _process = p;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>Stops the console bridge; returns what happened.</summary>
    public static string Stop()
    {
        Process p;
        lock (Gate)
        {
            p = _process;
            if (p == null || !IsRunning()) return Messages.SupervisorNotRunning();
            _stopRequested = true;
        }
        try
        {
            p.Kill();
            p.WaitForExit(5000);
            return Messages.SupervisorStopped() + p.ExitCode.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private static void OnLine(string line)
    {
        if (!SettingsStore.IsLoggable(line)) return;
        try { File.AppendAllText(SettingsStore.LogFilePath(), line + Environment.NewLine, new UTF8Encoding(false)); }
        catch { }
        StatusResult status = ProtocolMessages.ParseStatusMessage(line);
        Action<StatusResult> statusHandlers;
        Action<string> lineHandlers;
        lock (Gate)
        {
            if (status != null) _lastStatus = status;
            statusHandlers = _statusHandlers;
            lineHandlers = _lineHandlers;
        }
        try
        {
            if (status != null) statusHandlers?.Invoke(status);
            else lineHandlers?.Invoke(line);
        }
        catch { }
    }

    private static void OnExited(Process p)
    {
        Action<string> exitHandlers;
        bool requested;
        lock (Gate)
        {
            if (!ReferenceEquals(p, _process)) return;
            requested = _stopRequested;
            exitHandlers = _exitHandlers;
        }
        if (requested) return;
        string code;
        try { code = p.ExitCode.ToString(CultureInfo.InvariantCulture); }
        catch { code = ""; }
        try { exitHandlers?.Invoke(Messages.SupervisorExited() + code); }
        catch { }
    }
}
