/*
 * Runs UI self-checks against a live MainForm and writes tagged PASS or FAIL lines to the console,
 * incrementing the counter the caller passes by ref. Most checks drive the form through its
 * sections and sub-pages with ShowSection, NavigateToIndex and PagedHost.SelectPage. They pump
 * messages with Application.DoEvents after each change so layout settles before anything is
 * measured, and paged sections are returned to page 0 afterwards. Other checks cover window
 * resizing and the resize-cursor zones, theme state across a settings dialog, row height
 * stability, status text round trips and trade journal rendering. Several save global state first
 * (form size, cached bytes, the CSV write flag) and put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AtasBridgeRelay;
using Licensing;

namespace App {

internal static partial class LayoutChecks
{
  /// <summary>
  /// Walks every section and each sub-page, toggles its detail panel open and closed again, and
  /// checks that the label really appears. A skipped or failed page adds to the failure count, and
  /// the whole check adds at most one to failures.
  /// </summary>
  private static void VerifyButtonRows(MainForm form, ref int failures)
  {
    // num1 counts pages where the toggle was actually tried, num2 counts pages that were skipped
    // or failed, and str1 collects a status token for each page for the final line.
    int num1 = 0;
    int num2 = 0;
    string str1 = "";
    for (int an = 0; an < form.PageCount(); ++an)
    {
      form.ShowSection(an);
      Application.DoEvents();
      PagedHost h1 = FindHostSlot(form.GetSectionHost(an));
      // A section without a paged host is treated as one page. A host that reports zero pages is
      // still visited once because of Math.Max.
      int num3 = h1 == null ? 1 : Math.Max(1, h1.PageCount());
      for (int index = 0; index < num3; ++index)
      {
        if (h1 != null)
        {
          h1.SelectPage(index);
          Application.DoEvents();
        }
        // Falls back to the section host when the paged host returns no control for this index.
        Control control1 = h1 != null ? h1.GetPage(index) ?? form.GetSectionHost(an) : form.GetSectionHost(an);
        // Example: section index 1 with page index 2 gives the tag "2p3"; a section without a host
        // gives just "2".
        string str2 = string.Concat(an + 1) + (h1 == null ? "" : "p" + (index + 1).ToString());
        // If the direct lookup fails, every button in the section is scanned. The first one that
        // carries either toggle caption and whose help box lies inside the current page is used.
        Button button = FindConfirmButton(control1);
        if (button == null)
        {
          foreach (Button button1 in LayoutChecker.GetDescendants(form.GetSectionHost(an)).OfType<Button>())
          {
            string str3 = button1.Text ?? "";
            // The double negation is true exactly when the text equals one of the two captions.
            if (!(str3 != "详情") || !(str3 != "收起"))
            {
              Control control2 = Theme.FindHelpBox((Control) button1);
              if (control2 != null && IsWithinControl(control1, control2))
              {
                button = button1;
                break;
              }
            }
          }
        }
        if (button == null)
        {
          // A page without a toggle button is recorded in the summary but does not add to num2.
          str1 = str1 + str2 + ":btn=0;";
          Console.WriteLine("[ComPairsNativeText][WARN] tab=" + str2 + ": 未发现详情按钮，content=" + control1.GetType().Name);
        }
        else
        {
          // Finds the table that holds the detail label. This is the button's help box if it is a
          // table; otherwise, when the button sits in a wrapper table, it is that wrapper's parent
          // table.
          TableLayoutPanel parent2 = Theme.FindHelpBox((Control) button) as TableLayoutPanel;
          TableLayoutPanel parent1 = parent2 != null ? (TableLayoutPanel) null : button.Parent as TableLayoutPanel;
          if (parent2 == null)
            parent2 = parent1?.Parent as TableLayoutPanel;
          Label label = (Label) null;
          if (parent2 != null)
          {
            // The first child in row 1 decides the outcome: if it is not a Label, label stays null
            // and the page is skipped. Any exception from GetRow is swallowed and leaves the row
            // at -1.
            foreach (Control control3 in parent2.Controls)
            {
              int num4 = -1;
              try
              {
                num4 = parent2.GetRow(control3);
              }
              catch
              {
              }
              if (num4 == 1)
              {
                label = control3 as Label;
                break;
              }
            }
          }
          if (label == null)
          {
            // A skip counts toward num2, so one skipped page fails the whole check.
            ++num2;
            str1 = str1 + str2 + ":exp=skip;";
            Console.WriteLine("[ComPairsNativeText][WARN] tab=" + str2 + ": skip-expand，btn=" + button.GetType().Name + " name=" + button.Name + " btnParent=" + (button.Parent == null ? "<null>" : button.Parent.GetType().Name) + " wrapperTLP=" + (parent1 != null).ToString() + " scanTLP=" + (parent2 == null ? "<null>" : parent2.GetType().Name + " count=" + parent2.Controls.Count.ToString()));
            // Dumps the row and visibility of each child so a missing row-1 label can be diagnosed
            // from the log.
            if (parent2 != null)
            {
              foreach (Control control4 in parent2.Controls)
              {
                int num5 = -1;
                try
                {
                  num5 = parent2.GetRow(control4);
                }
                catch
                {
                }
                Console.WriteLine("[ComPairsNativeText][WARN] tab=" + str2 + " child=" + control4.GetType().Name + " name=" + control4.Name + " row=" + num5.ToString() + " visible=" + control4.Visible.ToString());
              }
            }
          }
          else
          {
            // If the button already shows the collapse caption, the panel is open. It is closed
            // first so the measurement always starts from the collapsed state.
            if (button.Text == "收起")
            {
              button.PerformClick();
              Application.DoEvents();
            }
            form.RunLayoutPasses(2);
            Application.DoEvents();
            // Uses the nearest group box, or else the enclosing table, as the container whose
            // height is read before and after the toggle; -1 means no container was found.
            Control control5 = FindGroupBox((Control) label);
            Control control6 = control5 ?? FindEnclosingTable((Control) label);
            int height1 = control6 == null ? -1 : control6.Height;
            bool visible1 = label.Visible;
            button.PerformClick();
            Application.DoEvents();
            form.RunLayoutPasses(2);
            Application.DoEvents();
            int num6 = control6 == null ? -1 : control6.Height;
            bool visible2 = label.Visible;
            string text = button.Text ?? "";
            int height2 = label.Height;
            int num7 = Theme.MeasureLineHeight(label.Font);
            bool flag1 = false;
            if (control5 != null)
            {
              // Converts the label's bounds into the container's client coordinates. Its bottom
              // edge may go at most 2 pixels past the visible client height before it counts as
              // clipped.
              Rectangle rectangle = control5.RectangleToClient(label.RectangleToScreen(label.ClientRectangle));
              flag1 = rectangle.Bottom > control5.ClientSize.Height + 2;
            }
            else if (control6 != null && control6 != control1)
            {
              // A table found without a group box is checked the same way, unless it is the page
              // control itself.
              Rectangle rectangle = control6.RectangleToClient(label.RectangleToScreen(label.ClientRectangle));
              flag1 = rectangle.Bottom > control6.ClientSize.Height + 2;
            }
            // flag2 only records whether the container grew by roughly the label height, with 4 px
            // of tolerance, and is logged but never decides the result. Example: growth from 200
            // to 230 with a 32 px label gives 30 >= 28, so it is true.
            bool flag2 = control6 != null && num6 - height1 >= height2 - 4;
            // The bitwise & of 0/1 values acts as a logical AND of four conditions. The label must
            // be hidden before and visible after, the button must now show the collapse caption,
            // the label must be at least one measured line tall, and it must not be clipped.
            int num10 = (visible1 ? 0 : (visible2 ? 1 : 0)) & (text == "收起" ? 1 : 0) & (height2 >= num7 ? 1 : 0) & (flag1 ? 0 : 1);
            if (num10 != 0)
              Console.WriteLine("[ComPairsNativeText][WARN] tab=" + str2 + ": container=" + flag2.ToString() + " hOff=" + height1.ToString() + " hOn=" + num6.ToString() + " lblH=" + height2.ToString() + " lblCut=" + flag1.ToString());
            // num1 counts every page that reached the toggle, whether it passed or not.
            ++num1;
            if (num10 != 0)
            {
              str1 = str1 + str2 + ":exp=ok;";
            }
            else
            {
              ++num2;
              str1 = str1 + str2 + ":exp=fail;";
              Console.WriteLine("[ComPairsNativeText][WARN] tab=" + str2 + ": expand diag container=" + (control6 == null ? "<null>" : control6.GetType().Name) + " height " + height1.ToString() + "->" + num6.ToString() + " labelH=" + height2.ToString() + " labelVisible " + visible1.ToString() + "->" + visible2.ToString() + " labelH=" + height2.ToString() + " required=" + num7.ToString() + " text=" + text + " clipped=" + flag1.ToString());
            }
            // Toggles once more so the panel is left collapsed for the next page and for later
            // checks.
            button.PerformClick();
            Application.DoEvents();
          }
        }
      }
      if (h1 != null)
      {
        // Returns the paged host to its first page before moving to the next section.
        h1.ResetPage(0);
        Application.DoEvents();
      }
    }
    // Passes only if no page was skipped or failed and at least one was toggled, so a form with no
    // toggle buttons at all fails.
    bool flag = num2 == 0 && num1 > 0;
    if (!flag)
      ++failures;
    Console.WriteLine((flag ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "detail=" + str1);
  }

  /// <summary>
  /// Visits every section and sub-page the same way as the detail check and passes each page to
  /// AuditRichTextBoxes with a prefix such as "tab2.p1", or "tab2." for an unpaged section. The
  /// shared report collects a scanned count and a list of problem entries. An exception anywhere in
  /// the walk counts as one failure and ends the check; otherwise it passes only with at least
  /// three scanned items and no problems.
  /// </summary>
  private static void VerifyNamedControls(MainForm form, ref int failures)
  {
    // Both fields are set before the report is passed by ref, because a ref argument must be
    // definitely assigned.
    BadReport report;
    report.Count = 0;
    report.BadItems = new List<string>();
    bool flag;
    try
    {
      for (int index = 0; index < form.PageCount(); ++index)
      {
        form.ShowSection(index);
        Application.DoEvents();
        Control control = form.GetSectionHost(index);
        // A null section host is skipped entirely, including its page loop.
        if (control != null)
        {
          PagedHost h1 = FindHostSlot(control);
          int num1 = h1 == null ? 1 : Math.Max(1, h1.PageCount());
          for (int page = 0; page < num1; ++page)
          {
            if (h1 != null)
            {
              h1.SelectPage(page);
              Application.DoEvents();
            }
            string prefix = "tab" + (index + 1).ToString() + "." + (h1 == null ? "" : "p" + (page + 1).ToString());
            Control control1;
            if (h1 == null)
            {
              control1 = control;
            }
            else
            {
              Control control2 = h1.GetPage(page);
              control1 = control2 != null ? control2 : control;
            }
            AuditRichTextBoxes(control1, prefix, ref report);
          }
          if (h1 != null)
          {
            h1.ResetPage(0);
            Application.DoEvents();
          }
        }
      }
    }
    catch (Exception ex)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] native-render 抛出: " + ex.GetType().Name + ": " + ex.Message);
      return;
    }
    // The minimum of three scanned items makes a walk that found almost nothing fail.
    flag = report.Count >= 3 && report.BadItems.Count == 0;
    if (!flag)
      ++failures;
    Console.WriteLine((flag ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "scanned=" + report.Count.ToString() + ", issues=" + (report.BadItems.Count == 0 ? "<none>" : report.BadItems.Count.ToString() + " [" + string.Join(" | ", report.BadItems.ToArray()) + "]"));
  }

  /// <summary>
  /// Grows the form by 200x140 and checks the client area follows. It then shrinks to 120x80 below
  /// the starting size and checks the client area drops. Finally it checks that the cursor names
  /// reported just inside the sides and bottom corners match the expected resize zones.
  /// </summary>
  private static void VerifyResizeBounds(MainForm form, ref int failures)
  {
    // Starting size, restored in the finally block whatever happens.
    Size size = form.Size;
    List<string> other = new List<string>();
    try
    {
      Size maximumSize = ((Control) form).MaximumSize;
      // A nonzero maximum size is logged as an issue because it would clamp the growth step.
      if (maximumSize.Width > 0 || maximumSize.Height > 0)
        other.Add("precond:MaximumSize=" + maximumSize.Width.ToString() + "x" + maximumSize.Height.ToString() + "(会上限夹紧,无法验证长宽缩放)");
      Size clientSize1 = form.ClientSize;
      form.Size = new Size(size.Width + 200, size.Height + 140);
      Application.DoEvents();
      // The short sleep between two DoEvents calls gives resize messages time to be handled before
      // the client size is read.
      Thread.Sleep(120);
      Application.DoEvents();
      Size clientSize2 = form.ClientSize;
      int width1 = clientSize2.Width - clientSize1.Width;
      int height1 = clientSize2.Height - clientSize1.Height;
      // Allows for frame and layout slack: a 200x140 outer growth must add at least 180x120 of
      // client area.
      if (width1 < 180 || height1 < 120)
        other.Add("grow:dW=" + width1.ToString() + "x dH=" + height1.ToString() + "(期望>=180x120)");
      // The target is relative to the original size, so from the grown state the client should
      // drop by about 320x220. Only 100x60 is required.
      form.Size = new Size(size.Width - 120, size.Height - 80);
      Application.DoEvents();
      Thread.Sleep(120);
      Application.DoEvents();
      Size clientSize3 = form.ClientSize;
      // Shrink deltas are measured from the grown client size, not the original one.
      int width2 = clientSize2.Width - clientSize3.Width;
      int height2 = clientSize2.Height - clientSize3.Height;
      if (width2 < 100 || height2 < 60)
        other.Add("shrink:dW=" + width2.ToString() + "x dH=" + height2.ToString() + "(期望>=100x60)");
      int num1 = form.ClientSize.Width;
      int num2 = form.ClientSize.Height;
      // Probes sit 1 or 2 pixels inside the client edges; with an 800x600 client, the
      // bottom-center probe is (400, 598). The top edge and top corners are not probed.
      if (form.CursorNameAt(num1 / 2, num2 - 2) != "bottom_center")
        other.Add("󰤧bottom_center:" + form.CursorNameAt(num1 / 2, num2 - 2));
      if (form.CursorNameAt(1, num2 / 2) != "left_center")
        other.Add("󰤧left_center:" + form.CursorNameAt(1, num2 / 2));
      if (form.CursorNameAt(num1 - 2, num2 / 2) != "right_center")
        other.Add("󰤧right_center:" + form.CursorNameAt(num1 - 2, num2 / 2));
      if (form.CursorNameAt(1, num2 - 2) != "bottom_left")
        other.Add("󰤧bottom_left:" + form.CursorNameAt(1, num2 - 2));
      if (form.CursorNameAt(num1 - 2, num2 - 2) != "bottom_right")
        other.Add("󰤧bottom_right:" + form.CursorNameAt(num1 - 2, num2 - 2));
      bool flag = other.Count == 0;
      if (!flag)
        ++failures;
      // The summary line is printed on both pass and fail and includes both size deltas.
      Console.WriteLine(string.Concat(flag ? (object) "[ComPairsNativeText][PASS] " : (object) "[ComPairsNativeText][FAIL] ", (object) "precond MaximumSize=", (object) maximumSize.Width, (object) "x", (object) maximumSize.Height, (object) "; bigger dW=", (object) width1, (object) "x dH=", (object) height1, (object) "; smaller dW=", (object) width2, (object) "x dH=", (object) height2, (object) "; resizeIssues=", other.Count == 0 ? (object) "<none>" : (object) ("[" + string.Join(" | ", other.ToArray()) + "]")));
    }
    catch (Exception ex)
    {
      ++failures;
      Console.WriteLine(string.Concat((object) "[ComPairsNativeText][FAIL] native-resize 抛出: ", (object) ex.GetType().Name, (object) ": ", (object) ex.Message));
    }
    finally
    {
      // Restoring the size has its own catch so an error there cannot replace the result already
      // logged.
      try
      {
        form.Size = size;
        Application.DoEvents();
      }
      catch
      {
      }
    }
  }

  /// <summary>
  /// Applies the dark theme, then creates and disposes a SettingsForm. It passes only if dark mode
  /// is reported before and after and the form's theme apply count did not change. The cached byte
  /// data is read first and written back in finally.
  /// </summary>
  private static void VerifyControlRecreation(MainForm form, ref int failures)
  {
    byte[] data = LoadCachedBytes();
    try
    {
      form.ApplyTheme(true);
      Application.DoEvents();
      bool flag1 = Theme.IsDarkMode();
      int num1 = form.ThemeApplyCount();
      // CreateControl builds the dialog's handle without showing it, and the using block disposes
      // the dialog right away.
      using (SettingsForm k1 = new SettingsForm(form))
      {
        ((Control) k1).CreateControl();
      }
      Application.DoEvents();
      bool flag2 = Theme.IsDarkMode();
      int num2 = form.ThemeApplyCount();
      // The count delta printed below must be exactly zero, so any extra theme application caused
      // by the dialog fails the check.
      bool flag3 = flag1 & flag2 && num2 == num1;
      if (!flag3)
        ++failures;
      Console.WriteLine((flag3 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "before=" + (flag1 ? "enabled" : "disabled") + ", after=" + (flag2 ? "enabled" : "disabled") + ", 水印内容=" + (num2 - num1).ToString() + "行(期望0)");
    }
    catch (Exception ex)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] AntiPerm-fix 抛出: " + ex.GetType().Name + ": " + ex.Message);
    }
    finally
    {
      SaveCachedBytes(data);
    }
  }

  /// <summary>
  /// Requires exactly six sections, then navigates to each and times the switch. Each page must
  /// have a non-blank, unique title, a nonzero CountControls value and a visible host; every page
  /// that fails adds one failure. A second round collects per-switch timings and layout counts. The
  /// form's log snapshot is then parsed for several keyed entries.
  /// </summary>
  private static void VerifyControlTiming(MainForm form, ref int failures)
  {
    // A page count other than six ends the check with a single failure and no per-page output.
    if (form.PageCount() != 6)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] preflight=" + 6.ToString() + " experimental=" + form.PageCount().ToString());
    }
    else
    {
      HashSet<string> stringSet = new HashSet<string>();
      long num1 = 0;
      int num2 = 0;
      string str1 = "";
      int num3 = 0;
      string str2 = "";
      Stopwatch stopwatch = new Stopwatch();
      for (int index = 0; index < form.PageCount(); ++index)
      {
        string str3 = form.GetSectionTitle(index);
        bool num4 = !string.IsNullOrWhiteSpace(str3);
        // HashSet.Add returns false for a title already seen, so a repeated title fails that page.
        // Blank titles are never added.
        bool num5 = num4 && stringSet.Add(str3);
        Control control = form.GetSectionHost(index);
        // The size value comes from CountControls on the host before navigation and must be above
        // zero.
        int area = CountControls(control);
        stopwatch.Reset();
        stopwatch.Start();
        form.NavigateToIndex(index, false);
        Application.DoEvents();
        stopwatch.Stop();
        // Tracks the slowest switch of the first round; num2 keeps its 1-based page number.
        if (stopwatch.ElapsedMilliseconds > num1)
        {
          num1 = stopwatch.ElapsedMilliseconds;
          num2 = index + 1;
        }
        bool num6 = control != null && control.Visible;
        bool num7 = (num4 & num5 && area > 0) & num6;
        if (!num7)
          ++failures;
        str1 = str1 + (index + 1).ToString() + ":size=" + area.ToString() + " ";
        num3 += area;
        long[] bandElapsedMs = form.SwitchTimings();
        // SwitchTimings is expected to hold at least five entries, and indices 0 to 4 are all
        // logged for each page.
        str2 = str2 + (index + 1).ToString() + ":paint-like total=" + bandElapsedMs[0].ToString() + "/" + bandElapsedMs[1].ToString() + "/" + bandElapsedMs[2].ToString() + "/" + bandElapsedMs[3].ToString() + "/" + bandElapsedMs[4].ToString() + " ";
        Console.WriteLine((num7 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "tab" + (index + 1).ToString() + " b_title=" + str3 + " c_nonEmpty=" + num4.ToString() + " d_unique=" + num5.ToString() + " e_sizeNonZero=" + area.ToString() + " f_visible=" + num6.ToString() + " switch_ms=" + stopwatch.ElapsedMilliseconds.ToString() + " bands_ms=[" + form.SwitchDetail() + "]");
      }
      Console.WriteLine("[ComPairsNativeText][PERF] total_area=" + num3.ToString() + "/" + form.PageCount().ToString() + " " + str1.Trim());
      StringBuilder stringBuilder1 = new StringBuilder();
      for (int index = 0; index < form.PageCount(); ++index)
      {
        Control control = form.GetSectionHost(index);
        if (control != null)
        {
          // For each non-null host, logs GetControlDepth and lets AppendOversizedControls add
          // entries with 15 as its limit argument and num8 as its running counter.
          stringBuilder1.Append("tab").Append(index + 1).Append(":").Append(GetControlDepth(control)).Append(";");
          int num8 = 0;
          Control root = control;
          string prefix = "";
          AppendOversizedControls(root, prefix, "tab" + (index + 1).ToString(), 15, stringBuilder1, ref num8);
        }
      }
      Console.WriteLine("[ComPairsNativeText][SNAP_NESTED] " + stringBuilder1.ToString().Trim());
      Console.WriteLine("[ComPairsNativeText][BAND_ELAPSED] " + str2.Trim());
      StringBuilder stringBuilder2 = new StringBuilder();
      long num9 = 0;
      int num10 = 0;
      long num11 = 0;
      int num12 = 0;
      // The second round repeats navigation to record wall time, entries 2 and 4 of SwitchTimings,
      // and SwitchLayoutCount for each page.
      for (int index = 0; index < form.PageCount(); ++index)
      {
        Stopwatch stopwatch1 = Stopwatch.StartNew();
        form.NavigateToIndex(index, false);
        Application.DoEvents();
        stopwatch1.Stop();
        long[] bandElapsedMs = form.SwitchTimings();
        long elapsedMilliseconds = stopwatch1.ElapsedMilliseconds;
        if (elapsedMilliseconds > num9)
        {
          num9 = elapsedMilliseconds;
          num10 = index + 1;
        }
        // num11 sums entry 4 over all pages and num12 sums the layout counts.
        num11 += bandElapsedMs[4];
        num12 += form.SwitchLayoutCount();
        stringBuilder2.Append(index + 1).Append(':').Append(elapsedMilliseconds).Append('/').Append(bandElapsedMs[2]).Append('/').Append(bandElapsedMs[4]).Append('/').Append(form.SwitchLayoutCount()).Append(' ');
      }
      try
      {
        Stopwatch stopwatch2 = Stopwatch.StartNew();
        // Index 3 is the fourth section. This timing is only logged, and an exception here is
        // logged without counting as a failure.
        form.ShowSection(3);
        Application.DoEvents();
        stopwatch2.Stop();
        Console.WriteLine("[ComPairsNativeText][BAND_ELAPSED] native-active-loop tab4_switch=" + stopwatch2.ElapsedMilliseconds.ToString() + "ms state=" + form.PrimeReport());
      }
      catch (Exception ex)
      {
        Console.WriteLine("[ComPairsNativeText][BAND_ELAPSED] active-loop unavailable=" + ex.Message);
      }
      Console.WriteLine("[ComPairsNativeText][BAND_SUMMARY] worstSwitch_ms=" + num9.ToString() + "@tab" + num10.ToString() + " rowNav_total_ms=" + num11.ToString() + " rows=" + num12.ToString() + " " + stringBuilder2.ToString().Trim() + " acceptance=all-tabs>0");
      // Compares sums only: six pages each reporting 1 pass, but so would one page reporting 2 and
      // another reporting 0.
      bool num13 = num12 == form.PageCount();
      if (!num13)
        ++failures;
      Console.WriteLine((num13 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "A5 measured_tabs=" + num12.ToString() + " acceptance=all-tabs>0" + (num13 ? "" : " missing tabs"));
      // The snapshot is read as one string of key:value segments separated by "||", and the
      // parsing below relies on that layout.
      string from = form.GetLogsSnapshot();
      Console.WriteLine("[ComPairsNativeText][AFFINITY] 改前: " + from);
      try
      {
        int num14 = ExtractNumberAfter(from, "录制_win_X");
        int num15 = ExtractNumberAfter(from, "录制_ctl_");
        int num16 = ExtractNumberAfter(from, "录制_w_X");
        int num17 = from.IndexOf("配对_act:", StringComparison.Ordinal);
        // 7 is the length of the searched key including its colon. The value runs from just after
        // the key to the next "||", and a missing key or terminator gives an empty value.
        int startIndex1 = num17 < 0 ? -1 : from.IndexOf("||", num17 + 7, StringComparison.Ordinal);
        string str = num17 >= 0 && startIndex1 > num17 ? from.Substring(num17 + 7, startIndex1 - num17 - 7) : "";
        bool num18 = str.Length > 0 && str != "<none>" && from.IndexOf("录制_liveAff:", StringComparison.Ordinal) > num17;
        if (!num18)
          ++failures;
        Console.WriteLine((num18 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "保存键 录制_act=" + str + "(非<none>,落盘键名不变)");
        int num20 = from.IndexOf("录制_liveAff:", StringComparison.Ordinal);
        // 11 is likewise the length of the live-affinity key including its colon.
        int startIndex2 = num20 < 0 ? -1 : from.IndexOf("||", num20 + 11, StringComparison.Ordinal);
        string str4 = num20 >= 0 && startIndex2 > num20 ? from.Substring(num20 + 11, startIndex2 - num20 - 11) : "";
        // The live-affinity value must be non-empty and free of all three unavailability markers.
        // A separate flag requires the collector-match text.
        bool num23 = str4.Length > 0 && str4.IndexOf("<barAffinity-excluded", StringComparison.Ordinal) < 0 && str4.IndexOf("<control-affinity-unavailable", StringComparison.Ordinal) < 0 && str4.IndexOf("<control-window-unavailable", StringComparison.Ordinal) < 0;
        bool num24 = str4.IndexOf("replayWindowMatchesCollector=True", StringComparison.Ordinal) >= 0;
        bool num25 = num23 & num24;
        if (!num25)
          ++failures;
        Console.WriteLine((num25 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "保存键 录制_liveAff=" + str4 + " available=" + num23.ToString() + " ownerWindowMatch=" + num24.ToString());
        // Passes when the third number is zero or less, or when the second is positive and the
        // first exceeds it by at most one. Example: 5, 4, 3 passes (5 <= 4 + 1), while 7, 4, 3
        // fails.
        bool flag1 = num16 <= 0 || num15 > 0 && num14 <= num15 + 1;
        if (!flag1)
          ++failures;
        Console.WriteLine((flag1 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "录制口径 控件软InvalidateAll生效(win=" + num14.ToString() + ",ctl=" + num15.ToString() + ",war=" + num16.ToString() + ") " + (flag1 ? "SmokePass" : "口径阻断"));
      }
      catch (Exception ex)
      {
        ++failures;
        // Only the exception type is logged; any parse error counts as one failure.
        Console.WriteLine("[ComPairsNativeText][FAIL] [" + ex.GetType().Name + "]");
      }
      // Reports the slowest switch from the first round, not the second.
      Console.WriteLine("[ComPairsNativeText][BREAK_AT] total_ms=" + num1.ToString() + " worst_tab=" + num2.ToString());
      Console.WriteLine("[ComPairsNativeText][BREAK_AT] snapshot=" + form.PrimeReport());
    }
  }

  /// <summary>
  /// Runs the update check with FirstCapture.Capture as the report callback. It passes if
  /// capture.first is non-empty after the call; a thrown exception counts once and returns early.
  /// Failures go to modeBlocked.
  /// </summary>
  private static void VerifyFirstMessage(MainForm form, ref int modeBlocked)
  {
    FirstCapture capture = new FirstCapture();
    try
    {
      form.CheckForUpdatesWithReport(new Action<string>(capture.Capture));
    }
    catch (Exception ex)
    {
      ++modeBlocked;
      Console.WriteLine("[ComPairsNativeText][FAIL] switch log failed: " + ex.GetType().Name + ": " + ex.Message);
      return;
    }
    int num = string.IsNullOrEmpty(capture.first) ? 0 : 1;
    if (num == 0)
      ++modeBlocked;
    Console.WriteLine("[ComPairsNativeText][" + (num != 0 ? "PASS" : "FAIL") + "] first-switch row=" + (capture.first ?? "<none>"));
  }

  /// <summary>
  /// Finds the first section whose title contains the header text (ordinal match), navigates there,
  /// and reads its row height before and after eight layout passes. It passes when the first
  /// reading is positive and the two differ by at most 1. Example: 24.0 then 24.5 passes, 24.0 then
  /// 26.0 fails.
  /// </summary>
  private static void VerifyScaleStability(MainForm form, ref int failures)
  {
    int matchedIndex = -1;
    for (int index = 0; index < form.PageCount(); ++index)
    {
      string str = form.GetSectionTitle(index);
      if (str != null && str.IndexOf("交易路径", StringComparison.Ordinal) >= 0)
      {
        matchedIndex = index;
        break;
      }
    }
    // No matching title counts as one failure and nothing is measured.
    if (matchedIndex < 0)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] 行序可见性确定性失败: 未找到「交易路径」表头");
    }
    else
    {
      form.NavigateToIndex(matchedIndex, false);
      Application.DoEvents();
      float header1 = form.GetPageRowHeight(matchedIndex);
      form.RunLayoutPasses(8);
      float header2 = form.GetPageRowHeight(matchedIndex);
      bool flag = (double) header1 > 0.0 && (double) Math.Abs(header2 - header1) <= 1.0;
      if (!flag)
        ++failures;
      Console.WriteLine((flag ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "行序可见性确定性 head1=" + header1.ToString() + " head2=" + header2.ToString());
    }
  }

  /// <summary>
  /// Sets the status through SetStatusTextIfAny and expects the result to contain both the given
  /// text and a second marker. It then sets the status directly and calls SetStatusTextIfAny with
  /// an empty string. The directly set value must survive unchanged, and both conditions must hold
  /// to pass.
  /// </summary>
  private static void VerifyTitleRoundTrip(MainForm form, ref int failures)
  {
    try
    {
      form.SetStatusTextIfAny("合同");
      Application.DoEvents();
      string str = form.StatusText();
      bool flag1 = str != null && str.Contains("合同") && str.Contains("未修改");
      form.SetStatusText("撤销");
      form.SetStatusTextIfAny("");
      Application.DoEvents();
      bool flag2 = form.StatusText() == "撤销";
      if (!flag1 || !flag2)
        ++failures;
      Console.WriteLine((flag1 && flag2 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "模拟器文本输入 contract=" + flag1.ToString() + " undo=" + flag2.ToString());
    }
    catch (Exception ex)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] 模拟器文本输入抛出: " + ex.GetType().Name + ": " + ex.Message);
    }
  }

  private static void VerifyTradeEvents(MainForm form, ref int failures)
  {
    // A missing panel counts as one failure and skips the journal steps entirely.
    AcceptOrdersPanel x = form.RunPanel();
    if (x == null)
    {
      ++failures;
      Console.WriteLine("[ComPairsNativeText][FAIL] live-xml-source=0");
    }
    else
    {
      bool csvWriteEnabled = TradeJournal.CsvWriteEnabled;
      try
      {
        // CSV writing is switched off and today's journal is cleared before any test event is
        // recorded. The earlier flag value is restored in finally.
        TradeJournal.CsvWriteEnabled = false;
        TradeJournal.ClearToday();
        // One user-side event and one EA-flagged queued order. The report must show status words
        // for both, plus the queued status and the order number.
        TradeJournal.Record(new TradeEvent()
        {
          FromEa = false,
          Event = "OpenPersonalCircle",
          Symbol = "XAUUSD",
          Volume = "0.01",
          Action = "collapse",
          Status = "clicked",
          Source = "personal-circle-native-panel"
        });
        TradeJournal.Record(new TradeEvent()
        {
          FromEa = true,
          Event = "BufferOrder",
          Status = "queued",
          Ticket = "1278594340",
          MtSymbol = "XAUUSD",
          MtVolume = "0.01",
          LatencyMs = "12345"
        });
        // ForceRefresh runs before each report so the panel reflects the events just recorded.
        x.ForceRefresh();
        string str = x.BuildDiagnosticsReport();
        bool flag = str.Contains("未修改") && str.Contains("已收起") && str.Contains("已打开") && str.Contains("queued") && str.Contains("订单 1278594340");
        if (!flag)
          ++failures;
        Console.WriteLine((flag ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "Java业务CCodes=" + str);
        // Two more queued events that differ in Source, and in Target for the second, must each
        // produce their own report fragment. The first two events stay in the journal, so this
        // report covers all four.
        TradeJournal.Record(new TradeEvent()
        {
          FromEa = true,
          Event = "BufferOrder",
          Status = "queued",
          Ticket = "0",
          Source = "pending-expiry"
        });
        TradeJournal.Record(new TradeEvent()
        {
          FromEa = true,
          Event = "BufferOrder",
          Status = "queued",
          Ticket = "9",
          Source = "pair-link-settings",
          Target = "enabled"
        });
        x.ForceRefresh();
        string str1 = x.BuildDiagnosticsReport();
        bool flag1 = str1.Contains("挂单DG") && str1.Contains("开关EO") && str1.Contains("转线");
        if (!flag1)
          ++failures;
        Console.WriteLine((flag1 ? "[ComPairsNativeText][PASS] " : "[ComPairsNativeText][FAIL] ") + "Java专属CCodes=" + str1);
      }
      catch (Exception ex)
      {
        ++failures;
        Console.WriteLine("[ComPairsNativeText][FAIL] Java业务CCodes抛出: " + ex.GetType().Name + ": " + ex.Message);
      }
      finally
      {
        TradeJournal.CsvWriteEnabled = csvWriteEnabled;
        // Clearing again removes the test events. Its exception is swallowed so it cannot override
        // the result already logged.
        try
        {
          TradeJournal.ClearToday();
        }
        catch
        {
        }
      }
    }
  }
}
}
