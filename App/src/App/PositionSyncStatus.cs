/*
 * Holds the counts and name lists from one position comparison; IsInSync and MismatchCount come
 * from the two mismatch lists, and BuildSummary formats the fields into a single text.
 */
using System;
using System.Collections.Generic;

namespace App;

internal sealed class PositionSyncStatus
{
    public bool HasSnapshot;
    public DateTime SnapshotAtUtc = DateTime.MinValue;
    public string TargetName = "";
    public int TrackedInMt;
    public int MtPositions;
    public int MtOrders;
    public int AccountPositionsTotal;
    public int AccountOrdersTotal;
    public int OtherPositions;
    /// <summary>
    /// The list references are readonly, but their contents can still be changed.
    /// </summary>
    public readonly List<string> MissingInMt = [];
    public readonly List<string> UnknownInMt = [];
    public readonly List<string> AdoptedAtStartup = [];
    public bool DryRun;
    public int ExpectedOpen;

    /// <summary>
    /// Only the missing and unknown lists count; AdoptedAtStartup, DryRun and ExpectedOpen do not
    /// affect the result.
    /// </summary>
    public bool IsInSync() => MissingInMt.Count == 0 && UnknownInMt.Count == 0;
    public int MismatchCount => MissingInMt.Count + UnknownInMt.Count;

    public string BuildSummary()
    {
        if (!HasSnapshot) return Resources.Messages.anz();
        // Age is truncated to whole seconds and clamped at 0 for a snapshot time in the future;
        // 90.7 seconds shows as 90.
        var age = (int)Math.Max(0, (DateTime.UtcNow - SnapshotAtUtc).TotalSeconds);
        var target = string.IsNullOrEmpty(TargetName) ? Resources.Messages.TG() : TargetName;
        var text = target + Resources.Messages.aOA() + age + Resources.Messages.aOa() + TrackedInMt + Resources.Messages.aOB() + MtPositions + Resources.Messages.aOb() + MtOrders + Resources.Messages.aOC() +
                   AccountPositionsTotal + Resources.Messages.aOc() + AccountOrdersTotal;
        // Other positions are mentioned only when there is at least one.
        if (OtherPositions > 0) text += Resources.Messages.aOD() + OtherPositions + Resources.Messages.aOd();
        text += Resources.Messages.jB();
        if (IsInSync())
            return text + Resources.Messages.aOE();
        // A mismatch adds the total and then each list's count; two missing and one unknown give
        // 3, 2 and 1.
        return text + Resources.Messages.aOe() + MismatchCount + Resources.Messages.aOF() + target + Resources.Messages.aOf() + MissingInMt.Count + Resources.Messages.IL() + target +
               Resources.Messages.aOG() + UnknownInMt.Count + Resources.Messages.acf();
    }
}
