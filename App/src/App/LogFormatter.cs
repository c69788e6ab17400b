/*
 * Condenses raw log text into a Report by splitting it into lines, grading each line with
 * AtasBridgeRelay.LogLevels.Classify and folding consecutive lines that match once their timestamp
 * is stripped. ToText and Summarize then turn that Report into display text, so Condense must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace App;

public static class LogFormatter
{
    public const string RepeatSuffix = "\u3000← 同样的行共 ";

    public static int Severity(string line) => AtasBridgeRelay.LogLevels.Classify(line, 1);

    public static bool IsWarning(string line) => Severity(line) >= 2;

    /// <summary>
    /// Strips a 24-character prefix shaped like digits-dash-date, space, colon-separated time, dot,
    /// three digits and a space. Only the separator positions are checked, not the digits. Any
    /// other line, or one shorter than 24 characters, comes back unchanged.
    /// </summary>
    public static string StripTimestamp(string line)
    {
        if (string.IsNullOrEmpty(line) || line.Length < 24) return line ?? Resources.Messages.c();
        if (line[4] != '-' || line[7] != '-' || line[10] != ' ' || line[13] != ':' || line[16] != ':')
            return line;
        if (line[19] != '.' || line[23] != ' ') return line;
        return line.Substring(24);
    }

    public sealed class Report
    {
        public int Total;

        public int Warnings;

        public int Errors;

        /// <summary>
        /// Lines filtered out by warningsOnly still count toward Total, so in that mode this counts
        /// them too.
        /// </summary>
        public int RepeatedCount() => Total - Lines.Count;

        public readonly List<string> Lines = new List<string>();
    }

    public static Report Condense(string? text, bool warningsOnly)
    {
        var report = new Report();
        if (string.IsNullOrEmpty(text)) return report;

        var repeatCounts = new List<int>();
        string? lastKey = null;

        foreach (var line in text.Replace(Resources.Messages.bn(), Resources.Messages.aJ())
                              .Replace('\r', '\n')
                              .Split('\n', StringSplitOptions.None))
        {
            if (string.IsNullOrEmpty(line)) continue;

            // Every non-empty line is counted before the warningsOnly filter, so Total and the
            // tallies cover the whole log.
            var severity = Severity(line);
            if (severity >= 3) report.Errors++;
            else if (severity >= 2) report.Warnings++;
            report.Total++;

            if (warningsOnly && severity < 2) continue;

            // Keys ignore the timestamp, so the same message at different times merges, and the
            // first line's timestamp is the one kept. Skipped lines leave lastKey alone, so
            // repeats separated only by filtered lines still merge. For input A, A, B, Lines is
            // [A, B] and repeatCounts is [2, 1].
            var key = StripTimestamp(line);
            if (lastKey != null && string.Equals(key, lastKey, StringComparison.Ordinal))
            {
                repeatCounts[repeatCounts.Count - 1]++;
            }
            else
            {
                report.Lines.Add(line);
                repeatCounts.Add(1);
                lastKey = key;
            }
        }

        // repeatCounts[i] counts Lines[i]; suffixes go on after the loop so comparisons never see them.
        for (var i = 0; i < report.Lines.Count; i++)
        {
            if (repeatCounts[i] > 1) report.Lines[i] = report.Lines[i] + Resources.Messages.SO() + repeatCounts[i] + Resources.Messages.So();
        }

        return report;
    }

    public static string ToText(Report? report)
    {
        if (report is null || report.Lines.Count == 0) return Resources.Messages.c();
        var builder = new StringBuilder();
        // The separator is appended after every line, including the last one.
        foreach (var line in report.Lines) builder.Append(line).Append(Resources.Messages.bn());
        return builder.ToString();
    }

    public static string Summarize(Report? report, bool warningsOnly)
    {
        if (report is null || report.Total == 0) return Resources.Messages.SP();
        if (!warningsOnly) return Resources.Messages.Sp() + report.Total + Resources.Messages.SQ();
        return Resources.Messages.Sq() + report.Total + Resources.Messages.SR() + report.Lines.Count + Resources.Messages.SQ();
    }
}
