using System;
using System.Collections.Generic;
using System.Text;

namespace App;

public static class LogFormatter
{
    public const string RepeatSuffix = "\u3000← 同样的行共 ";

    public static int Severity(string aa) => AtasBridgeRelay.LogLevels.Classify(aa, 1);

    public static bool IsWarning(string aa) => Severity(aa) >= 2;

    public static string StripTimestamp(string aa)
    {
        if (string.IsNullOrEmpty(aa) || aa.Length < 24) return aa ?? Resources.Messages.c();
        if (aa[4] != '-' || aa[7] != '-' || aa[10] != ' ' || aa[13] != ':' || aa[16] != ':')
            return aa;
        // Only the separators are checked at fixed positions, not the digits; a matching
        // 24-character stamp prefix is dropped, otherwise the line is compared whole.
        if (aa[19] != '.' || aa[23] != ' ') return aa;
        return aa.Substring(24);
    }

    public sealed class Report
    {
        public int Total;

        public int Warnings;

        public int Errors;

        /// <summary>
        /// With filtering on, this also counts lines the filter dropped.
        /// </summary>
        public int RepeatedCount() => Total - Lines.Count;

        public readonly List<string> Lines = new List<string>();
    }

    public static Report Condense(string? aa, bool ab)
    {
        var ac = new Report();
        if (string.IsNullOrEmpty(aa)) return ac;

        var ad = new List<int>();
        string? ae = null;

        foreach (var ah in aa.Replace(Resources.Messages.bn(), Resources.Messages.aJ())
                              .Replace('\r', '\n')
                              .Split('\n', StringSplitOptions.None))
        {
            // Empty pieces, such as the gap a CR-LF pair leaves, are neither counted nor kept.
            if (string.IsNullOrEmpty(ah)) continue;

            var ai = Severity(ah);
            // Counting comes before the filter, so Total, Warnings and Errors cover every
            // non-empty line even when only warnings are kept.
            if (ai >= 3) ac.Errors++;
            else if (ai >= 2) ac.Warnings++;
            ac.Total++;

            if (ab && ai < 2) continue;

            var aj = StripTimestamp(ah);
            // Only a line equal to the previous kept one merges, so repeats separated by another
            // line stay apart; the first copy keeps its timestamp.
            if (ae != null && string.Equals(aj, ae, StringComparison.Ordinal))
            {
                ad[ad.Count - 1]++;
            }
            else
            {
                ac.Lines.Add(ah);
                ad.Add(1);
                ae = aj;
            }
        }

        // ad[i] counts Lines[i]; suffixes go on after the loop so comparisons never see them.
        for (var ak = 0; ak < ac.Lines.Count; ak++)
        {
            if (ad[ak] > 1) ac.Lines[ak] = ac.Lines[ak] + Resources.Messages.SO() + ad[ak] + Resources.Messages.So();
        }

        return ac;
    }

    public static string ToText(Report? aa)
    {
        if (aa is null || aa.Lines.Count == 0) return Resources.Messages.c();
        var ab = new StringBuilder();
        foreach (var ad in aa.Lines) ab.Append(ad).Append(Resources.Messages.bn());
        return ab.ToString();
    }

    public static string Summarize(Report? aa, bool ab)
    {
        if (aa is null || aa.Total == 0) return Resources.Messages.SP();
        if (!ab) return Resources.Messages.Sp() + aa.Total + Resources.Messages.SQ();
        return Resources.Messages.Sq() + aa.Total + Resources.Messages.SR() + aa.Lines.Count + Resources.Messages.SQ();
    }
}
