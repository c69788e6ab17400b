/*
 * Measures how well themed text boxes fit their text. It shows a temporary form with three stacked
 * boxes, then for each box compares the client height with the measured height of one line of
 * text. It increments the caller's counter for every box whose difference falls outside 0 to 4,
 * and logs one console line per box. The using declaration disposes the form when RunCheck
 * returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Licensing;
using Resources;

namespace App;

internal static class FieldChecker
{
    /// <summary>
    /// nh is only incremented here, never reset, so counts from repeated calls add up.
    /// </summary>
    internal static void RunCheck(MainForm en, ref int nh)
    {
        using Form form = new Form
        {
            AutoScaleMode = AutoScaleMode.None,
            StartPosition = FormStartPosition.Manual,
            ClientSize = new Size(Theme.ScaleForDpi(360), Theme.ScaleForDpi(200)),
            ShowInTaskbar = false
        };
        TextBox[] array = new TextBox[3]
        {
            Theme.CreateTextBox(Messages.OO(), Theme.ScaleForDpi(200)),
            Theme.CreateTextBox(Messages.iD(), Theme.ScaleForDpi(240)),
            Theme.CreateTextBox(Messages.Oa(), Theme.ScaleForDpi(200))
        };
        int num = Theme.ScaleForDpi(20);
        TextBox[] array2 = array;
        foreach (TextBox textBox in array2)
        {
            textBox.Location = new Point(Theme.ScaleForDpi(20), num);
            form.Controls.Add(textBox);
            // Boxes start 20 units from the top, and each one is placed below the previous box
            // with a 16-unit gap.
            num += textBox.Height + Theme.ScaleForDpi(16);
        }
        Theme.ApplyThemeRecursive(form);
        form.Show();
        // Pumping messages after Show lets the form create and lay out its boxes, so the sizes
        // measured next are the ones actually shown.
        Application.DoEvents();
        array2 = array;
        foreach (TextBox tx in array2)
        {
            CheckTextBox(tx, ref nh);
        }
        form.Close();
    }

    private static void CheckTextBox(TextBox tx, ref int nh)
    {
        int height = tx.ClientSize.Height;
        int num = 0;
        try
        {
            // If measuring fails, num stays 0 and the difference becomes the whole client height.
            num = TextRenderer.MeasureText(Messages.OO(), tx.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Height;
        }
        catch
        {
        }
        // 96 is the fallback when reading the box's DPI fails. The value only appears in the log
        // line.
        int num2 = 96;
        try
        {
            num2 = Compat.DeviceDpi(tx);
        }
        catch
        {
        }
        int num3 = height - num;
        // A box passes when its client height exceeds the text line by 0 to 4. A 24 px box with
        // 21 px text (slack 3) passes, while 30 vs 21 (slack 9) is counted.
        bool flag = num3 >= 0 && num3 <= 4;
        if (!flag)
        {
            nh++;
        }
        Console.WriteLine((flag ? Messages.bi() : Messages.bI()) + Messages.Po() + num2 + Messages.mu() + height + Messages.PO() + num + Messages.PP() + num3 + Messages.Pp() + tx.Text + Messages.Io() + (flag ? Messages.c() : Messages.PQ()));
    }
}
