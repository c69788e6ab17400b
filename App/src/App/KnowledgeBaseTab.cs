/*
 * Finds the program, relay and cache-folder logs plus one log per listed platform terminal, reads
 * the tail of the chosen one, and shows it in a panel with error and warning counts.
 * TailReader.BuildSources produces the ProbeResult list and marks which files exist. LogViewPanel
 * fills its dropdown from that list and calls TailReader.ReadTail when the selection changes, on
 * refresh, or on timer ticks. ReadTail reads a growing byte window from the end of the file,
 * guesses the encoding, and trims the result to the requested line count. The panel condenses that
 * text with LogFormatter, updates the view, summary and status pill, and keeps a file stamp and
 * the last text so that non-forced loads of an unchanged file do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace App
{
    /// <summary>
    /// Known log files the user can look at. Each entry builds its path from the current
    /// environment rather than hard-coding a single location.
    /// </summary>
    public static class TailReader
    {
        /// <summary>Max lines the tail viewer renders.</summary>
        public const int TailLines = 500;

        /// <summary>
        /// First window (bytes) read from the end of the log. Grown 4x while the slice holds
        /// fewer than the requested lines and does not yet cover the whole file.
        /// </summary>
        private const int TailWindowMin = 64 * 1024;        // 65 536

        /// <summary>
        /// Largest window reached by 4x growth; after it the next attempt takes the whole file
        /// (still bounded by AbsoluteReadMax).
        /// </summary>
        public const int TailWindowMax = 4 * 1024 * 1024;   // 4 194 304

        /// <summary>Hard cap on the bytes read in one attempt.</summary>
        private const long AbsoluteReadMax = 64L * 1024 * 1024; // 67 108 864

        /// <summary>
        /// Byte length of the most recent read attempt in ReadTail, kept for diagnostics; after the
        /// window has grown it holds only the last attempt's size, not a running total.
        /// </summary>
        public static long LastReadBytesForDiagnostics;
        /// <summary>
        /// Length of the file as measured at the start of the most recent ReadTail, before any
        /// window is read.
        /// </summary>
        public static long LastReadFileBytesForDiagnostics;

        /// <summary>
        /// Builds the fixed program, relay and cache-folder entries, then one entry per platform
        /// terminal, and finally sets Found on each. The list order is the dropdown order, and the
        /// panel looks entries up by that same index.
        /// </summary>
        public static List<ProbeResult> BuildSources()
        {
            var list = new List<ProbeResult>();
            // The current logger path wins; only when it is null does the environment's log path
            // serve as the fallback.
            list.Add(new ProbeResult { Title = Messages.ProgramLogTitle(), Path = AppLogger.GetCurrentLogPath() ?? BridgeEnvironment.GetLogFilePath(), Kind = SourceKind.Program,
                NotFoundNote = Messages.ProgramLogNote() });
            list.Add(new ProbeResult { Title = Messages.RelayLogTitle(), Path = BridgeEnvironment.GetCrashLogPath(),
                Kind = SourceKind.Relay, NotFoundNote = Messages.RelayLogNote() });
            list.Add(new ProbeResult { Title = Messages.AtasLogTitle(), Path = BridgeEnvironment.CombinePaths(new string[] { BridgeEnvironment.GetCacheDir(), Messages.AtasLogFileName() }), Kind = SourceKind.Atas,
                NotFoundNote = Messages.MissingAtasLogHint() });
            // One entry per MetaTrader terminal: the newest log in its Logs folder, or the
            // default log name there when none exists yet.
            try
            {
                // Each array is read by position: element 0 is compared with the Mql5 key, element
                // 1 is the terminal root and element 2 the terminal id used for the title. Any
                // exception while listing or building these entries is swallowed by the catch
                // below, so the three fixed entries are still returned.
                foreach (string[] mql in BridgeEnvironment.ListPlatforms())
                {
                    // Any key other than the Mql5 key is treated as the Mql4 variant.
                    bool mql5 = (mql[0] == Messages.Mql5Key());
                    string mtRoot = mql[1], omni = mql[2];
                    string log = mql5 ? Messages.Mql5Folder() : Messages.Mql4Folder();
                    string logsDir = BridgeEnvironment.CombinePaths(new string[] { mtRoot, log, Messages.LogsSubFolder() });
                    string titleMt = mql5 ? Messages.Mt5LogTitle() : Messages.Mt4LogTitle();
                    string termTitle = TerminalDisplayTitle(omni, mtRoot);
                    // Null when the Logs folder is missing or holds no matching file; the default
                    // file name is then used, so the entry still has a path to report as not
                    // found.
                    string latest = FindLatestLogFile(logsDir);
                    string subTitle = titleMt + Messages.TitleOpen() + termTitle + Messages.TitleClose();
                    string subPath = latest ?? BridgeEnvironment.CombinePaths(new string[] { logsDir, Messages.DefaultLogFileName() });
                    // The not-found note names the expected folder, so the user sees where a log
                    // would appear.
                    list.Add(new ProbeResult { Title = subTitle, Path = subPath, Kind = mql5 ? SourceKind.Mt5 : SourceKind.Mt4,
                        NotFoundNote = Messages.NoLogYetPrefix() + log + Messages.NoLogYetMiddle() + logsDir });
                }
            }
            catch { }

            // Verify which of those log files exist right now.
            foreach (var s in list)
            {
                // Found is a snapshot taken now; a file created or deleted later is not reflected
                // until BuildSources runs again.
                try
                {
                    // An empty path counts as not found without touching the file system.
                    s.Found = (!string.IsNullOrEmpty(s.Path) && System.IO.File.Exists(s.Path));
                }
                catch { s.Found = false; }
            }

            return list;
        }

        /// <summary>
        /// Picks the last path segment of the terminal id for display, falling back to the root
        /// folder's name when the id is empty. Example: an id ending in "\ABC\" is trimmed to end
        /// in "\ABC", and the method yields "ABC".
        /// </summary>
        private static string TerminalDisplayTitle(string terminalId, string mtRoot)
        {
            if (string.IsNullOrEmpty(terminalId))
            {
                return Path.GetFileName(mtRoot);
            }
            string trimmed = terminalId.TrimEnd(new char[] { '\\', '/' });
            int slash = trimmed.LastIndexOfAny(new char[] { '\\', '/' });
            // A result of -1 (no separator) or 0 (a separator only at the start) returns the whole
            // trimmed id.
            if (slash <= 0)
            {
                return trimmed;
            }
            return trimmed.Substring(slash + 1);
        }

        /// <summary>
        /// Returns the file matching the log filter with the newest last-write time, or null when
        /// the folder is missing, nothing matches, or listing fails.
        /// </summary>
        public static string FindLatestLogFile(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    return null;
                }
                string best = null;
                DateTime bestTime = DateTime.MinValue;
                foreach (string f in Directory.GetFiles(folder, Messages.LogFileFilter()))
                {
                    try
                    {
                        // A file whose time cannot be read is skipped rather than failing the
                        // whole search.
                        DateTime dt = File.GetLastWriteTime(f);
                        // Strictly greater, so on equal times the file enumerated first is kept.
                        if (dt > bestTime)
                        {
                            bestTime = dt;
                            best = f;
                        }
                    }
                    catch { }
                }
                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the last `lineCount` lines of the source's log. On failure returns an empty
        /// text and sets `errorText`.
        /// </summary>
        public static string ReadTail(ProbeResult source, int lineCount, out string errorText)
        {
            errorText = null;
            // A null source and an empty path are reported the same way as read failures: an empty
            // text with errorText set.
            if (source == null)
            {
                errorText = Messages.NoSourceSelected();
                return Messages.Empty();
            }
            if (string.IsNullOrEmpty(source.Path))
            {
                errorText = Messages.NoPathForSource();
                return Messages.Empty();
            }
            else
            {
                bool truncated; string text;
                // The inner overload reports whether the slice starts mid-file; if it does, the
                // first line is cut off and is dropped below.
                if (!ReadTail(source, lineCount, out text, out truncated, out errorText))
                    return Messages.Empty();
                // Splitting on '\n' alone is enough because the inner reader has already turned
                // CRLF and lone CR into LF. A text ending in a newline leaves an empty last
                // element, which counts toward the line total here.
                string[] lines = text.Split('\n', StringSplitOptions.None);
                int skip = truncated ? 1 : 0;   // the first line of a truncated slice is partial
                int dataLen = lines.Length - skip;
                // Example with lineCount 500: a truncated slice that splits into 620 pieces gives
                // dataLen 619, so the last 500 pieces are kept and a "last N lines" prefix is
                // added. The partial first line is never among them because only the tail is
                // copied.
                if (dataLen > lineCount)
                {
                    string[] window = new string[lineCount];
                    Array.Copy(lines, lines.Length - lineCount, window, 0, lineCount);
                    return Messages.LastLinesPrefix() + lineCount + Messages.LastLinesSuffix() + string.Join(Messages.LineFeed(), window);
                }
                // Fewer lines than requested but the slice is truncated: drop only the partial
                // first line and rejoin the rest.
                if (skip != 0)
                    return string.Join(Messages.LineFeed(), lines, skip, dataLen);
                // The whole file was read and fits the limit, so the text is returned unchanged.
                return text;
            }
        }

        /// <summary>
        /// Reads a file's tail: the last `window` bytes, or the whole file when it is shorter.
        /// Grows `window` x4 until the slice holds `lineCount` lines or the entire file fits.
        /// </summary>
        /// <returns>True when a log tail was read; false when the caller should show the error text.</returns>
        private static bool ReadTail(ProbeResult source, int lineCount, out string text, out bool truncated, out string errorText)
        {
            text = null; truncated = false; errorText = null;
            long fileBytes;
            try
            {
                // The file length sizes the first window; a missing file returns false, with the
                // source's note appended on a new line.
                FileInfo fi = new FileInfo(source.Path);
                if (!fi.Exists)
                {
                    errorText = Messages.LogNotFoundPrefix() + source.Path + (string.IsNullOrEmpty(source.NotFoundNote) ? Messages.Empty() : Messages.CrLf() + source.NotFoundNote);
                    return false;
                }
                fileBytes = fi.Length;
            }
            catch (Exception ex)
            {
                errorText = Messages.LogReadErrorPrefix() + source.Path + Messages.CrLf() + BridgeEnvironment.DescribeError(ex, source.Path);
                return false;
            }
            LastReadFileBytesForDiagnostics = fileBytes;
            // Window growth for a 10 MB file that lacks enough lines: 64 KB, 256 KB, 1 MB, 4 MB,
            // then the whole 10 MB. At that point read becomes 0 and the loop ends because the
            // slice is no longer truncated.
            long window = TailWindowMin;
            while (true)
            {
                // read is the start offset of the slice; 0 means the whole file.
                long read = (fileBytes > window) ? fileBytes - window : 0L;
                // Stepping back one byte keeps the slice aligned to 2-byte code units, so a UTF-16
                // file is not decoded from the middle of a character.
                if (read > 0 && (read % 2) != 0) read--;   // never start on an odd byte (UTF-16 logs)
                // Caps a single attempt at 64 MB. Example: for a 100 MB file whose window has
                // reached the whole file, read becomes 36 MB and the slice stays truncated; the
                // loop still stops because window is no longer below fileBytes.
                if (fileBytes - read > AbsoluteReadMax)
                {
                    read = fileBytes - AbsoluteReadMax;
                }
                byte[] raw = ReadRawBytes(source.Path, read, out errorText);
                if (raw == null) return false;   // errorText already set by ReadRawBytes
                LastReadBytesForDiagnostics = raw.Length;
                // Decoding happens before lines are counted, so line breaks are counted as
                // characters rather than bytes, whatever the encoding.
                string s = DecodeConsoleLogBytes(raw, source.Kind)
                           // normalize line breaks to \n
                           .Replace(Messages.CrLf(), Messages.LineFeed()).Replace('\r', '\n');
                bool truncatedThis = read > 0;
                // Starts at 1 so it counts lines; the check below compares lineCountInS - 1, the
                // number of newlines, with lineCount.
                int lineCountInS = 1;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '\n') lineCountInS++;
                }
                // Stops when the whole file was read, when the slice holds at least lineCount
                // newlines, or when the window already covers the file. The last condition is what
                // ends the loop for a file capped at 64 MB, whose slice stays truncated however
                // large the window gets.
                if (!truncatedThis || lineCountInS - 1 >= lineCount || window >= fileBytes)
                {
                    text = s;
                    truncated = truncatedThis;
                    return true;
                }
                // not enough lines in this window; grow 4x, then take the whole file once past TailWindowMax
                long next = window * 4L;
                // When growth would pass 4 MB, a window still below 4 MB is set to exactly 4 MB; a
                // window already at 4 MB or more jumps to the whole file.
                if (next > TailWindowMax) next = (window >= TailWindowMax) ? fileBytes : TailWindowMax;
                // The window never exceeds the file length, which is what makes window >=
                // fileBytes a reachable stop condition.
                window = (next > fileBytes) ? fileBytes : next;
            }
        }

        /// <summary>
        /// Reads the raw bytes from `startOffset` to the end of the file, sharing the file with
        /// writers. Returns null and sets `errorText` on failure.
        /// </summary>
        private static byte[] ReadRawBytes(string path, long startOffset, out string errorText)
        {
            errorText = null;
            try
            {
                // Sharing ReadWrite and Delete lets the writing process keep appending to,
                // deleting or renaming the file while it is open here.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The offset is clamped into [0, length] using the length at open time, which
                    // may differ from the length ReadTail measured earlier.
                    if (startOffset > fs.Length) startOffset = fs.Length;
                    if (startOffset < 0) startOffset = 0;
                    // The int cast relies on the caller limiting the span to AbsoluteReadMax (64
                    // MB).
                    int len = (int)(fs.Length - startOffset);
                    // An empty span yields an empty array rather than null, so the caller treats
                    // it as a successful read of no text.
                    if (len <= 0) return new byte[0];
                    if (startOffset > 0)
                        fs.Seek(startOffset, SeekOrigin.Begin);

                    byte[] chunk = new byte[len];
                    int filled = 0;
                    // Read may return fewer bytes than asked for, so it is called until the buffer
                    // is full or the stream reports its end.
                    while (filled < len)
                    {
                        int r = fs.Read(chunk, filled, len - filled);
                        if (r <= 0) break;   // short on a file changing underfoot
                        filled += r;
                    }
                    // When the file shrank during the read, only the filled prefix is returned.
                    if (filled == len) return chunk;
                    byte[] trimmed = new byte[filled];
                    Array.Copy(chunk, trimmed, filled);
                    return trimmed;
                }
            }
            catch (Exception ex)
            {
                // Uses the same error format as the FileInfo failure path in ReadTail.
                errorText = Messages.LogReadErrorPrefix() + path + Messages.CrLf() + BridgeEnvironment.DescribeError(ex, path);
                return null;
            }
        }

        /// <summary>
        /// Decodes a log file's raw bytes to text: BOM handling first, then a NUL-byte heuristic
        /// for BOM-less UTF-16, then a per-kind order of strict UTF-8 and guarded UTF-16.
        /// </summary>
        private static string DecodeConsoleLogBytes(byte[] raw, SourceKind kind)
        {
            if (raw == null || raw.Length == 0) return Messages.Empty();

            // BOMs are checked first and their bytes are skipped before decoding. Only the first
            // bytes of the slice are examined, so a BOM is seen only when the slice starts at
            // offset 0.
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return System.Text.Encoding.Unicode.GetString(raw, 2, raw.Length - 2);   // UTF-16 LE (BOM present)
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
                return new System.Text.UTF8Encoding(false).GetString(raw, 3, raw.Length - 3);   // UTF-8 (BOM present)
            if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
                return System.Text.Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);   // UTF-16 BE (BOM present)

            // BOM-less UTF-16: sample up to the first 4096 code units and count zero high bytes.
            int sample = Math.Min(raw.Length / 2, 4096);
            // Fewer than 8 code units (16 bytes) is too small a sample, so the heuristic is
            // skipped.
            if (sample >= 8)
            {
                int zeros = 0;
                for (int i = 0; i < sample; i++)
                {
                    if (raw[i * 2 + 1] == 0) zeros++;
                }
                double ratio = zeros / (double)sample;
                if (ratio > 0.40)
                    return System.Text.Encoding.Unicode.GetString(raw);   // UTF-16 LE (no BOM)
                // Strict UTF-8 is tried early only for a nearly NUL-free sample. If that fails, or
                // the ratio falls between 0.05 and 0.40, the per-kind order below decides.
                if (ratio < 0.05)
                {
                    string asUtf8 = TryStrictUtf8(raw);
                    if (asUtf8 != null)
                        return asUtf8;
                }
            }

            // Mt4 and Mt5 sources prefer UTF-16 and every other kind prefers UTF-8. Both branches
            // end in an unconditional UTF-16 LE decode, so no path from here returns null.
            if (kind == SourceKind.Mt4 || kind == SourceKind.Mt5)
            {
                // MT4/MT5 logs: try UTF-16 before UTF-8.
                string asUtf16 = TryUtf16WithNulGuard(raw);
                if (asUtf16 != null) return asUtf16;
                return TryStrictUtf8(raw) ?? System.Text.Encoding.Unicode.GetString(raw);
            }

            string lastResortUtf8 = TryStrictUtf8(raw);
            if (lastResortUtf8 != null) return lastResortUtf8;
            return TryUtf16WithNulGuard(raw) ?? System.Text.Encoding.Unicode.GetString(raw);
        }

        /// <summary>
        /// Decodes with replacement instead of throwing, then rejects the result when U+FFFD makes
        /// up more than a tenth of the characters. Example: 100 characters with 10 substitutes are
        /// kept, because 100 is not greater than 100; with 11 substitutes the method returns null.
        /// </summary>
        private static string TryStrictUtf8(byte[] raw)
        {
            try
            {
                // The second constructor argument false makes invalid bytes become U+FFFD instead
                // of raising an exception, so the catch below covers only other failures.
                string s = new System.Text.UTF8Encoding(false, false).GetString(raw);
                int substitutes = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    if (s[i] == '\uFFFD') substitutes++;
                }
                // Math.Max(1, ...) keeps the comparison meaningful for an empty string; with no
                // substitutes the text is always kept.
                return (substitutes > 0 && substitutes * 10 > Math.Max(1, s.Length)) ? null : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decodes as UTF-16 LE; returns null when more than a tenth of the characters are NULs or
        /// other control characters (a sign the bytes are not UTF-16).
        /// </summary>
        private static string TryUtf16WithNulGuard(byte[] raw)
        {
            try
            {
                string s = System.Text.Encoding.Unicode.GetString(raw);
                int nulRows = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    char ch = s[i];
                    // Tab, CR and LF are exempt because log text contains them; every other code
                    // below 32, including NUL, counts against the decode.
                    if (ch == '\0' || (ch < 32 && ch != '\r' && ch != '\n' && ch != '\t')) nulRows++;
                }
                return (nulRows > 0 && nulRows * 10 > Math.Max(1, s.Length)) ? null : s;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Log viewer page: a source picker, a problems-only filter, a status pill with error and
    /// warning counts, the log tail, and refresh/copy/open-folder actions.
    /// </summary>
    internal sealed class LogViewPanel : UserControl
    {
        /// <summary>
        /// Supplies the owner window used for message boxes and the copy notice.
        /// </summary>
        private readonly DeployPlanner _ctx;
        private ComboPanel _source;
        private Button _refresh;
        private Button _open;
        private Button _copy;
        private CheckBox _auto;
        private CheckBox _problems;
        private LogView _out;
        private Label _info;
        private System.Windows.Forms.Timer _timer;
        private TableLayoutPanel _infoBox;
        private Label _infoPill;
        /// <summary>
        /// Path, length and last-write ticks of the file at the last completed load; a matching
        /// stamp lets non-forced loads return early.
        /// </summary>
        private string _lastStamp;
        /// <summary>
        /// View text from the last load, compared in LoadSelected to skip redundant non-forced
        /// updates.
        /// </summary>
        private string _lastText;
        /// <summary>
        /// Kept parallel to the dropdown items: index n of the dropdown is _sources[n], because
        /// ReloadSources fills both in the same order.
        /// </summary>
        private List<ProbeResult> _sources = new List<ProbeResult>();
        /// <summary>
        /// Time of the last new-content notice; starting at MinValue lets the first check notice
        /// any existing file.
        /// </summary>
        private DateTime _lastSizeCheck = DateTime.MinValue;
        /// <summary>
        /// Summary from the last successful load, reused when the new-content suffix is appended.
        /// </summary>
        private string _lastSummary = Messages.Empty();
        /// <summary>
        /// Client width at the last relayout; -1 forces the first call to relayout.
        /// </summary>
        private int _laidOutWidth = -1;

        public LogViewPanel(DeployPlanner ctx)
        {
            // The layout must exist before ReloadSources, which fills _source and loads the
            // selected entry. The 2-second timer drives CheckForChanges for the panel's lifetime.
            _ctx = ctx;
            Dock = DockStyle.Fill;
            BuildLayout();
            ReloadSources();
            _timer = new System.Windows.Forms.Timer { Interval = 2000 };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        /// <summary>
        /// Builds a one-column root grid whose rows are added in this order: toolbar, hidden info
        /// box, log view, footer, help block.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel root = Theme.CreateScrollGrid(this, 1);

            // Five columns: label, source dropdown, status pill, a stretching spacer, and the
            // problems-only checkbox at the right.
            TableLayoutPanel toolbar = Theme.CreateDockedGrid(5, 1);
            toolbar.Dock = DockStyle.Top;
            toolbar.AutoSize = true;
            toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            toolbar.Margin = new Padding(0);
            toolbar.Padding = new Padding(0);
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            toolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label sourceLabel = Theme.CreateInlineLabel(Messages.SourceLabel(), false);
            sourceLabel.Margin = new Padding(0, Theme.ScaleForDpi(6), Theme.ScaleForDpi(8), 0);
            sourceLabel.Anchor = AnchorStyles.Left;
            toolbar.Controls.Add(sourceLabel, 0, 0);

            _source = Theme.CreateDropdown(new string[0], null, 330);
            _source.DropDownStyle = ComboBoxStyle.DropDownList;
            _source.AddSelectedIndexChanged((s, e) => LoadSelected(true));
            _source.Anchor = AnchorStyles.Left;
            toolbar.Controls.Add(_source, 1, 0);

            _infoPill = Theme.CreatePillLabel(Messages.InfoPillIdle(), Theme.StatusIdleSoft(), Theme.StatusIdle());
            _infoPill.Margin = new Padding(Theme.ScaleForDpi(14), 0, Theme.ScaleForDpi(10), 0);
            _infoPill.Anchor = AnchorStyles.Left;
            toolbar.Controls.Add(_infoPill, 2, 0);

            // Problems-only starts checked, so the first load shows only problem lines; toggling
            // it forces a reload.
            _problems = Theme.CreateCheckBox(Messages.ProblemsOnly(), true, (s, e) => LoadSelected(true));
            _problems.Margin = new Padding(Theme.ScaleForDpi(8), 0, 0, 0);
            _problems.Anchor = AnchorStyles.Right;
            toolbar.Controls.Add(_problems, 4, 0);

            _refresh = Theme.CreateButton(Messages.Refresh(), 80, (s, e) => LoadSelected(true));
            _open = Theme.CreateButton(Messages.OpenFolder(), 100, (s, e) => OpenFolder());
            _copy = Theme.CreateButton(Messages.Copy(), 80, (s, e) => Theme.CopyWithNotice(_out.Text, _ctx.Owner, Messages.LogCopied()));
            // Turning auto-refresh on loads at once without force, so an unchanged file is not
            // reread; turning it off does nothing here.
            _auto = Theme.CreateCheckBox(Messages.AutoRefresh(), false, (s, e) =>
            {
                if (_auto.Checked)
                {
                    LoadSelected(false);
                }
            });
            _refresh.Margin = new Padding(3, 2, 3, 2);
            _open.Margin = new Padding(3, 2, 3, 2);
            _copy.Margin = new Padding(3, 2, 3, 2);
            _auto.Margin = new Padding(3, 4, 3, 4);

            // The row height is the tallest toolbar control plus its margins and 4 scaled pixels,
            // but never less than 34 scaled pixels.
            int toolbarHeight = Math.Max(Theme.ScaleForDpi(34),
                Math.Max(_source.Height + _source.Margin.Vertical,
                    Math.Max(_problems.Height + _problems.Margin.Vertical, _infoPill.Height + _infoPill.Margin.Vertical)) + Theme.ScaleForDpi(4));
            toolbar.Height = toolbarHeight;
            Theme.AddFixedRow(root, toolbar, toolbarHeight);

            Control help = Theme.CreateHelpBlock(Messages.HelpTitle(), Messages.HelpBody());

            // Three columns with the summary label in the middle; the box stays hidden until
            // LoadSelected has something to report.
            _infoBox = Theme.CreateDockedGrid(3, 1);
            _infoBox.AutoSize = false;
            _infoBox.Dock = DockStyle.Top;
            _infoBox.Margin = new Padding(6, 2, 6, 6);
            _infoBox.Padding = new Padding(10, 6, 10, 6);
            _infoBox.BackColor = Theme.DefaultPanelColor();
            _infoBox.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _infoBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _infoBox.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(116)));
            _infoBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _info = Theme.CreateWrappedProse(Messages.Empty(), Theme.MutedText());
            _infoBox.Controls.Add(_info, 1, 0);
            _infoBox.Visible = false;
            Theme.AddRow(root, _infoBox);

            _out = new LogView();
            // The view is added as a fixed 380-pixel row, then its row style is replaced with 100%
            // so that it takes the remaining height.
            Theme.AddFixedRow(root, Theme.WrapWithHeight(_out, 380), 380);
            try
            {
                // the log view row takes the remaining height
                if (root.RowStyles.Count > 0)
                {
                    root.RowStyles[root.RowStyles.Count - 1] = new RowStyle(SizeType.Percent, 100f);
                }
            }
            catch { }

            FlowLayoutPanel buttons = Theme.CreateWrapRow();
            buttons.Controls.Add(_refresh);
            buttons.Controls.Add(_copy);
            buttons.Controls.Add(_open);

            // Move the help block's own button into the footer row and hide its header.
            TableLayoutPanel helpHeader = (TableLayoutPanel)((TableLayoutPanel)help).GetControlFromPosition(0, 0);
            Button helpButton = null;
            // Only the first Button in the header is moved.
            foreach (Control child in helpHeader.Controls)
            {
                Button button = child as Button;
                if (button != null)
                {
                    helpButton = button;
                    break;
                }
            }
            if (helpButton != null)
            {
                helpHeader.Controls.Remove(helpButton);
                buttons.Controls.Add(helpButton);
            }
            helpHeader.Visible = false;

            TableLayoutPanel footer = Theme.CreateDockedGrid(2, 1);
            footer.Name = Messages.FooterName();
            footer.AutoSize = true;
            footer.Dock = DockStyle.Top;
            footer.Margin = new Padding(0, Theme.ScaleForDpi(22), 0, 0);
            footer.Padding = new Padding(0, Theme.ScaleForDpi(16), 0, 0);
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            buttons.Dock = DockStyle.Top;
            footer.Controls.Add(buttons, 0, 0);
            _auto.Anchor = AnchorStyles.Right;
            footer.Controls.Add(_auto, 1, 0);
            // Draws a one-pixel top border across the footer in the Border2 colour.
            footer.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Theme.Border2()))
                {
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
                }
            };
            Theme.AddRow(root, footer);
            Theme.AddRow(root, help);
            Theme.PerformLayoutDeep(this);
        }

        /// <summary>
        /// Rebuilds the source list and the dropdown, reselects the previously selected title when
        /// it still exists and otherwise the first entry, and then loads without force. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        public void ReloadSources()
        {
            try
            {
                // The title is the only key kept across rebuilds, so a title that changed makes
                // the selection fall back to index 0.
                string previous = _source.SelectedItem == null ? null : _source.SelectedItem.ToString();
                _sources = TailReader.BuildSources();
                // BeginUpdate and EndUpdate batch the item changes so the dropdown repaints once.
                _source.BeginUpdate();
                _source.GetItems().Clear();
                foreach (ProbeResult source in _sources)
                {
                    _source.GetItems().Add(source.Title);
                }
                _source.EndUpdate();
                int index = 0;
                if (previous != null)
                {
                    for (int n = 0; n < _sources.Count; n++)
                    {
                        if (_sources[n].Title == previous)
                        {
                            index = n;
                            break;
                        }
                    }
                }
                if (_source.GetItems().Count > 0)
                {
                    _source.SelectedIndex = index;
                }
                LoadSelected(false);
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.ReloadSourcesFailed(), ex);
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or the index is outside _sources.
        /// </summary>
        private ProbeResult SelectedSource
        {
            get
            {
                int index = _source == null ? -1 : _source.SelectedIndex;
                if (index < 0 || index >= _sources.Count)
                {
                    return null;
                }
                return _sources[index];
            }
        }

        /// <summary>
        /// Opens the folder of the selected source's path even when the file itself is missing; a
        /// missing folder gets a warning box instead.
        /// </summary>
        private void OpenFolder()
        {
            try
            {
                ProbeResult source = SelectedSource;
                if (source == null)
                {
                    return;
                }
                string folder = Path.GetDirectoryName(source.Path);
                if (string.IsNullOrEmpty(folder))
                {
                    return;
                }
                if (!Directory.Exists(folder))
                {
                    MessageBox.Show(_ctx.Owner, Messages.FolderMissingPrefix() + folder, Messages.LogViewerCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Process.Start(new ProcessStartInfo(Messages.ExplorerExe(), Messages.Quote() + folder + Messages.Quote()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(_ctx.Owner, Messages.OpenFolderFailedPrefix() + ex.Message, Messages.LogViewerCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Runs every 2 seconds. When the panel is hidden it does nothing. With auto-refresh on it
        /// reloads, which LoadSelected skips when the stamp is unchanged; otherwise it only checks
        /// the file's write time and marks the summary with a new-content suffix in the warning
        /// colour.
        /// </summary>
        private void CheckForChanges()
        {
            try
            {
                if (!Visible)
                {
                    return;
                }
                if (_auto.Checked)
                {
                    LoadSelected(false);
                    return;
                }
                ProbeResult source = SelectedSource;
                if (source == null || !source.Found)
                {
                    return;
                }
                FileInfo fi = new FileInfo(source.Path);
                // Example: after a notice at 10:00:00, a write at 10:00:02 is ignored and one at
                // 10:00:04 triggers the next notice, which then moves _lastSizeCheck to the
                // current time.
                if (fi.Exists && fi.LastWriteTime > _lastSizeCheck.AddSeconds(3d))
                {
                    _lastSizeCheck = DateTime.Now;
                    if (_infoBox.Visible && _info != null)
                    {
                        _info.Text = _lastSummary + Messages.NewContentSuffix();
                        _info.ForeColor = Theme.StatusWarn();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a key from the path, length and UTC write ticks; a missing file gets a distinct
        /// key containing the path, and any failure returns null, which disables the unchanged-file
        /// shortcut.
        /// </summary>
        private static string BuildStamp(ProbeResult source)
        {
            try
            {
                if (source == null || string.IsNullOrEmpty(source.Path))
                {
                    return null;
                }
                FileInfo fi = new FileInfo(source.Path);
                if (!fi.Exists)
                {
                    return Messages.MissingStampPrefix() + source.Path;
                }
                return source.Path + Messages.StampSeparator() + fi.Length.ToString() + Messages.StampSeparator() + fi.LastWriteTimeUtc.Ticks.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a diagnostic line with the view's length and line count, the problems-only
        /// state, the pill text and tint, the info text and the LogView paint counters; any
        /// exception yields the failure message instead.
        /// </summary>
        internal string BuildReport()
        {
            try
            {
                string text;
                if (_out != null)
                {
                    text = _out.Text ?? Messages.Empty();
                }
                else
                {
                    text = Messages.Empty();
                }
                int newlines = 0;
                // The line count reported is newlines plus one, so an empty view reports one line.
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '\n')
                    {
                        newlines++;
                    }
                }
                bool problemsOnly = _problems != null && _problems.Checked;
                string paint = Messages.Empty();
                if (_out != null)
                {
                    paint = string.Concat(new string[] { Messages.ReportPaintedLines(), LogView.LastPaintedLinesForDiagnostics.ToString(), Messages.ReportVisibleRows(), _out.GetVisibleRows().ToString(), Messages.ReportRowCount(), _out.RowCount().ToString(), Messages.ReportPaintFacts(), LogView.LastPaintFactsForDiagnostics });
                }
                string pill = _infoPill == null
                    ? Messages.ReportNoPill()
                    : string.Concat(Messages.ReportPillPrefix(), _infoPill.Text, Messages.ReportPillTint(), Theme.IsSoftTint(_infoPill.BackColor) ? Messages.ReportSoftTint() : Messages.ReportSolidTint());
                string info;
                if (_info != null)
                {
                    info = _info.Text ?? Messages.Empty();
                }
                else
                {
                    info = Messages.Empty();
                }
                return string.Concat(new string[] { Messages.ReportTextLength(), text.Length.ToString(), Messages.ReportLineCount(), (newlines + 1).ToString(), Messages.ReportProblemsOnly(), problemsOnly.ToString(), Messages.ReportPill(), pill, Messages.ReportInfo(), info, Messages.ReportSeparator(), paint });
            }
            catch
            {
                return Messages.ReportFailed();
            }
        }

        /// <summary>
        /// With force true both early returns are bypassed; with force false the method skips work
        /// when the file stamp or the freshly read text matches the last load.
        /// </summary>
        private void LoadSelected(bool force)
        {
            try
            {
                ProbeResult source = SelectedSource;
                if (source == null)
                {
                    _out.Text = Messages.NoSourceText();
                    Theme.UpdatePillLabel(_infoPill, Messages.NoSourcePill(), Theme.StatusIdleSoft(), Theme.StatusIdle());
                    _infoBox.Visible = true;
                    return;
                }
                string stamp = BuildStamp(source);
                if (!force && stamp != null && stamp == _lastStamp)
                {
                    return;
                }
                string error;
                string text = TailReader.ReadTail(source, TailReader.TailLines, out error);
                if (!force && error == null && text == _lastText)
                {
                    return;
                }
                // On error the view shows the error text, the summary names the path, and the pill
                // turns to the bad colour.
                if (error != null)
                {
                    _out.Text = error;
                    _info.Text = string.Concat(Messages.LogNotFoundPrefix(), source.Path);
                    _info.ForeColor = Theme.StatusWarn();
                    Theme.UpdatePillLabel(_infoPill, Messages.NotFoundPill(), Theme.StatusBadSoft(), Theme.StatusBad());
                    _infoBox.Visible = true;
                }
                else
                {
                    // Condense filters to problem lines when the checkbox is on, and its counts
                    // drive both the summary colour and the pill.
                    LogFormatter.Report report = LogFormatter.Condense(text, _problems != null && _problems.Checked);
                    _out.Text = LogFormatter.ToText(report);
                    if (_out.Text.Length == 0)
                    {
                        _out.Text = Messages.NoMatchingLines();
                    }
                    _lastSummary = LogFormatter.Summarize(report, _problems != null && _problems.Checked);
                    _info.Text = _lastSummary;
                    // Errors outrank warnings: any error gives the bad colour even when warnings
                    // are also present.
                    _info.ForeColor = report.Errors > 0 ? Theme.StatusBad() : report.Warnings > 0 ? Theme.StatusWarn() : Theme.MutedText();
                    if (report.Errors > 0)
                    {
                        Theme.UpdatePillLabel(_infoPill, string.Concat(Messages.ErrorsPillPrefix(), report.Errors.ToString()), Theme.StatusBadSoft(), Theme.StatusBad());
                    }
                    else if (report.Warnings > 0)
                    {
                        Theme.UpdatePillLabel(_infoPill, string.Concat(Messages.WarningsPillPrefix(), report.Warnings.ToString()), Theme.StatusWarnSoft(), Theme.StatusWarn());
                    }
                    else
                    {
                        Theme.UpdatePillLabel(_infoPill, Messages.OkPill(), Theme.StatusOkSoft(), Theme.StatusOk());
                    }
                    _infoBox.Visible = true;
                }
                // The stamp is recorded on both the success and error paths, so an unchanged
                // missing file is not reread by later non-forced loads.
                _lastStamp = stamp;
                try
                {
                    _lastText = _out.Text;
                }
                catch { }
                try
                {
                    // Revision is set to the text length, and then the view scrolls to its last
                    // line.
                    _out.Revision = _out.TextLength();
                    _out.ScrollToEnd();
                }
                catch { }
                RelayoutIfWidthChanged();
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.LoadFailed(), ex);
                try
                {
                    _out.Text = string.Concat(Messages.LoadFailedPrefix(), ex.Message);
                }
                catch { }
            }
        }

        /// <summary>
        /// Relayouts the root grid only when the client width has changed since the last relayout;
        /// _laidOutWidth is updated only when the grid is found.
        /// </summary>
        private void RelayoutIfWidthChanged()
        {
            if (_laidOutWidth == ClientSize.Width)
            {
                return;
            }
            try
            {
                TableLayoutPanel root = FindRootGrid();
                if (root != null)
                {
                    Theme.RelayoutSection(root);
                    _laidOutWidth = ClientSize.Width;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first direct child grid, which is the root grid created in BuildLayout.
        /// </summary>
        private TableLayoutPanel FindRootGrid()
        {
            foreach (Control child in Controls)
            {
                TableLayoutPanel grid = child as TableLayoutPanel;
                if (grid != null)
                {
                    return grid;
                }
            }
            return null;
        }

        /// <summary>
        /// Uses the root grid's preferred height and falls back to its current height when that
        /// value is zero or throws; returns 0 when no grid exists.
        /// </summary>
        public int GetPreferredHeight()
        {
            TableLayoutPanel root = FindRootGrid();
            if (root == null)
            {
                return 0;
            }
            try
            {
                int height = root.PreferredSize.Height;
                if (height > 0)
                {
                    return height;
                }
            }
            catch { }
            return root.Height;
        }

        /// <summary>
        /// Each time the panel becomes visible it scrolls to the top, rebuilds the source list,
        /// reselects by the previous position and loads without force.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible)
            {
                return;
            }
            try
            {
                AutoScrollPosition = new Point(0, 0);
            }
            catch { }
            // Captured before ReloadSources; the position is then restored while still in range,
            // overriding the title-based choice made by ReloadSources.
            int selected = _source.SelectedIndex;
            ReloadSources();
            try
            {
                if (selected >= 0 && selected < _source.GetItems().Count)
                {
                    _source.SelectedIndex = selected;
                }
            }
            catch { }
            LoadSelected(false);
        }

        /// <summary>
        /// Timer handler; the interval is set in the constructor.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            CheckForChanges();
        }
    }
}
