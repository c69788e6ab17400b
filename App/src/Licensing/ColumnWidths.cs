/*
 * Measures two fixed sets of resource strings in the theme body font to size a label column and a
 * value column, and prints a console report. Each width method takes the widest string and adds
 * fixed padding. PrintReport measures the strings again to list each width, then checks the
 * combined column width and returns 0 on pass and 1 on fail.
 */
using System;
using System.Drawing;
using static Resources.Messages;

namespace Licensing;

internal static class ColumnWidths
{
	public static readonly String[] Labels = new String[8] { BEZ(), KP(), Kp(), KQ(), Kq(), KR(), BeA(), Bkq() };

	public static readonly String[] Values = new String[7] { jD(), jd(), iD(), Oa(), JE(), BkR(), Bkr() };

	public static int LabelColumnWidth()
	{
		int num = 0;
		Font font = Theme.BodyFont();
		foreach (String text in Labels)
		{
			int num2 = Theme.MeasureTextWidth(text, font);
			if (num2 > num)
			{
				num = num2;
			}
		}
		// Labels get 14 px of padding, so a widest label of 120 px gives 134. An empty array gives
		// just 14.
		return num + 14;
	}

	public static int ValueColumnWidth()
	{
		int num = 0;
		Font font = Theme.BodyFont();
		foreach (String text in Values)
		{
			int num2 = Theme.MeasureTextWidth(text, font);
			if (num2 > num)
			{
				num = num2;
			}
		}
		// Values get 34 px of padding, so a widest value of 150 px gives 184.
		return num + 34;
	}

	public static int PrintReport()
	{
		Console.WriteLine(Bkg());
		Console.WriteLine();
		Font font = Theme.BodyFont();
		Console.WriteLine(BkH() + font.Name + CK() + font.SizeInPoints.ToString(Pm()) + BIs());
		Console.WriteLine(Bkh() + Theme.MeasureLineHeight(font).ToString() + PZ());
		Console.WriteLine();
		Console.WriteLine(BkI());
		int num = 0;
		foreach (String text in Labels)
		{
			int num4 = Theme.MeasureTextWidth(text, font);
			if (num4 > num)
			{
				num = num4;
			}
			Console.WriteLine(Qo() + num4.ToString().PadLeft(4) + Bki() + text);
		}
		Console.WriteLine(BkJ() + num.ToString() + Bkj() + LabelColumnWidth() + PZ());
		Console.WriteLine();
		Console.WriteLine(BkK());
		int num5 = 0;
		foreach (String text2 in Values)
		{
			int num8 = Theme.MeasureTextWidth(text2, font);
			if (num8 > num5)
			{
				num5 = num8;
			}
			Console.WriteLine(Qo() + num8.ToString().PadLeft(4) + Bki() + text2);
		}
		Console.WriteLine(Bkk() + num5.ToString() + Bkj() + ValueColumnWidth() + PZ());
		Console.WriteLine();
		int av = LabelColumnWidth() + ValueColumnWidth();
		Console.WriteLine(BkL() + av.ToString() + Bkl() + LabelColumnWidth() + BkM() + ValueColumnWidth() + bl());
		int q = 953;
		Console.WriteLine(Bkm() + 1150.ToString() + BkN() + 164.ToString() + Bkn() + q.ToString() + BkO() + (av < q - 60).ToString());
		Console.WriteLine(Bko());
		Console.WriteLine();
		// Passes only if the total is below 893 (953 minus 60) and the value column is at least
		// 150. For example, 134 + 184 = 318 passes.
		bool num9 = av < q - 60 && !(ValueColumnWidth() < 150);
		Console.WriteLine(num9 ? (Bkp() + 1150 + BkQ()) : BkP());
		return (!num9) ? 1 : 0;
	}
}
