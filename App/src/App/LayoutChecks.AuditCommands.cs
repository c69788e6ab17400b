/*
 * Runs the command-line self-checks and persists small UI settings. The layout audit opens the
 * main form with HeadlessMode set and measures it at several scaled sizes. It can also re-measure
 * after toggling the theme and collect a strict text-fit probe, then audits the logs page. The
 * config check round-trips bridge settings through two preset serializers and validates the parsed
 * keys, and the file check tail-reads every log source. Each check prints to the console and
 * returns 0 on success or 1 on any failure. The theme preference and window layout live as text
 * files in one folder under the data root; FormatLayoutSpec writes the layout as a one-line spec
 * and TryParseLayoutSpec reads it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Licensing;
using Messages = Resources.Messages;

namespace App;

internal static partial class LayoutChecks
{
	/// <summary>
	/// strictText turns on LayoutAuditor.StrictTextFit and adds a FormProbe pass, and bothThemes
	/// repeats the audit on the two smallest sizes after a theme toggle. Reports are printed only
	/// after the finally block has closed the form. An exception outside the inner try blocks
	/// prints a stack trace and returns 1 with no reports printed.
	/// </summary>
	private static int RunChecks(bool bothThemes, bool strictText)
	{
		LayoutAuditor.StrictTextFit = strictText;
		Console.WriteLine(Messages.NJ() + ((bothThemes || strictText) ? (Messages.Zr() + (bothThemes ? Messages.ZS() : Messages.c()) + (strictText ? Messages.Zs() : Messages.c()) + Messages.If() + (bothThemes ? Messages.ZT() : Messages.c()) + ((bothThemes && strictText) ? Messages.IL() : Messages.c()) + (strictText ? Messages.Zt() : Messages.c()) + Messages.bl()) : Messages.ZR()));
		// dumpRows is true whenever GetArgumentValue returns any non-null value for that argument,
		// even an empty one.
		bool dumpRows = GetArgumentValue(Environment.GetCommandLineArgs(), Messages.ZU()) != null;
		// Captured before the form exists: true when the preference file is missing, unreadable or
		// holds anything but the one fixed value. The finally block reapplies this theme.
		bool darkPreferred = ThemePrefNeedsWrite();
		// If the preference file did not exist before the run, the finally block deletes it, so
		// the run leaves no new file behind.
		bool themePrefExisted = File.Exists(ThemePrefPath());
		MainForm page = null;
		List<LayoutAuditor.PageReport> mainReports = null;
		List<LayoutAuditor.PageReport> toggledReports = null;
		List<LayoutAuditor.PageReport> logsReports = null;
		List<LayoutAuditor.PageReport> probeReports = null;
		try
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			MainForm.HeadlessMode = true;
			page = new MainForm();
			page.StartPosition = FormStartPosition.Manual;
			page.Location = GetStartupLocation(20, 20);
			page.Show();
			// DoEvents, a pause, then DoEvents again let queued layout and paint messages run
			// before measuring; the same pattern follows each resize, navigation and theme change
			// below.
			Application.DoEvents();
			Thread.Sleep(400);
			Application.DoEvents();
			if (bothThemes)
			{
				page.PumpLayoutPasses();
				Application.DoEvents();
				Thread.Sleep(300);
				Application.DoEvents();
				Console.WriteLine(Messages.Zu());
			}
			// Five base sizes, each passed through ScaleSize with the form; compactSizes reuses
			// the first two for the toggled-theme pass, and the logs pass uses only the first.
			List<Size> sizes = new List<Size>
			{
				ScaleSize(1024, 620, page),
				ScaleSize(1150, 772, page),
				ScaleSize(1180, 860, page),
				ScaleSize(1400, 1000, page),
				ScaleSize(1600, 1200, page)
			};
			List<Size> compactSizes = new List<Size> { sizes[0], sizes[1] };
			mainReports = LayoutAuditor.AuditAcrossSizes(page, sizes);
			if (strictText)
			{
				// probeReports is created only here, so the later AddRange and the final strict
				// check depend on strictText having set it.
				probeReports = FormProbe.CollectResults(page);
			}
			Console.WriteLine();
			Console.WriteLine(Messages.ZV());
			// Section 0 is shown at a size smaller than any audited one and its host is scanned
			// with CountTextOverflow; the count is only printed and does not affect the result.
			page.NavigateToIndex(0, false);
			page.Size = ScaleSize(980, 640, page);
			Application.DoEvents();
			Thread.Sleep(300);
			Application.DoEvents();
			int overflowCount = CountTextOverflow(page.GetSectionHost(0), 0);
			Console.WriteLine(Messages.Zv() + overflowCount + Messages.qs());
			if (dumpRows)
			{
				Console.WriteLine();
				Console.WriteLine(Messages.ZW());
				for (int j = 0; j < page.SectionCount(); j++)
				{
					ScrollableControl sectionHost = page.GetSectionHost(j) as ScrollableControl;
					if (sectionHost == null)
					{
						continue;
					}
					page.NavigateToIndex(j, false);
					Application.DoEvents();
					// Only the first child of each section host is taken as the content panel;
					// sections with no scrollable host or no children are skipped.
					Control content = ((sectionHost.Controls.Count <= 0) ? null : sectionHost.Controls[0]);
					if (content == null)
					{
						continue;
					}
					// vertical starts at the content padding and gains each child's counted height
					// plus its vertical margin, so the printed total can be set beside
					// content.Height.
					Padding padding = content.Padding;
					int vertical = padding.Vertical;
					Console.WriteLine();
					Console.WriteLine(Messages.Jg() + (j + 1) + Messages.Zw() + page.GetSectionTitle(j) + Messages.ZX() + sectionHost.Width + Messages.Pr() + sectionHost.Height + Messages.fP() + sectionHost.ClientSize.Width + Messages.Pr() + sectionHost.ClientSize.Height + Messages.Zx() + content.Width + Messages.Pr() + content.Height + Messages.ZY() + content.ClientSize.Width + Messages.Pr() + content.ClientSize.Height);
					foreach (Control control2 in content.Controls)
					{
						// Text of 1 to 24 characters is shown between fixed wrappers; longer or
						// empty text falls back to the control's type name. The label is padded to
						// 28 columns.
						string text = ((!string.IsNullOrEmpty(control2.Text) && (control2.Text.Length <= 24)) ? (Messages.Io() + control2.Text + Messages.Io()) : control2.GetType().Name);
						bool mustFit = Theme.IsMustFit(control2);
						int row = -1;
						try
						{
							// The cast throws when the content is not a TableLayoutPanel; the
							// empty catch leaves row at -1 for that child.
							row = ((TableLayoutPanel)content).GetRow(control2);
						}
						catch
						{
						}
						Console.WriteLine(Messages.Zy() + row + Messages.CK() + text.PadRight(28) + Messages.GT() + control2.Height + Messages.Gs() + control2.Width + Messages.mY() + control2.Margin.Vertical + Messages.ZZ() + Theme.MeasureContentHeight(control2) + (mustFit ? Messages.Zz() : Messages.c()));
						// Must-fit controls count at their actual height, others at the larger of
						// actual and measured height. Example: a 20-pixel control measuring 34
						// with margins totalling 6 adds 40.
						vertical += (mustFit ? control2.Height : Math.Max(control2.Height, Theme.MeasureContentHeight(control2))) + control2.Margin.Vertical;
					}
					Console.WriteLine(Messages.zA() + vertical + Messages.za() + content.Height);
				}
			}
			if (bothThemes)
			{
				// A failure here is caught so the logs pass still runs; toggledReports left null
				// is reported afterwards and fails the run.
				try
				{
					page.ToggleTheme();
					Application.DoEvents();
					Thread.Sleep(400);
					Application.DoEvents();
					page.PumpLayoutPasses();
					Application.DoEvents();
					Thread.Sleep(300);
					Application.DoEvents();
					toggledReports = LayoutAuditor.AuditAcrossSizes(page, compactSizes);
					if (strictText)
					{
						probeReports.AddRange(FormProbe.CollectResults(page));
					}
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(Messages.zB() + ex.GetType().Name + Messages.ad() + ex.Message);
					toggledReports = null;
				}
			}
			try
			{
				// When LogsPage returns null, logsReports stays null and the run fails later, just
				// as when the audit throws.
				if (page.LogsPage() != null)
				{
					page.RefreshLogsPage(false);
					Application.DoEvents();
					Thread.Sleep(200);
					Application.DoEvents();
					logsReports = LayoutAuditor.AuditAcrossSizes(page, new List<Size> { sizes[0] });
				}
			}
			catch (Exception ex2)
			{
				Console.Error.WriteLine(Messages.zb() + ex2.GetType().Name + Messages.ad() + ex2.Message);
				logsReports = null;
			}
		}
		catch (Exception ex3)
		{
			Console.Error.WriteLine(Messages.zC() + ex3.GetType().Name + Messages.ad() + ex3.Message);
			Console.Error.WriteLine(ex3.StackTrace);
			try
			{
				page?.Dispose();
			}
			catch
			{
			}
			return 1;
		}
		finally
		{
			try
			{
				if (page != null)
				{
					// Restores the captured theme before closing; every cleanup step sits in a
					// catch, so a cleanup error never replaces the method's result.
					if (Theme.IsDarkMode() != darkPreferred)
					{
						page.ApplyTheme(darkPreferred);
					}
					if (!themePrefExisted)
					{
						try
						{
							File.Delete(ThemePrefPath());
						}
						catch
						{
						}
					}
					page.Close();
					page.Dispose();
				}
			}
			catch
			{
			}
		}
		Console.Write(LayoutAuditor.BuildReport(mainReports));
		// The main pass succeeds only if it produced reports and each one satisfies
		// EventHandlerCache.Instance.IsReady. Every later pass joins with && under its own
		// predicate, so any failing pass makes the method return 1.
		bool passed = mainReports != null && mainReports.TrueForAll(EventHandlerCache.Instance.IsReady);
		if (bothThemes)
		{
			if (toggledReports == null)
			{
				Console.Error.WriteLine(Messages.zc());
				passed = false;
			}
			else
			{
				Console.WriteLine();
				Console.WriteLine(Messages.zD());
				Console.Write(LayoutAuditor.BuildReport(toggledReports));
				passed = passed && toggledReports.TrueForAll(EventHandlerCache.Instance.IsDone);
			}
		}
		if (logsReports == null)
		{
			Console.Error.WriteLine(Messages.zd());
			passed = false;
		}
		else
		{
			Console.WriteLine();
			Console.WriteLine(Messages.zE());
			Console.Write(LayoutAuditor.BuildReport(logsReports));
			passed = passed && logsReports.TrueForAll(EventHandlerCache.Instance.IsValid);
		}
		if (strictText)
		{
			// In strict mode a missing or empty probe list is itself a failure, not a vacuous
			// pass.
			bool hasProbe = probeReports != null && probeReports.Count > 0;
			if (hasProbe)
			{
				// The probe report reuses BuildReport, with one fixed substring of its text
				// replaced by another.
				Console.Write(LayoutAuditor.BuildReport(probeReports).Replace(Messages.ze(), Messages.zF()));
			}
			else
			{
				Console.WriteLine(Messages.zf());
			}
			passed = passed && hasProbe && probeReports.TrueForAll(EventHandlerCache.Instance.IsActive);
		}
		return passed ? 0 : 1;
	}

	private static string ThemePrefPath()
	{
		// Shares its folder under BridgeEnvironment.GetDataRoot with LayoutFilePath; the two paths
		// differ only in file name.
		return Path.Combine(BridgeEnvironment.GetDataRoot(), Messages.IE(), Messages.Ny());
	}

	/// <summary>
	/// Any exception counts as needing a write, the same as a missing file. The comparison trims
	/// the file text and ignores case.
	/// </summary>
	internal static bool ThemePrefNeedsWrite()
	{
		try
		{
			if (!File.Exists(ThemePrefPath()))
			{
				return true;
			}
			return !string.Equals(File.ReadAllText(ThemePrefPath()).Trim(), Messages.Gq(), StringComparison.OrdinalIgnoreCase);
		}
		catch
		{
			return true;
		}
	}

	/// <summary>
	/// Does nothing while SuppressThemePrefWrite is set. Otherwise it creates the folder if needed
	/// and overwrites the file with one of two fixed strings, and it swallows write errors, so
	/// callers get no failure signal.
	/// </summary>
	internal static void WriteThemePref(bool dark)
	{
		if (SuppressThemePrefWrite)
		{
			return;
		}
		try
		{
			string directoryName = Path.GetDirectoryName(ThemePrefPath());
			if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			File.WriteAllText(ThemePrefPath(), dark ? Messages.Hd() : Messages.Gq());
		}
		catch
		{
		}
	}

	private static string LayoutFilePath()
	{
		return Path.Combine(BridgeEnvironment.GetDataRoot(), Messages.IE(), Messages.zG());
	}

	internal static string FormatLayoutSpec(Rectangle bounds, bool maximized)
	{
		// A fixed prefix is added only before non-negative X and Y; negative offsets already begin
		// with '-'.
		return (maximized ? Messages.zH() : Messages.zg()) + bounds.Width + Messages.dE() + bounds.Height + ((bounds.X >= 0) ? Messages.vo() : Messages.c()) + bounds.X + ((bounds.Y >= 0) ? Messages.vo() : Messages.c()) + bounds.Y;
	}

	/// <summary>
	/// Expects a mode word, a space, then width 'x' height followed by signed X and signed Y. The
	/// mode must match one of two fixed words, ignoring case, and the first one sets maximized.
	/// Example "&lt;mode&gt; 800x600+10-20": width 800, rest "600+10-20", height ends at index 3,
	/// offsets "+10-20" split at index 3 into X 10 and Y -20. On failure bounds stays Empty, but
	/// maximized may already be true.
	/// </summary>
	internal static bool TryParseLayoutSpec(string spec, out Rectangle bounds, out bool maximized)
	{
		bounds = Rectangle.Empty;
		maximized = false;
		if (string.IsNullOrEmpty(spec))
		{
			return false;
		}
		string trimmed = spec.Trim();
		int space = trimmed.IndexOf(' ');
		// A result of 0 or -1 means no mode word before a space.
		if (space <= 0)
		{
			return false;
		}
		string mode = trimmed.Substring(0, space);
		if (mode.Equals(Messages.zh(), StringComparison.OrdinalIgnoreCase))
		{
			maximized = true;
		}
		else if (!mode.Equals(Messages.zI(), StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		string dims = trimmed.Substring(space + 1).Trim();
		int xIndex = dims.IndexOf('x');
		if (xIndex <= 0)
		{
			return false;
		}
		CultureInfo invariantCulture = CultureInfo.InvariantCulture;
		if (!int.TryParse(dims.Substring(0, xIndex), NumberStyles.Integer, invariantCulture, out var width))
		{
			return false;
		}
		string rest = dims.Substring(xIndex + 1);
		// Searching from index 1 requires at least one character of height before the first sign.
		int heightEnd = IndexOfSign(rest, 1);
		if (heightEnd <= 0)
		{
			return false;
		}
		if (!int.TryParse(rest.Substring(0, heightEnd), NumberStyles.Integer, invariantCulture, out var height))
		{
			return false;
		}
		string offsets = rest.Substring(heightEnd);
		// Starting at 1 skips X's own leading sign, so the next sign begins Y; "-5+3" splits at
		// index 2 into X -5 and Y +3.
		int ySign = IndexOfSign(offsets, 1);
		if (ySign <= 0)
		{
			return false;
		}
		if (!int.TryParse(offsets.Substring(0, ySign), NumberStyles.Integer, invariantCulture, out var x))
		{
			return false;
		}
		if (!int.TryParse(offsets.Substring(ySign), NumberStyles.Integer, invariantCulture, out var y))
		{
			return false;
		}
		// Sizes are rejected only after all four numbers parse; offsets may be negative, width and
		// height may not.
		if (width <= 0 || height <= 0)
		{
			return false;
		}
		bounds = new Rectangle(x, y, width, height);
		return true;
	}

	/// <summary>
	/// Returns the index of the first '+' or '-' at or after start, or -1 if there is none.
	/// </summary>
	private static int IndexOfSign(string text, int start)
	{
		for (int i = start; i < text.Length; i++)
		{
			if (text[i] == '+' || text[i] == '-')
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// A missing file, a read exception or an unparsable spec all return false.
	/// </summary>
	internal static bool TryLoadLayout(out Rectangle bounds, out bool maximized)
	{
		bounds = Rectangle.Empty;
		maximized = false;
		try
		{
			if (!File.Exists(LayoutFilePath()))
			{
				return false;
			}
			return TryParseLayoutSpec(File.ReadAllText(LayoutFilePath()), out bounds, out maximized);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Creates the folder if needed and overwrites the spec; unlike WriteThemePref it has no
	/// suppression flag. Errors are swallowed.
	/// </summary>
	internal static void SaveLayout(Rectangle bounds, bool maximized)
	{
		try
		{
			string directoryName = Path.GetDirectoryName(LayoutFilePath());
			if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			File.WriteAllText(LayoutFilePath(), FormatLayoutSpec(bounds, maximized));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Prints the merged config and both of its serialized presets. It then serializes a fixed
	/// sample through both serializers, parses the bytes back and compares expected keys. Each
	/// mismatch, each input list with problems and each preset holding non-ASCII bytes adds 1 to
	/// failures.
	/// </summary>
	private static int RunConfigCheck()
	{
		Console.WriteLine(Messages.zi());
		Console.WriteLine(Messages.zJ());
		Console.WriteLine();
		int failures = 0;
		JsonObject config = LayoutAudit.BridgeConfig.LoadMergedSettings(false, out var configPath);
		BridgeConfig.BridgeSettings settings = BridgeConfig.ParseSettings(config);
		Console.WriteLine(Messages.zj() + configPath);
		Console.WriteLine(Messages.zK() + settings.DownstreamPort + Messages.zk() + settings.PeerHost + Messages.nU() + settings.Magic + Messages.nu() + settings.DryRun + Messages.nV() + settings.HttpEndpoint);
		Console.WriteLine();
		byte[] firstPreset = BridgeConfig.SerializeMt4Preset(config);
		byte[] secondPreset = BridgeConfig.SerializeMt5Preset(config);
		Console.WriteLine(Messages.zL());
		Console.WriteLine(Encoding.ASCII.GetString(firstPreset));
		Console.WriteLine(Messages.zl());
		Console.WriteLine(Encoding.ASCII.GetString(secondPreset));
		Console.WriteLine(Messages.zM());
		// Fixed sample input whose serialized keys the CheckSetting calls below compare against
		// fixed expected strings.
		JsonObject values = new JsonObject
		{
			{
				Messages.iW(),
				new JsonObject
				{
					{
						Messages.Ir(),
						Messages.zm()
					}
				}
			},
			{
				Messages.ix(),
				new JsonObject
				{
					{
						Messages.iy(),
						777777L
					}
				}
			},
			{
				Messages.iN(),
				new JsonObject
				{
					{
						Messages.iZ(),
						true
					}
				}
			},
			{
				Messages.g(),
				new JsonObject
				{
					{
						Messages.Je(),
						new JsonObject
						{
							{
								Messages.Ir(),
								Messages.JE()
							},
							{
								Messages.iX(),
								9876
							}
						}
					},
					{
						Messages.hZ(),
						new JsonObject
						{
							{
								Messages.Ir(),
								Messages.JE()
							},
							{
								Messages.iX(),
								9877
							}
						}
					}
				}
			}
		};
		// Each preset is serialized and then parsed back with ParseIniBytes, so every check covers
		// serialization and parsing together.
		Dictionary<string, string> firstValues = BridgeConfig.ParseIniBytes(BridgeConfig.SerializeMt4Preset(values));
		Dictionary<string, string> secondValues = BridgeConfig.ParseIniBytes(BridgeConfig.SerializeMt5Preset(values));
		failures += CheckSetting(firstValues, Messages.ka(), Messages.zN(), Messages.zn());
		failures += CheckSetting(firstValues, Messages.Oe(), Messages.zm(), Messages.zO());
		failures += CheckSetting(firstValues, Messages.Kx(), Messages.zo(), Messages.zP());
		failures += CheckSetting(firstValues, Messages.KY(), Messages.N(), Messages.zp());
		failures += CheckSetting(firstValues, Messages.OG(), Messages.iE(), Messages.zQ());
		failures += CheckSetting(firstValues, Messages.OK(), Messages.Ok(), Messages.zq());
		failures += CheckSetting(firstValues, Messages.Ol(), Messages.OM(), Messages.zR());
		failures += CheckSetting(firstValues, Messages.Oi(), Messages.OJ(), Messages.zr());
		failures += CheckSetting(firstValues, Messages.OC(), Messages.Oc(), Messages.zS());
		failures += CheckSetting(firstValues, Messages.Oh(), Messages.N(), Messages.zs());
		failures += CheckSetting(secondValues, Messages.ON(), Messages.aO(), Messages.zT());
		failures += CheckSetting(secondValues, Messages.Ky(), Messages.zt(), Messages.zU());
		failures += CheckSetting(secondValues, Messages.Kx(), Messages.zo(), Messages.zu());
		failures += CheckSetting(secondValues, Messages.KY(), Messages.N(), Messages.zV());
		failures += CheckSetting(secondValues, Messages.OG(), Messages.iE(), Messages.zv());
		failures += CheckSetting(secondValues, Messages.OR(), Messages.Or(), Messages.zW());
		failures += CheckSetting(secondValues, Messages.OV(), Messages.Oc(), Messages.zw());
		failures += CheckSetting(secondValues, Messages.Oi(), Messages.OJ(), Messages.zX());
		failures += CheckSetting(secondValues, Messages.Oh(), Messages.N(), Messages.zx());
		Console.WriteLine();
		Console.WriteLine(Messages.zY());
		// Input-list validation runs on the sample round trip; the non-ASCII scan below uses the
		// presets from the real config.
		failures += CheckEntries(firstValues, BridgeConfig.Mq5Inputs, Messages.zy());
		failures += CheckEntries(secondValues, BridgeConfig.Mq4Inputs, Messages.zZ());
		Console.WriteLine();
		failures += CountNonAscii(firstPreset, Messages.zz());
		failures += CountNonAscii(secondPreset, Messages.aAA());
		Console.WriteLine();
		Console.WriteLine((failures == 0) ? Messages.aAb() : (Messages.aAa() + failures + Messages.aAB()));
		return (failures == 0) ? 0 : 1;
	}

	private static int CheckSetting(Dictionary<string, string> values, string key, string expected, string label)
	{
		// A match needs the key present and ordinal equality, so a case or whitespace difference
		// fails; a missing key prints a placeholder instead of a value.
		bool matches = values.TryGetValue(key, out var value) && string.Equals(value, expected, StringComparison.Ordinal);
		Console.WriteLine((matches ? Messages.bi() : Messages.bI()) + key + Messages.fW() + (values.ContainsKey(key) ? values[key] : Messages.aAC()) + (matches ? Messages.c() : (Messages.aAc() + expected)) + Messages.Zg() + label);
		return matches ? 0 : 1;
	}

	/// <summary>
	/// Returns 1 when ValidateInputs reports any problem, however many. The per-input listing only
	/// reports found or missing and never changes the result.
	/// </summary>
	private static int CheckEntries(Dictionary<string, string> values, InputSpec[] inputs, string label)
	{
		Console.WriteLine(Messages.LX() + label + Messages.aAD() + inputs.Length + Messages.aAd());
		List<string> problems = BridgeConfig.ValidateInputs(values, inputs);
		foreach (string item in problems)
		{
			Console.WriteLine(Messages.aAE() + item);
		}
		foreach (InputSpec input in inputs)
		{
			bool found = values.TryGetValue(input.Name, out var value);
			Console.WriteLine(Messages.Qo() + (found ? Messages.aAe() : Messages.Pr()) + Messages.CK() + input.Name.PadRight(22) + Messages.aAF() + (found ? value : Messages.aAf()).PadRight(24) + Messages.aAG() + input.Default);
		}
		Console.WriteLine(Messages.aAg() + ((problems.Count == 0) ? Messages.aAh() : (Messages.aE() + problems.Count + Messages.aAH())));
		return (problems.Count == 0) ? 0 : 1;
	}

	/// <summary>
	/// Counts bytes above 127; a preset with 3 such bytes prints 3 but adds only 1 failure.
	/// </summary>
	private static int CountNonAscii(byte[] bytes, string label)
	{
		int count = 0;
		foreach (byte b in bytes)
		{
			if (b > 127)
			{
				count++;
			}
		}
		Console.WriteLine((count == 0 ? Messages.bi() : Messages.bI()) + label + Messages.aAI() + bytes.Length + Messages.aAi() + count + Messages.qs());
		return (count == 0) ? 0 : 1;
	}

	private static int CheckAllFiles()
	{
		Console.WriteLine(Messages.aAJ());
		Console.WriteLine();
		int failures = 0;
		int readCount = 0;
		try
		{
			// Every source is reported in turn; the existence and size probe swallows its own
			// errors and leaves exists false and size 0.
			List<ProbeResult> sources = TailReader.BuildSources();
			foreach (ProbeResult item in sources)
			{
				bool exists = false;
				long size = 0L;
				try
				{
					if (!string.IsNullOrEmpty(item.Path) && File.Exists(item.Path))
					{
						exists = true;
						size = new FileInfo(item.Path).Length;
					}
				}
				catch
				{
				}
				Console.WriteLine(Messages.LX() + item.Title + Messages.aAj() + item.Kind + Messages.cd());
				Console.WriteLine(Messages.aAK() + item.Path);
				string content;
				string error;
				try
				{
					// A thrown exception becomes an error message and takes the same path as an
					// error returned through the out parameter.
					content = TailReader.ReadTail(item, 500, out error);
				}
				catch (Exception ex)
				{
					content = Messages.c();
					error = Messages.aAk() + ex.Message;
				}
				if (error != null)
				{
					// An error containing either of two fixed substrings is benign and not
					// counted. An error on a file that exists still adds a failure, so an existing
					// file with a non-benign error counts twice.
					bool benign = error.IndexOf(Messages.aAL(), StringComparison.Ordinal) >= 0 || error.IndexOf(Messages.aAl(), StringComparison.Ordinal) >= 0;
					Console.WriteLine(Messages.aAM() + error.Replace(Messages.bn(), Messages.oD()));
					if (benign)
					{
						Console.WriteLine(Messages.aAm());
					}
					else
					{
						Console.WriteLine(Messages.aAN());
						failures++;
					}
					if (exists)
					{
						Console.WriteLine(Messages.aAn());
						failures++;
					}
				}
				else
				{
					readCount++;
					string firstLine = FirstNonEmptyLine(content);
					int badChars = 0;
					foreach (char ch in content)
					{
						// NUL and U+FFFD characters count as bad; any occurrence fails that
						// source.
						if (ch == '\0' || ch == '\uFFFD')
						{
							badChars++;
						}
					}
					bool clean = badChars == 0;
					Console.WriteLine(Messages.aAO() + BridgeEnvironment.FormatSize(size) + Messages.aAo() + CountLines(content) + Messages.SQ());
					Console.WriteLine(Messages.aAP() + Truncate(firstLine, 110));
					Console.WriteLine(clean ? Messages.aAq() : (Messages.aAp() + badChars + Messages.aAQ()));
					if (!clean)
					{
						failures++;
					}
				}
				Console.WriteLine();
			}
			// readCount counts only sources read without an error.
			Console.WriteLine(Messages.Sp() + sources.Count + Messages.aAR() + readCount + Messages.aAr());
			Console.WriteLine((failures == 0) ? Messages.aAS() : (Messages.aAa() + failures + Messages.aAB()));
			return (failures == 0) ? 0 : 1;
		}
		catch (Exception ex2)
		{
			Console.Error.WriteLine(Messages.aAs() + ex2.GetType().Name + Messages.ad() + ex2.Message);
			Console.Error.WriteLine(ex2.StackTrace);
			return 1;
		}
	}

	private static string FirstNonEmptyLine(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return Messages.aAT();
		}
		// Splitting on '\n' alone also handles CRLF text, since Trim removes the trailing '\r'.
		string[] lines = text.Split('\n');
		foreach (string line in lines)
		{
			if (line.Trim().Length > 0)
			{
				return line.Trim();
			}
		}
		return Messages.aAt();
	}

	/// <summary>
	/// Counts non-blank lines only: "a\r\n\r\nb" gives 2.
	/// </summary>
	private static int CountLines(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return 0;
		}
		int count = 0;
		string[] lines = text.Split('\n');
		foreach (string line in lines)
		{
			if (line.Trim().Length > 0)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Depth-first walk that stops past depth 20. An exception from Theme.IsExplainBox skips only
	/// that control's test, and its children are still visited.
	/// </summary>
	private static void CollectMatchingControls(Control control, List<Control> found, int depth)
	{
		if (control == null || depth > 20)
		{
			return;
		}
		try
		{
			if (Theme.IsExplainBox(control))
			{
				found.Add(control);
			}
		}
		catch
		{
		}
		foreach (Control child in control.Controls)
		{
			CollectMatchingControls(child, found, depth + 1);
		}
	}

	/// <summary>
	/// Null or empty text gives a fixed string. Longer text keeps maxLength characters plus a fixed
	/// suffix, so the result can exceed maxLength.
	/// </summary>
	private static string Truncate(string text, int maxLength)
	{
		if (string.IsNullOrEmpty(text))
		{
			return Messages.c();
		}
		if (text.Length > maxLength)
		{
			return text.Substring(0, maxLength) + Messages.Ps();
		}
		return text;
	}
}
