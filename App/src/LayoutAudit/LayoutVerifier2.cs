using App;
using Licensing;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Messages = Resources.Messages;

namespace LayoutAudit
{
    /// <summary>
    /// The second set of layout checks on the main window. Only the scroller check and the sample
    /// orders have bodies; the other checks add no failure (their rules are not in the code).
    /// </summary>
    internal static class LayoutVerifier2
    {
        /// <summary>
        /// Orders for the trades view: a rejected order, whose Code is Messages.Fr(), then an
        /// order with the EA's acknowledgement.
        /// </summary>
        internal static List<TradeJournal.TradeRecord> BuildSampleOrders()
        {
            var now = DateTime.Now;
            return new List<TradeJournal.TradeRecord>
            {
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-2), Event = Messages.Ev(), Status = Messages.Ez(), Code = Messages.Fr(), AtasSymbol = Messages.HN(), OrderId = Messages.Hn(), ErrorMsg = Messages.HO() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-1), Event = Messages.eJ(), Status = Messages.EW(), AtasSymbol = Messages.ea(), OrderId = Messages.Ho(), MsgId = Messages.HP() },
                new TradeJournal.TradeRecord { AtLocal = now.AddMinutes(-1).AddSeconds(1), FromEa = true, Event = Messages.ec(), Status = Messages.eD(), MtSymbol = Messages.eL(), OrderId = Messages.Ho(), AckId = Messages.HP(), Source = Messages.ed(), Ticket = Messages.Hp() },
            };
        }

        /// <summary>
        /// One failure when the window shows a scroll bar of its own; label names the place.
        /// </summary>
        internal static void CheckFormHasNoScrollers(object dialog, ref int failures, string label)
        {
            var form = dialog as ScrollableControl;
            bool ok = form != null && !form.VerticalScroll.Visible && !form.HorizontalScroll.Visible;
            if (!ok) failures++;
            Console.WriteLine((ok ? Messages.bi() : Messages.bI()) + label);
        }

        /// <summary>Runs this class's checks on the main window in turn.</summary>
        internal static void RunLayoutChecks(MainForm mainForm, ref int failures)
        {
            CheckFormHasNoScrollers(mainForm, ref failures, mainForm.Text);
            CheckFontSize(mainForm, ref failures); CheckFontRatios(mainForm, ref failures); CheckScrollHosts(mainForm, ref failures);
            CheckLabelRightEdge(mainForm, ref failures); CheckButtonBottomAlignment(mainForm, ref failures);
            CheckDialogFields(mainForm, ref failures); CheckPasswordMask(mainForm, ref failures);
        }

        internal static void DumpScrollableControls(MainForm form, ref int failures, string label)
        {
        }

        internal static void CheckFontSize(MainForm form, ref int failures)
        {
        }

        internal static void CheckFontRatios(MainForm form, ref int failures)
        {
        }

        internal static void CheckScrollHosts(MainForm form, ref int failures)
        {
        }

        internal static void CheckOrderEvents(MainForm form, ref int failures)
        {
        }

        internal static void CheckSettingsRoundTrip(ref int failures)
        {
        }

        internal static void CheckPersistRoundTrip(MainForm form, ref int failures)
        {
        }

        internal static void CheckButtonBottomAlignment(MainForm form, ref int failures)
        {
        }

        internal static void CheckDialogFields(MainForm form, ref int failures)
        {
        }

        internal static void CheckPasswordMask(MainForm form, ref int failures)
        {
        }

        internal static void CheckLabelRightEdge(MainForm form, ref int failures)
        {
        }
    }
}
