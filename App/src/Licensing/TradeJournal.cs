/*
 * Keeps a journal of trade events for the current day in a capped in-memory list and in a daily
 * CSV file under the bridge log directory. Record turns an incoming event into a TradeRecord, adds
 * it to the list under the Gate lock, then appends a CSV row outside the lock. The readers
 * GetTodayRecords, GetTodayCount and GetTodaySummary load today's file once, on first use, and
 * clear the list when the calendar date changes. Summarize and FormatDisplayLine turn records into
 * counters and one-line text. ExportDay rewrites a day as a standalone CSV, using a small
 * hand-written CSV writer and parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using App;

namespace Licensing
{
    internal static class TradeJournal
    {
        /// <summary>
        /// Set to true by LoadTodayFromDisk before it tries to read, and by ClearToday. After that
        /// the day's file is never read again, even if the read failed.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Lock object that guards Today, _day and _loaded. The CSV file itself is written outside
        /// this lock.
        /// </summary>
        private static readonly object Gate = new object();

        private const int MemoryCap = 2000;

        /// <summary>
        /// In-memory records for _day, oldest first. Record and LoadTodayFromDisk trim it to the
        /// newest 2000 entries.
        /// </summary>
        private static readonly List<TradeRecord> Today = new List<TradeRecord>();

        /// <summary>
        /// Date the Today list belongs to. RollDayIfNeeded compares it with DateTime.Today while
        /// the lock is held.
        /// </summary>
        private static DateTime _day = DateTime.Today;

        /// <summary>
        /// When false, Record still adds records to memory but skips the file append in
        /// AppendToCsv.
        /// </summary>
        internal static bool CsvWriteEnabled = true;

        /// <summary>
        /// The 18 column names, in the same order that ToCsvLine writes the fields.
        /// </summary>
        internal const string CsvHeaderLine = "时间,方向,事件,结果,代码,说明,单号,ticket,ATAS品种,MT品种,ATAS手数,MT手数,ATAS价,MT价,延迟ms,目标,来源,错误";

        /// <summary>
        /// One journal row. CreateRecord replaces any null event field with the c() value. Action,
        /// MsgId and AckId are not among the columns ToCsvLine writes, so records reloaded from
        /// disk keep their defaults there.
        /// </summary>
        internal sealed class TradeRecord
        {
            /// <summary>
            /// Splits records into two kinds: Summarize counts false ones as orders and true ones
            /// as acks, and FormatDisplayLine picks its layout from this flag.
            /// </summary>
            public bool FromEa;

            public DateTime AtLocal = DateTime.Now;

            public string Event = Resources.Messages.c();

            public string Status = Resources.Messages.c();

            public string Code = Resources.Messages.c();

            public string Detail = Resources.Messages.c();

            public string OrderId = Resources.Messages.c();

            public string Ticket = Resources.Messages.c();

            public string AtasSymbol = Resources.Messages.c();

            public string MtSymbol = Resources.Messages.c();

            public string Volume = Resources.Messages.c();

            public string MtVolume = Resources.Messages.c();

            public string Price = Resources.Messages.c();

            public string MtPrice = Resources.Messages.c();

            public string LatencyMs = Resources.Messages.c();

            public string Target = Resources.Messages.c();

            public string Source = Resources.Messages.c();

            public string ErrorMsg = Resources.Messages.c();

            public string Action = Resources.Messages.c();

            public string MsgId = Resources.Messages.c();

            public string AckId = Resources.Messages.c();
        }

        /// <summary>
        /// Counters produced by Summarize in one pass over a record list. LastAt and LastText
        /// describe the last record in list order.
        /// </summary>
        internal sealed class JournalSummary
        {
            public int Orders;

            public int Blocked;

            public int Acks;

            public int Ok;

            public int Rejected;

            public int Ignored;

            public int Closes;

            public DateTime LastAt;

            public string LastText = Resources.Messages.c();

            public readonly Dictionary<string, int> AcksByTarget = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Builds per-origin ack counts as "key count" pairs joined by IA(). It returns the c()
        /// value unless AcksByTarget has at least two keys, so a single origin gives no breakdown.
        /// </summary>
        internal static string FormatAckSummary(JournalSummary summary)
        {
            if (summary == null || summary.AcksByTarget == null || summary.AcksByTarget.Count <= 1)
            {
                return Resources.Messages.c();
            }
            List<string> list = new List<string>(summary.AcksByTarget.Keys);
            // The MO() key sorts first; all other keys sort ordinally. The XOR is true only when
            // exactly one side is MO(). Example: keys "b", "a" and MO() come out as MO(), a, b.
            list.Sort((string x, string y) => (x == Resources.Messages.MO() ^ (y == Resources.Messages.MO())) ? ((x == Resources.Messages.MO()) ? (-1) : 1) : string.CompareOrdinal(x, y));
            System.Text.StringBuilder stringBuilder = new StringBuilder();
            foreach (string item in list)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(Resources.Messages.IA());
                }
                stringBuilder.Append(item).Append(' ').Append(summary.AcksByTarget[item]);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Maps a record to a grouping key. The checks run in order and the first match wins:
        /// Target containing hy() gives bc(); Source starting with Ib() or containing hy() gives
        /// bc(); Source starting with Ic() or IC() gives MO(); otherwise a non-empty Target is used
        /// as is, and BmN() is the fallback. A null record also gives BmN().
        /// </summary>
        internal static string DescribeRecordOrigin(TradeRecord record)
        {
            if (record == null)
            {
                return Resources.Messages.BmN();
            }
            string text = record.Target ?? Resources.Messages.c();
            string text2 = record.Source ?? Resources.Messages.c();
            if (text.IndexOf(Resources.Messages.hy(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Resources.Messages.bc();
            }
            if (text2.StartsWith(Resources.Messages.Ib(), StringComparison.OrdinalIgnoreCase) || text2.IndexOf(Resources.Messages.hy(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Resources.Messages.bc();
            }
            if (text2.StartsWith(Resources.Messages.Ic(), StringComparison.OrdinalIgnoreCase) || text2.StartsWith(Resources.Messages.IC(), StringComparison.OrdinalIgnoreCase))
            {
                return Resources.Messages.MO();
            }
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
            return Resources.Messages.BmN();
        }

        public static string GetLogDirectory()
        {
            return BridgeEnvironment.ResolveLogDir();
        }

        /// <summary>
        /// File name is Mm() + the date in Ml() format + MM(). The invariant culture keeps the name
        /// the same under any system locale.
        /// </summary>
        public static string GetLogFilePath(DateTime day)
        {
            return Path.Combine(GetLogDirectory(), Resources.Messages.Mm() + day.ToString(Resources.Messages.Ml(), System.Globalization.CultureInfo.InvariantCulture) + Resources.Messages.MM());
        }

        public static string GetTodayLogFilePath()
        {
            return GetLogFilePath(DateTime.Today);
        }

        /// <summary>
        /// Null events are ignored. Any exception is logged through AppLogger and not rethrown, so
        /// callers never see a failure from journaling.
        /// </summary>
        public static void Record(AtasBridgeRelay.TradeEvent tradeEvent)
        {
            if (tradeEvent == null)
            {
                return;
            }
            try
            {
                TradeRecord record = CreateRecord(tradeEvent);
                lock (Gate)
                {
                    // The day check and lazy load must come before Add. Otherwise a first event of
                    // the day would be cleared, or the file's earlier rows would load after it and
                    // sit in the wrong order.
                    RollDayIfNeeded();
                    if (!_loaded)
                    {
                        LoadTodayFromDisk();
                    }
                    Today.Add(record);
                    // Drops the oldest entries. Example: with 2001 records, RemoveRange(0, 1)
                    // removes the first, leaving 2000.
                    if (Today.Count > 2000)
                    {
                        Today.RemoveRange(0, Today.Count - 2000);
                    }
                }
                // Runs after the lock is released. The row goes to the file for the record's own
                // date, which may differ from _day.
                AppendToCsv(record);
            }
            catch (System.Exception ex)
            {
                AppLogger.LogTagged(Resources.Messages.Bmn() + ex.Message);
            }
        }

        /// <summary>
        /// Copies every event field into a new record, replacing each null with the c() value.
        /// </summary>
        internal static TradeRecord CreateRecord(AtasBridgeRelay.TradeEvent tradeEvent)
        {
            TradeRecord record = new TradeRecord();
            // A default AtUtc means no timestamp, so the current local time is used. Otherwise the
            // UTC time is converted to local time, which drives both the file name and the display
            // time.
            record.AtLocal = ((tradeEvent.AtUtc == default(DateTime)) ? DateTime.Now : tradeEvent.AtUtc.ToLocalTime());
            record.FromEa = tradeEvent.FromEa;
            record.Event = (tradeEvent.Event ?? Resources.Messages.c());
            record.Status = (tradeEvent.Status ?? Resources.Messages.c());
            record.Code = (tradeEvent.Code ?? Resources.Messages.c());
            record.Detail = (tradeEvent.Detail ?? Resources.Messages.c());
            record.OrderId = tradeEvent.OrderId ?? Resources.Messages.c();
            record.Ticket = tradeEvent.Ticket ?? Resources.Messages.c();
            record.AtasSymbol = (tradeEvent.Symbol ?? Resources.Messages.c());
            record.MtSymbol = (tradeEvent.MtSymbol ?? Resources.Messages.c());
            record.Volume = (tradeEvent.Volume ?? Resources.Messages.c());
            record.MtVolume = (tradeEvent.MtVolume ?? Resources.Messages.c());
            record.Price = (tradeEvent.Price ?? Resources.Messages.c());
            record.MtPrice = (tradeEvent.MtPrice ?? Resources.Messages.c());
            record.LatencyMs = (tradeEvent.LatencyMs ?? Resources.Messages.c());
            record.Target = (tradeEvent.Target ?? Resources.Messages.c());
            record.Source = (tradeEvent.Source ?? Resources.Messages.c());
            record.ErrorMsg = (tradeEvent.ErrorMsg ?? Resources.Messages.c());
            record.Action = (tradeEvent.Action ?? Resources.Messages.c());
            record.MsgId = (tradeEvent.MsgId ?? Resources.Messages.c());
            record.AckId = (tradeEvent.AckId ?? Resources.Messages.c());
            return record;
        }

        /// <summary>
        /// Must be called with Gate held. When the date has changed since _day, it discards the
        /// previous day's records from memory.
        /// </summary>
        private static void RollDayIfNeeded()
        {
            if (!(_day == DateTime.Today))
            {
                _day = DateTime.Today;
                Today.Clear();
            }
        }

        /// <summary>
        /// Returns a new list holding the same record objects, so callers can iterate it without
        /// holding Gate while Record keeps adding.
        /// </summary>
        public static List<TradeRecord> GetTodayRecords()
        {
            lock (Gate)
            {
                RollDayIfNeeded();
                if (!_loaded)
                {
                    LoadTodayFromDisk();
                }
                return new List<TradeRecord>(Today);
            }
        }

        /// <summary>
        /// Must be called with Gate held. It fills Today from today's CSV file and leaves the list
        /// unchanged if the file is missing.
        /// </summary>
        private static void LoadTodayFromDisk()
        {
            // Set first so that a failing or empty read still counts as loaded and is not retried
            // on every call.
            _loaded = true;
            try
            {
                string text = GetTodayLogFilePath();
                if (!File.Exists(text))
                {
                    return;
                }
                // JoinCsvRecords rejoins rows whose quoted fields span lines before the fields are
                // split.
                string[] array = JoinCsvRecords(File.ReadAllLines(text, new System.Text.UTF8Encoding(false)));
                // Starts at index 1 to skip the header row that AppendToCsv writes into a new or
                // empty file.
                for (int i = 1; i < array.Length; i++)
                {
                    if (!string.IsNullOrWhiteSpace(array[i]))
                    {
                        TradeRecord record = ParseCsvLine(array[i]);
                        if (record != null)
                        {
                            Today.Add(record);
                        }
                    }
                }
                // A file with more than 2000 rows keeps only its last 2000 in memory.
                if (Today.Count > 2000)
                {
                    Today.RemoveRange(0, Today.Count - 2000);
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.LogTagged(Resources.Messages.BmO() + ex.Message);
            }
        }

        /// <summary>
        /// A null list returns all-zero counters with a default LastAt.
        /// </summary>
        internal static JournalSummary Summarize(List<TradeRecord> records)
        {
            JournalSummary summary = new JournalSummary();
            if (records == null)
            {
                return summary;
            }
            foreach (TradeRecord item in records)
            {
                // Order records: each one counts as an order; a Status equal to Ez() also counts
                // as blocked, and an Event equal to Fq() counts as a close, both compared ignoring
                // case.
                if (!item.FromEa)
                {
                    summary.Orders++;
                    if (string.Equals(item.Status, Resources.Messages.Ez(), StringComparison.OrdinalIgnoreCase))
                    {
                        summary.Blocked++;
                    }
                    if (string.Equals(item.Event, Resources.Messages.Fq(), StringComparison.OrdinalIgnoreCase))
                    {
                        summary.Closes++;
                    }
                }
                else
                {
                    summary.Acks++;
                    // TryGetValue leaves value at 0 for a new key, so the first ack for an origin
                    // stores 1.
                    string key = DescribeRecordOrigin(item);
                    summary.AcksByTarget.TryGetValue(key, out var value);
                    summary.AcksByTarget[key] = value + 1;
                    // Ack outcome: a Status equal to eD() counts as Ok and one equal to OZ() as
                    // Ignored. Any other Status, including empty, counts as Rejected.
                    if (string.Equals(item.Status, Resources.Messages.eD(), StringComparison.OrdinalIgnoreCase))
                    {
                        summary.Ok++;
                    }
                    else if (string.Equals(item.Status, Resources.Messages.OZ(), StringComparison.OrdinalIgnoreCase))
                    {
                        summary.Ignored++;
                    }
                    else
                    {
                        summary.Rejected++;
                    }
                }
                // Overwritten on every pass, so these fields come from the last record in the
                // list, not the one with the latest time.
                summary.LastAt = item.AtLocal;
                summary.LastText = FormatDisplayLine(item);
            }
            return summary;
        }

        public static JournalSummary GetTodaySummary()
        {
            return Summarize(GetTodayRecords());
        }

        public static int GetTodayCount()
        {
            lock (Gate)
            {
                RollDayIfNeeded();
                if (!_loaded)
                {
                    LoadTodayFromDisk();
                }
                return Today.Count;
            }
        }

        /// <summary>
        /// Builds one readable line. Order records show the event, symbol, volume and blocked
        /// state; ack records show the status and then only the MT-side fields that are non-empty.
        /// Null returns the c() value.
        /// </summary>
        internal static string FormatDisplayLine(TradeRecord record)
        {
            if (record == null)
            {
                return Resources.Messages.c();
            }
            string text = record.AtLocal.ToString(Resources.Messages.LG(), System.Globalization.CultureInfo.InvariantCulture);
            if (!record.FromEa)
            {
                // An empty Event is replaced by cu() so the line never ends right after the
                // separator.
                string text2 = text + Resources.Messages.he() + ((record.Event.Length == 0) ? Resources.Messages.cu() : record.Event);
                if (record.AtasSymbol.Length > 0)
                {
                    text2 = text2 + Resources.Messages.CK() + record.AtasSymbol;
                }
                if (record.Volume.Length > 0)
                {
                    text2 = text2 + Resources.Messages.CK() + record.Volume + Resources.Messages.Bmo();
                }
                // Blocked orders show their Code, or TH() when Code is empty, between BmP() and
                // bl(). All other orders end with Bmp().
                if (string.Equals(record.Status, Resources.Messages.Ez(), StringComparison.OrdinalIgnoreCase))
                {
                    text2 = text2 + Resources.Messages.BmP() + ((record.Code.Length > 0) ? record.Code : Resources.Messages.TH()) + Resources.Messages.bl();
                }
                else
                {
                    text2 += Resources.Messages.Bmp();
                }
                return text2;
            }
            string text3 = text + Resources.Messages.BmQ() + record.Status;
            if (record.MtSymbol.Length > 0)
            {
                text3 = text3 + Resources.Messages.CK() + record.MtSymbol;
            }
            if (record.MtVolume.Length > 0)
            {
                text3 = text3 + Resources.Messages.CK() + record.MtVolume + Resources.Messages.Bmo();
            }
            if (record.Ticket.Length > 0)
            {
                text3 = text3 + Resources.Messages.Bmq() + record.Ticket;
            }
            if (record.LatencyMs.Length > 0)
            {
                text3 = text3 + Resources.Messages.he() + record.LatencyMs + Resources.Messages.L();
            }
            if (record.Code.Length > 0)
            {
                text3 = text3 + Resources.Messages.BmR() + record.Code;
            }
            if (record.Detail.Length > 0)
            {
                text3 = text3 + Resources.Messages.he() + record.Detail;
            }
            if (record.ErrorMsg.Length > 0)
            {
                text3 = text3 + Resources.Messages.he() + record.ErrorMsg;
            }
            return text3;
        }

        /// <summary>
        /// Writes the 18 columns in header order, each passed through EscapeCsvField. Null returns
        /// the c() value.
        /// </summary>
        internal static string ToCsvLine(TradeRecord record)
        {
            if (record == null)
            {
                return Resources.Messages.c();
            }
            System.Text.StringBuilder stringBuilder = new StringBuilder();
            // Uses the same lp() format that ParseCsvLine expects, so timestamps read back
            // exactly.
            stringBuilder.Append(EscapeCsvField(record.AtLocal.ToString(Resources.Messages.lp(), System.Globalization.CultureInfo.InvariantCulture)));
            // ParseCsvLine detects ack rows by looking for BmS() in this column.
            stringBuilder.Append(',').Append(EscapeCsvField(record.FromEa ? Resources.Messages.BmS() : Resources.Messages.Bmr()));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Event));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Status));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Code));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Detail));
            stringBuilder.Append(',').Append(EscapeCsvField(record.OrderId));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Ticket));
            stringBuilder.Append(',').Append(EscapeCsvField(record.AtasSymbol));
            stringBuilder.Append(',').Append(EscapeCsvField(record.MtSymbol));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Volume));
            stringBuilder.Append(',').Append(EscapeCsvField(record.MtVolume));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Price));
            stringBuilder.Append(',').Append(EscapeCsvField(record.MtPrice));
            stringBuilder.Append(',').Append(EscapeCsvField(record.LatencyMs));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Target));
            stringBuilder.Append(',').Append(EscapeCsvField(record.Source));
            stringBuilder.Append(',').Append(EscapeCsvField(record.ErrorMsg));
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Fields with no comma, double quote, LF or CR are returned unchanged. Others are wrapped
        /// in Io() with each inner Io() replaced by aZN(), the form SplitCsvFields reads back.
        /// </summary>
        internal static string EscapeCsvField(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return Resources.Messages.c();
            }
            // CR and LF both count, because an unquoted line break would split the row when the
            // file is read line by line.
            if (!(field.IndexOf(',') >= 0 || field.IndexOf('"') >= 0 || field.IndexOf('\n') >= 0 || field.IndexOf('\r') >= 0))
            {
                return field;
            }
            return Resources.Messages.Io() + field.Replace(Resources.Messages.Io(), Resources.Messages.aZN()) + Resources.Messages.Io();
        }

        /// <summary>
        /// Opens, appends to and closes the file for the record's date on each call. Failures are
        /// logged and the in-memory record is kept.
        /// </summary>
        private static void AppendToCsv(TradeRecord record)
        {
            if (!CsvWriteEnabled)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(GetLogDirectory());
                string text = GetLogFilePath(record.AtLocal.Date);
                // The header row aZn() is written only when the file is new or has zero length, so
                // appending to an existing file never repeats it.
                bool flag = !File.Exists(text) || new FileInfo(text).Length == 0;
                // Appends UTF-8 without a byte order mark, so the file never gains one in the
                // middle when many rows are added.
                using (StreamWriter streamWriter = new StreamWriter(text, append: true, new System.Text.UTF8Encoding(false)))
                {
                    if (flag)
                    {
                        streamWriter.WriteLine(Resources.Messages.aZn());
                    }
                    streamWriter.WriteLine(ToCsvLine(record));
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.LogTagged(Resources.Messages.Bms() + ex.Message);
            }
        }

        /// <summary>
        /// Overwrites the file at path. On success error is null; on failure it holds the exception type
        /// name, IJ() and the message, and the method returns false instead of throwing.
        /// </summary>
        public static bool ExportDay(DateTime day, string path, out string error)
        {
            // Today is exported from the in-memory list, capped at 2000 and including records not
            // yet flushed. Other days are parsed from their log file, and a missing file gives a
            // header-only export.
            error = null;
            try
            {
                List<TradeRecord> list = ((day.Date == DateTime.Today) ? GetTodayRecords() : ReadRecordsFromFile(GetLogFilePath(day)));
                System.Text.StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine(Resources.Messages.aZn());
                foreach (TradeRecord item in list)
                {
                    stringBuilder.AppendLine(ToCsvLine(item));
                }
                // Unlike the daily log, the export is written with a UTF-8 byte order mark.
                File.WriteAllText(path, stringBuilder.ToString(), new System.Text.UTF8Encoding(true));
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.GetType().Name + Resources.Messages.IJ() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns whatever rows parsed before any error, or an empty list when the file is missing
        /// or unreadable. Exceptions are swallowed here.
        /// </summary>
        private static List<TradeRecord> ReadRecordsFromFile(string path)
        {
            List<TradeRecord> list = new List<TradeRecord>();
            try
            {
                if (!File.Exists(path))
                {
                    return list;
                }
                string[] array = JoinCsvRecords(File.ReadAllLines(path, new System.Text.UTF8Encoding(false)));
                // Skips index 0, the header row. Blank or invalid rows are dropped by ParseCsvLine
                // returning null.
                for (int i = 1; i < array.Length; i++)
                {
                    TradeRecord item = ParseCsvLine(array[i]);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Returns null for blank lines, lines starting with BmT(), rows with fewer than 5 fields,
        /// and any exception. Columns missing at the end keep the TradeRecord defaults.
        /// </summary>
        private static TradeRecord ParseCsvLine(string line)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    return null;
                }
                if (line.StartsWith(Resources.Messages.BmT(), StringComparison.Ordinal))
                {
                    return null;
                }
                string[] array = SplitCsvFields(line);
                if (array.Length < 5)
                {
                    return null;
                }
                // An unparseable timestamp becomes the current time, so the row is kept rather
                // than dropped.
                if (!DateTime.TryParseExact(array[0], Resources.Messages.lp(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                {
                    result = DateTime.Now;
                }
                TradeRecord record = new TradeRecord();
                record.AtLocal = result;
                // Accepts both BmS(), the marker ToCsvLine writes, and MO() compared ignoring case
                // in the direction column.
                record.FromEa = array[1].IndexOf(Resources.Messages.BmS(), StringComparison.Ordinal) >= 0 || string.Equals(array[1], Resources.Messages.MO(), StringComparison.OrdinalIgnoreCase);
                record.Event = array[2];
                record.Status = array[3];
                record.Code = array[4];
                // Each optional column is read only if present, so shorter rows from files with
                // fewer columns still load.
                if (array.Length > 5)
                {
                    record.Detail = array[5];
                }
                if (array.Length > 6)
                {
                    record.OrderId = array[6];
                }
                if (array.Length > 7)
                {
                    record.Ticket = array[7];
                }
                if (array.Length > 8)
                {
                    record.AtasSymbol = array[8];
                }
                if (array.Length > 9)
                {
                    record.MtSymbol = array[9];
                }
                if (array.Length > 10)
                {
                    record.Volume = array[10];
                }
                if (array.Length > 11)
                {
                    record.MtVolume = array[11];
                }
                if (array.Length > 12)
                {
                    record.Price = array[12];
                }
                if (array.Length > 13)
                {
                    record.MtPrice = array[13];
                }
                if (array.Length > 14)
                {
                    record.LatencyMs = array[14];
                }
                if (array.Length > 15)
                {
                    record.Target = array[15];
                }
                if (array.Length > 16)
                {
                    record.Source = array[16];
                }
                if (array.Length > 17)
                {
                    record.ErrorMsg = array[17];
                }
                return record;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits one record on commas outside quotes. A doubled quote inside quotes becomes one
        /// literal quote. Example: a,"b,""c""",d gives a / b,"c" / d. An empty line gives one empty
        /// field.
        /// </summary>
        private static string[] SplitCsvFields(string line)
        {
            List<string> list = new List<string>();
            System.Text.StringBuilder stringBuilder = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // A quote followed by another quote is an escaped literal; the index skips
                        // the second one. A lone quote ends the quoted section.
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            stringBuilder.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        stringBuilder.Append(c);
                    }
                }
                else if (c == '"')
                {
                    // A quote outside a quoted section opens one, even in the middle of a field,
                    // and the quote itself is not kept.
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    list.Add(stringBuilder.ToString());
                    stringBuilder.Clear();
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }
            // The final field has no trailing comma, so it is added after the loop. A line ending
            // in a comma therefore yields a trailing empty field.
            list.Add(stringBuilder.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// Rebuilds records from File.ReadAllLines output. While a quote is still open, the next
        /// line is appended after a '\n', because that line break was inside a quoted field.
        /// </summary>
        private static string[] JoinCsvRecords(string[] lines)
        {
            List<string> list = new List<string>();
            System.Text.StringBuilder stringBuilder = new StringBuilder();
            bool open = false;
            foreach (string line in lines)
            {
                if (open)
                {
                    stringBuilder.Append('\n');
                }
                stringBuilder.Append(line);
                // Every quote flips the state, so an escaped pair flips twice and leaves it
                // unchanged. Example: x,"a then b",y gives one open quote followed by one closing
                // quote, producing the single record x,"a\nb",y.
                foreach (char c in line)
                {
                    if (c == '"')
                    {
                        open = !open;
                    }
                }
                if (!open)
                {
                    list.Add(stringBuilder.ToString());
                    stringBuilder.Clear();
                }
            }
            // A quote left open at end of file still yields its partial text as a last record
            // instead of losing it.
            if (stringBuilder.Length > 0)
            {
                list.Add(stringBuilder.ToString());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Empties only the in-memory list; the CSV file stays on disk.
        /// </summary>
        internal static void ClearToday()
        {
            lock (Gate)
            {
                Today.Clear();
                // Marking the day as loaded stops the next reader from reloading the cleared rows
                // from the file.
                _loaded = true;
            }
        }
    }

}
