/*
 * Writes timestamped log lines to the console, to a RollingLogFile and to an optional Sink
 * subscriber. Init must run before anything reaches the file; until then only the console and Sink
 * get lines. Write filters by the traffic switch and severity, then Emit formats the line and,
 * under one lock, prints it, copies the current rotation properties onto the file and appends.
 * Header skips filtering and goes straight to Emit.
 */
using System;
using System.IO;

namespace AtasBridgeRelay
{
    public static class Log
    {
        static readonly object Gate = new object();
        public static bool EchoToConsole = true;
        public static bool IncludeTraffic = true;

        /// <summary>
        /// Write drops any message whose parsed severity is below this value.
        /// </summary>
        public static int MinLevel = 1;
        // Rotation limits. A non-positive MaxFileMb disables the size limit.
        public static int MaxFileMb = 20;
        public static int KeepFiles = 5;
        public static int KeepDays = 7;

        static string _path;
        static RollingLogFile _file;

        public static event Action<string> Sink;

        public static void Init(string path)
        {
            lock (Gate) { _path = path; _file = new RollingLogFile(path); ApplyRotationSettings(); }
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch { /* writes will fail later, but never crash the relay over logging */ }
        }

        // Push the current properties to the rolling file. Cheap; called before
        // every write so rotation settings can change live.
        static void ApplyRotationSettings()
        {
            if (_file == null) return;
            // Megabytes are converted in long arithmetic, so 20 gives 20 * 1024 * 1024 = 20971520
            // bytes; zero or a negative value is passed on as 0.
            _file.MaxBytes  = MaxFileMb <= 0 ? 0 : MaxFileMb * 1024L * 1024L;
            _file.KeepFiles = KeepFiles;
            _file.KeepDays  = KeepDays;
        }

        public static void Write(string level, string msg)
        {
            if (level == "TRAFFIC" && !IncludeTraffic) return;
            // A level name LogLevels cannot parse counts as severity 1, so with the default
            // MinLevel of 1 it is still written.
            if (!LogLevels.TryParse(level, out int sev)) sev = 1;
            if (sev < MinLevel) return;
            Emit(level, msg);
        }

        // Headers / banners are not severity-filterable.
        public static void Header(string msg) => Emit("INFO", msg);

        static void Emit(string level, string msg)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}";
            lock (Gate)
            {
                if (EchoToConsole) Console.WriteLine(line);
                if (_file != null) { ApplyRotationSettings(); _file.Append(line + Environment.NewLine); }
            }
            // Sink runs outside the lock and its exceptions are swallowed, so a failing subscriber
            // cannot stop logging or hold up other writers.
            try { Sink?.Invoke(line); } catch { }
        }

        public static void Info(string m) => Write("INFO", m);
        public static void Warn(string m) => Write("WARN", m);
        public static void Error(string m) => Write("ERROR", m);
        public static void Traffic(string m) => Write("TRAFFIC", m);
    }
}
