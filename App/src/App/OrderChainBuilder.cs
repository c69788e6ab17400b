/*
 * Turns a flat list of trade journal records into display groups of TradeEvent2 nodes, each headed
 * by a parent node with its children linked under it, and gives every node an OrderJournalResult.
 * BuildRelayLinked pairs each non-EA record with the EA records whose AckId equals its MsgId,
 * while BuildChainsByOrder buckets records by OrderId instead. Both first build a MsgId-to-Event
 * map from non-EA rows, because an EA row's note is looked up through its AckId. Children must
 * receive results before ApplyParentResult runs, since a parent's result is derived from theirs.
 * Groups are returned newest first by their latest AtLocal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing;

namespace App
{
    internal static class OrderChainBuilder
    {
        /// <summary>
        /// Works in three passes over the same list: index the rows, build one group per non-EA row
        /// with its matched EA replies, then add every EA row no parent claimed as a one-node
        /// group. Null rows are skipped throughout, and a null source yields an empty list.
        /// </summary>
        internal static List<List<TradeEvent2>> BuildRelayLinked(List<TradeJournal.TradeRecord> source)
        {
            var groups = new List<List<TradeEvent2>>();
            if (source == null)
                return groups;

            // Indexer assignment means a later row with a duplicate MsgId overwrites the earlier
            // note.
            var childNotesByMsgId = new Dictionary<string, string>(StringComparer.Ordinal);
            var childrenByAckId = new Dictionary<string, List<TradeJournal.TradeRecord>>(StringComparer.Ordinal);
            var linkedChildRows = new HashSet<TradeJournal.TradeRecord>();
            foreach (var row in source)
            {
                if (row == null)
                    continue;
                if (!row.FromEa && !string.IsNullOrEmpty(row.MsgId))
                    childNotesByMsgId[row.MsgId] = row.Event ?? AtBrLc.S("空备注");
                // EA replies are grouped by AckId in source order, so children appear in the order
                // they were journaled.
                if (row.FromEa && !string.IsNullOrEmpty(row.AckId))
                {
                    List<TradeJournal.TradeRecord> childList;
                    if (!childrenByAckId.TryGetValue(row.AckId, out childList))
                        childrenByAckId[row.AckId] = childList = new List<TradeJournal.TradeRecord>();
                    childList.Add(row);
                }
            }

            foreach (var source_row in source)
            {
                if (source_row == null || source_row.FromEa)
                    continue;

                var parent = CreateNode(source_row, null);
                var items = new List<TradeEvent2>(new[] { parent });
                List<TradeJournal.TradeRecord> children;
                // A parent with an empty MsgId can never match, so it ends up as a group of one.
                if (!string.IsNullOrEmpty(source_row.MsgId) && childrenByAckId.TryGetValue(source_row.MsgId, out children))
                {
                    foreach (var child_row in children)
                    {
                        var child = CreateNode(child_row, parent);
                        // CreateNode only uses the parent for field fallbacks; the actual links
                        // are set here.
                        child.Parent = parent;
                        child.Child = true;
                        ApplyChildResult(child, childNotesByMsgId);
                        parent.Children.Add(child);
                        items.Add(child);
                        linkedChildRows.Add(child_row);
                    }
                }

                // Runs after the child loop because the parent's result is computed from the
                // children's results.
                ApplyParentResult(parent, childNotesByMsgId);
                parent.Target = JoinTargets(parent);
                groups.Add(items);
            }

            // Only EA rows missed by every parent reach this point, so each becomes its own parent
            // with its origin as the target.
            foreach (var source_row in source)
            {
                if (source_row == null || !source_row.FromEa || linkedChildRows.Contains(source_row))
                    continue;

                var orphan = CreateNode(source_row, null);
                ApplyParentResult(orphan, childNotesByMsgId);
                orphan.Target = TradeJournal.DescribeRecordOrigin(source_row);
                groups.Add(new List<TradeEvent2>(new[] { orphan }));
            }

            // Comparing right to left sorts descending, so the most recent group comes first;
            // List.Sort is not stable, so groups with equal times may change order.
            groups.Sort(delegate(List<TradeEvent2> left, List<TradeEvent2> right)
            {
                return GetLatestAtLocal(right).CompareTo(GetLatestAtLocal(left));
            });
            return groups;
        }

        /// <summary>
        /// Maps a result to its display label; None and any value not listed fall through to the
        /// default label.
        /// </summary>
        internal static string ResultText(OrderJournalResult result)
        {
            switch (result)
            {
                case OrderJournalResult.Pending:
                    return AtBrLc.S("待EA回执");
                case OrderJournalResult.Accepted:
                    return AtBrLc.S("EA已接收");
                case OrderJournalResult.Protected:
                    return AtBrLc.S("已登记保护");
                case OrderJournalResult.Closed:
                    return AtBrLc.S("MT已平仓");
                case OrderJournalResult.Cancelled:
                    return AtBrLc.S("MT已撤销");
                case OrderJournalResult.Rejected:
                    return AtBrLc.S("拒绝/失败");
                case OrderJournalResult.Ignored:
                    return AtBrLc.S("已忽略");
                default:
                    return AtBrLc.S("未知");
            }
        }

        /// <summary>
        /// Groups every non-null row by OrderId in source order, with the first row of each bucket
        /// acting as the parent and later rows as its children. Example: rows A(order 7), B(order
        /// 9), C(order 7) give groups [A, C] and [B].
        /// </summary>
        internal static List<List<TradeEvent2>> BuildChainsByOrder(List<TradeJournal.TradeRecord> source)
        {
            var groups = new List<List<TradeEvent2>>();
            var byOrder = new Dictionary<string, List<TradeEvent2>>(StringComparer.Ordinal);
            var childNotesByMsgId = new Dictionary<string, string>(StringComparer.Ordinal);
            if (source != null)
            {
                foreach (var row in source)
                {
                    if (row == null || row.FromEa || string.IsNullOrEmpty(row.MsgId))
                        continue;
                    childNotesByMsgId[row.MsgId] = row.Event ?? AtBrLc.S("空备注");
                }
            }

            if (source != null)
            {
                foreach (var row in source)
                {
                    if (row == null)
                        continue;

                    // A null OrderId is replaced by the label text, so such rows share one bucket
                    // when that text is non-empty; an empty OrderId has length 0, so each such row
                    // starts a fresh group that is never registered in byOrder.
                    var orderKey = row.OrderId ?? AtBrLc.S("生命周期未关联(老日志或兼容失败)");
                    List<TradeEvent2> bucket = null;
                    if (orderKey.Length > 0)
                        byOrder.TryGetValue(orderKey, out bucket);
                    if (bucket == null)
                    {
                        bucket = new List<TradeEvent2>();
                        groups.Add(bucket);
                        if (orderKey.Length > 0)
                            byOrder[orderKey] = bucket;
                    }

                    // Passing bucket[0] makes later rows use the child field layout, falling back
                    // to the first row's symbol, direction and volume.
                    bucket.Add(CreateNode(row, bucket.Count > 0 ? bucket[0] : null));
                }
            }

            // Every group was created with at least one node, so group[0] always exists. All links
            // are made before any result is applied, and the parent is resolved last.
            foreach (var group in groups)
            {
                var parent = group[0];
                for (int i = 1; i < group.Count; ++i)
                {
                    group[i].Child = true;
                    group[i].Parent = parent;
                    parent.Children.Add(group[i]);
                }
                for (int i = 1; i < group.Count; ++i)
                    ApplyChildResult(group[i], childNotesByMsgId);
                ApplyParentResult(parent, childNotesByMsgId);
                parent.Target = JoinTargets(parent);
            }

            groups.Sort(delegate(List<TradeEvent2> left, List<TradeEvent2> right)
            {
                return GetLatestAtLocal(right).CompareTo(GetLatestAtLocal(left));
            });
            return groups;
        }

        /// <summary>
        /// Rows with a null Row are ignored, so a group with no dated rows gets DateTime.MinValue
        /// and sorts last.
        /// </summary>
        private static DateTime GetLatestAtLocal(List<TradeEvent2> group)
        {
            var latest = DateTime.MinValue;
            foreach (var item in group)
            {
                if (item.Row != null && item.Row.AtLocal > latest)
                    latest = item.Row.AtLocal;
            }
            return latest;
        }

        /// <summary>
        /// Expects a non-null row. A null linkedParent produces the parent layout from the row's
        /// own fields; otherwise the child layout prefers MT fields and always inherits the
        /// parent's direction.
        /// </summary>
        private static TradeEvent2 CreateNode(TradeJournal.TradeRecord row, TradeEvent2 linkedParent)
        {
            var item = new TradeEvent2 { Row = row };
            item.Time = row.AtLocal.ToString(AtBrLc.S("yyyy-MM-dd HH:mm:ss.fff"), CultureInfo.InvariantCulture);
            item.OrderIdText = string.IsNullOrEmpty(row.OrderId)
                ? AtBrLc.S("生命周期未关联(老日志或兼容失败)")
                : AtBrLc.S("序列:") + row.OrderId;

            if (linkedParent == null)
            {
                item.EventText = string.IsNullOrEmpty(row.Event) ? AtBrLc.S("空备注") : row.Event;
                item.Symbol = FirstNonEmpty(row.AtasSymbol, row.MtSymbol, AtBrLc.S("空备注"));
                item.Direction = FirstNonEmpty(row.Action, AtBrLc.S("空备注"));
                item.Volume = FirstNonEmpty(row.Volume, row.MtVolume, AtBrLc.S("空备注"));
            }
            else
            {
                item.EventText = row.FromEa ? AtBrLc.S("→ EA回应") : AtBrLc.S("← ATAS转发:") + (string.IsNullOrEmpty(row.Event) ? AtBrLc.S("未填备注") : row.Event);
                item.Symbol = FirstNonEmpty(row.MtSymbol, row.AtasSymbol, linkedParent.Symbol);
                item.Direction = FirstNonEmpty(linkedParent.Direction, AtBrLc.S("空备注"));
                item.Volume = FirstNonEmpty(row.MtVolume, row.Volume, linkedParent.Volume);
                // Non-EA children get the placeholder target, which is why JoinTargets skips them.
                item.Target = row.FromEa ? TradeJournal.DescribeRecordOrigin(row) : AtBrLc.S("空备注");
            }
            return item;
        }

        /// <summary>
        /// Null and empty both count as missing; the last argument is returned as is, even when
        /// empty.
        /// </summary>
        private static string FirstNonEmpty(string a, string b, string c)
        {
            if (!string.IsNullOrEmpty(a))
                return a;
            if (!string.IsNullOrEmpty(b))
                return b;
            return c;
        }

        private static string FirstNonEmpty(string a, string b)
        {
            if (!string.IsNullOrEmpty(a))
                return a;
            return b;
        }

        /// <summary>
        /// A non-EA child is judged only by whether its status matches the reject label,
        /// case-insensitively; an EA child goes through the status and note checks, with its
        /// parent's Event as the fallback note.
        /// </summary>
        private static void ApplyChildResult(TradeEvent2 item, Dictionary<string, string> childNotesByMsgId)
        {
            var row = item.Row;
            if (row == null)
                return;
            if (!row.FromEa)
            {
                item.Result = string.Equals(row.Status, AtBrLc.S("拒绝"), StringComparison.OrdinalIgnoreCase)
                    ? OrderJournalResult.Rejected
                    : OrderJournalResult.Accepted;
                return;
            }

            ApplyRejectIfPresent(item, ResolveChildNote(row, item.Parent, childNotesByMsgId));
        }

        /// <summary>
        /// An EA-rooted item uses its own status and has no parent fallback for its note. For a
        /// non-EA item, its own reject status wins, then any rejected child makes it Rejected;
        /// otherwise it takes the result of the last child whose IsFinal is true, or Accepted.
        /// Example: children Protected then Closed, both IsFinal, give Closed; adding one Rejected
        /// child makes it Rejected.
        /// </summary>
        private static void ApplyParentResult(TradeEvent2 item, Dictionary<string, string> childNotesByMsgId)
        {
            var row = item.Row;
            if (row == null)
                return;
            if (row.FromEa)
            {
                ApplyRejectIfPresent(item, ResolveChildNote(row, null, childNotesByMsgId));
                return;
            }

            if (string.Equals(row.Status, AtBrLc.S("拒绝"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Rejected;
                return;
            }

            bool hasRejected = false;
            OrderJournalResult bestAccepted = OrderJournalResult.None;
            foreach (var child in item.Children)
            {
                if (child.Result == OrderJournalResult.Rejected)
                {
                    hasRejected = true;
                    continue;
                }
                // A later final child overwrites an earlier one, so the order of Children decides
                // the outcome.
                if (child.IsFinal())
                    bestAccepted = child.Result;
            }
            item.Result = hasRejected
                ? OrderJournalResult.Rejected
                : (bestAccepted == OrderJournalResult.None ? OrderJournalResult.Accepted : bestAccepted);
        }

        /// <summary>
        /// The note is the Event of the non-EA row whose MsgId equals this row's AckId; only if
        /// that lookup fails does the linked parent's Event apply, and then the placeholder.
        /// </summary>
        private static string ResolveChildNote(TradeJournal.TradeRecord row, TradeEvent2 linkedParent, Dictionary<string, string> childNotesByMsgId)
        {
            string note;
            if (!string.IsNullOrEmpty(row.AckId) && childNotesByMsgId.TryGetValue(row.AckId, out note))
                return note;
            if (linkedParent != null && linkedParent.Row != null)
                return linkedParent.Row.Event ?? AtBrLc.S("空备注");
            return AtBrLc.S("空备注");
        }

        /// <summary>
        /// Checks run in a fixed order: the ignored status wins first, any status other than the
        /// success label gives Rejected, and only a successful row is refined by its note into
        /// Closed, Protected or Cancelled, with Accepted as the default. Callers have already
        /// checked that Row is not null.
        /// </summary>
        private static void ApplyRejectIfPresent(TradeEvent2 item, string childNote)
        {
            var row = item.Row;
            var status = row.Status ?? AtBrLc.S("空备注");
            if (string.Equals(status, AtBrLc.S("已忽略"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Ignored;
                return;
            }

            if (!string.Equals(status, AtBrLc.S("成功"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Rejected;
                return;
            }

            if (string.Equals(childNote, AtBrLc.S("平仓"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Closed;
                return;
            }

            if (string.Equals(childNote, AtBrLc.S("保护"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Protected;
                return;
            }

            if (string.Equals(childNote, AtBrLc.S("撤销"), StringComparison.OrdinalIgnoreCase))
            {
                item.Result = OrderJournalResult.Cancelled;
                return;
            }

            item.Result = OrderJournalResult.Accepted;
        }

        /// <summary>
        /// Collects the distinct origin descriptions of EA children in first-seen order and joins
        /// them with the separator label; if there are none, it returns the placeholder.
        /// </summary>
        private static string JoinTargets(TradeEvent2 parent)
        {
            var targets = new List<string>();
            foreach (var child in parent.Children)
            {
                if (child.Row == null || !child.Row.FromEa)
                    continue;
                var target = TradeJournal.DescribeRecordOrigin(child.Row);
                if (!targets.Contains(target))
                    targets.Add(target);
            }
            if (targets.Count == 0)
                return AtBrLc.S("空备注");
            return string.Join(AtBrLc.S("、"), targets.ToArray());
        }
    }
}
