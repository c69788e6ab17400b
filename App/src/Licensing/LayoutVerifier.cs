/*
 * Sets each of four texts on the license sidebar block and counts every case where the measured
 * title exceeds its width limit. The original title is restored afterwards.
 */
using System;
using System.Windows.Forms;
using App;
using static Resources.Messages;

namespace Licensing;

internal static class LayoutVerifier
{
	private static readonly String[] Texts = new String[4]
	{
		BkV(),
		Bkv(),
		BkW(),
		Bkw()
	};

	private static int GetDeviceDpi(Control control)
	{
		try
		{
			return Compat.DeviceDpi(control);
		}
		catch
		{
			// If the DPI lookup fails, 0 is reported so the line still prints.
			return 0;
		}
	}

	internal static void VerifyTexts(MainForm form, ref int failures)
	{
		SidebarItem p = form.LicenseBlock();
		if (p == null)
		{
			failures++;
			Console.WriteLine(BkS());
			return;
		}
		String name = p.Title;
		try
		{
			foreach (String text in Texts)
			{
				p.SetContent(text, c(), Theme.StatusIdle());
				// Pending messages are processed so the new content is laid out before its width
				// is read.
				Application.DoEvents();
				int limit = p.TextWidthLimit;
				int measured = p.MeasureTitleWidth;
				bool flag = measured <= limit;
				if (!flag)
				{
					failures++;
				}
				Console.WriteLine((flag ? bi() : bI()) + Bks() + GetDeviceDpi(p).ToString() + BkT() + p.Width + Pp() + text + Bkt() + measured + BkU() + limit + uo() + (flag ? c() : Bku()));
			}
		}
		finally
		{
			// Any error while restoring the title is swallowed so it cannot replace an exception
			// from the loop.
			try
			{
				p.SetContent(name, c(), Theme.StatusIdle());
			}
			catch
			{
			}
		}
	}
}
