/*
 * Checks the diagnostics section of the logs page at a forced 1024x620 window size. It sets the
 * pull toggle off, on, then off, and in each state checks that the row holding a RichTextBox fits
 * inside the page and that the page height holds over eight more layout passes. Each check prints
 * an OK or BAD line, and each BAD adds one to the caller's failures. Bounds, toggle state and
 * front section are restored afterwards.
 */
namespace LayoutAudit;

using App;
using App.Cards;
using Licensing;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

internal static class LayoutProbe
{
    /// <summary>
    /// The failures count is only incremented, never reset, so it adds up across probe runs.
    /// </summary>
    internal static void RunLayoutProbe(MainForm form, ref int failures)
    {
        Rectangle savedBounds = form.Bounds;
        bool diagnosticsWasFront = form.LogsPage().IsDiagnosticsFront();
        try
        {
            form.Size = new Size(1024, 620);
            form.ShowSection(4);
            LogDiagnosticsPanel logsPage = form.LogsPage();
            ((ISectionSwitcher)logsPage).ShowSection(1);
            // Processes pending messages so the section switch is laid out before its controls are
            // located.
            Application.DoEvents();
            DiagnosticsPanel panel = (DiagnosticsPanel)((ISectionSwitcher)logsPage).GetSectionHost(1);
            // Finds controls by position in the control tree. First and Single throw if the tree
            // has a different shape.
            var state = new
            {
                page = panel.Controls
                    .OfType<TableLayoutPanel>().First()
            };
            Button toggle = state.page.Controls.OfType<TableLayoutPanel>().First()
                .Controls.OfType<TableLayoutPanel>().SelectMany((TableLayoutPanel table) => table.Controls.OfType<Button>()).First();
            // The toggle reading "Cancel" is taken as a pull in progress, and that state is
            // restored at the end.
            bool wasPulling = toggle.Text == "Cancel";
            bool[] pullStates = new bool[] { false, true, false };
            foreach (bool pull in pullStates)
            {
                // Clicks only when the current state differs from the wanted one.
                if (((toggle.Text == "Cancel") != pull))
                {
                    toggle.PerformClick();
                }

                form.RunLayoutPasses(2);
                Application.DoEvents();
                Control bottomRow = state.page.Controls.Cast<Control>().Single((Control control) => control.Controls.OfType<RichTextBox>().Any());
                // Allows 2 pixels of slack. Bottom 571 + margin 3 + padding 8 = 582 ≤ page height
                // 580 + 2, so the row fits.
                bool fits = bottomRow.Bottom + bottomRow.Margin.Bottom + state.page.Padding.Bottom <= state.page.Height + 2;
                if (!fits)
                {
                    failures++;
                }

                Console.WriteLine((fits ? "OK" : "BAD") + " pull=" + pull + " clientHeight=" + state.page.Size.ToString() + " bottomRow=" + bottomRow.Bounds.ToString() + " body=" + panel.GetPreferredHeight() + " rows=" + string.Join(";", state.page.Controls.Cast<Control>().Select((Control row) => state.page.GetRow(row) + "/" + row.GetType().Name + "/bounds" + row.Height + "/pref" + row.PreferredSize.Height + "/prefw" + row.GetPreferredSize(new Size(row.Width, 0)).Height)) + Resources.Messages.cd());
                int startHeight = state.page.Height;
                for (int pass = 0; pass < 8; pass++)
                {
                    form.RunLayoutPasses(2);
                    Application.DoEvents();
                }

                bool stable = state.page.Height == startHeight;
                if (!stable)
                {
                    failures++;
                }

                Console.WriteLine((stable ? "OK" : "BAD") + " clientStable pull=" + pull + " start=" + startHeight + " end=" + state.page.Height);
            }

            if ((toggle.Text == "Cancel") != wasPulling)
            {
                toggle.PerformClick();
            }
        }
        finally
        {
            // Switches back to the logs view only if diagnostics was not in front before the
            // probe.
            if (!diagnosticsWasFront)
            {
                form.LogsPage().ShowLogs();
            }

            form.Bounds = savedBounds;
            Application.DoEvents();
        }
    }
}
