/*
 * Runs a set of layout and behaviour checks against a live MainForm. Every check adds to a shared
 * failure count passed by reference and prints a pass or fail line built from Messages strings.
 * Most checks follow the same pattern: get the order panel with RunPanel or the setup panel with
 * DeployPage, navigate to a page, and pump the message queue with Application.DoEvents. They then
 * pull text reports from the panel and parse numbers or markers out of them with
 * ExtractNumberAfter, ExtractTokenAfter and IndexOf. Checks that seed TradeJournal,
 * PositionTracker or RiskGuard first turn off persistence and clear state, and restore both in
 * finally so later checks start from the same baseline.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AtasBridgeRelay;
using DeployUi;
using LayoutAudit;
using Licensing;
using LayoutChecker = Licensing.LayoutChecker;
using Resources;

namespace App;

internal static partial class LayoutChecks
{
    /// <summary>
    /// Checks the order table's diagnostics in its empty state. It clears today's journal, shows
    /// page 1, and parses two reports for a validation count, inline and dialog markers, tab
    /// offsets, a row extent and two report sizes that must match. The layout and size checks and
    /// the combined beforeOk check can each add a failure, so one bad run can add more than one.
    /// </summary>
    private static void CheckOrderReport(MainForm form, ref int failures)
    {
        // A null panel counts as one failure and ends the check before any shared state is
        // touched, so the finally block below has nothing to restore.
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.aje());
            return;
        }

        // The caller's CSV-write setting is saved so finally can put it back whatever happens in
        // between.
        bool wasWriteEnabled = TradeJournal.CsvWriteEnabled;
        try
        {
            // Writing is turned off before ClearToday, so clearing and any later journal activity
            // in this check do not reach the CSV output.
            TradeJournal.CsvWriteEnabled = false;
            TradeJournal.ClearToday();

            // Each UI change is followed by DoEvents so queued layout and paint messages are
            // processed before the diagnostics are read. Otherwise the reports could describe the
            // layout from before navigation or refresh.
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            orderTicketTab.ForceRefresh();
            Application.DoEvents();

            // The table diagnostics and the status report are separate strings, and each marker
            // below is searched in one specific report.
            string before = orderTicketTab.BuildTableDiagnostics();
            string status = orderTicketTab.BuildDiagnosticsReport();

            // The validation count comes from the table diagnostics, while every other number here
            // is read from the status report.
            int beforeValidationBanner = ExtractNumberAfter(before, Messages.aU());
            bool beforeInline = status.IndexOf(Messages.ajF(), StringComparison.Ordinal) >= 0 &&
                                status.IndexOf(Messages.ajf(), StringComparison.Ordinal) >= 0;
            bool beforeDialog = status.IndexOf(Messages.ajG(), StringComparison.Ordinal) >= 0;
            int beforeEffectSymbol = ExtractNumberAfter(status, Messages.ajg());

            bool beforeDefaultSelected =
                status.IndexOf(Messages.ajH(), StringComparison.Ordinal) >= 0;
            int beforeEarliestTab = ExtractNumberAfter(status, Messages.ajh());
            int beforeActiveTab = ExtractNumberAfter(status, Messages.ajI());
            // The expected centred offset is half of what remains after Theme.ScaleForDpi(52) is
            // subtracted from the active value, clamped at zero. Example: active 200 with a scaled
            // 52 gives (200-52)/2 = 74.
            int beforeCenteredTab = Math.Max(0, (beforeActiveTab - Theme.ScaleForDpi(52)) / 2);
            // Passes only when the earliest offset lies within Theme.ScaleForDpi(8) of the centred
            // value. Continuing the example of 74 with a tolerance of 8, earliest values from 66
            // to 82 pass. A negative earliest value or a zero active value fails.
            bool beforeNotLeftAligned = beforeEarliestTab >= 0 &&
                                        beforeActiveTab > 0 &&
                                        Math.Abs(beforeEarliestTab - beforeCenteredTab) <=
                                            Theme.ScaleForDpi(8);
            // The extent read after Messages.ajg() must reach at least Theme.ScaleForDpi(96).
            bool beforeVirtualScroll =
                beforeEffectSymbol >= Theme.ScaleForDpi(96);

            int beforeReportSize =
                ExtractNumberAfter(status, Messages.od());
            int beforeStatusReportSize =
                ExtractNumberAfter(status, Messages.aji());
            // Both sizes must be positive and equal, so two zeros (or two missing values) do not
            // count as balanced.
            bool beforeBalanced = beforeReportSize > 0 &&
                                  beforeStatusReportSize > 0 &&
                                  beforeReportSize == beforeStatusReportSize;
            // One failure covers the whole group of layout, selection and size checks. The size
            // result is printed on its own line first, then the layout details.
            if (!beforeNotLeftAligned || !beforeVirtualScroll || !beforeDefaultSelected || !beforeBalanced)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(beforeBalanced ? Messages.bi() : Messages.bI())}{Messages.ajJ()}{beforeReportSize}{Messages.ajj()}{beforeStatusReportSize}");
            Console.WriteLine(
                $"{(beforeNotLeftAligned && beforeVirtualScroll && beforeDefaultSelected ? Messages.bi() : Messages.bI())}{Messages.ajK()}{beforeEffectSymbol}{Messages.ajk()}{beforeEarliestTab}{Messages.ajL()}{beforeCenteredTab}{Messages.ajl()}{Theme.ScaleForDpi(8)}{Messages.ajM()}{beforeDefaultSelected}{Messages.bl()}");
            // This second verdict repeats the layout conditions and adds a zero validation count
            // plus both marker checks. A layout problem therefore adds a failure here as well as
            // above.
            bool beforeOk = beforeValidationBanner == 0 &&
                            beforeInline &&
                            beforeDialog &&
                            beforeNotLeftAligned &&
                            beforeVirtualScroll &&
                            beforeDefaultSelected;
            if (!beforeOk)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(beforeOk ? Messages.bi() : Messages.bI())}{Messages.ajm()}{beforeValidationBanner}{Messages.ajN()}{beforeInline}{Messages.ajn()}{beforeDialog}");
            // The full status report is printed only on failure, so the output shows what the
            // parser saw.
            if (!beforeOk)
            {
                Console.WriteLine($"{Messages.aGu()}{status}");
            }
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.ajO()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
        finally
        {
            // Restoration comes first, so the saved setting returns even if the cleanup calls
            // below throw. ClearToday then runs with the caller's setting in effect.
            TradeJournal.CsvWriteEnabled = wasWriteEnabled;
            // Cleanup errors are swallowed so they cannot replace an exception already being
            // handled or stop the navigation reset.
            try
            {
                TradeJournal.ClearToday();
            }
            catch
            {
            }
            try
            {
                // Returning to page 0 leaves the form where the next check expects to start.
                form.NavigateToIndex(0, false);
                Application.DoEvents();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Seeds 30 paired journal events, then checks the order table's counts, its row extent, the
    /// rejected filter and the return to the all filter.
    /// </summary>
    private static void CheckBulkTradeEvents(MainForm form, ref int failures)
    {
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.ajo());
            return;
        }

        bool wasWriteEnabled = TradeJournal.CsvWriteEnabled;
        try
        {
            TradeJournal.CsvWriteEnabled = false;
            TradeJournal.ClearToday();

            // Each iteration records an outgoing event (FromEa false) and a reply (FromEa true).
            // The reply uses the same OrderId and takes AckId from the outgoing MsgId, so the pair
            // can be matched.
            for (int i = 0; i < 30; i++)
            {
                string orderId = Messages.ajP() + i;
                string ackId = Messages.ajp() + i;
                TradeJournal.Record(new TradeEvent
                {
                    FromEa = false, Event = Messages.Ev(), OrderId = orderId, MsgId = ackId,
                    Symbol = Messages.eL(), Action = Messages.Ex(), Volume = Messages.EX(),
                    Status = Messages.EW(), Source = Messages.ek()
                });
                // The first two iterations (i = 0 and 1) get a different Status and Code from the
                // other 28. That 2/28 split is what the tail counts below expect.
                TradeJournal.Record(new TradeEvent
                {
                    FromEa = true, Event = Messages.ec(), OrderId = orderId, AckId = ackId,
                    Status = i < 2 ? Messages.fe() : Messages.eD(),
                    Code = i < 2 ? Messages.ajQ() : Messages.c(),
                    MtSymbol = Messages.eL(), MtVolume = Messages.EX(), Source = Messages.ajq()
                });
            }
            // This refresh runs before navigation and again after it, so the panel's data is
            // current both before and after the page becomes visible.
            orderTicketTab.ForceRefresh();

            // Same navigate-then-pump order as the other checks, so the diagnostics reflect the
            // shown page.
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            orderTicketTab.ForceRefresh();
            Application.DoEvents();

            string view = orderTicketTab.BuildTableDiagnostics();
            int balanced = ExtractNumberAfter(view, Messages.bS());
            int sent = ExtractNumberAfter(view, Messages.dc());
            int acked = ExtractNumberAfter(view, Messages.aU());
            int needShare = ExtractNumberAfter(view, Messages.ajR());
            int sentQuote = ExtractNumberAfter(view, Messages.ajr());
            int queued = ExtractNumberAfter(view, Messages.ajS());
            // The expected numbers come from the seeding: 30 for the marker after ajR(), 28 for
            // ajr() (i = 2..29) and 2 for ajS() (i = 0 and 1).
            bool tailOk = needShare == 30 &&
                          sentQuote == 28 &&
                          queued == 2;
            if (!tailOk)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(tailOk ? Messages.bi() : Messages.bI())}{Messages.ajs()}{needShare}{Messages.ajT()}{sentQuote}{Messages.ajt()}{queued}{Messages.ajU()}");

            string status = orderTicketTab.BuildDiagnosticsReport();
            int visibleRows = ExtractNumberAfter(status, Messages.ajg());
            // With 30 seeded pairs, the extent read after ajg() must be at least 300 and the ajH()
            // marker must be present.
            bool scroll = visibleRows >= 300 &&
                          status.IndexOf(Messages.ajH(), StringComparison.Ordinal) >= 0;
            if (!scroll)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(scroll ? Messages.bi() : Messages.bI())}{Messages.aju()}{visibleRows}{Messages.ajV()}");

            // Requires positive acked and sent counts and balanced no more than sent + 1. It also
            // takes in the scroll result, so a scroll failure counts twice.
            bool viewportOk = acked > 0 && sent > 0 &&
                              balanced <= sent + 1 &&
                              scroll;
            if (!viewportOk)
            {
                failures++;
            }
            Console.WriteLine($"{(viewportOk ? Messages.bi() : Messages.bI())}{Messages.ajv()}{balanced}{Messages.aJN()}{sent}{Messages.aJn()}{acked}{Messages.SQ()}{(viewportOk ? Messages.aJo() : Messages.aJO())}");

            // The count from before filtering is kept so the filtered count can be checked as
            // smaller.
            int acknowledgedCount = acked;
            // MatchesTradeFilter is called with OrderFilter.Rejected, and its boolean return must
            // be true. The diagnostics are then read again after DoEvents.
            bool expansionReverted = orderTicketTab.MatchesTradeFilter(OrderFilter.Rejected);
            Application.DoEvents();
            string reverted = orderTicketTab.BuildTableDiagnostics();
            int revertedAcked = ExtractNumberAfter(reverted, Messages.aU());
            // After filtering, the count after aU() must be exactly 2, the same as the number of
            // iterations seeded with the alternative status. It must also fall below the
            // unfiltered count and the ajW() marker must appear.
            bool collapseOk = expansionReverted &&
                              reverted.Contains(Messages.ajW()) &&
                              revertedAcked == 2 &&
                              revertedAcked < acknowledgedCount;
            if (!collapseOk)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(collapseOk ? Messages.bi() : Messages.bI())}{Messages.ajw()}{acknowledgedCount}{Messages.ajX()}{revertedAcked}{Messages.ajx()}{reverted}");

            // The return value is ignored here. Only the diagnostics after switching back to
            // OrderFilter.All are checked, for the ajY() marker.
            orderTicketTab.MatchesTradeFilter(OrderFilter.All);
            Application.DoEvents();
            bool sentAll = orderTicketTab.BuildTableDiagnostics().Contains(Messages.ajY());
            if (!sentAll)
            {
                failures++;
            }
            Console.WriteLine($"{(sentAll ? Messages.bi() : Messages.bI())}{Messages.ajy()}");
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.ajZ()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
        finally
        {
            TradeJournal.CsvWriteEnabled = wasWriteEnabled;
            try
            {
                TradeJournal.ClearToday();
            }
            catch
            {
            }
            try
            {
                form.NavigateToIndex(0, false);
                Application.DoEvents();
            }
            catch
            {
            }
        }
    }
    /// <summary>
    /// Drives PositionTracker with forwarded events and relay snapshots, then checks ReconSummary
    /// text in three scenarios: before and after a second snapshot, a snapshot-only pair, and an
    /// ordered sequence of markers on one order line.
    /// </summary>
    private static void CheckPersistedTrades(MainForm form, ref int failures)
    {
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.ajz());
            return;
        }

        // The field reuses the name wasWriteEnabled but here holds PositionTracker.PersistEnabled.
        bool wasWriteEnabled = PositionTracker.PersistEnabled;
        try
        {
            PositionTracker.PersistEnabled = false;
            PositionTracker.Reset();

            // One outgoing event and a reply share the order id aKA() and link through MsgId and
            // AckId. They are forwarded before any snapshot is applied.
            PositionTracker.ForwardTradeEvent(new TradeEvent { FromEa = false, Event = Messages.Ev(), OrderId = Messages.aKA(), MsgId = Messages.aKa(), Status = Messages.EW() });
            PositionTracker.ForwardTradeEvent(new TradeEvent { FromEa = true, Event = Messages.ec(), OrderId = Messages.aKA(), AckId = Messages.aKa(), Status = Messages.eD(), Ticket = Messages.EX() });
            // Relay.ParseState turns a Messages string into state that ApplySnapshot takes.
            // RefreshReconPublic(true) then rebuilds the summary read next.
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKB()));
            orderTicketTab.RefreshReconPublic(true);
            string summaryBefore = orderTicketTab.ReconSummary();
            bool beforeComplete = summaryBefore.Contains(Messages.aKb());

            // A second snapshot is applied on top of the first, so summaryAfter reflects both the
            // events and the later state.
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKC()));
            orderTicketTab.RefreshReconPublic(true);
            string summaryAfter = orderTicketTab.ReconSummary();
            bool afterComplete = summaryAfter.Contains(Messages.aKc()) &&
                                 summaryAfter.Contains(Messages.aKD());
            // The two ordinal searches look for different markers in the two summaries, aKd()
            // before and aKE() after.
            bool beforeTimeout = summaryBefore.IndexOf(Messages.aKd(), StringComparison.Ordinal) >= 0;
            bool afterTimeout = summaryAfter.IndexOf(Messages.aKE(), StringComparison.Ordinal) >= 0;
            if (!beforeTimeout || !afterTimeout)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(beforeTimeout && afterTimeout ? Messages.bi() : Messages.bI())}{Messages.aKe()}{beforeTimeout}{Messages.aKF()}{afterTimeout}");

            // The combined verdict also includes both timeout results, so a timeout miss adds two
            // failures.
            bool ok = beforeComplete && afterComplete && beforeTimeout && afterTimeout;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine($"{(ok ? Messages.bi() : Messages.bI())}{Messages.aKf()}{beforeComplete}{Messages.aKF()}{afterComplete}");
            if (!ok)
            {
                Console.WriteLine($"{Messages.aKG()}{summaryBefore}");
                Console.WriteLine($"{Messages.aKg()}{summaryAfter}");
            }

            // Reset clears the tracker so the second scenario sees only the two snapshots applied
            // next, with no forwarded events.
            PositionTracker.Reset();
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKH()));
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKh()));
            orderTicketTab.RefreshReconPublic(true);
            string beforeAnswerSummary = orderTicketTab.ReconSummary();
            bool answerLabelOk = beforeAnswerSummary.Contains(Messages.aKI()) &&
                                 beforeAnswerSummary.Contains(Messages.Le());
            // The two later searches start at the first CU() match, so MO() and bc() only count if
            // they appear at or after that point.
            int answerLineStart = beforeAnswerSummary.IndexOf(Messages.CU(), StringComparison.Ordinal);
            bool ackInAnswerLine = answerLineStart >= 0 &&
                                  beforeAnswerSummary.IndexOf(Messages.MO(), answerLineStart, StringComparison.Ordinal) >= 0 &&
                                  beforeAnswerSummary.IndexOf(Messages.bc(), answerLineStart, StringComparison.Ordinal) >= 0;
            ok = answerLabelOk && ackInAnswerLine;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(ok ? Messages.bi() : Messages.bI())}{Messages.aKi()}{answerLabelOk}{Messages.aKJ()}{ackInAnswerLine}");
            if (!ok)
            {
                Console.WriteLine($"{Messages.aKj()}{beforeAnswerSummary}");
            }

            // The third scenario resets again, then forwards an event pair with source Ei() before
            // applying the same two snapshots as the second scenario.
            PositionTracker.Reset();
            PositionTracker.ForwardTradeEvent(new TradeEvent { FromEa = false, Event = Messages.Ev(), OrderId = Messages.aKK(), MsgId = Messages.aKk(), Status = Messages.EW(), Source = Messages.Ei() });
            PositionTracker.ForwardTradeEvent(new TradeEvent { FromEa = true, Event = Messages.ec(), OrderId = Messages.aKK(), AckId = Messages.aKk(), Status = Messages.eD(), Ticket = Messages.aKL(), Source = Messages.Ei() });
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKH()));
            PositionTracker.ApplySnapshot(Relay.ParseState(Messages.aKh()));
            orderTicketTab.RefreshReconPublic(true);
            string summary = orderTicketTab.ReconSummary();
            // Cuts out one order line: it runs from the first aKl() to the next aKM() at or after
            // it. If no aKM() follows, it runs to the end of the summary. If aKl() is absent, the
            // line is empty.
            int summaryStart = summary.IndexOf(Messages.aKl(), StringComparison.Ordinal);
            int summaryEnd = summaryStart < 0
                ? -1
                : summary.IndexOf(Messages.aKM(), summaryStart, StringComparison.Ordinal);
            if (summaryStart >= 0 && summaryEnd < 0)
            {
                summaryEnd = summary.Length;
            }
            string summaryOrderLine = summaryStart >= 0
                ? summary.Substring(summaryStart, summaryEnd - summaryStart)
                : Messages.c();
            int initialStatusIndex = summaryOrderLine.IndexOf(Messages.aKm(), StringComparison.Ordinal);
            int ticketIndex = summaryOrderLine.IndexOf(Messages.aKN(), StringComparison.Ordinal);
            int confirmedIndex = summaryOrderLine.IndexOf(Messages.aKn(), StringComparison.Ordinal);
            int confirmedOccurrences = 0;
            // Counts matches of aKn(). Each search starts one character past the previous match,
            // because the loop's increment runs after the assignment, so overlapping matches are
            // counted. A result of -1 ends the loop.
            for (int searchFrom = 0; searchFrom >= 0; searchFrom++)
            {
                searchFrom = summaryOrderLine.IndexOf(Messages.aKn(), searchFrom, StringComparison.Ordinal);
                if (searchFrom < 0)
                {
                    break;
                }
                confirmedOccurrences++;
            }
            // Requires exactly one aKn() match, placed after aKm(). It also requires aKn() before
            // aKN(), unless aKN() already comes before aKm(). Example: indexes aKm 5, aKn 20, aKN
            // 40 pass; aKN at 10 with aKm 5 and aKn 20 fails.
            bool orderOk = confirmedOccurrences == 1 &&
                           confirmedIndex > initialStatusIndex &&
                           (ticketIndex < initialStatusIndex || confirmedIndex < ticketIndex);
            ok = initialStatusIndex >= 0 &&
                 ticketIndex >= 0 &&
                 orderOk;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(ok ? Messages.bi() : Messages.bI())}{Messages.aKO()}{(initialStatusIndex >= 0).ToString()}{Messages.aKo()}{(ticketIndex >= 0).ToString()}{Messages.aKP()}{confirmedOccurrences.ToString()}{Messages.aKp()}{orderOk.ToString()}{Messages.bl()}");
            if (!ok)
            {
                Console.WriteLine($"{Messages.aKQ()}{summaryOrderLine}");
            }
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.aKq()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
        finally
        {
            // Reset runs while persistence is still off, and only then is the saved setting
            // restored.
            PositionTracker.Reset();
            PositionTracker.PersistEnabled = wasWriteEnabled;
        }
    }
    /// <summary>
    /// Applies temporary RiskGuard caps, sends one event and one gated call through
    /// RiskGuard.WrapGate, then checks the decision and the RiskReport text.
    /// </summary>
    private static void CheckTradeGate(MainForm form, ref int failures)
    {
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.aKR());
            return;
        }

        bool wasWriteEnabled = RiskGuard.PersistEnabled;
        // Both the persist flag and the current throttle settings are captured so finally can
        // restore them exactly.
        OrderThrottleSettings savedCaps = RiskGuard.GetSettings();
        try
        {
            RiskGuard.PersistEnabled = false;
            RiskGuard.ResetState();

            // Report is on, Enforce is off, the burst limit is 1 per 60 seconds and the other caps
            // are zero. The gate decision below must still allow the order.
            RiskGuard.ApplySettings(new OrderThrottleSettings
            {
                Report = true,
                Enforce = false,
                BurstCount = 1,
                BurstSeconds = 60,
                MaxLot = 0.0,
                MaxOrdersPerDay = 0,
                MaxDailyLoss = 0.0
            });
            RiskGuard.OnTradeEvent(new TradeEvent { FromEa = false, Event = Messages.Ev(), OrderId = Messages.aKr(), Status = Messages.EW() });
            // WrapGate wraps Relay.AllowAllGate, and the returned delegate is called once with the
            // same order id as the recorded event.
            GateDecision decision = RiskGuard.WrapGate(Relay.AllowAllGate)(Messages.aKr(), Messages.aKS());
            orderTicketTab.RefreshRisk();
            string shown = orderTicketTab.RiskReport();
            // A null decision counts as not allowed.
            bool allowed = decision is not null && decision.Allow;
            bool focused = shown.Contains(Messages.WH());
            bool lot = shown.Contains(Messages.aKs());
            bool burst = shown.Contains(Messages.aKT());
            // The aKt() marker must be absent from the report. The same marker is also checked as
            // absent in CheckLabelsAndControls.
            bool noRepeatedBanner = shown.IndexOf(Messages.aKt(), StringComparison.Ordinal) < 0;
            bool focusOk = focused && lot && burst && noRepeatedBanner;
            bool enforcement = shown.Contains(Messages.aKU());
            bool note = shown.IndexOf(Messages.aKu(), StringComparison.Ordinal) >= 0;
            // A missing note adds its own failure and also fails the combined verdict below.
            if (!note)
            {
                failures++;
            }
            Console.WriteLine($"{(note ? Messages.bi() : Messages.bI())}{Messages.aKV()}");

            // The combined result needs the allowed decision, the focus markers, the aKU() marker
            // and the note.
            bool ok = allowed && focusOk && enforcement && note;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(ok ? Messages.bi() : Messages.bI())}{Messages.aKv()}{allowed}{Messages.aKW()}{focusOk}{Messages.aKw()}{enforcement}{Messages.aKX()}{focused}{Messages.aKx()}{lot}{Messages.aKY()}{burst}{Messages.bl()}");
            if (!ok)
            {
                Console.WriteLine($"{Messages.de()}{shown}");
            }
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.aKy()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
        finally
        {
            // The saved settings are applied before ResetState, and persistence is restored last,
            // so none of the reset runs with persistence back on.
            RiskGuard.ApplySettings(savedCaps);
            RiskGuard.ResetState();
            RiskGuard.PersistEnabled = wasWriteEnabled;
        }
    }
    /// <summary>
    /// Resizes the form to its current size and then to a fixed 1150 x 772. For each size it checks
    /// column counts from DescribeLayout and the order of two panel heights, then prints one
    /// combined line.
    /// </summary>
    private static void CheckWindowSizes(MainForm form, ref int failures)
    {
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.aKZ());
            return;
        }

        // The starting size is both the first scenario and what finally restores.
        Size savedSize = form.Size;
        StringBuilder details = new StringBuilder();
        bool ok = true;
        try
        {
            // Showing section 1 and then 0 before the loop forces a switch away from section 0 and
            // back.
            form.ShowSection(1);
            form.ShowSection(0);

            // Each scenario pairs a label from Messages with a size, and each one's result is
            // appended to a single details string.
            foreach (Tuple<string, Size> scenario in new[]
            {
                new Tuple<string, Size>(Messages.aKz(), savedSize),
                new Tuple<string, Size>(Messages.akA(), new Size(1150, 772))
            })
            {
                // After resizing, the section is shown again and the panel reloaded, with DoEvents
                // between steps, so the layout report reflects the new size.
                form.Size = scenario.Item2;
                form.ShowSection(0);
                Application.DoEvents();
                orderTicketTab.ReloadAcceptOrders();
                Application.DoEvents();

                string settingsMode = orderTicketTab.DescribeLayout();
                int leftColumn = ExtractNumberAfter(settingsMode, Messages.dc());
                int rightColumn = ExtractNumberAfter(settingsMode, Messages.aka());
                int udpHeaderPosition = orderTicketTab.AcceptCardHeight();
                int responsePosition = orderTicketTab.AcceptTableHeight();
                // Requires exactly 2 after dc(), at least 15 after aka(), exactly 2 after akB()
                // and 0 after akb().
                bool columnsOk = leftColumn == 2 && rightColumn >= 15 &&
                                 ExtractNumberAfter(settingsMode, Messages.akB()) == 2 &&
                                 ExtractNumberAfter(settingsMode, Messages.akb()) == 0;
                // AcceptCardHeight must be positive and not smaller than AcceptTableHeight.
                bool headerOk = udpHeaderPosition > 0 && responsePosition > 0 &&
                                udpHeaderPosition >= responsePosition;
                if (!columnsOk || !headerOk)
                {
                    ok = false;
                }
                details.Append(scenario.Item1).Append(Messages.ad()).Append(settingsMode)
                    .Append(Messages.akC()).Append(udpHeaderPosition)
                    .Append(Messages.akc()).Append(responsePosition)
                    .Append(columnsOk ? Messages.akd() : Messages.akD()).Append(Messages.cl());
            }
        }
        catch (Exception exception)
        {
            ok = false;
            details.Append(Messages.afh()).Append(exception.GetType().Name)
                .Append(Messages.ad()).Append(exception.Message);
        }
        finally
        {
            // Restoring the size is wrapped so a cleanup error cannot hide the result that is
            // printed below.
            try
            {
                form.Size = savedSize;
                form.ShowSection(0);
                Application.DoEvents();
            }
            catch
            {
            }
        }

        // All scenarios share one ok flag, so any failing size or an exception adds a single
        // failure.
        if (!ok)
        {
            failures++;
        }
        // TrimEnd removes the trailing spaces and pipe characters from the last entry before
        // printing.
        Console.WriteLine(
            $"{(ok ? Messages.bi() : Messages.bI())}{Messages.akE()}{details.ToString().TrimEnd(' ', '|')}{Messages.bl()}");
    }
    /// <summary>
    /// Checks that the setup page's widget report shows two equal, positive counts.
    /// </summary>
    private static void CheckStatusText(MainForm form, ref int failures)
    {
        SetupPanel relayTab = form.DeployPage();
        if (relayTab is null)
        {
            failures++;
            Console.WriteLine(Messages.ake());
            return;
        }

        try
        {
            form.NavigateToSection(Messages.sq(), false);
            Application.DoEvents();

            string logs = relayTab.DescribeWidgetStates();
            int title = ExtractNumberAfter(logs, Messages.aU());
            int versionCount = ExtractNumberAfter(logs, Messages.akF());
            // The count after akF() must equal the count after aU(), which must be above zero.
            bool ok = title > 0 && versionCount == title;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine($"{(ok ? Messages.bi() : Messages.bI())}{Messages.akf()}{title}{Messages.akG()}");
            // The widget report is printed whether the check passes or fails.
            Console.WriteLine($"{Messages.de()}{logs}");
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.akg()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
    }

    /// <summary>
    /// Opens page 1 and its second sub-tab, then compares the recon summary with the risk report
    /// for a width marker, column markers, absent rows and a visible named label.
    /// </summary>
    private static void CheckLabelsAndControls(MainForm form, ref int failures)
    {
        AcceptOrdersPanel orderTicketTab = form.RunPanel();
        if (orderTicketTab is null)
        {
            failures++;
            Console.WriteLine(Messages.akH());
            return;
        }

        // Both PositionTracker and RiskGuard are reset before reading, so the reports start from
        // empty state.
        bool wasTrackerPersist = PositionTracker.PersistEnabled;
        try
        {
            PositionTracker.PersistEnabled = false;
            PositionTracker.Reset();
            RiskGuard.ResetState();
            form.NavigateToIndex(1, false);
            Application.DoEvents();
            // Sub-tab selection is skipped when the section host has no tab strip.
            SectionTabStrip? subTabs = FindHostSlot(form.GetSectionHost(1));
            if (subTabs is not null)
            {
                subTabs.SelectTab(1);
                Application.DoEvents();
            }

            // Unlike the other callers, this one passes null to RefreshReconPublic.
            orderTicketTab.RefreshReconPublic(null);
            orderTicketTab.RefreshRisk();
            Application.DoEvents();

            string settingsMode = orderTicketTab.ReconSummary();
            string shellSnapshot = orderTicketTab.RiskReport();
            bool leftPresent = settingsMode.IndexOf(Messages.akh(), StringComparison.Ordinal) >= 0;
            bool rightPresent = shellSnapshot.IndexOf(Messages.akh(), StringComparison.Ordinal) >= 0;
            // The recon summary must carry akh() with a value equal to Theme.ScaleForDpi(160). The
            // risk report must carry the same marker with a value of 0.
            int leftWidth = ExtractNumberAfter(settingsMode, Messages.akh());
            int rightWidth = ExtractNumberAfter(shellSnapshot, Messages.akh());
            bool settingsColumnPresent = settingsMode.IndexOf(Messages.akI(), StringComparison.Ordinal) >= 0 &&
                                        settingsMode.IndexOf(Messages.aki(), StringComparison.Ordinal) >= 0;
            // Needs akJ() absent, akj() present and both settings markers present in the recon
            // summary.
            bool journalColumnAbsent = settingsMode.IndexOf(Messages.akJ(), StringComparison.Ordinal) < 0 &&
                                       settingsMode.IndexOf(Messages.akj(), StringComparison.Ordinal) >= 0 &&
                                       settingsColumnPresent;
            bool shellJournalSettingsRowAbsent =
                shellSnapshot.IndexOf(Messages.akK(), StringComparison.Ordinal) < 0 &&
                shellSnapshot.IndexOf(Messages.aKt(), StringComparison.Ordinal) < 0;
            // Walks every descendant of the recon view and takes the first Label that
            // EventHandlerCache.Instance.IsVisibleNamedLabel accepts.
            Label? riskStatus = LayoutChecker.GetDescendants(orderTicketTab.GetReconView())
                .OfType<Label>()
                .FirstOrDefault(EventHandlerCache.Instance.IsVisibleNamedLabel);
            bool riskStatusPresent = riskStatus is not null;
            // Presence checks on both strings come first, so a missing marker fails rather than
            // resting on the parsed value alone.
            bool ok = leftPresent && rightPresent &&
                      leftWidth == Theme.ScaleForDpi(160) &&
                      rightWidth == 0 &&
                      riskStatusPresent &&
                      journalColumnAbsent &&
                      shellJournalSettingsRowAbsent;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine($"{(ok ? Messages.bi() : Messages.bI())}{Messages.akk()}{(leftPresent ? Messages.akl() + leftWidth.ToString() + Messages.uo() : Messages.akL())}{Messages.akM()}{(rightPresent ? Messages.akm() + rightWidth.ToString() + Messages.uo() : Messages.akL())}{Messages.akN()}{journalColumnAbsent.ToString()}{Messages.akn()}{settingsColumnPresent.ToString()}{Messages.akO()}{shellJournalSettingsRowAbsent.ToString()}");
            if (!ok)
            {
                Console.WriteLine($"{Messages.ako()}{ExtractTokenAfter(settingsMode, Messages.akP())}");
                Console.WriteLine($"{Messages.akp()}{ExtractTokenAfter(shellSnapshot, Messages.akP())}");
            }
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.akQ()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
        finally
        {
            // Each reset is wrapped separately so one failing reset does not skip the other or the
            // flag restore.
            try { PositionTracker.Reset(); } catch { }
            try { RiskGuard.ResetState(); } catch { }
            PositionTracker.PersistEnabled = wasTrackerPersist;
            try
            {
                form.NavigateToIndex(0, false);
                Application.DoEvents();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Visits every page and every sub-tab, counts labels through AuditNumberedLabels, then checks
    /// the setup step titles and one step status. The check passes only if controls were found and
    /// none were flagged, no title starts with a circled digit, and the status markers are right.
    /// </summary>
    private static void CheckNumberedControls(MainForm form, ref int failures)
    {
        // The audit value's fields are set one by one and passed by ref, so AuditNumberedLabels
        // adds to one running total across all pages.
        NumberedLabelAudit shell;
        shell.total = 0;
        shell.numbered = 0;
        shell.offenders = new List<string>();
        for (int i = 0; i < form.PageCount(); i++)
        {
            form.ShowSection(i);
            Application.DoEvents();
            SectionTabStrip? subTabs = FindHostSlot(form.GetSectionHost(i));
            // A page without a tab strip is visited once. With a tab strip, at least one pass runs
            // even if TabCount returns 0.
            int subCount = subTabs is null ? 1 : Math.Max(1, subTabs.TabCount());
            for (int j = 0; j < subCount; j++)
            {
                if (subTabs is not null)
                {
                    subTabs.SelectTab(j);
                    Application.DoEvents();
                }
                // Falls back to the section host when there is no strip or GetTabContent returns
                // null.
                Control? button = subTabs is null
                    ? form.GetSectionHost(i)
                    : subTabs.GetTabContent(j) ?? form.GetSectionHost(i);
                // Location labels are the 1-based page number, plus jc() and the 1-based sub-tab
                // number when a strip exists. Example: page index 2, sub-tab 0 gives 3 followed by
                // jc() and 1.
                AuditNumberedLabels(button,
                    (i + 1) + (subTabs is null ? Messages.c() : Messages.jc() + (j + 1)),
                    ref shell);
            }
            // Selection is reset to the first sub-tab so later checks see each page in its default
            // state.
            if (subTabs is not null)
            {
                subTabs.ResetSelection(0);
                Application.DoEvents();
            }
        }

        int filterTabs = 0;
        string chrome = Messages.c();
        // Checks step titles 0 to 2. A title counts when its first character lies between the
        // circled digits ① and ⑨, and the first such title is kept for the output.
        for (int i = 0; i < 3; i++)
        {
            string label = SetupSteps.GetStepTitle(i) ?? Messages.c();
            if (label.Length > 0 && label[0] >= '①' && label[0] <= '⑨')
            {
                filterTabs++;
                if (chrome.Length == 0) chrome = label;
            }
        }
        // Uses one fixed set of arguments. The resulting status must lack akq() and contain Tm().
        string orders = SetupSteps.GetStepStatus(2, true, 3, true, 0, true, false) ?? Messages.c();
        bool labelsOk = orders.IndexOf(Messages.akq(), StringComparison.Ordinal) < 0 &&
                        orders.IndexOf(Messages.Tm(), StringComparison.Ordinal) >= 0;
        // A total of zero fails the check, so an audit that found nothing cannot pass.
        bool ok = shell.total > 0 && shell.numbered == 0 && filterTabs == 0 && labelsOk;
        if (!ok)
        {
            failures++;
        }
        Console.WriteLine(
            $"{(ok ? Messages.bi() : Messages.bI())}{Messages.akR()}{shell.total}{Messages.akr()}{shell.numbered}{Messages.akS()}{3}{Messages.akr()}{filterTabs}{(chrome.Length > 0 ? Messages.IJ() + chrome : Messages.c())}{Messages.aks()}{labelsOk}");
        // A zero total gets an extra message, and then every flagged location is printed on its
        // own line.
        if (shell.total == 0)
        {
            Console.WriteLine(Messages.akT());
        }
        for (int i = 0; i < shell.offenders.Count; i++)
        {
            Console.WriteLine(Messages.aGu() + shell.offenders[i]);
        }
    }

    /// <summary>
    /// Splits the guide summary into bracketed rows and checks that there are exactly three. Every
    /// row must end its left part with aHd(), the actions must come from a fixed set with one
    /// akU(), and no right part may contain ●, ▸ or ○.
    /// </summary>
    private static void CheckReportRows(MainForm form, ref int failures)
    {
        try
        {
            AcceptOrdersPanel orderTicketTab = form.RunPanel();
            if (orderTicketTab is null)
            {
                failures++;
                Console.WriteLine(Messages.akt());
                return;
            }

            // Guide facts are invalidated after showing page 0 so BuildGuideSummary works from
            // fresh data.
            form.NavigateToIndex(0, false);
            Application.DoEvents();
            orderTicketTab.InvalidateGuideFacts();
            Application.DoEvents();

            string status = orderTicketTab.BuildGuideSummary();
            int aggregated = 0;
            int changedToBuy = 0;
            var actions = new List<string>();
            bool selected = true;
            // Rows are separated by Db(), and empty pieces are dropped. A piece with no pipe
            // character is skipped and not counted.
            foreach (string part in status.Split(new[] { Messages.Db() }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Leading whitespace and an opening bracket are removed. Example: " [A/B|C]"
                // becomes "A/B|C]", so left is "A/B".
                string row = part.Trim().TrimStart('[');
                int cells = row.IndexOf('|');
                if (cells < 0)
                {
                    continue;
                }
                string left = row.Substring(0, cells);
                // The right part drops the closing bracket and everything up to the first pipe.
                // "A/B|C]" gives "C".
                string right = row.TrimEnd(']');
                right = right.Substring(right.IndexOf('|') + 1);
                string action = left;
                // The action is the left part up to its first slash, so "A/B" gives "A". Without a
                // slash, the whole left part is the action.
                int slash = action.IndexOf('/');
                if (slash >= 0)
                {
                    action = action.Substring(0, slash);
                }
                actions.Add(action);
                // The suffix test uses the full left part, slash included.
                if (left.EndsWith(Messages.aHd(), StringComparison.Ordinal))
                {
                    aggregated++;
                }
                if (action == Messages.akU())
                {
                    changedToBuy++;
                }
                // Any of the three symbols in a right part clears the flag for the whole summary.
                if (right.IndexOf('●') >= 0 || right.IndexOf('▸') >= 0 || right.IndexOf('○') >= 0)
                {
                    selected = false;
                }
            }
            // Every action must be aku(), akU() or akV().
            bool coherent = true;
            foreach (string action in actions)
            {
                if (action != Messages.aku() && action != Messages.akU() && action != Messages.akV())
                {
                    coherent = false;
                }
            }
            // Exactly three rows, all with the suffix, exactly one akU() action and no symbols.
            bool ok = actions.Count == 3 &&
                      aggregated == actions.Count && coherent &&
                      changedToBuy == 1 && selected;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine($"{(ok ? Messages.bi() : Messages.bI())}{Messages.akv()}{aggregated}{Messages.an()}{actions.Count}{Messages.akW()}{changedToBuy}{Messages.akw()}{selected}{Messages.uf()}{status}");
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.akX()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
    }

    /// <summary>
    /// Parses a list of integers from the setup page's layout metrics and compares its spread and
    /// length with a count from the summary state. It also checks a second count and the number of
    /// state buttons.
    /// </summary>
    private static void CheckNumericOrder(MainForm form, ref int failures)
    {
        try
        {
            SetupPanel relayTab = form.DeployPage();
            if (relayTab is null)
            {
                failures++;
                Console.WriteLine(Messages.akx());
                return;
            }

            form.NavigateToSection(Messages.sq(), false);
            Application.DoEvents();
            string logs = relayTab.ReportLayoutMetrics();
            // The min/max scan starts from int.MaxValue and -1, so an empty list leaves last at -1
            // and fails the last > 0 test.
            int[] x = ParseIntList(ExtractTokenAfter(logs, Messages.akY()));
            int first = int.MaxValue;
            int last = -1;
            foreach (int value in x)
            {
                if (value < first)
                {
                    first = value;
                }
                if (value > last)
                {
                    last = value;
                }
            }

            string faq = relayTab.DescribeSummaryState();
            int faqCount = ExtractNumberAfter(faq, Messages.CU());
            // Needs at least two entries, a list length equal to faqCount, and a spread of at most
            // 2. Example: [3,4,5] gives first 3, last 5, spread 2, which passes for faqCount 3.
            bool contiguous = faqCount >= 2 && x.Length == faqCount && last > 0 && last - first <= 2;
            int older = ExtractNumberAfter(logs, Messages.aky());
            // A zero or negative count after aky() passes.
            bool recentFirst = older <= 0;
            bool twoStateButtons = faq.Contains(Messages.akZ());
            int stateButtons = ExtractNumberAfter(logs, Messages.akz());
            // The expected button count depends on the summary state: 2 when akZ() is present,
            // otherwise 1.
            bool stateButtonsOk = stateButtons == (twoStateButtons ? 2 : 1);
            bool backing = contiguous && recentFirst && stateButtonsOk;
            if (!backing)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(backing ? Messages.bi() : Messages.bI())}{Messages.aLA()}{x.Length.ToString()}{Messages.an()}{faqCount.ToString()}{Messages.aLa()}{(x.Length == 0 ? -1 : last - first).ToString()}{Messages.aLB()}{older.ToString()}{Messages.aLb()}{logs}{Messages.CK()}{faq}");
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.aLC()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
    }

    /// <summary>
    /// Scans the order panel's runtime controls with a LayoutScanner and checks that the mode line
    /// and the button row both sit inside the title host that was found.
    /// </summary>
    private static void CheckTitleBarLayout(MainForm form, ref int failures)
    {
        try
        {
            LayoutScanner ownership = new LayoutScanner();
            form.NavigateToIndex(0, false);
            Application.DoEvents();
            AcceptOrdersPanel orderTicketTab = form.RunPanel();
            if (orderTicketTab is null)
            {
                failures++;
                Console.WriteLine(Messages.aLc());
                return;
            }
            // The scanner's three slots are cleared before the scan, so the results come only from
            // this InspectRuntimeDetails pass.
            ownership.titleHost = null; ownership.modeLine = null; ownership.buttonsRow = null;
            orderTicketTab.InspectRuntimeDetails(ownership.ScanForm);
            bool chromeFound = ownership.titleHost is not null;
            // Each containment test only runs when both controls were found, so a missing title
            // host fails all three flags.
            bool buttonsInTitle = chromeFound && ownership.buttonsRow is not null &&
                                  IsAncestorOf(ownership.titleHost, ownership.buttonsRow);
            bool modeInTitle = chromeFound && ownership.modeLine is not null &&
                               IsAncestorOf(ownership.titleHost, ownership.modeLine);
            bool ok = chromeFound && buttonsInTitle && modeInTitle;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine(
                $"{(ok ? Messages.bi() : Messages.bI())}{Messages.aLD()}{chromeFound.ToString()}{Messages.aLd()}{buttonsInTitle.ToString()}{Messages.aLE()}{modeInTitle.ToString()}");
        }
        catch (Exception exception)
        {
            failures++;
            Console.WriteLine($"{Messages.aLe()}{exception.GetType().Name}{Messages.ad()}{exception.Message}");
        }
    }
}
