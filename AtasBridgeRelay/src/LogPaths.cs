/*
 * Resolves the log directory and writes a size-capped log file. Resolve turns a configured
 * directory into a full path against the program directory. RollingLogFile appends text under a
 * lock and learns the current size from disk on first use. Once the tracked size reaches MaxBytes,
 * the next append first renames the file to .1, shifts older pieces up to .KeepFiles, and may
 * delete pieces older than KeepDays.
 */
using System;
using System.IO;

namespace AtasBridgeRelay
{
    /// <summary>日志目录解析。</summary>
    public static class LogPaths
    {
        /// <summary>
        /// 空 → 程序目录下的 <c>logs</c>；绝对路径原样；
        /// 相对路径相对于程序目录（而不是工作目录 —— 双击启动时工作目录不是安装目录）。
        /// </summary>
        public static string Resolve(string dir, string baseDir)
        {
            string baseD = string.IsNullOrWhiteSpace(baseDir) ? AppContext.BaseDirectory : baseDir;
            if (string.IsNullOrWhiteSpace(dir)) return Path.Combine(baseD, "logs");
            string d = dir.Trim();
            // A relative dir such as ..\logs is combined with the base and normalized by
            // GetFullPath, so it can point outside the program directory.
            return Path.GetFullPath(Path.IsPathRooted(d) ? d : Path.Combine(baseD, d));
        }
    }

    /// <summary>
    /// 有大小上限和保留期的日志文件。
    /// 超过 MaxBytes 轮转（relay.log → .1 → … → .KeepFiles，删最旧）。
    /// 写入异常被静默吞掉，不阻塞调用方。
    /// </summary>
    public sealed class RollingLogFile
    {
        private readonly string _path;
        private readonly object _gate = new object();
        private long _bytes = -1;     // -1 = 未初始化（首次写入时从磁盘读）

        public long MaxBytes = 20L * 1024 * 1024;   // > 20MB 轮转
        public int KeepFiles = 5;                    // relay.log.1 … .5
        public int KeepDays = 7;                     // 旧片段按修改时间兜底删除

        public RollingLogFile(string path) { _path = path; }

        public string Path => _path;

        public long CurrentBytes { get { lock (_gate) { EnsureInitialized(); return _bytes; } } }

        public void Append(string text) { Append(text, new System.Text.UTF8Encoding(false)); }

        public void Append(string text, System.Text.Encoding encoding)
        {
            if (string.IsNullOrEmpty(_path) || text == null) return;
            lock (_gate)
            {
                try
                {
                    EnsureInitialized();
                    // The check runs before writing, so one append can push the file past MaxBytes
                    // and the roll happens on the next call; a MaxBytes of 0 or less disables
                    // rolling.
                    if (MaxBytes > 0 && _bytes >= MaxBytes) Roll();
                    File.AppendAllText(_path, text, encoding ?? new System.Text.UTF8Encoding(false));
                    // The size is tracked from the encoded text rather than re-read from disk, and
                    // the default encoding adds no BOM bytes.
                    _bytes += (encoding ?? new System.Text.UTF8Encoding(false)).GetByteCount(text);
                }
                catch { /* 日志本身不能把主流程拖死 */ }
            }
        }

        private void EnsureInitialized()
        {
            if (_bytes >= 0) return;
            try
            {
                // The directory is created on first use, so Append works even if the log folder
                // does not exist yet.
                string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var fi = new FileInfo(_path);
                _bytes = fi.Exists ? fi.Length : 0;
            }
            catch { _bytes = 0; }
        }

        /// <summary>轮转：当前 → .1（旧的依次后移，删最后一个）。</summary>
        private void Roll()
        {
            // KeepFiles below 1 is treated as 1, so the current file always has a .1 slot.
            int keep = KeepFiles < 1 ? 1 : KeepFiles;
            try
            {
                var oldest = _path + "." + keep;
                try { if (File.Exists(oldest)) File.Delete(oldest); } catch { }
                // Renames run from the highest index down so each target is free before it is
                // used; with keep 5, .5 is deleted, then .4→.5, …, .1→.2, then the current
                // file→.1.
                for (int i = keep - 1; i >= 1; i--)
                {
                    var from = _path + "." + i;
                    if (!File.Exists(from)) continue;
                    try { File.Move(from, _path + "." + (i + 1)); } catch { }
                }
                try { if (File.Exists(_path)) File.Move(_path, _path + ".1"); } catch { }
                if (KeepDays > 0) PruneByAge(keep);
            }
            catch { /* 轮换失败不阻塞写日志 */ }
            // Reset even when renames fail, so a failing roll is next tried only after another
            // MaxBytes have been written.
            _bytes = 0;
        }

        /// <summary>删除修改时间早于 KeepDays 天的轮转片段。</summary>
        private void PruneByAge(int keep)
        {
            try
            {
                // Only the numbered pieces are checked, so the live file is never deleted by age.
                var cutoff = DateTime.UtcNow.AddDays(-KeepDays);
                for (int i = 1; i <= keep; i++)
                {
                    var f = _path + "." + i;
                    try { if (File.Exists(f) && File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f); } catch { }
                }
            }
            catch { }
        }
    }
}
