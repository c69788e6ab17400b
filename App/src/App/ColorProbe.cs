/*
 * Self-check that builds a theme pill label, restyles it from idle to warning, and prints a pass
 * or fail line to the console with the before, after and expected colours. Any problem increments
 * the caller's failure counter instead of throwing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Licensing;
using Messages = Resources.Messages;

namespace App
{
    internal static class ColorProbe
    {
        internal static void RunColorCheck(MainForm form, ref int failures)
        {
            try
            {
                Label label = Theme.CreatePillLabel(Messages.xE(), Theme.StatusIdleSoft(), Theme.StatusIdle());
                Theme.PillLabel pill = label as Theme.PillLabel;
                // A label that is not a PillLabel cannot report its fill colour, so it counts as a
                // failure.
                if (pill == null)
                {
                    failures++;
                    Console.WriteLine(Messages.xe());
                    return;
                }

                Color before = pill.EffectiveFillColor();
                Theme.UpdatePillLabel(label, Messages.xF(), Theme.StatusWarnSoft(), Theme.StatusWarn());
                Color after = pill.EffectiveFillColor();

                // A pass needs the new fill to equal StatusWarnSoft and to differ from the
                // original fill. ToArgb makes both comparisons include alpha.
                bool matchesTarget = after.ToArgb() == Theme.StatusWarnSoft().ToArgb();
                bool changed = before.ToArgb() != after.ToArgb();
                bool passed = matchesTarget & changed;
                if (!passed)
                    failures++;

                Console.WriteLine((passed ? Messages.bi() : Messages.bI()) + Messages.xf() + ToHex(before)
                    + Messages.xG() + ToHex(after) + Messages.xg() + ToHex(Theme.StatusWarnSoft())
                    + (passed ? Messages.c() : Messages.xH()));
            }
            catch (Exception ex)
            {
                // Exceptions count as a failure and are printed rather than passed on.
                failures++;
                Console.WriteLine(Messages.xh() + ex.GetType().Name + Messages.ad() + ex.Message);
            }
        }

        private static string ToHex(Color color)
        {
            // Prints only R, G and B, each formatted with Messages.ac(); alpha is left out.
            return Messages.ci() + color.R.ToString(Messages.ac()) + color.G.ToString(Messages.ac()) + color.B.ToString(Messages.ac());
        }
    }
}
