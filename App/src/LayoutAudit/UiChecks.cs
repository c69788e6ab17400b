/*
 * Runs visual and keyboard checks against the main window and several short-lived host forms. Each
 * check prints one result line and adds to a failure counter that is passed by reference. RunSuite
 * chooses check groups from an environment variable. Each check drives controls through their
 * methods or through Win32 key messages, pumps the message loop with Application.DoEvents, and
 * then inspects control state or pixels drawn into bitmaps. Pixel checks compare theme colours by
 * exact ARGB value and scale expected sizes by device DPI. Some checks restore shared state they
 * change, such as the blotter filter, the theme or a diagnostics flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App;
using DeployUi;
using Licensing;

namespace LayoutAudit
{
	/// <summary>
	/// Has no fields, so the only state carried from one check to the next is the failure count and
	/// whatever a check leaves on the main form, such as the visible section or the theme.
	/// </summary>
	internal static class UiChecks
	{
		/// <summary>
		/// Delivers the message synchronously to the window procedure, so its effect is in place
		/// when the call returns.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

		/// <summary>
		/// Returns the focused window handle for the calling thread; used to find the popup list
		/// that takes focus after F4.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern nint GetFocus();

		/// <summary>
		/// Only queues the message, so nothing happens until the caller pumps the message loop, as
		/// PostTabKey does.
		/// </summary>
		[DllImport("user32.dll")]
		private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

		/// <summary>
		/// Yields the root first, then each child's whole subtree in Controls order (depth-first,
		/// pre-order). Results are produced lazily while the caller enumerates, and recursion depth
		/// equals the nesting depth of the control tree.
		/// </summary>
		private static IEnumerable<Control> Descendants(Control root)
		{
			yield return root;
			foreach (Control child in root.Controls)
			{
				foreach (Control nested in Descendants(child))
				{
					yield return nested;
				}
			}
		}

		/// <summary>
		/// Writes one line built from resource fragments, the check name, a pass or fail marker and
		/// the detail text. Only a failure increments the counter, so three failing calls raise it
		/// by 3.
		/// </summary>
		private static void Report(bool passed, string name, string detail, ref int failures)
		{
			Console.WriteLine(Resources.Messages.aD() + name + Resources.Messages.ad() + (passed ? Resources.Messages.ae() : Resources.Messages.aE()) + detail);
			if (!passed)
			{
				failures++;
			}
		}

		/// <summary>
		/// The fallback used when the variable is unset is the same value each condition compares
		/// against first, so an unset variable runs every group. Setting the variable to one group
		/// key runs only that group. CheckCardNesting and CheckEntryTextHeight share a key and
		/// always run together. Groups run in the listed order, and several checks switch main's
		/// section or theme without switching it back.
		/// </summary>
		internal static void RunSuite(MainForm main, ref int failures)
		{
			string filter = Environment.GetEnvironmentVariable(Resources.Messages.aF()) ?? Resources.Messages.c();
			// An exception from any check skips every later check and is recorded as one failure
			// carrying the full exception text. Failures reported before the throw stay counted.
			try
			{
				if (filter == Resources.Messages.c() || filter == Resources.Messages.af())
				{
					CheckOrderDetail(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.aG())
				{
					CheckDeployTargets(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.ag())
				{
					CheckCardNesting(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.ag())
				{
					CheckEntryTextHeight(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.aH())
				{
					CheckLogView(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.ah())
				{
					// These three checks run back to back. CheckFocusOutlines restores the theme
					// it found, and the other two both work on main's section 2.
					CheckFocusOutlines(main, ref failures);
					CheckFocusRingCapture(main, ref failures);
					CheckKeyboardFocusCue(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.K())
				{
					CheckRowTextRendering(main, ref failures);
					CheckChannelRowShape(main, ref failures);
					CheckChannelRowWording(main, ref failures);
				}
				if (filter == Resources.Messages.c() || filter == Resources.Messages.aI())
				{
					CheckLogPaging(main, ref failures);
				}
			}
			catch (Exception ex)
			{
				Report(false, Resources.Messages.ai(), ex.ToString(), ref failures);
			}
		}

		/// <summary>
		/// Sends a Tab press as WM_KEYDOWN (256) and WM_KEYUP (257) with virtual key 9. It does
		/// nothing for a null form or one whose window is not created yet.
		/// </summary>
		private static void PostTabKey(Form form)
		{
			if (form == null || !form.IsHandleCreated)
				return;

			PostMessage(form.Handle, 256u, (nint)9, IntPtr.Zero);
			PostMessage(form.Handle, 257u, (nint)9, IntPtr.Zero);

			// Posted messages arrive only while the queue is pumped. This pumps 12 times with 15
			// ms sleeps, about 180 ms, so the Tab is handled and focus cues repaint before the
			// caller continues.
			for (int i = 0; i < 12; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
		}

		/// <summary>
		/// Offers the WM_KEYDOWN to PreProcessMessage first, as the message loop would, so
		/// navigation keys such as arrows, PageDown, End and F4 reach the control's key handling.
		/// The key-down is sent directly only when preprocessing does not consume it. The key-up is
		/// always sent. Both sends are synchronous, so the key's effect is visible once this
		/// returns.
		/// </summary>
		private static void SendKey(Control control, Keys key)
		{
			Message message = Message.Create(control.Handle, 256, (nint)(int)key, IntPtr.Zero);
			if (!control.PreProcessMessage(ref message))
				SendMessage(control.Handle, 256u, (nint)(int)key, IntPtr.Zero);
			SendMessage(control.Handle, 257u, (nint)(int)key, IntPtr.Zero);
		}

		/// <summary>
		/// Draws the control at its own size and treats a pixel as ink only when all three channels
		/// are at least 150. It therefore measures light text on a dark background.
		/// </summary>
		private static int MeasureInkHeight(Control control)
		{
			using Bitmap bitmap = new Bitmap(control.Width, control.Height);
			control.DrawToBitmap(bitmap, control.ClientRectangle);
			int top = bitmap.Height;
			int bottom = -1;
			for (int y = 0; y < bitmap.Height; y++)
			{
				for (int x = 0; x < bitmap.Width; x++)
				{
					Color pixel = bitmap.GetPixel(x, y);
					if (pixel.R >= 150 && pixel.G >= 150 && pixel.B >= 150)
					{
						top = Math.Min(top, y);
						bottom = Math.Max(bottom, y);
					}
				}
			}
			// Returns the span from the top to the bottom ink row, inclusive. Ink only in rows 10
			// and 34 gives 25. With no ink, top stays at Height and bottom at -1, and the result
			// clamps to 0.
			return Math.Max(0, bottom - top + 1);
		}

		private static void CheckOrderDetail(MainForm main, ref int failures)
		{
			// Puts main in section 1, tab 0 and the dark theme before locating controls. The theme
			// is not switched back afterwards.
			main.ShowSection(1);
			main.FollowSegment().SelectTab(0);
			main.ApplyTheme(true);
			main.SyncSectionLayout();
			Application.DoEvents();
			// Single throws unless exactly one blotter and one detail panel exist in the trades
			// view. RunSuite records that exception as a failure.
			OrderBlotter dialog = Descendants(main.RunPanel().GetTradesView()).OfType<OrderBlotter>().Single();
			OrderDetailPanel detailPanel = Descendants(main.RunPanel().GetTradesView()).OfType<OrderDetailPanel>().Single();
			try
			{
				List<TradeJournal.TradeRecord> list = LayoutVerifier2.BuildSampleOrders();
				// Gives the one sample record with this code a 32-part error message, so the
				// detail content is taller than the panel and can scroll. Single requires exactly
				// one sample record with that code.
				list.Single(record => record.Code == Resources.Messages.Fr()).ErrorMsg = string.Join(Resources.Messages.aJ(), Enumerable.Range(1, 32).Select(i => Resources.Messages.Bpp() + i + Resources.Messages.BpQ()));
				dialog.SetLines(list);
				// Switches the blotter filter before the scroll checks; the finally block resets
				// it to All.
				dialog.ClickFilter(OrderFilter.Rejected);
				// Starts from the top so the PageDown result is measured from 0.
				// AutoScrollPosition.Y is negative once scrolled down.
				detailPanel.AutoScrollPosition = Point.Empty;
				detailPanel.Focus();
				SendKey(detailPanel, Keys.PageDown);
				// Passes when the panel is a tab stop and PageDown moved the view down, making Y
				// below 0.
				Report(detailPanel.TabStop && detailPanel.AutoScrollPosition.Y < 0, Resources.Messages.aj(), Resources.Messages.aK() + detailPanel.TabStop + Resources.Messages.ak() + detailPanel.AutoScrollPosition.Y, ref failures);
				SendKey(detailPanel, Keys.End);
				// End must reach the bottom: the scrolled distance must be at least content height
				// minus visible height, with 2 pixels of slack. With a min-size height of 900 and
				// a client height of 300, -Y must be at least 598.
				Report(-detailPanel.AutoScrollPosition.Y >= detailPanel.AutoScrollMinSize.Height - detailPanel.ClientSize.Height - 2, Resources.Messages.aL(), Resources.Messages.al() + detailPanel.AutoScrollPosition.Y + Resources.Messages.aM() + detailPanel.AutoScrollMinSize.Height, ref failures);
				// Asks for the largest possible offset, which the scrollable panel limits to its
				// scroll range, so the capture shows the bottom of the content.
				detailPanel.AutoScrollPosition = new Point(0, int.MaxValue);
				using (Bitmap bitmap = new Bitmap(detailPanel.Width, detailPanel.Height))
				{
					detailPanel.DrawToBitmap(bitmap, detailPanel.ClientRectangle);
					// Counts rows whose leftmost pixel exactly matches the Border2 colour. The
					// check passes when at most 2 rows differ, so the left border must run almost
					// the full height while scrolled to the end.
					int borderRows = 0;
					for (int y = 0; y < bitmap.Height; y++)
					{
						if (bitmap.GetPixel(0, y).ToArgb() == Theme.Border2().ToArgb())
						{
							borderRows++;
						}
					}
					Report(borderRows >= bitmap.Height - 2, Resources.Messages.am(), Resources.Messages.aN() + borderRows + Resources.Messages.an() + bitmap.Height, ref failures);
				}
				MetricPanel metric = Descendants(main.RunPanel().GetTradesView()).OfType<MetricPanel>().Single();
				// Keeps the current value so it can be restored after the height checks.
				string originalValue = metric.GetValue();
				metric.SetValue(Resources.Messages.aO(), Theme.Text2());
				Label label = Descendants(metric).OfType<Label>().Single(l => l.Text == Resources.Messages.aO());
				int measured = MeasureInkHeight(label);
				// Expects 25 px of ink at 96 DPI, scaled. At 144 DPI, 25*144/96 = 37.5, which
				// Math.Round takes to the even 38. A tolerance of 2 px applies.
				int expected = (int)Math.Round(25.0 * Compat.DeviceDpi(label) / 96.0);
				Report(Math.Abs(measured - expected) <= 2, Resources.Messages.ao(), Resources.Messages.aP() + Compat.DeviceDpi(label) + Resources.Messages.ap() + measured + Resources.Messages.aQ() + expected, ref failures);
				// Setting the same value a second time must not change the rendered height. The
				// label is measured again, both for the check and for the detail text.
				metric.SetValue(Resources.Messages.aO(), Theme.Text2());
				Report(MeasureInkHeight(label) == measured, Resources.Messages.aq(), Resources.Messages.aR() + MeasureInkHeight(label), ref failures);
				metric.SetValue(originalValue, Theme.Text2());
			}
			finally
			{
				// Runs even when a check throws. It resets the filter and replaces the sample
				// orders with today's records.
				dialog.SetFilter(OrderFilter.All);
				dialog.SetLines(TradeJournal.GetTodayRecords());
			}
		}

		private static void CheckDeployTargets(MainForm main, ref int failures)
		{
			// The SetupPanel gets a provider that returns this same list. Later checks read
			// Selected straight from these two objects.
			DeployPlanner planner = new DeployPlanner();
			List<InstallTarget> targets = new List<InstallTarget>
			{
				new InstallTarget { Id = Resources.Messages.ar(), Kind = TargetKind.MT5, DisplayName = Resources.Messages.aS(), Root = BridgeEnvironment.GetTempWorkDir(), TargetDir = BridgeEnvironment.GetTempWorkDir(), Available = true },
				new InstallTarget { Id = Resources.Messages.@as(), Kind = TargetKind.MT5, DisplayName = Resources.Messages.aT(), Root = BridgeEnvironment.GetTempWorkDir(), TargetDir = BridgeEnvironment.GetTempWorkDir(), Available = true }
			};

			// The host form sits at a fixed startup location with a DPI-scaled client size.
			// AutoScaleMode None keeps the sizes as given. The using block disposes the form.
			Form parent = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(1050), Theme.ScaleForDpi(700)),
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (parent)
			{
				using SetupPanel control = new SetupPanel(planner, () => targets);
				parent.Controls.Add(control);
				Theme.ApplyThemeRecursive(parent);
				parent.Show(main);
				Application.DoEvents();

				// First throws if no visible button with this text exists.
				// QuietDialogsForDiagnostics is turned on only around the click, and the finally
				// block restores the previous value even if the click throws.
				Button button = Descendants(control).OfType<Button>().First(b => b.Visible && b.Text.Contains(Resources.Messages.Bpq()));
				bool quietDialogsForDiagnostics = Theme.QuietDialogsForDiagnostics;
				Theme.QuietDialogsForDiagnostics = true;
				try
				{
					button.PerformClick();
					Application.DoEvents();
				}
				finally { Theme.QuietDialogsForDiagnostics = quietDialogsForDiagnostics; }

				// This second button is optional and is clicked only when a visible one is found.
				Button button2 = Descendants(control).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text.StartsWith(Resources.Messages.KF(), StringComparison.Ordinal));
				if (button2 != null)
				{
					button2.PerformClick();
					Application.DoEvents();
				}
				TableLayoutPanel[] tables = Descendants(control).OfType<TableLayoutPanel>().Where(t => t.Name == Resources.Messages.BpR() || t.Name == Resources.Messages.Bpr()).ToArray();
				CheckBox[] checkBoxes = tables.SelectMany(t => t.Controls.OfType<CheckBox>()).ToArray();
				// Expects exactly two visible tables with these names, holding exactly two check
				// boxes between them, each visible and selectable.
				bool layoutOk = tables.Length == 2 && tables.All(t => t.Visible) && checkBoxes.Length == 2 && checkBoxes.All(c => c.Visible && c.CanSelect);
				Report(layoutOk, Resources.Messages.at(), Resources.Messages.aU() + tables.Length + Resources.Messages.au() + tables.Count(t => t.Visible), ref failures);
				if (checkBoxes.Length == 2 && checkBoxes.All(c => c.Visible))
				{
					// 245 is BM_CLICK, which clicks the first check box as a user would.
					// Afterwards the first target must be unselected and the second selected.
					SendMessage(checkBoxes[0].Handle, 245u, IntPtr.Zero, IntPtr.Zero);
					Report(!targets[0].Selected && targets[1].Selected, Resources.Messages.aV(), Resources.Messages.av() + targets[0].Selected + Resources.Messages.aW() + targets[1].Selected, ref failures);
					// Rebuilds the target list and repeats the same assertion, so the selection
					// must survive a refresh.
					control.RefreshTargets(false);
					Application.DoEvents();
					Report(!targets[0].Selected && targets[1].Selected, Resources.Messages.aw(), Resources.Messages.av() + targets[0].Selected + Resources.Messages.aW() + targets[1].Selected, ref failures);
				}
				// Every visible label with this name prefix must be at least as wide as its text
				// measured in its own font. The check fails when no such label exists.
				Label[] array = Descendants(control).OfType<Label>().Where(l => l.Visible && l.Name.StartsWith(Resources.Messages.BpS())).ToArray();
				Report(array.Length != 0 && array.All(l => l.Width >= Theme.MeasureTextWidth(l.Text, l.Font)), Resources.Messages.aX(), Resources.Messages.ax() + array.Length, ref failures);
				parent.Close();
			}
		}

		private static void CheckKeyboardFocusCue(MainForm main, ref int failures)
		{
			// Works on the start button in section 2 of the symbols page. Single throws unless
			// exactly one button matches.
			main.ShowSection(2);
			main.SyncSectionLayout();
			Application.DoEvents();
			Button startButton = Descendants(main.SymbolsPage()).OfType<Button>().Single(b => b.Text.Contains(Resources.Messages.Bps()));
			main.Activate();
			Application.DoEvents();
			// Passes a Tab key-down through PreProcessMessage, as the message loop would, before
			// focusing the button.
			Message tabMessage = Message.Create(startButton.Handle, 256, (nint)9, IntPtr.Zero);
			startButton.PreProcessMessage(ref tabMessage);
			startButton.Focus();
			Application.DoEvents();
			// The button stays focused through all three assertions. Only the keyboard-last flag
			// changes, from true to false and back to true, and the outline must follow that flag
			// each time.
			Theme.FocusTracker.SetKeyboardLast(true);
			Report(Theme.HasFocusOutline(startButton), Resources.Messages.aY(), Resources.Messages.ay() + startButton.Focused, ref failures);
			Theme.FocusTracker.SetKeyboardLast(false);
			Application.DoEvents();
			bool flag = Theme.HasFocusOutline(startButton);
			Report(!flag, Resources.Messages.aZ(), Resources.Messages.az() + startButton.Focused + Resources.Messages.BA() + flag, ref failures);
			Theme.FocusTracker.SetKeyboardLast(true);
			Application.DoEvents();
			bool flag2 = Theme.HasFocusOutline(startButton);
			Report(flag2, Resources.Messages.Ba(), Resources.Messages.BB() + flag2, ref failures);
		}

		/// <summary>
		/// Reads real screen pixels with CopyFromScreen instead of DrawToBitmap, so anything
		/// painted around the button by its parents is included.
		/// </summary>
		private static void CheckFocusRingCapture(MainForm main, ref int failures)
		{
			main.ShowSection(2);
			main.SyncSectionLayout();
			Application.DoEvents();
			Button startButton = Descendants(main.SymbolsPage()).OfType<Button>().Single(b => b.Text.Contains(Resources.Messages.Bps()));
			PostTabKey(main);
			startButton.Focus();
			Application.DoEvents();
			using (Bitmap bitmap = new Bitmap(main.ClientSize.Width, main.ClientSize.Height))
			{
				main.Activate();
				main.Update();
				Application.DoEvents();
				Point origin = main.PointToScreen(Point.Empty);
				Screen screen = Screen.FromControl(main);
				// Pixel capture needs main's whole client area on a single non-primary screen.
				// With fewer than two screens it prints a skip line and returns with no failure.
				// With two or more screens it counts a failure.
				if (screen.Primary || !screen.Bounds.Contains(new Rectangle(origin, bitmap.Size)))
				{
					if (Screen.AllScreens.Length < 2)
					{
						Console.WriteLine(Resources.Messages.Bb());
						return;
					}
					Report(false, Resources.Messages.BC(), Resources.Messages.Bc(), ref failures);
					return;
				}
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.CopyFromScreen(origin, Point.Empty, bitmap.Size);
				}
				// Converts the button's rectangle to main's client coordinates, then scans a band
				// 6 scaled px wide around it for exact Accent2 pixels, counting them per side. A
				// corner pixel counts for two sides, for example above-left adds to both top and
				// left.
				Rectangle rectangle = main.RectangleToClient(startButton.RectangleToScreen(startButton.ClientRectangle));
				int[] array = new int[4];
				Rectangle rectangle2 = Rectangle.Inflate(rectangle, Theme.ScaleForDpi(6), Theme.ScaleForDpi(6));
				for (int y = Math.Max(0, rectangle2.Top); y < Math.Min(bitmap.Height, rectangle2.Bottom); y++)
				{
					for (int x = Math.Max(0, rectangle2.Left); x < Math.Min(bitmap.Width, rectangle2.Right); x++)
					{
						if (rectangle.Contains(x, y))
						{
							continue;
						}
						if (bitmap.GetPixel(x, y).ToArgb() == Theme.Accent2().ToArgb())
						{
							if (y < rectangle.Top)
							{
								array[0]++;
							}
							if (y >= rectangle.Bottom)
							{
								array[1]++;
							}
							if (x < rectangle.Left)
							{
								array[2]++;
							}
							if (x >= rectangle.Right)
							{
								array[3]++;
							}
						}
					}
				}
				// Passes when the button is focused and each side holds at least a full line of
				// accent. For a 100x30 button, top and bottom each need 100 pixels and left and
				// right each need 30.
				Report(startButton.Focused && array[0] >= rectangle.Width && array[1] >= rectangle.Width && array[2] >= rectangle.Height && array[3] >= rectangle.Height, Resources.Messages.BD(), Resources.Messages.Bd() + string.Join(Resources.Messages.BE(), array), ref failures);
				string environmentVariable = Environment.GetEnvironmentVariable(Resources.Messages.Be());
				// When this variable names a directory, the screen capture is saved there under a
				// file name that includes the DPI.
				if (!string.IsNullOrEmpty(environmentVariable))
				{
					bitmap.Save(Path.Combine(environmentVariable, Resources.Messages.BF() + Compat.DeviceDpi(main) + Resources.Messages.Bf()));
				}
			}
			// Second part: focuses the first visible text box and captures the screen again.
			TextBox textBox = Descendants(main.SymbolsPage()).OfType<TextBox>().First(t => t.Visible);
			textBox.Focus();
			Application.DoEvents();
			main.Update();
			using (Bitmap bitmap2 = new Bitmap(main.ClientSize.Width, main.ClientSize.Height))
			{
				using (Graphics graphics2 = Graphics.FromImage(bitmap2))
				{
					graphics2.CopyFromScreen(main.PointToScreen(Point.Empty), Point.Empty, bitmap2.Size);
				}
				Rectangle rectangle3 = main.RectangleToClient(textBox.RectangleToScreen(textBox.ClientRectangle));
				int accentPixels = 0;
				// Samples the 10 scaled pixels left of the box along its vertical middle.
				for (int x = rectangle3.Left - Theme.ScaleForDpi(10); x < rectangle3.Left; x++)
				{
					if (bitmap2.GetPixel(x, rectangle3.Top + rectangle3.Height / 2).ToArgb() == Theme.Accent2().ToArgb())
					{
						accentPixels++;
					}
				}
				// Expects exactly 2 accent pixels at 96 DPI, scaled. At 144 DPI that is 3, and at
				// 120 DPI 2.5 rounds to the even 2.
				Report(accentPixels == (int)Math.Round(2.0 * Compat.DeviceDpi(textBox) / 96.0), Resources.Messages.BG(), Resources.Messages.Bg() + accentPixels, ref failures);
			}
		}

		private static void CheckCardNesting(MainForm main, ref int failures)
		{
			main.ShowSection(2);
			Application.DoEvents();
			EntryGrid startMessage = Descendants(main.SymbolsPage()).OfType<EntryGrid>().Single();
			// Single throws unless exactly one control in the symbols page has this name.
			Control withoutButtons = Descendants(main.SymbolsPage()).Single(c => c.Name == Resources.Messages.BLK());
			Button startButton = Descendants(main.SymbolsPage()).OfType<Button>().First(b => b.Text.Contains(Resources.Messages.Bps()));
			Control card = startMessage.Parent;
			// Climbs from the grid's parent to find its card. It stops at the first ancestor with
			// the Surface2 back colour, at one with this name, or at the ancestor directly under
			// the symbols page or at the top. The loop condition is tested before the colour
			// check, so a Surface2 parent of the grid is itself the card.
			while (card.Parent != null && card.Parent != main.SymbolsPage() && card.Name != Resources.Messages.BH())
			{
				if (card.BackColor == Theme.Surface2())
				{
					break;
				}
				card = card.Parent;
			}

			// Starts from the control's parent, so the card counts only as a strict ancestor;
			// passing the card itself returns false.
			bool IsInCard(Control control)
			{
				for (Control parent = control.Parent; parent != null; parent = parent.Parent)
				{
					if (parent == card)
					{
						return true;
					}
				}
				return false;
			}

			// Passes when neither the start button nor the named control sits inside the card.
			Report(!IsInCard(startButton) && !IsInCard(withoutButtons), Resources.Messages.Bh(), Resources.Messages.BI() + IsInCard(startButton) + Resources.Messages.Bi() + IsInCard(withoutButtons), ref failures);
		}

		private static void CheckLogView(MainForm main, ref int failures)
		{
			main.ShowSection(4);
			Application.DoEvents();
			// In screen coordinates, the top of the stop button must be at or below the bottom
			// edge of the first visible log view, so the two do not overlap.
			Control pane = main.GetSectionHost(4);
			LogView messagePane = Descendants(pane).OfType<LogView>().First(v => v.Visible);
			Button stopButton = Descendants(pane).OfType<Button>().First(b => b.Visible && b.Text == Resources.Messages.ry());
			Report(stopButton.PointToScreen(Point.Empty).Y >= messagePane.PointToScreen(new Point(0, messagePane.Height)).Y, Resources.Messages.BJ(), Resources.Messages.Bj() + stopButton.PointToScreen(Point.Empty).Y + Resources.Messages.BK() + messagePane.PointToScreen(new Point(0, messagePane.Height)).Y, ref failures);
			Form messageParent = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(400), Theme.ScaleForDpi(450)),
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (messageParent)
			{
				using LogView message = new LogView();
				// A 150-character run with no spaces between fragments makes a line that cannot
				// fit the 400-px-wide host on one row.
				string text = Resources.Messages.Bk() + new string('X', 150) + Resources.Messages.BL();
				message.Text = text;
				messageParent.Controls.Add(message);
				messageParent.Show(main);
				Application.DoEvents();
				using (Bitmap bitmap = new Bitmap(message.Width, message.Height))
				{
					message.DrawToBitmap(bitmap, message.ClientRectangle);
					int lineCount = 0;
					bool previousHadInk = false;
					// Skips 2 px at the top and bottom and 12 px at the sides. Each switch from a
					// row without light pixels to a row with them starts a new text band. Ink in
					// rows 5–15 and 20–30 counts as 2.
					for (int y = 2; y < bitmap.Height - 2; y++)
					{
						bool hasInk = false;
						for (int x = 12; x < bitmap.Width - 12; x++)
						{
							Color pixel = bitmap.GetPixel(x, y);
							if (pixel.R > 110 && pixel.G > 110 && pixel.B > 110)
							{
								hasInk = true;
								break;
							}
						}
						if (hasInk && !previousHadInk)
						{
							lineCount++;
						}
						previousHadInk = hasInk;
					}
					// Needs at least three bands, and Text must still equal the input, so the
					// split into rows happens only on screen.
					Report(lineCount >= 3 && message.Text == text, Resources.Messages.Bl(), Resources.Messages.BM() + lineCount + Resources.Messages.Bm() + (message.Text == text).ToString(), ref failures);
				}
				messageParent.Close();
			}
		}

		private static void CheckEntryTextHeight(MainForm main, ref int failures)
		{
			Form parent = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(800), Theme.ScaleForDpi(260)),
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (parent)
			{
				using EntryGrid control = new EntryGrid();
				parent.Controls.Add(control);
				// A single rule gives the grid exactly one row to measure.
				control.SetEntries(new VolumeRule[1]
				{
					new VolumeRule
					{
						Atas = Resources.Messages.BN(),
						Infix = Resources.Messages.Bn(),
						Ratio = 0.1m,
						Enabled = true
					}
				});
				Theme.ApplyThemeRecursive(parent);
				parent.Show(main);
				Application.DoEvents();
				// Single requires exactly one table directly inside the grid and exactly one text
				// box in its column 1.
				TableLayoutPanel table = control.Controls.OfType<TableLayoutPanel>().Single();
				TextBox textBox = table.Controls.OfType<TextBox>().Single(t => table.GetColumn(t) == 1);
				// Moves focus to the first check box before the text box is drawn.
				table.Controls.OfType<CheckBox>().First().Focus();
				int measured = MeasureInkHeight(textBox);
				// Expects 11 px of ink at 96 DPI, scaled, within 1 px. At 120 DPI, 13.75 rounds to
				// 14.
				int expected = (int)Math.Round(11.0 * Compat.DeviceDpi(textBox) / 96.0);
				Report(Math.Abs(measured - expected) <= 1, Resources.Messages.BO(), Resources.Messages.aR() + measured + Resources.Messages.aQ() + expected + Resources.Messages.Bo() + Compat.DeviceDpi(textBox), ref failures);
				parent.Close();
			}
		}

		private static void CheckFocusOutlines(MainForm main, ref int failures)
		{
			Form parent = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(400), Theme.ScaleForDpi(200)),
				FormBorderStyle = FormBorderStyle.None,
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (parent)
			{
				// Counts button clicks. The final report requires 0, so neither Tab navigation nor
				// focus may activate the button.
				int actions = 0;
				Button button = Theme.CreateButton(Resources.Messages.BP(), 130, (sender, args) => actions++);
				ComboPanel combo = Theme.CreateDropdown(new string[2]
				{
					Resources.Messages.Bp(),
					Resources.Messages.BQ()
				}, Resources.Messages.Bp(), 130);
				TextBox textBox = Theme.CreateTextBox(Resources.Messages.Bq(), 130);
				Control[] array = new Control[3]
				{
					button,
					combo,
					textBox
				};
				for (int i = 0; i < array.Length; i++)
				{
					// Stacks the three controls 55 scaled px apart, with TabIndex 0, 1 and 2
					// setting the Tab order.
					array[i].Location = new Point(Theme.ScaleForDpi(24), Theme.ScaleForDpi(24 + 55 * i));
					array[i].TabIndex = i;
					parent.Controls.Add(array[i]);
				}
				parent.Show(main);
				bool wasDark = Theme.IsDarkMode();
				// Runs the whole ring check once in the dark theme and once in the light theme.
				// wasDark lets the previous theme be restored after the keyboard checks.
				foreach (bool dark in new bool[2] { true, false })
				{
					main.ApplyTheme(dark);
					Theme.ApplyThemeRecursive(parent);
					PostTabKey(parent);
					button.Focus();
					// 295 is WM_CHANGEUISTATE. The wParam 65538 has UIS_CLEAR in the low word and
					// UISF_HIDEFOCUS in the high word, which clears the hide-focus state so focus
					// cues are drawn.
					SendMessage(parent.Handle, 295u, (nint)65538, IntPtr.Zero);
					foreach (Control c in array)
					{
						Application.DoEvents();
						using (Bitmap bitmap = new Bitmap(parent.ClientSize.Width, parent.ClientSize.Height))
						{
							parent.DrawToBitmap(bitmap, parent.ClientRectangle);
							int ringPixels = 0;
							// Counts exact Accent2 pixels in a band 6 scaled px wide outside the
							// control's bounds. The control must be focused, with at least 80
							// scaled accent pixels.
							Rectangle rectangle = c.Bounds;
							rectangle.Inflate(Theme.ScaleForDpi(6), Theme.ScaleForDpi(6));
							for (int y = Math.Max(0, rectangle.Top); y < Math.Min(bitmap.Height, rectangle.Bottom); y++)
							{
								for (int x = Math.Max(0, rectangle.Left); x < Math.Min(bitmap.Width, rectangle.Right); x++)
								{
									if (c.Bounds.Contains(x, y))
									{
										continue;
									}
									if (bitmap.GetPixel(x, y).ToArgb() == Theme.Accent2().ToArgb())
									{
										ringPixels++;
									}
								}
							}
							Report(c.Focused && ringPixels >= Theme.ScaleForDpi(80), Resources.Messages.BR() + c.GetType().Name, Resources.Messages.Br() + dark + Resources.Messages.BS() + c.Focused + Resources.Messages.Bs() + ringPixels, ref failures);
						}
						PostTabKey(parent);
						// SelectNextControl starts from c, so focus lands on the control after c
						// whether or not the posted Tab already moved it there. Wrap returns to
						// the button after the text box.
						parent.SelectNextControl(c, forward: true, tabStopOnly: true, nested: true, wrap: true);
					}
				}
				// Tab navigation in both themes must leave the click count, the text box text and
				// the dropdown selection unchanged.
				Report(actions == 0 && textBox.Text == Resources.Messages.Bq() && combo.SelectedIndex == 0, Resources.Messages.BT(), Resources.Messages.Bt() + actions, ref failures);
				combo.Focus();
				// Down must move to index 1. Two Ups must then end at 0, so the second Up at the
				// first item keeps the index at 0.
				SendKey(combo, Keys.Down);
				bool movedDown = combo.SelectedIndex == 1;
				SendKey(combo, Keys.Up);
				SendKey(combo, Keys.Up);
				bool arrowsOk = movedDown && combo.SelectedIndex == 0;
				Report(arrowsOk, Resources.Messages.BU(), Resources.Messages.Bu() + movedDown + Resources.Messages.BV() + combo.SelectedIndex, ref failures);
				// Resets to the first item so the F4 pick starts from a known index.
				combo.SelectedIndex = 0;
				// F4 opens the dropdown. The focused window is expected to be its ListBox, found
				// through GetFocus and Control.FromHandle. Down then Return must pick index 1 and
				// close the list. If the focused window is not a ListBox, list is null and the
				// check fails.
				SendKey(combo, Keys.F4);
				Application.DoEvents();
				ListBox list = Control.FromHandle(GetFocus()) as ListBox;
				if (list != null)
				{
					SendKey(list, Keys.Down);
					SendKey(list, Keys.Return);
					Application.DoEvents();
				}
				bool picked = list != null && !combo.IsDroppedDown() && combo.SelectedIndex == 1;
				Report(picked, Resources.Messages.Bv(), Resources.Messages.BW() + (list != null) + Resources.Messages.Bw() + combo.IsDroppedDown() + Resources.Messages.BX() + combo.SelectedIndex, ref failures);
				// Closes a list that is still open so the host form can close cleanly.
				if (combo.IsDroppedDown() && list != null)
				{
					SendKey(list, Keys.Escape);
				}
				main.ApplyTheme(wasDark);
				parent.Close();
			}
		}

		private static void CheckChannelRowShape(MainForm main, ref int failures)
		{
			// The callback given to InspectRowsAndClose fills in these locals. If it never runs,
			// they keep their initial values, so the check fails and the console line shows the
			// no-rows text.
			int checkedRows = 0;
			bool shape = false;
			bool distinct = false;
			bool reachable = false;
			string detail = Resources.Messages.Bx();
			List<AccountSnapshot> fixtureRows = new List<AccountSnapshot>
			{
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.BY(),
					DisplayName = Resources.Messages.By(),
					RouteSelected = true,
					DisplayEnabled = true,
					AccountNumber = 86002178L,
					AccountTypeText = Resources.Messages.BZ(),
					DealableRiskText = Resources.Messages.Bz(),
					ChannelId = Resources.Messages.bA(),
					PostedCapital = true,
					VerifiedAtUtc = DateTime.UtcNow,
					IsFunding = true,
					EquityCal = 10000.0,
					TotalEquityCal = 10028.5,
					FloatingPlCal = 9724.5
				},
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.ba(),
					DisplayName = Resources.Messages.bB(),
					RouteSelected = false,
					DisplayEnabled = false,
					AccountNumber = 72003826L,
					AccountTypeText = Resources.Messages.BZ(),
					DealableRiskText = Resources.Messages.bb(),
					ChannelId = Resources.Messages.bA()
				},
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.bC(),
					DisplayName = Resources.Messages.bc(),
					RouteSelected = true,
					DisplayEnabled = false,
					PostedCapital = true,
					VerifiedAtUtc = DateTime.UtcNow,
					IsFunding = false
				}
			};
			main.RunPanel().InspectRowsAndClose(fixtureRows, (Action<Form>)(form =>
			{
				Size originalSize = form.ClientSize;
				form.ClientSize = new Size(Theme.ScaleForDpi(720), Theme.ScaleForDpi(560));
				Application.DoEvents();
				// Rows, row buttons, state labels and line labels are all found by name prefix,
				// and each kind must appear once per row.
				Control[] rows = Descendants(form).Where(c => c.Name != null && c.Name.StartsWith(Resources.Messages.atd(), StringComparison.Ordinal)).ToArray();
				Button[] rowButtons = Descendants(form).OfType<Button>().Where(b => b.Name != null && b.Name.StartsWith(Resources.Messages.atE(), StringComparison.Ordinal)).ToArray();
				Label[] states = Descendants(form).OfType<Label>().Where(l => l.Name != null && l.Name.StartsWith(Resources.Messages.atF(), StringComparison.Ordinal)).ToArray();
				Label[] lines = Descendants(form).OfType<Label>().Where(l => l.Name != null && l.Name.StartsWith(Resources.Messages.ate(), StringComparison.Ordinal)).ToArray();
				checkedRows = rows.Length;
				if (rows.Length != fixtureRows.Count)
				{
					detail = Resources.Messages.Bpu() + fixtureRows.Count + Resources.Messages.BpV() + rows.Length + Resources.Messages.Cg();
				}
				// Every row button must be visible, left-aligned and no narrower than the first
				// row minus 160 scaled px. At 96 DPI, a 700-px row needs buttons at least 540 px
				// wide.
				shape = rows.Length != 0 && rowButtons.Length == rows.Length && states.Length == rows.Length && lines.Length == rows.Length && rowButtons.All(b => b.Visible && b.Width >= rows[0].Width - Theme.ScaleForDpi(160) && b.TextAlign == ContentAlignment.MiddleLeft);
				// Pairs state labels and line labels by index in Descendants order. Each state
				// text must differ from its line text once a fragment is removed from the line.
				distinct = rowButtons.Length != 0 && Enumerable.Range(0, states.Length).All(i => !string.Equals(states[i].Text, lines[i].Text.Replace(Resources.Messages.Bpx(), Resources.Messages.c()), StringComparison.Ordinal));
				Button lastButton = rowButtons.LastOrDefault();
				if (lastButton != null)
				{
					// After focusing the last button and scrolling it into view, its bottom edge
					// must lie within the client height plus 4 scaled px.
					lastButton.Focus();
					Application.DoEvents();
					form.ScrollControlIntoView(lastButton);
					Application.DoEvents();
					Point bottom = form.PointToClient(lastButton.PointToScreen(new Point(0, lastButton.Height)));
					reachable = bottom.Y <= form.ClientSize.Height + Theme.ScaleForDpi(4);
				}
				detail = Resources.Messages.aU() + rows.Length + Resources.Messages.Bpv() + rowButtons.Length + Resources.Messages.BpW() + states.Length + Resources.Messages.SH() + lines.Length + Resources.Messages.Bpw() + distinct + Resources.Messages.BpX() + reachable + Resources.Messages.FP() + (rowButtons.Length != 0 ? rowButtons[0].Width + Resources.Messages.an() + rows[0].Width : Resources.Messages.Hh());
				// Restores the form's original size once the measurements are taken.
				form.ClientSize = originalSize;
			}));
			Report(shape & distinct & reachable, Resources.Messages.bD(), detail, ref failures);
			// Prints the number of rows found, or a fallback text when there are none.
			Console.WriteLine(Resources.Messages.bd() + ((checkedRows > 0) ? (Resources.Messages.ax() + checkedRows) : Resources.Messages.bE()));
		}

		private static void CheckChannelRowWording(MainForm main, ref int failures)
		{
			List<AccountSnapshot> obj = new List<AccountSnapshot>
			{
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.be(),
					DisplayName = Resources.Messages.By(),
					RouteSelected = true,
					DisplayEnabled = true,
					AccountNumber = 86002178L,
					AccountTypeText = Resources.Messages.BZ(),
					DealableRiskText = Resources.Messages.Bz(),
					ChannelId = Resources.Messages.bA(),
					PostedCapital = true,
					VerifiedAtUtc = DateTime.UtcNow,
					IsFunding = true,
					EquityCal = 10000.0,
					TotalEquityCal = 10025.0,
					FloatingPlCal = 9700.0
				},
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.bF(),
					DisplayName = Resources.Messages.bc(),
					RouteSelected = true,
					DisplayEnabled = false,
					PostedCapital = true,
					VerifiedAtUtc = DateTime.UtcNow,
					IsFunding = false
				},
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.bf(),
					DisplayName = Resources.Messages.bG(),
					EvaluationState = Resources.Messages.bg(),
					RouteSelected = true,
					DisplayEnabled = true,
					AccountSelectable = true,
					AccountActionable = true
				},
				new AccountSnapshot
				{
					StickySignature = Resources.Messages.bH(),
					DisplayName = Resources.Messages.bG(),
					EvaluationState = Resources.Messages.bh(),
					RouteSelected = false,
					DisplayEnabled = true,
					AccountSelectable = true,
					AccountActionable = true
				}
			};
			int channelRows = 0;
			int fakeAccountWording = 0;
			int unnamedChannel = 0;
			int clickableChannel = 0;
			int clickableAccount = 0;
			StringBuilder detail = new StringBuilder();
			// The buttons of channel rows are counted separately from account rows by the part of
			// the name after the shared row prefix.
			main.RunPanel().InspectRowsAndClose(obj, (Action<Form>)(form =>
			{
				form.ClientSize = new Size(Theme.ScaleForDpi(720), Theme.ScaleForDpi(560));
				Application.DoEvents();
				foreach (Button rowButton in Descendants(form).OfType<Button>())
				{
					string name = rowButton.Name ?? Resources.Messages.c();
					if (!name.StartsWith(Resources.Messages.atE(), StringComparison.Ordinal))
					{
						continue;
					}
					string suffix = name.Substring(Resources.Messages.atE().Length);
					if (suffix.StartsWith(Resources.Messages.hz(), StringComparison.Ordinal))
					{
						channelRows++;
						// Channel row text must not contain this fragment and must contain the
						// other one checked below.
						if (rowButton.Text.Contains(Resources.Messages.aTY()))
						{
							fakeAccountWording++;
							detail.Append(Resources.Messages.fU()).Append(suffix).Append(Resources.Messages.BpY()).Append(Uri.EscapeDataString(rowButton.Text)).Append(Resources.Messages.NS());
						}
						if (!rowButton.Text.Contains(Resources.Messages.vX()))
						{
							unnamedChannel++;
						}
						// Reads a non-public instance field of Control whose name comes from
						// resources. A non-null value counts the row as clickable. If the field
						// does not exist, no row counts as clickable.
						FieldInfo clickField = typeof(Control).GetField(Resources.Messages.Bpy(), BindingFlags.Instance | BindingFlags.NonPublic);
						if (clickField != null && clickField.GetValue(rowButton) != null)
						{
							clickableChannel++;
						}
					}
					else if (rowButton.Enabled && rowButton.Text.Length > 0)
					{
						clickableAccount++;
					}
				}
				detail.Append(Resources.Messages.BpZ()).Append(channelRows).Append(Resources.Messages.bL()).Append(clickableAccount);
				form.ClientSize = new Size(Theme.ScaleForDpi(720), Theme.ScaleForDpi(560));
			}));
			// Passes only with exactly 2 channel rows, none with the forbidden wording, none
			// missing the name fragment, none clickable, and exactly 2 clickable account rows.
			// This check bypasses Report, so it updates the counter and prints its own line.
			bool flag = channelRows == 2 && fakeAccountWording == 0 && unnamedChannel == 0 && clickableChannel == 0 && clickableAccount == 2;
			if (!flag)
			{
				failures++;
			}
			Console.WriteLine((flag ? Resources.Messages.bi() : Resources.Messages.bI()) + Resources.Messages.bJ() + channelRows + Resources.Messages.bj() + fakeAccountWording + Resources.Messages.bK() + unnamedChannel + Resources.Messages.bk() + clickableChannel + Resources.Messages.bL() + clickableAccount + Resources.Messages.bl());
		}

		private static void CheckRowTextRendering(MainForm main, ref int failures)
		{
			Form parent = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(600), Theme.ScaleForDpi(200)),
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (parent)
			{
				// Builds a bare row whose only distinctive text is this sample, so the ink found
				// in the row comes from that text.
				using (Button button = ChannelListPanel.CreateRow(new AccountSnapshot { DisplayName = Resources.Messages.c() }, Resources.Messages.bM(), Resources.Messages.c(), Resources.Messages.c(), Resources.Messages.c()))
				{
					button.Bounds = new Rectangle(0, 0, Theme.ScaleForDpi(600), Theme.ScaleForDpi(160));
					parent.Controls.Add(button);
					parent.Show(main);
					Application.DoEvents();
					using Bitmap bitmap = new Bitmap(button.Width, button.Height);
					using Bitmap bitmap2 = new Bitmap(Theme.ScaleForDpi(200), Theme.ScaleForDpi(80));
					using (Graphics graphics = Graphics.FromImage(bitmap2))
					{
						button.DrawToBitmap(bitmap, button.ClientRectangle);
						graphics.Clear(Theme.Surface2());
						// Draws the same sample with TextRenderer as a reference, in 9 pt at the
						// button's DPI, TextMuted2 on Surface2, on one line with no padding.
						TextRenderer.DrawText(graphics, Resources.Messages.bM(), Theme.GetFontAtDpi(9f, Compat.DeviceDpi(button), FontStyle.Regular), new Rectangle(Point.Empty, bitmap2.Size), Theme.TextMuted2(), TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
					}
					// Searches the row from 50 to 230 scaled px across, leaving out the bottom 2
					// rows. Only the ink size is compared with the reference, not its position.
					Rectangle rectangle = FindInkBounds(bitmap, new Rectangle(Theme.ScaleForDpi(50), 0, Theme.ScaleForDpi(180), button.Height - 2));
					Rectangle rectangle2 = FindInkBounds(bitmap2, new Rectangle(Point.Empty, bitmap2.Size));
					Report(rectangle.Size == rectangle2.Size && rectangle.Height > 0, Resources.Messages.bm(), Resources.Messages.bN() + rectangle.Size + Resources.Messages.aQ() + rectangle2.Size + Resources.Messages.Bo() + Compat.DeviceDpi(button), ref failures);
				}
				parent.Close();
			}
		}

		/// <summary>
		/// Returns the smallest rectangle holding every pixel in the area whose three channels are
		/// all at least 100. The right and bottom edges are clipped to the bitmap.
		/// </summary>
		private static Rectangle FindInkBounds(Bitmap bitmap, Rectangle area)
		{
			// Left and top start at the far edges and right and bottom at -1, so the first ink
			// pixel replaces all four.
			int left = area.Right;
			int top = area.Bottom;
			int right = -1;
			int bottom = -1;
			for (int y = area.Top; y < Math.Min(bitmap.Height, area.Bottom); y++)
			{
				for (int x = area.Left; x < Math.Min(bitmap.Width, area.Right); x++)
				{
					Color pixel = bitmap.GetPixel(x, y);
					if (pixel.R >= 100 && pixel.G >= 100 && pixel.B >= 100)
					{
						left = Math.Min(left, x);
						top = Math.Min(top, y);
						right = Math.Max(right, x);
						bottom = Math.Max(bottom, y);
					}
				}
			}
			if (right >= left)
			{
				// Ink at (60,10) and (75,22) gives FromLTRB(60,10,76,23), a size of 16x13. With no
				// ink, right stays at -1, below left, and Empty is returned.
				return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
			}
			return Rectangle.Empty;
		}

		private static void CheckLogPaging(MainForm main, ref int failures)
		{
			Form form = new Form
			{
				StartPosition = FormStartPosition.Manual,
				Location = LayoutChecks.GetStartupLocation(40, 40),
				ClientSize = new Size(Theme.ScaleForDpi(500), Theme.ScaleForDpi(360)),
				AutoScaleMode = AutoScaleMode.None,
				ShowInTaskbar = false,
			};
			using (form)
			{
				LogView pane = new LogView();

				// Draws the pane into a throwaway bitmap, which runs its paint code. Later reads,
				// such as LastPaintedLinesForDiagnostics, then reflect a fresh paint.
				void Paint()
				{
					using Bitmap paintBitmap = new Bitmap(pane.Width, pane.Height);
					pane.DrawToBitmap(paintBitmap, pane.ClientRectangle);
				}

				int TopLine()
				{
					// Reads a non-public field by a name from resources. The cast throws if that
					// field is not an int.
					return (int)GetFieldValue(pane, Resources.Messages.bz());
				}

				string FirstLineText()
				{
					// Takes element 0 of a list field and joins the string array stored in another
					// of its fields, giving the text of the first stored line.
					return string.Concat((string[])GetFieldValue(((IList)GetFieldValue(pane, Resources.Messages.CA()))[0], Resources.Messages.Ca()));
				}

				try
				{
					form.Controls.Add(pane);
					form.Show(main);
					pane.Focus();
					string value = string.Join(Resources.Messages.bn(), Enumerable.Range(0, 2000).Select(i => Resources.Messages.BpT() + i.ToString(Resources.Messages.Bpt()) + Resources.Messages.BpU() + new string('X', i % 70)));
					pane.Text = value;
					SendKey(pane, Keys.Home);
					Paint();
					Report(pane.Text == value && pane.GetVisibleText().Contains(Resources.Messages.bO()), Resources.Messages.bo(), Resources.Messages.aU() + pane.RowCount(), ref failures);
					int firstTop = TopLine();
					// PageDown must raise the top line index, and PageUp must bring it back to
					// exactly the starting value.
					SendKey(pane, Keys.PageDown);
					Paint();
					int pagedTop = TopLine();
					SendKey(pane, Keys.PageUp);
					Paint();
					Report(pagedTop > firstTop && TopLine() == firstTop, Resources.Messages.bP(), Resources.Messages.bp() + firstTop + Resources.Messages.bQ() + pagedTop + Resources.Messages.bq() + TopLine(), ref failures);
					SendKey(pane, Keys.End);
					Paint();
					// After End, a fragment must be visible, and the last paint must have drawn no
					// more lines than fit and fewer than 20, never all 2000.
					Report(pane.GetVisibleText().Contains(Resources.Messages.bR()) && LogView.LastPaintedLinesForDiagnostics <= pane.GetVisibleRows() && LogView.LastPaintedLinesForDiagnostics < 20, Resources.Messages.br(), Resources.Messages.bS() + LogView.LastPaintedLinesForDiagnostics, ref failures);
					// Widens the host form and repaints. The fragment seen at the end must still
					// be visible.
					form.ClientSize = new Size(Theme.ScaleForDpi(700), Theme.ScaleForDpi(360));
					Paint();
					Report(pane.GetVisibleText().Contains(Resources.Messages.bR()), Resources.Messages.bs(), Resources.Messages.bT() + pane.Width, ref failures);
					// Forty repeats form a single line that must be stored whole as the first
					// line, with Text unchanged.
					string text = string.Concat(Enumerable.Repeat(Resources.Messages.bt(), 40));
					pane.Text = text;
					Paint();
					Report(FirstLineText() == text && pane.Text == text, Resources.Messages.bU(), Resources.Messages.bu() + text.Length, ref failures);
					pane.Text = Resources.Messages.bV();
					Paint();
					Report(FirstLineText().Contains(Resources.Messages.bv()) && FirstLineText().Contains(Resources.Messages.bW()), Resources.Messages.bw(), Resources.Messages.bX() + FirstLineText().Contains(Resources.Messages.bv()), ref failures);
					pane.Text = Resources.Messages.bx();
					Paint();
					using (Bitmap bitmap = new Bitmap(pane.Width, pane.Height))
					{
						pane.DrawToBitmap(bitmap, pane.ClientRectangle);
						// Searches for ink while skipping 156 scaled px on the left and 24 on the
						// right. Any ink passes.
						Rectangle rectangle = FindInkBounds(bitmap, new Rectangle(Theme.ScaleForDpi(156), 0, pane.Width - Theme.ScaleForDpi(180), pane.Height));
						Report(rectangle.Height > 0, Resources.Messages.bY(), Resources.Messages.by() + rectangle.Size, ref failures);
					}
					// Reset must clear the text and rows, and the next paint must draw zero lines.
					pane.Reset();
					Paint();
					Report(pane.TextLength() == 0 && pane.RowCount() == 0 && LogView.LastPaintedLinesForDiagnostics == 0, Resources.Messages.bZ(), Resources.Messages.bS() + LogView.LastPaintedLinesForDiagnostics, ref failures);
					form.Close();
				}
				finally
				{
					// Runs even when a check throws, so the pane is disposed before the host form
					// in the enclosing using is disposed.
					if (pane != null)
					{
						pane.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Looks the field up on the runtime type, public or non-public. Private fields declared
		/// only on a base class are not found this way. A missing field makes GetField return null,
		/// and the GetValue call then throws NullReferenceException.
		/// </summary>
		internal static object GetFieldValue(object target, string fieldName)
		{
			return target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
		}
	}
}
