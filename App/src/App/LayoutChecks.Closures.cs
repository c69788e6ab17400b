/*
 * Holds the state objects and callbacks that LayoutChecks hands to events, timers and control
 * searches during startup and its UI self-checks. EventHandlerCache keeps one shared instance
 * whose methods are reused as delegates. Call sites fill its static fields lazily with ??, so each
 * delegate is created once. Each other class carries the fields one callback needs. Probes and
 * scanners walk control trees and record what they find, and clicker classes press a dialog button
 * from a timer until a watchdog gives up. The two benchmark classes run one measured step per
 * timer tick, restart the timer after each step, and restore the theme preference before exiting
 * the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;

namespace App;

internal static partial class LayoutChecks
{
	/// <summary>
	/// Shared singleton whose instance methods serve as event handlers, predicates and factories.
	/// The static fields cache delegates bound to Instance, filled on first use by call sites such
	/// as the ActionCache assignment in StartupHandler.OnStartup.
	/// </summary>
	[Serializable]
	private sealed class EventHandlerCache
	{
		public static ThreadExceptionEventHandler ThreadExceptionCache;

		public static UnhandledExceptionEventHandler UnhandledExceptionCache;

		public static EventHandler<UnobservedTaskExceptionEventArgs> UnobservedTaskCache;

		public static EventHandler EventCache;

		public static Action ActionCache;

		public static MethodInvoker InvokerCache;

		public static Action<long, long> LongPairActionCache;

		public static Predicate<LayoutAuditor.PageReport> ItemPredicateA;

		public static Predicate<LayoutAuditor.PageReport> ItemPredicateB;

		public static Predicate<LayoutAuditor.PageReport> ItemPredicateC;

		public static Predicate<LayoutAuditor.PageReport> ItemPredicateD;

		public static Func<StartupChoice> ClosePromptFactory;

		public static Func<StartupDialog, Button> ButtonSelectorA;

		public static Func<StartupDialog, Button> ButtonSelectorB;

		public static Func<StartupDialog, Button> ButtonSelectorC;

		public static Converter<int, string> IntToStringConverter;

		public static Func<CheckBox, bool> CheckBoxPredicate;

		public static Func<LogView, bool> VisiblePredicate;

		public static Func<string, Form> FormFactoryA;

		public static Func<string, Form> FormFactoryB;

		public static Func<string, Form> FormFactoryC;

		public static Func<Control, bool> ControlPredicateA;

		public static Func<Label, bool> LabelPredicate;

		public static Func<Control, bool> ControlPredicateB;

		public static Func<Control, string> ControlNameSelector;

		public static Converter<int, string> IntToStringConverterB;

		public static Comparison<string> ComparisonCache;

		/// <summary>
		/// The one instance all cached delegates are bound to; the class has no instance fields.
		/// </summary>
		public static readonly EventHandlerCache Instance = new EventHandlerCache();

		internal void OnThreadException(object sender, ThreadExceptionEventArgs e) => LayoutChecks.ShowFatalError(e.Exception, Resources.Messages.BUb());

		internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) => LayoutChecks.ShowFatalError(e.ExceptionObject as Exception, Resources.Messages.BUC());

		/// <summary>
		/// Exception chains that IsBenignChain accepts are only logged with their description;
		/// others go to the fatal error display.
		/// </summary>
		internal void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			if (LayoutChecks.IsBenignChain(e.Exception))
			{
				AppLogger.LogTagged(Resources.Messages.BUc() + LayoutChecks.DescribeException(e.Exception));
			}
			else
			{
				LayoutChecks.ShowFatalError(e.Exception, Resources.Messages.BUD());
			}
			// Marked observed on both branches, so the runtime does not escalate the exception
			// after this handler has dealt with it.
			e.SetObserved();
		}

		/// <summary>
		/// Hides the main window to the tray once it is shown; any failure is swallowed so startup
		/// continues.
		/// </summary>
		internal void OnMainShown(object sender, EventArgs e)
		{
			try
			{
				LayoutChecks._main.HideToTray();
			}
			catch
			{
			}
		}

		internal void ActivateMainWindow()
		{
			Licensing.ActivationForm.ShowActivation(LayoutChecks._main);
		}

		/// <summary>
		/// Shows the main window and then logs a warning; if showing throws, the warning is skipped
		/// along with the error.
		/// </summary>
		internal void ReloadMain()
		{
			try
			{
				LayoutChecks._main.ShowMainWindow();
				AppLogger.LogWarning(Resources.Messages.BUd());
			}
			catch
			{
			}
		}

		/// <summary>
		/// Writes byte progress to the console, with the two counts formatted by
		/// UpdateManager.FormatByteProgress.
		/// </summary>
		internal void LogPair(long done, long total) => Console.WriteLine(Resources.Messages.BUE() + UpdateManager.FormatByteProgress(done, total));

		/// <summary>
		/// These four predicates all return report.HasNoIssues(), so they differ only in which
		/// cached field they are stored under.
		/// </summary>
		internal bool IsReady(LayoutAuditor.PageReport report) => report.HasNoIssues();

		internal bool IsDone(LayoutAuditor.PageReport report) => report.HasNoIssues();

		internal bool IsValid(LayoutAuditor.PageReport report) => report.HasNoIssues();

		internal bool IsActive(LayoutAuditor.PageReport report) => report.HasNoIssues();

		/// <summary>
		/// Returns a remembered Tray choice only while AskCloseCountForDiagnostics is exactly 1;
		/// any other count, including 0, gives an unremembered Ask choice.
		/// </summary>
		internal StartupChoice CreateClosePrompt()
		{
			if (MainForm.AskCloseCountForDiagnostics == 1)
			{
				return new StartupChoice { Action = CloseAction.Tray, Remember = true };
			}
			return new StartupChoice { Action = CloseAction.Ask, Remember = false };
		}

		internal Button GetOkButton(StartupDialog dialog) => dialog.TrayButton();

		internal Button GetCancelButton(StartupDialog dialog) => dialog.ExitButton();

		internal Button GetHelpButton(StartupDialog dialog) => dialog.AskButton();

		internal string FormatInt(int value) => value.ToString();

		internal bool IsTargetCheckBox(CheckBox box) => box.Name == Resources.Messages.BQA();

		internal bool IsVisibleItem(LogView view) => view.Visible;

		/// <summary>
		/// The relaunch callback is built once and kept in FormFactoryCache.HostForm; it sets its
		/// message output to null and forwards the key to RelaunchSibling.
		/// </summary>
		internal Form CreateHelpForm(string name) => new ActivationForm(FormFactoryCache.HostForm ?? (FormFactoryCache.HostForm = (string key, out string message) => { message = null; return new RelaunchHandler(LayoutChecks.RelaunchSibling)(key); }));

		internal Form CreateTrialForm(string name) => new SettingsForm(null);

		internal Form CreateOptionsForm(string name) => new Licensing.ActivationForm(default(TripleRecord));

		internal bool IsNamedControl(Control control) => control.Name == Resources.Messages.BQa();

		internal bool IsVisibleNamedLabel(Label label) => label.Name == Resources.Messages.aSq() && label.Visible;

		internal bool IsControlVisible(Control control) => control.Visible;

		/// <summary>
		/// Produces the control's type name, a separator string and its Bounds text, for listing
		/// controls in diagnostics.
		/// </summary>
		internal string DescribeControl(Control control) => control.GetType().Name + Resources.Messages.cJ() + control.Bounds.ToString();

		internal string FormatNumber(int value) => value.ToString();

		/// <summary>
		/// Orders strings by the integer before the first '字' character, largest first, because
		/// right is compared to left. For "12字a" and "3字b", leftNumber is 12 and 3.CompareTo(12) is
		/// -1, so "12字a" sorts ahead. Each string must contain the character and start with a
		/// parseable integer, or Substring or int.Parse throws.
		/// </summary>
		internal int CompareLeadingNumbers(string left, string right)
		{
			int leftNumber = int.Parse(left.Substring(0, left.IndexOf('字')));
			return int.Parse(right.Substring(0, right.IndexOf('字'))).CompareTo(leftNumber);
		}
	}

	/// <summary>
	/// State for one wheel probe of the selected combo on a mapping page. savedCursor must be set
	/// before Probe so the cursor can be put back, and probeFailures accumulates across calls.
	/// </summary>
	private sealed class DialogProbeState
	{
		public MappingPanel page;

		public MainForm form;

		public int probeFailures;

		public Point savedCursor;

		internal void Probe()
		{
			// The owning form is found before the try so the finally block can close it whatever
			// happens.
			ComboPanel f = page.SelectedRole();
			Form f2 = (f == null) ? null : f.FindForm();
			try
			{
				// Counts a failure when there is no combo, it has no window handle, it sits in the
				// main form itself rather than a separate window, or it is hidden.
				if (f == null || !f.IsHandleCreated || ReferenceEquals(f2, form) || !f.Visible)
				{
					probeFailures++;
					Console.WriteLine(Resources.Messages.BUe());
				}
				else
				{
					int act = f.SelectedIndex;
					// The cursor goes to the combo's centre in screen coordinates so the wheel
					// message lands over the control.
					Point ptc = f.PointToScreen(new Point(f.Width / 2, f.Height / 2));
					Cursor.Position = ptc;
					f.Select();
					f.Focus();
					// Lets pending focus messages run before Focused is read.
					Application.DoEvents();
					bool focused = f.Focused;
					// Packs the screen point as WM_MOUSEWHEEL expects: X in the low 16 bits, Y in
					// the high 16. For (300, 200) this gives 300 | 13107200 = 13107500.
					nint lParam = ptc.X & 65535 | ptc.Y << 16;
					// The high word of wParam holds the wheel delta; 120 is one notch, and a
					// positive value means rotation away from the user.
					nint wParam = 120 << 16;
					LayoutChecks.SendMessage(f.Handle, WM_MOUSEWHEEL, wParam, lParam);
					// Lets the wheel message be processed before the selection is read again, so
					// act and next show whether one notch changed it.
					Application.DoEvents();
					int next = f.SelectedIndex;
					Cursor.Position = savedCursor;
					// Only a selector recognised by Theme.IsThemedSelector counts as a pass and
					// logs the before and after indices and focus; any other combo type is a
					// failure.
					if (Theme.IsThemedSelector(f))
					{
						Console.WriteLine(Resources.Messages.BUF() + act + Resources.Messages.um() + next + Resources.Messages.BUf() + focused + Resources.Messages.BUG());
					}
					else
					{
						probeFailures++;
						Console.WriteLine(Resources.Messages.BUg() + f.GetType().Name + Resources.Messages.BUH());
					}
				}
			}
			catch (Exception ex)
			{
				probeFailures++;
				Console.WriteLine(Resources.Messages.BUh() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
			}
			finally
			{
				// Closes only a separate window that held the combo, never the main form.
				if (f2 != null && !ReferenceEquals(f2, form))
				{
					f2.Close();
				}
			}
		}
	}

	/// <summary>
	/// Predicates whose expectation depends on the pass. On pass 0 a text box must be hidden. On
	/// any later pass it must be visible and at least the DPI-scaled minimum width, 160 for the
	/// narrow check and 240 for the wide one.
	/// </summary>
	private sealed class PassState
	{
		public int pass;

		internal bool FitsNarrowLayout(TextBox box)
		{
			if (pass != 0)
			{
				return box.Visible && box.Width >= Theme.ScaleForDpi(160);
			}
			else
			{
				return !box.Visible;
			}
		}

		internal bool FitsWideLayout(TextBox box)
		{
			if (pass != 0)
			{
				return box.Visible && box.Width >= Theme.ScaleForDpi(240);
			}
			else
			{
				return !box.Visible;
			}
		}
	}

	/// <summary>
	/// Picks text boxes by their column in the given table, using column indices 5 and 6.
	/// </summary>
	private sealed class TableColumnFilter
	{
		public TableLayoutPanel table;

		internal bool IsInColumnFiveOrSix(TextBox box) => table.GetColumn(box) == 5 || table.GetColumn(box) == 6;

		internal bool IsInColumnFive(TextBox box) => table.GetColumn(box) == 5;

		internal bool IsInColumnSix(TextBox box) => table.GetColumn(box) == 6;
	}

	/// <summary>
	/// Walks a control tree to find three things: the detail control holding a marker text, a
	/// control with a given name, and whether a RichTextBox carried the marker.
	/// </summary>
	private sealed class DetailProbe
	{
		public bool richCarriesHelp;

		public Control detail;

		public Control head;

		/// <summary>
		/// Depth-first and recursive. A later match overwrites an earlier one, so the last matching
		/// control in traversal order wins. Null text is replaced by a fallback string before
		/// searching.
		/// </summary>
		internal void Scan(Control control)
		{
			if (control == null)
			{
				return;
			}
			if ((control.Text ?? Resources.Messages.c()).IndexOf(Resources.Messages.aga(), StringComparison.Ordinal) >= 0)
			{
				if (control is not RichTextBox)
				{
					detail = control;
				}
				else
				{
					richCarriesHelp = true;
				}
			}
			// A control already taken as detail is not also taken as head.
			if (!ReferenceEquals(control, detail) && control.Name == Resources.Messages.BLK())
			{
				head = control;
			}
			foreach (Control child in control.Controls)
			{
				Scan(child);
			}
		}

		/// <summary>
		/// Needs a prior Scan that set detail, since detail.Parent is read. Compares the help box
		/// that Theme.FindHelpBox finds for the button with that parent.
		/// </summary>
		internal bool IsInDetailParent(Button button) => ReferenceEquals(Theme.FindHelpBox(button), detail.Parent);
	}

	/// <summary>
	/// Keeps the first non-null text passed to Capture. A null argument leaves the field empty, so
	/// a later call can still fill it.
	/// </summary>
	private sealed class FirstCapture
	{
		public string first;

		internal void Capture(string text)
		{
			if (first == null)
			{
				first = text;
			}
		}
	}

	/// <summary>
	/// Fields are set before ShowMessage runs; the box is modal, owned by form, and uses the error
	/// (Hand) icon with a single OK button.
	/// </summary>
	private sealed class MessageBoxShower
	{
		public MainForm form;

		public string text;

		internal void ShowMessage()
		{
			MessageBox.Show(form, text, Resources.Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}

	/// <summary>
	/// Records three layout landmarks from a form. The first is the parent of a section title label
	/// with a given text. The second is a label holding either of two marker texts. The third is a
	/// named FlowLayoutPanel containing a button with a given caption.
	/// </summary>
	private sealed class LayoutScanner
	{
		public Control titleHost;

		public Control modeLine;

		public Control buttonsRow;

		internal void ScanForm(Form form) => ScanControl(form);

		internal void ScanControl(Control control)
		{
			// A hidden control stops the walk, so nothing inside a hidden container is examined.
			if (control == null || !control.Visible)
			{
				return;
			}
			if (control is Label label && Theme.IsSectionTitle(label) && (label.Text ?? Resources.Messages.c()).Trim() == Resources.Messages.aqd())
			{
				titleHost = label.Parent;
			}
			if (control is Label label2)
			{
				string value = label2.Text ?? Resources.Messages.c();
				if (value.IndexOf(Resources.Messages.BUI(), StringComparison.Ordinal) >= 0 || value.IndexOf(Resources.Messages.BEZ(), StringComparison.Ordinal) >= 0)
				{
					modeLine = label2;
				}
			}
			// The button must be a direct child of the panel; nested buttons don't count.
			if (control is FlowLayoutPanel flowLayoutPanel && flowLayoutPanel.Name == Resources.Messages.anp())
			{
				foreach (object obj2 in flowLayoutPanel.Controls)
				{
					if (obj2 is Button button && (button.Text ?? Resources.Messages.c()) == Resources.Messages.TM())
					{
						buttonsRow = flowLayoutPanel;
					}
				}
			}
			// Children are scanned after the control itself, so later matches in the tree replace
			// earlier ones.
			foreach (Control ctrl in control.Controls)
			{
				ScanControl(ctrl);
			}
		}
	}

	/// <summary>
	/// Runs the startup steps once the main form is ready, with args set beforehand. Each step has
	/// its own try so one failing step does not stop the later ones.
	/// </summary>
	private sealed class StartupHandler
	{
		public string[] args;

		internal void OnStartup(object sender, EventArgs e)
		{
			try
			{
				LayoutChecks._main.SetStatusTextIfAny(LayoutChecks._startupNotice);
			}
			catch
			{
			}
			try
			{
				InstallHelper.ShowInstallDialog(LayoutChecks._main, LayoutChecks._startupNotice, LayoutChecks.IsConsoleCommand(args));
			}
			catch
			{
			}
			try
			{
				// The warning text is shown only when no startup notice occupies the status line.
				if (LayoutAudit.BridgeConfig.HasStartupWarning() && string.IsNullOrEmpty(LayoutChecks._startupNotice))
				{
					LayoutChecks._main.SetStatusText(Resources.Messages.BUi());
				}
			}
			catch
			{
			}
			try
			{
				// BeginInvoke queues activation to run on the UI thread after this handler
				// returns, rather than inside it.
				LayoutChecks._main.BeginInvoke(EventHandlerCache.ActionCache ?? (EventHandlerCache.ActionCache = new Action(EventHandlerCache.Instance.ActivateMainWindow)));
			}
			catch
			{
			}
			// The size watch starts only when the matching command-line argument is present.
			if (LayoutChecks.HasArgument(args, Resources.Messages.yG()))
			{
				try
				{
					LayoutChecks._main.StartSizeWatch();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Runs the relay to completion; exceptions are swallowed so they don't escape to whatever runs
	/// RunRelay.
	/// </summary>
	private sealed class RelayHost
	{
		public AtasBridgeRelay.Relay relay;

		internal void RunRelay()
		{
			try
			{
				relay.Run();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// WaitOne without a timeout blocks until signalled and otherwise only returns true, so the
	/// loop ends only when it throws, for example after the handle is closed. Each signal notifies
	/// the main window once.
	/// </summary>
	private sealed class SignalLoop
	{
		public EventWaitHandle signal;

		internal void WaitLoop()
		{
			try
			{
				while (signal.WaitOne())
				{
					LayoutChecks.NotifyMainWindow();
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Drives a StartupDialog from two timers. The ticker clicks the button that the tuple's third
	/// item selects. The watchdog closes the dialog and reports the tuple's first item.
	/// </summary>
	private sealed class ButtonClicker
	{
		public Tuple<string, CloseAction, Func<StartupDialog, Button>> ButtonSelector;

		public StartupDialog dlgCase;

		public int ticks;

		public System.Windows.Forms.Timer ticker;

		public System.Windows.Forms.Timer watchdog;

		internal void OnTick(object sender, EventArgs e)
		{
			int ck = ticks;
			ticks = ck + 1;
			// Ticks 1 to 20 each try a click, and the 21st stops the ticker. Clicks that throw are
			// ignored and retried on the next tick.
			if (ticks > 20)
			{
				ticker.Stop();
				return;
			}
			try
			{
				ButtonSelector.Item3.Invoke(dlgCase).PerformClick();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Stops itself first so it fires once, then closes the dialog and writes to standard
		/// error.
		/// </summary>
		internal void OnWatchdogTimeout(object sender, EventArgs e)
		{
			watchdog.Stop();
			try
			{
				dlgCase.Close();
			}
			catch
			{
			}
			Console.Error.WriteLine(Resources.Messages.BUJ() + ButtonSelector.Item1 + Resources.Messages.BUj());
		}
	}

	/// <summary>
	/// Same timer scheme as ButtonClicker, but it always presses the tray button and writes a fixed
	/// message on timeout.
	/// </summary>
	private sealed class SimpleButtonClicker
	{
		public StartupDialog Prompt;

		public int ticksZ;

		public System.Windows.Forms.Timer tickerZ;

		public System.Windows.Forms.Timer watchdogZ;

		internal void OnTick(object sender, EventArgs e)
		{
			int ck = ticksZ;
			ticksZ = ck + 1;
			if (ticksZ > 20)
			{
				tickerZ.Stop();
				return;
			}
			try
			{
				Prompt.TrayButton().PerformClick();
			}
			catch
			{
			}
		}

		internal void OnWatchdogTimeout(object sender, EventArgs e)
		{
			watchdogZ.Stop();
			try
			{
				Prompt.Close();
			}
			catch
			{
			}
			Console.Error.WriteLine(Resources.Messages.BUK());
		}
	}

	/// <summary>
	/// Timer-driven benchmark that runs one measurement per tick. Each pass has perPass slots:
	/// slots below pages show one section each, slot pages runs a resize sweep, and slot pages + 1
	/// runs a second sweep. The remaining slots time a refresh, and totalSteps ends the run.
	/// </summary>
	private sealed class BenchState
	{
		public int pages;

		public List<long[]> pageMsByPass;

		public List<int> pageRelayoutByPass;

		public MainForm form;

		public int pageRelayoutWindow;

		public int measPageRelayout;

		public List<FreezeTracker> dragBig;

		public List<FreezeTracker> dragMin;

		public List<long> tickRuns;

		public List<int> tickRelayout;

		public bool prefAtStart;

		public bool prefFileExisted;

		public bool failed;

		public string failWhy;

		public System.Windows.Forms.Timer timer;

		public int step;

		public int totalSteps;

		public int perPass;

		internal void OnStep(object sender, EventArgs e)
		{
			try
			{
				// The timer is stopped while a step runs and restarted only after it, so DoEvents
				// inside a step cannot start the next step early.
				timer.Stop();
				if (step < totalSteps)
				{
					// For pages = 5 and perPass = 8, step 13 gives pass 1 and slot 5, the first
					// resize sweep of the second pass.
					int p = step / perPass;
					int slot = step % perPass;
					bool first = p == 0;
					if (slot < pages)
					{
						if (slot == 0)
						{
							// Per-pass entries are added at slot 0, which runs first in each pass,
							// so index p exists for the rest of the pass.
							pageMsByPass.Add(new long[pages]);
							pageRelayoutByPass.Add(0);
						}
						int before = Theme.CallsForDiagnostics;
						Stopwatch sw = Stopwatch.StartNew();
						form.ShowSection(slot);
						// dRelay counts only calls made by ShowSection itself, while totalCalls,
						// taken later, also includes those from the settle period.
						int dRelay = Theme.CallsForDiagnostics - before;
						Application.DoEvents();
						long tBuild = sw.ElapsedMilliseconds;
						// The sleep gives posted work time to queue, and the second DoEvents
						// measures how long it takes to drain; build plus settle is the visible
						// time.
						Thread.Sleep(120);
						Stopwatch sw2 = Stopwatch.StartNew();
						Application.DoEvents();
						long tSettle = sw2.ElapsedMilliseconds;
						long tVisible = tBuild + tSettle;
						int totalCalls = Theme.CallsForDiagnostics - before;
						pageRelayoutByPass[p] += dRelay;
						pageRelayoutWindow += totalCalls;
						pageMsByPass[p][slot] = tVisible;
						// Only the first pass adds to measPageRelayout and prints per-section
						// detail.
						if (first)
						{
							measPageRelayout += dRelay;
							Console.WriteLine(Resources.Messages.BUk() + (slot + 1) + Resources.Messages.BUL() + tVisible + Resources.Messages.BUl() + tBuild + Resources.Messages.BLV() + tSettle + Resources.Messages.aFt() + form.SwitchDetail());
						}
					}
					else if (slot == pages)
					{
						FreezeTracker resp = LayoutChecks.MeasureResizeSweep(form, 1150, 1400, 25, true);
						dragBig.Add(resp);
						Console.WriteLine(Resources.Messages.BUM() + (p + 1) + Resources.Messages.BUm() + LayoutChecks.FormatStats(resp.Frames.ToArray()) + Resources.Messages.BUN() + resp.UnfreezeMs + Resources.Messages.BUn() + resp.Relayouts + Resources.Messages.BUO() + resp.FreezeCount + Resources.Messages.Wj());
					}
					else if (slot == pages + 1)
					{
						// On the first pass only, the form is set to a fixed scaled size and
						// allowed to settle before the second sweep.
						if (first)
						{
							form.Size = LayoutChecks.ScaleSize(1150, 660, form);
							Application.DoEvents();
							Thread.Sleep(200);
							Application.DoEvents();
						}
						FreezeTracker resp2 = LayoutChecks.MeasureResizeSweep(form, 1150, 1400, 25, true);
						dragMin.Add(resp2);
						Console.WriteLine(Resources.Messages.BUo() + (p + 1) + Resources.Messages.BUm() + LayoutChecks.FormatStats(resp2.Frames.ToArray()) + Resources.Messages.BUN() + resp2.UnfreezeMs + Resources.Messages.BUn() + resp2.Relayouts + Resources.Messages.BUO() + resp2.FreezeCount + Resources.Messages.Wj());
					}
					else
					{
						// Times a forced refresh and counts the relayout calls it triggers.
						int aStart = Theme.CallsForDiagnostics;
						Stopwatch aSw = Stopwatch.StartNew();
						form.RefreshNow();
						Application.DoEvents();
						long ms = aSw.ElapsedMilliseconds;
						int calls = Theme.CallsForDiagnostics - aStart;
						tickRuns.Add(ms);
						tickRelayout.Add(calls);
						Console.WriteLine(Resources.Messages.BUP() + (p + 1) + Resources.Messages.BUm() + ms + Resources.Messages.BUn() + calls + Resources.Messages.Wj());
					}
					int num2 = step;
					step = num2 + 1;
					timer.Start();
				}
				else
				{
					// After the last step the theme is set back to its starting value. If no
					// preference file existed before, the one the run may have written is deleted,
					// and then the application exits.
					if (Theme.IsDarkMode() != prefAtStart)
					{
						form.ApplyTheme(prefAtStart);
						Application.DoEvents();
					}
					if (!prefFileExisted)
					{
						try
						{
							File.Delete(LayoutChecks.ThemePrefPath());
						}
						catch
						{
						}
					}
					form.ExitApplication();
				}
			}
			catch (Exception ex)
			{
				// A failure records its type and message, then exits the application; the timer is
				// not restarted.
				failed = true;
				failWhy = ex.GetType().Name + Resources.Messages.ad() + ex.Message;
				Console.WriteLine(Resources.Messages.BUp() + failWhy);
				try
				{
					form.ExitApplication();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Starts the step timer; the first step runs after one timer interval.
		/// </summary>
		internal void OnStart(object sender, EventArgs e)
		{
			try
			{
				timer.Start();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Timer-driven theme-switch benchmark. Rounds below pageRounds work on main-window sections,
	/// two rounds per section, and later rounds work on a settings dialog created on the first such
	/// round. perPage must hold a list for each section and pageFirst an entry for each.
	/// </summary>
	private sealed class DialogBenchmark
	{
		public SettingsForm Dialog;

		public MainForm form;

		public long[] settingsFirst;

		public List<long> viaDialog;

		public List<List<long>> perPage;

		public int settingsSwapMin;

		public bool prefAtStart;

		public bool prefFileExisted;

		public System.Windows.Forms.Timer timer;

		public int done;

		public int pageRounds;

		public long[] pageFirst;

		public long lastSettle1;

		public int totalRounds;

		internal void OnStep(object sender, EventArgs e)
		{
			try
			{
				timer.Stop();
				// done counts rounds started; round is this round's zero-based index.
				int tick = done++;
				int round = tick;
				bool dialogRound = round >= pageRounds;
				// For pageRounds = 6 and totalRounds = 10, rounds 0 to 5 use sections 0, 0, 1, 1,
				// 2, 2 and rounds 6 to 9 use the dialog.
				int pageIdx = dialogRound ? -1 : (round / 2);
				// On the first dialog round the dialog is opened and each of its pages is timed
				// twice. The first pass fills settingsFirst, the second fills settingsMin, and the
				// largest settingsMin value is printed.
				if (dialogRound && Dialog == null)
				{
					Dialog = new SettingsForm(form)
					{
						StartPosition = FormStartPosition.CenterParent
					};
					Dialog.Show(form);
					Dialog.SelectPage(0);
					Application.DoEvents();
					Thread.Sleep(400);
					int n = Dialog.PageCount();
					Dialog.ResetVisibleCount();
					settingsFirst = new long[n];
					long[] settingsMin = new long[n];
					for (int r = 0; r < 2; r++)
					{
						for (int p = 0; p < n; p++)
						{
							Dialog.SelectPage(p);
							long backMs = 0L;
							StringBuilder steps = new StringBuilder();
							// Four DoEvents calls are each timed and summed, with each sample kept
							// for the log line, then one more follows after a pause.
							for (int s = 0; s < 4; s++)
							{
								Stopwatch swy = Stopwatch.StartNew();
								Application.DoEvents();
								backMs += swy.ElapsedMilliseconds;
								if (s > 0)
								{
									steps.Append(Resources.Messages.vo());
								}
								steps.Append(swy.ElapsedMilliseconds);
							}
							long kick = 0L;
							Thread.Sleep(200);
							Stopwatch swz = Stopwatch.StartNew();
							Application.DoEvents();
							kick = swz.ElapsedMilliseconds;
							if (r == 0)
							{
								settingsFirst[p] = backMs + kick;
							}
							else
							{
								settingsMin[p] = backMs + kick;
							}
							Console.WriteLine(Resources.Messages.BUQ() + (p + 1) + Resources.Messages.BUq() + Dialog.GetPageNavTitle(p) + Resources.Messages.BUR() + ((r == 0) ? Resources.Messages.BUS() : Resources.Messages.BUr()) + Resources.Messages.BUs() + (backMs + kick) + Resources.Messages.BUT() + steps + Resources.Messages.bl());
							// Focuses the page's first text box, if any, before moving on; focus
							// failures are ignored.
							Control label = LayoutChecks.FindFirstTextBox(Dialog.GetPage(p));
							if (label != null)
							{
								try
								{
									label.Focus();
									Application.DoEvents();
								}
								catch
								{
								}
							}
						}
					}
					long dragMaxSettings = 0L;
					for (int i = 0; i < n; i++)
					{
						if (settingsMin[i] > dragMaxSettings)
						{
							dragMaxSettings = settingsMin[i];
						}
					}
					Console.WriteLine(Resources.Messages.BUt() + dragMaxSettings + Resources.Messages.BUU());
					Dialog.SelectPage(0);
					Application.DoEvents();
					Thread.Sleep(200);
					Application.DoEvents();
				}

				// Only the even round of each section shows it and times the first display, as
				// three DoEvents samples separated by sleeps; the odd round only switches theme.
				if (!dialogRound && (round % 2) == 0)
				{
					Stopwatch sw1 = Stopwatch.StartNew();
					form.ShowSection(pageIdx);
					Application.DoEvents();
					long sw1Sample = sw1.ElapsedMilliseconds;
					Thread.Sleep(250);
					Stopwatch sw2 = Stopwatch.StartNew();
					Application.DoEvents();
					long sw2Sample = sw2.ElapsedMilliseconds;
					Thread.Sleep(150);
					Stopwatch sw3 = Stopwatch.StartNew();
					Application.DoEvents();
					long sw3Sample = sw3.ElapsedMilliseconds;
					long first = sw1Sample + sw2Sample + sw3Sample;
					pageFirst[pageIdx] = first;
					lastSettle1 = sw1Sample;
					Console.WriteLine(Resources.Messages.BUk() + (pageIdx + 1) + Resources.Messages.BUu() + first + Resources.Messages.BUl() + sw1Sample + Resources.Messages.BLV() + sw2Sample + Resources.Messages.BLV() + sw3Sample + Resources.Messages.bl());
				}

				// Every round flips the theme once, through the dialog on dialog rounds and
				// through the main form otherwise. Only the apply call itself is timed. With two
				// rounds per section, the theme is back where it began after each section.
				Stopwatch sw = Stopwatch.StartNew();
				if (dialogRound)
				{
					Dialog.ApplyThemeSetting(!Theme.IsDarkMode());
				}
				else
				{
					form.ApplyTheme(!Theme.IsDarkMode());
				}
				sw.Stop();
				// The sleep between DoEvents calls lets work queued by the switch run before the
				// next round.
				Application.DoEvents();
				Thread.Sleep(30);
				Application.DoEvents();
				if (dialogRound)
				{
					viaDialog.Add(sw.ElapsedMilliseconds);
				}
				else
				{
					perPage[pageIdx].Add(sw.ElapsedMilliseconds);
				}
				// The log includes the round's sample count, the current theme name and two counts
				// from GetGuiResourceCount for flags 0 and 1.
				Console.WriteLine(string.Format(Resources.Messages.BUV(), dialogRound ? Resources.Messages.BUw() : (Resources.Messages.BUv() + (pageIdx + 1) + Resources.Messages.BUW()), dialogRound ? viaDialog.Count : perPage[pageIdx].Count, Theme.ThemeName(), sw.ElapsedMilliseconds, LayoutChecks.GetGuiResourceCount(0u), LayoutChecks.GetGuiResourceCount(1u)));
				// After the last round the dialog's visible count is saved and the dialog is
				// closed and disposed. The theme and preference file are then restored and the
				// application exits. Otherwise the timer restarts for the next round.
				if (done >= totalRounds)
				{
					// Read in its own try, so an error here does not skip the cleanup below.
					try
					{
						settingsSwapMin = Dialog.VisibleCount;
					}
					catch
					{
					}
					if (Dialog != null)
					{
						try
						{
							Dialog.Close();
							Dialog.Dispose();
							Dialog = null;
						}
						catch
						{
						}
					}
					if (Theme.IsDarkMode() != prefAtStart)
					{
						form.ApplyTheme(prefAtStart);
						Application.DoEvents();
					}
					if (!prefFileExisted)
					{
						try
						{
							File.Delete(LayoutChecks.ThemePrefPath());
						}
						catch
						{
						}
					}
					form.ExitApplication();
				}
				else
				{
					timer.Start();
				}
			}
			catch (Exception ex)
			{
				// Prints the error and exits the application; the timer is not restarted.
				Console.WriteLine(Resources.Messages.BUp() + ex.GetType().Name + Resources.Messages.ad() + ex.Message);
				try
				{
					form.ExitApplication();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Starts the round timer; the first round runs after one timer interval.
		/// </summary>
		internal void OnStart(object sender, EventArgs e)
		{
			try
			{
				timer.Start();
			}
			catch
			{
			}
		}
	}
}
