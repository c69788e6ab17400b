/*
 * Writes timestamped log lines to any registered in-process listeners and to a rolling file, and
 * feeds lines from the AtasBridgeRelay log into the same stream. Initialize must run first to
 * choose the file path and create the RollingLogFile. Before that, WriteLine still reaches the
 * listeners but writes nothing to disk. File writes and retention updates share the Gate lock,
 * while listener registration uses its own SinkGate. SetLogDirectory later swaps in a new file and
 * records the directory in BridgeEnvironment.LogDirOverride, so later path lookups agree with it.
 */
using System;
using System.IO;
using System.Text;
using AtasBridgeRelay;
using Messages = Resources.Messages;

namespace App
{
    public static class AppLogger
    {
        /// <summary>
        /// Stays null until Initialize runs, and also serves as the already-initialized flag there;
        /// SetLogDirectory replaces it when the log moves.
        /// </summary>
        private static string _path;
        /// <summary>
        /// Makes sure the bridge log subscription is added at most once, so bridge lines are not
        /// written twice.
        /// </summary>
        private static bool _hooked;
        private static RollingLogFile _file;
        /// <summary>
        /// Multicast delegate of listeners; += and -= on it happen under SinkGate.
        /// </summary>
        private static Action<string> Sink;
        private static readonly object SinkGate = new object();

        public static void AddSink(Action<string> sink)
        {
            lock (SinkGate)
            {
                Sink += sink;
            }
        }

        public static void RemoveSink(Action<string> sink)
        {
            lock (SinkGate)
            {
                Sink -= sink;
            }
        }

        public static string GetCurrentLogPath()
        {
            return _path;
        }

        public static string GetLogDirectory()
        {
            return BridgeEnvironment.ResolveLogDir();
        }

        public static void Initialize()
        {
            lock (Gate)
            {
                // Repeat calls return here and keep the current file, even if the log directory
                // settings have changed since.
                if (_path != null)
                    return;

                _path = BridgeEnvironment.GetLogFilePath();
                _file = new RollingLogFile(_path);
                if (!_hooked)
                {
                    _hooked = true;
                    try
                    {
                        // Bridge lines get their prefix from FormatBridgeLine and then pass the
                        // same MinLevel filter as any other filtered message.
                        AtasBridgeRelay.Log.Sink += line => LogFiltered(FormatBridgeLine(line));
                    }
                    catch
                    {
                    }
                }
            }

            // Runs outside Gate. A failure to create the folder or write the header is swallowed,
            // and _path and _file stay set, so later writes still go to the same file.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                // Megabytes become bytes in long arithmetic: 20 gives 20 * 1024 * 1024 = 20971520,
                // and zero or a negative value becomes 0.
                _file.MaxBytes = MaxFileMb <= 0 ? 0L : MaxFileMb * 1024L * 1024L;
                _file.KeepFiles = KeepFiles;
                _file.KeepDays = KeepDays;
                _file.Append(Messages.xs() + DateTime.Now.ToString(Messages.lp()) + Messages.Ls() + Environment.NewLine, LogEncoding);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called before every file append, so changes to the public MaxFileMb, KeepFiles and
        /// KeepDays fields take effect on the next line without calling Initialize again.
        /// </summary>
        private static void ApplyRetention()
        {
            if (_file == null)
                return;

            _file.MaxBytes = MaxFileMb <= 0 ? 0L : MaxFileMb * 1024L * 1024L;
            _file.KeepFiles = KeepFiles;
            _file.KeepDays = KeepDays;
        }

        /// <summary>
        /// Moves the log to another directory. Returns an error text, or null when
        /// nothing needed doing or the move succeeded.
        /// </summary>
        public static string SetLogDirectory(string logDir)
        {
            // Blank input counts as nothing to do and returns null, the same result as a
            // successful move.
            if (string.IsNullOrWhiteSpace(logDir))
                return null;

            string resolved;
            try
            {
                // Relative input resolves against the application folder. A resolution exception
                // becomes an error text that names the exception type and the original input.
                resolved = LogPaths.Resolve(logDir, AppContext.BaseDirectory);
            }
            catch (Exception ex)
            {
                return Messages.xT() + ex.GetType().Name + Messages.xt() + logDir;
            }

            lock (Gate)
            {
                string currentDir = _path == null ? null : Path.GetDirectoryName(_path);
                // Compared ordinally with case ignored, so a path that differs only in letter case
                // counts as unchanged.
                if (currentDir != null && string.Equals(currentDir, resolved, StringComparison.OrdinalIgnoreCase))
                    return null;
                // Before Initialize there is no file to move, so the call does nothing and reports
                // no error.
                if (_file == null)
                    return null;

                try
                {
                    Directory.CreateDirectory(resolved);
                }
                catch (Exception ex)
                {
                    return Messages.xU() + ex.GetType().Name + Messages.xt() + resolved;
                }

                try
                {
                    // A write-then-delete probe confirms the folder is writable before switching,
                    // and the old file stays active if it fails.
                    string probe = Path.Combine(resolved, Messages.xu());
                    File.WriteAllText(probe, Messages.c());
                    File.Delete(probe);
                }
                catch (Exception ex)
                {
                    return Messages.xV() + ex.GetType().Name + Messages.xt() + resolved;
                }

                // Uses the same file name as GetLogFilePath. Existing log content stays where it
                // was, and only new lines go to the new folder.
                _path = Path.Combine(resolved, Messages.Mj());
                _file = new RollingLogFile(_path);
                ApplyRetention();
                // Recording the override makes ResolveLogDir, and so GetLogDirectory, return this
                // folder from now on.
                BridgeEnvironment.LogDirOverride = resolved;
                _file.Append(Messages.xv() + resolved + Messages.xW() + Environment.NewLine + Environment.NewLine, LogEncoding);
            }
            return null;
        }

        private static string StripPrefix(string line)
        {
            if (string.IsNullOrEmpty(line))
                return Messages.c();

            // Keeps text from the first '[' onward, so "12:00 INFO [relay] up" becomes "[relay]
            // up". The line is left whole when there is no bracket or it is the first character.
            int bracket = line.IndexOf('[');
            if (bracket <= 0)
                return line;
            return line.Substring(bracket);
        }

        internal static string FormatBridgeLine(string line)
        {
            return Messages.xw() + StripPrefix(line);
        }

        public static void LogFiltered(string message)
        {
            // Messages that LogLevels.Classify ranks below MinLevel are dropped; LogRaw and
            // LogPrefixed skip this check.
            if (LogLevels.Classify(message, 1) < MinLevel)
                return;
            WriteLine(message);
        }

        public static void LogRaw(string message)
        {
            WriteLine(message);
        }

        public static void LogPrefixed(string message)
        {
            LogRaw(Messages.xX() + message);
        }

        private static void WriteLine(string message)
        {
            // Listeners get the same stamped text that goes to the file, without the trailing
            // newline.
            string line = DateTime.Now.ToString(Messages.xx()) + Messages.CK() + message;
            try
            {
                // A throwing listener is ignored so that the file write below still happens.
                Sink?.Invoke(line);
            }
            catch
            {
            }

            try
            {
                if (_file != null)
                {
                    lock (Gate)
                    {
                        // Retention values are reapplied under the same lock as the append, so a
                        // settings change never lands between them.
                        ApplyRetention();
                        _file.Append(line + Environment.NewLine, LogEncoding);
                    }
                }
            }
            catch
            {
            }
        }

        public static void LogWarning(string message)
        {
            LogFiltered(Messages.xY() + message);
        }

        public static void LogTagged(string message)
        {
            LogFiltered(Messages.xX() + message);
        }

        public static void LogError(string message)
        {
            LogFiltered(Messages.Bk() + message);
        }

        public static void LogException(string message, Exception error)
        {
            // A null error gets placeholder text in place of the type name and message.
            LogFiltered(Messages.Bk() + message + Messages.xB()
                + (error == null ? Messages.xy() : error.GetType().Name + Messages.ad() + error.Message));
            if (error != null)
                LogRaw(error.StackTrace ?? Messages.c());
        }

        private static readonly object Gate = new object();
        /// <summary>
        /// UTF-8 with the byte-order-mark flag set, passed to every Append.
        /// </summary>
        private static readonly UTF8Encoding LogEncoding = new UTF8Encoding(true);
        public static int MaxFileMb = 20;
        public static int KeepFiles = 5;
        public static int KeepDays = 7;
        /// <summary>
        /// Threshold for LogFiltered, compared against the LogLevels.Classify result.
        /// </summary>
        public static int MinLevel = 1;
    }
}
