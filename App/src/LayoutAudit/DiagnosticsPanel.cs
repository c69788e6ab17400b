/*
 * Hosts a diagnostics tab: a wrapping toolbar, a help block and a log box stacked in a one-column
 * grid, where buttons fill the log with a status scan, self-check run, environment listing or
 * resource manifest, or copy or clear it. Each write goes through Log, which drops the muted empty
 * look and calls FitLog to size the log row to its text. FitLog then calls FitToClient, which sets
 * the undocked grid's width to the panel and its height to its summed rows. A flag stops the
 * layout events this raises from re-entering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using App;
using Licensing;
using Resources;
namespace LayoutAudit
{
    internal sealed class DiagnosticsPanel : UserControl
    {
        /// <summary>
        /// Planner context: its Owner receives status-bar messages, and its config source note and
        /// warnings feed the environment report.
        /// </summary>
        private readonly DeployPlanner _ctx;
        private RichTextBox _out;
        private Button _run;
        private Button _live;
        private Button _env;
        private Button _res;
        private Button _copy;
        private Button _clear;
        private CheckBox _traffic;
        /// <summary>
        /// Re-entrancy guard: FitToClient resizes _page, which raises the grid's Layout event and
        /// this control's OnLayout, both of which call FitToClient again; while true, those nested
        /// calls return at once.
        /// </summary>
        private bool _syncingPage;
        /// <summary>
        /// Process-wide counters: every FitToClient pass past its guards bumps the first, and only
        /// passes that rewrite the grid height bump the second.
        /// </summary>
        internal static int SyncCallsForDiagnostics;
        internal static int SyncWritesForDiagnostics;
        /// <summary>
        /// _page is the grid; _outBox is the height-fixed frame around _out that sits in the grid's
        /// third row.
        /// </summary>
        private TableLayoutPanel _page;
        private Control _outBox;
        /// <summary>
        /// Pixel bounds for the log row: FitLog clamps its text-based height to Min..Max, and only
        /// runs of six or more lines may stretch past Max toward the window bottom, up to FillMax.
        /// </summary>
        private const int ReportBoxMinHeight = 96;
        private const int ReportBoxMaxHeight = 340;
        private const int ReportBoxFillMaxHeight = 720;
        /// <summary>
        /// Passed to Theme.AppendLogLine as the line cap for the log box.
        /// </summary>
        internal const int LogCap = 2000;
        /// <summary>
        /// True only while DefaultFill writes its tip lines, so those writes leave the empty style
        /// on.
        /// </summary>
        private bool _writingEmpty;
        /// <summary>
        /// Starts true to match the placeholder tips; the first Log from any other caller clears
        /// it.
        /// </summary>
        private bool _emptyStyle = true;
        /// <summary>
        /// Saved by BeginLogCapture and restored by EndLogCapture; being static they are shared by
        /// every panel, so each begin must be paired with its end before another capture starts.
        /// </summary>
        private static bool _logScopeSavedFlag;
        private static string? _logScopeSavedDir;
        public DiagnosticsPanel(DeployPlanner ctx)
        {
            _ctx = ctx;
            Dock = DockStyle.Fill;
            Build();
        }
        /// <summary>
        /// Adds the toolbar row, help row and log row in that order, so the log frame lands in row
        /// 2 with an absolute row style of ReportBoxMinHeight that FitLog later rewrites.
        /// </summary>
        private void Build()
        {
            var page = Theme.CreateScrollGrid(this, 1);
            var bar = Theme.CreateWrapRow();
            bar.AutoSize = true;
            bar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _live = Theme.CreatePrimaryButton(Messages.DiagLive(), 120, OnLiveStatus);
            _run = Theme.CreateButton(Messages.DiagRefresh(), 190, OnRunDiag);
            _env = Theme.CreateGhostButton(Messages.DiagCopyBtn(), OnEnv);
            _res = Theme.CreateGhostButton(Messages.DiagResources(), OnResources);
            _copy = Theme.CreateButton(Messages.DiagCopy(), 110, OnCopyOut);
            _clear = Theme.CreateGhostButton(Messages.DiagClear(), OnClear);
            _traffic = Theme.CreateCheckBox(Messages.DiagIncludeTraffic(), false, OnTrafficChanged);
            _traffic.Margin = new Padding(4, 4, 4, 4);
            _traffic.MinimumSize = new Size(0, 34);
            _traffic.Anchor = AnchorStyles.Left;
            bar.Controls.Add(_live);
            bar.Controls.Add(_run);
            bar.Controls.Add(_env);
            bar.Controls.Add(_res);
            bar.Controls.Add(_copy);
            bar.Controls.Add(_clear);
            bar.Controls.Add(_traffic);
            Theme.AddRow(page, bar);
            Theme.AddRow(page, Theme.CreateHelpBlock(Messages.DiagHint(), Messages.DiagFoot()));
            _out = Theme.CreateLogBox();
            _out.WordWrap = true;
            _out.ScrollBars = RichTextBoxScrollBars.Vertical;
            _page = page;
            _outBox = Theme.WrapWithHeight(_out, ReportBoxMinHeight);
            Theme.AddFixedRow(page, _outBox, ReportBoxMinHeight);
            // Undocked and not auto-sized, the grid takes its width and height only from
            // FitToClient, which runs on the grid's own Layout event and once here before the
            // first layout pass.
            _page.Dock = DockStyle.None;
            _page.AutoSize = false;
            _page.Layout += (_, _) => FitToClient();
            FitToClient();
            Theme.PerformLayoutDeep(this);
            // Placeholder tips go in last, once the log row exists for FitLog to resize.
            DefaultFill();
        }
        /// <summary>
        /// Returns the grid's summed row height for hosts that size this panel; 0 before Build has
        /// set _page or if measuring throws.
        /// </summary>
        public int GetPreferredHeight()
        {
            try
            {
                if (_page != null)
                {
                    return PageNaturalHeight();
                }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Matches the grid width to the client width less the grid's horizontal margin, then sets
        /// its height to PageNaturalHeight. E.g. client 800 wide with margins 3 and 3: width
        /// becomes 794.
        /// </summary>
        private void FitToClient()
        {
            if (_syncingPage) { return; }
            if (_page == null || _page.IsDisposed) { return; }
            try
            {
                _syncingPage = true;
                SyncCallsForDiagnostics++;
                int gap = ClientSize.Width - _page.Margin.Horizontal;
                if (gap > 0 && _page.Width != gap) { _page.Width = gap; }
                int natural = PageNaturalHeight();
                // Heights that differ by just 1 pixel are left alone, so rounding in the
                // measurement does not rewrite the height on every pass.
                if (natural > 0 && Math.Abs(_page.Height - natural) > 1)
                {
                    if (_page.Width != gap && gap > 0) { _page.Width = gap; }
                    _page.Height = natural;
                    SyncWritesForDiagnostics++;
                }
            }
            catch
            {
            }
            finally
            {
                // The guard is cleared here even when a resize throws, so later layout passes
                // still run.
                _syncingPage = false;
            }
        }
        /// <summary>
        /// Sums the grid's vertical padding and, per row, either the absolute style height rounded
        /// up or, for rows with another or no style, the tallest visible control in that row as
        /// Theme.MeasureContentHeight reports it. E.g. padding 8, toolbar 40, help 62, log row 96:
        /// 206.
        /// </summary>
        private int PageNaturalHeight()
        {
            int height = _page!.Padding.Vertical;
            for (int r = 0; r < _page.RowCount; r++)
            {
                var style = r < _page.RowStyles.Count ? _page.RowStyles[r] : null;
                if (style != null && style.SizeType == SizeType.Absolute)
                {
                    height += (int)Math.Ceiling(style.Height);
                }
                else
                {
                    int h = 0;
                    foreach (Control c in _page.Controls)
                    {
                        if (!c.Visible || _page.GetRow(c) != r) { continue; }
                        h = Math.Max(h, Theme.MeasureContentHeight(c));
                    }
                    height += h;
                }
            }
            return height;
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // Every layout of this panel, such as a resize, re-fits the grid to the new client
            // width.
            FitToClient();
        }
        /// <summary>
        /// Space from the log frame's top to the panel's bottom less a DPI-scaled 14-pixel margin;
        /// -1 when there is no form, its handle is not created, the result is not positive, or
        /// measuring throws. E.g. client height 700, frame top 180, margin 14: 506.
        /// </summary>
        private int ViewportTailHeight()
        {
            try
            {
                var form = FindForm();
                if (form == null || _outBox == null || !form.IsHandleCreated) { return -1; }
                int tail = ClientSize.Height - _outBox.Top - Theme.ScaleForDpi(14);
                return tail > 0 ? tail : -1;
            }
            catch { return -1; }
        }
        /// <summary>
        /// On: the frame stops filling its surface and the log takes the background colour so the
        /// tips blend into the page; off: the frame fills and the log uses Surface2.
        /// Invalidate(true) repaints the frame with its children.
        /// </summary>
        private void SetEmptyStyle(bool on)
        {
            try
            {
                _emptyStyle = on;
                if (_outBox is Theme.SurfacePanel frame) { frame.FillSurface = !on; }
                if (_out != null) { _out.BackColor = on ? Theme.Background() : Theme.Surface2(); }
                _outBox?.Invalidate(true);
            }
            catch { }
        }
        /// <summary>
        /// The first write outside DefaultFill turns off the empty look; every write then resizes
        /// the log row.
        /// </summary>
        private void Log(string line)
        {
            if (!_writingEmpty && _emptyStyle) { SetEmptyStyle(false); }
            Theme.AppendLogLine(_out, line, Color.Empty, LogCap);
            FitLog();
        }
        /// <summary>
        /// Sizes the log row to its text: line count, at least 3, times line height plus a
        /// DPI-scaled 22, clamped to 96..340. E.g. line height 16: 4 lines give 86, raised to 96;
        /// 30 lines give 502, cut to 340.
        /// </summary>
        private void FitLog()
        {
            try
            {
                if (_out == null || _outBox == null || _page == null) { return; }
                int row = _page.GetRow(_outBox);
                if (row < 0 || row >= _page.RowStyles.Count) { return; }
                int lineHeight = Theme.MeasureLineHeight(_out.Font);
                int lines = 0;
                try
                {
                    // An empty box counts as one line; otherwise the line index of the last
                    // character plus one.
                    lines = _out.TextLength == 0
                        ? 1
                        : _out.GetLineFromCharIndex(_out.TextLength - 1) + 1;
                }
                catch { lines = 0; }
                if (lines <= 0)
                {
                    // Handle not created yet — count non-empty lines as a fallback.
                    try
                    {
                        foreach (string l in _out.Lines)
                        {
                            if (!string.IsNullOrWhiteSpace(l)) { lines++; }
                        }
                    }
                    catch { }
                }
                // Three lines minimum, so an empty or short log still gets a usable box.
                if (lines < 3) { lines = 3; }
                int target = lines * lineHeight
                             + Theme.ScaleForDpi(22);
                if (target < ReportBoxMinHeight) { target = ReportBoxMinHeight; }
                if (target > ReportBoxMaxHeight) { target = ReportBoxMaxHeight; }
                // Tall runs: let the box grow toward the window bottom so the page does not scroll
                if (lines >= 6)
                {
                    int viewport = ViewportTailHeight();
                    if (viewport > 0)
                    {
                        int capped = Math.Min(viewport, ReportBoxFillMaxHeight);
                        if (capped > target) { target = capped; }
                    }
                }
                // Both the frame and the row style take the target; the row becomes Absolute so
                // the grid keeps the pixel height, and PerformLayout runs only when the row
                // actually changed.
                if (Math.Abs(_outBox.Height - target) > 0.5f) { _outBox.Height = target; }
                var style = _page.RowStyles[row];
                if (Math.Abs(style.Height - target) > 0.5f)
                {
                    style.SizeType = SizeType.Absolute;
                    style.Height = target;
                    _page.PerformLayout();
                }
                // The new row height changes the grid's natural height, so the grid itself is
                // refitted.
                FitToClient();
            }
            catch { }
        }
        /// <summary>
        /// Returns the log text, a Messages fallback when the box is null, or an error text ending
        /// in the exception type name.
        /// </summary>
        internal string GetOutputText()
        {
            try { return _out?.Text ?? Messages.DiagLogEmpty(); }
            catch (Exception ex) { return Messages.DiagLogError() + ex.GetType().Name; }
        }
        /// <summary>
        /// Writes the placeholder lines with _writingEmpty set, then forces the empty style back
        /// on, scrolls to the top and sizes the row.
        /// </summary>
        private void DefaultFill()
        {
            _writingEmpty = true;
            Log(Messages.DiagTipClick());
            Log(Messages.DiagTipScope());
            Log(SupportContact.WeChatDeepLink());
            _writingEmpty = false;
            SetEmptyStyle(true);
            ResetViewport();
            FitLog();
        }
        /// <summary>
        /// Puts the caret at character 0 and scrolls it into view so the log shows from its first
        /// line.
        /// </summary>
        private void ResetViewport()
        {
            try
            {
                if (_out == null) { return; }
                _out.SelectionStart = 0;
                _out.SelectionLength = 0;
                _out.ScrollToCaret();
            }
            catch { }
        }
        /// <summary>
        /// Replaces the log with sample lines numbered 1 to lines; zero or negative counts leave it
        /// empty. Each Log call refits the row, and the first one turns off the empty style.
        /// </summary>
        internal void WriteSampleLines(int lines)
        {
            try
            {
                if (_out == null) { return; }
                _out.Clear();
                for (int i = 0; i < Math.Max(0, lines); i++)
                {
                    Log(Messages.DiagFakeLine() + (i + 1).ToString() + Messages.DiagFakeSuffix());
                }
                ResetViewport();
            }
            catch { }
        }
        /// <summary>
        /// Clears the log and restores the placeholder tips with their empty style.
        /// </summary>
        internal void ReloadOutput()
        { try { _out?.Clear(); DefaultFill(); } catch { } }
        /// <summary>
        /// Builds a one-line layout snapshot of the log row, frame, grid, scroll bars and form
        /// offsets. Missing parts print -1, character positions print -99 when the box is empty,
        /// and the line count counts only non-blank lines.
        /// </summary>
        internal string BuildDiagnosticsReport()
        {
            try
            {
                int actualLines = 0;
                try
                {
                    foreach (string l in _out.Lines) { if (!string.IsNullOrWhiteSpace(l)) { actualLines++; } }
                }
                catch { }
                int rowPixels = -1;
                if (_page != null && _outBox != null)
                {
                    int row = _page.GetRow(_outBox);
                    if (row >= 0 && row < _page.RowStyles.Count) { rowPixels = (int)Math.Ceiling(_page.RowStyles[row].Height); }
                }
                return Messages.DiagPageDebugRows() + actualLines.ToString()
                    + Messages.DiagPageDebugPixels() + rowPixels.ToString()
                    + Messages.DiagPageDebugBox() + (_outBox == null ? -1 : _outBox.Height).ToString()
                    + Messages.DiagPageDebugHost() + (_out == null ? -1 : _out.Height).ToString()
                    + Messages.DiagPageDebugHostClient() + (_outBox == null ? -1 : _outBox.ClientSize.Height).ToString()
                    + Messages.DiagPageDebugState() + (_emptyStyle ? Messages.DiagPageDebugEmpty() : Messages.DiagPageDebugPlain())
                    + Messages.DiagPageDebugTail() + (_page == null ? -1 : PageNaturalHeight()).ToString()
                    + Messages.DiagPageDebugPage() + (_page == null ? -1 : _page.Height).ToString()
                    + Messages.DiagPageDebugPageW() + (_page == null ? -1 : _page.Width).ToString()
                    + Messages.DiagPageDebugClientW() + ClientSize.Width.ToString()
                    + Messages.DiagPageDebugClientH() + ClientSize.Height.ToString()
                    + Messages.DiagPageDebugHScroll() + HorizontalScroll.Visible.ToString()
                    + Messages.DiagPageDebugVScroll() + VerticalScroll.Visible.ToString()
                    + Messages.DiagPageDebugViewportX() + (_out == null || _out.TextLength == 0 ? -99 : _out.GetPositionFromCharIndex(0).X).ToString()
                    + Messages.DiagPageDebugViewportY() + (_out == null || _out.TextLength == 0 ? -99 : _out.GetPositionFromCharIndex(0).Y).ToString()
                    + Messages.DiagPageDebugHitLine() + (_out == null ? Messages.DiagNotAvailable() : _out.GetCharIndexFromPosition(new Point(Theme.ScaleForDpi(8), Theme.ScaleForDpi(6))).ToString())
                    + Messages.DiagPageDebugWrap() + (_out == null ? Messages.DiagNotAvailable() : _out.WordWrap.ToString())
                    + Messages.DiagPageDebugBar() + (_out == null ? Messages.DiagNotAvailable() : _out.ScrollBars.ToString())
                    + Messages.DiagPageDebugOutClient() + (_out == null ? -1 : _out.ClientSize.Height).ToString()
                    + Messages.DiagPageDebugScroll() + (_out == null || _out.TextLength == 0 ? -1 : _out.GetPositionFromCharIndex(_out.TextLength - 1).Y).ToString()
                    + Messages.DiagPageDebugViewTail() + ViewportTailHeight().ToString()
                    + Messages.DiagPageDebugTop() + (_outBox == null ? -1 : _outBox.Top).ToString()
                    + Messages.DiagPageDebugScreen() + (FindForm() == null ? -1 : PointToScreen(Point.Empty).Y - FindForm()!.PointToScreen(Point.Empty).Y).ToString()
                    + Messages.DiagPageDebugFormC() + (FindForm() == null ? -1 : FindForm()!.ClientSize.Height).ToString()
                    + Messages.DiagPageDebugVisible() + (_out == null ? Messages.DiagNotAvailable() : _out.Visible.ToString())
                    + Messages.DiagPageDebugMinH() + ReportBoxMinHeight.ToString()
                    + Messages.DiagPageDebugMaxH() + ReportBoxMaxHeight.ToString()
                    + Messages.DiagPageDebugMargin() + (_outBox == null ? -1 : _outBox.Margin.Vertical).ToString()
                    + Messages.DiagPageDebugFont() + Theme.MeasureLineHeight(_out == null ? Theme.BodyFont() : _out.Font).ToString();
            }
            catch (Exception ex) { return Messages.DiagLogError() + ex.GetType().Name; }
        }
        /// <summary>
        /// Appends the status report to the log, mirrors it to the app log as a warning, and counts
        /// report lines whose text after leading whitespace starts with the fail mark to pick the
        /// status-bar outcome; three such lines give a failed message with 3. The cursor is
        /// restored in finally even if building the report throws.
        /// </summary>
        public void RunScan()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                string report = StatusReporter.BuildStatusReport(_ctx);
                Log(report);
                AppLogger.LogWarning(Messages.DiagSelfTestTag() + report);
                int failed = 0;
                foreach (string line in report.Split('\n'))
                {
                    if (line.TrimStart().StartsWith(Messages.DiagFailMark())) { failed++; }
                }
                _ctx.Owner.Status(failed == 0 ? Messages.DiagOutcomeAllPassed() : Messages.DiagOutcomeFailed() + failed.ToString() + Messages.DiagOutcomeFailedSuffix());
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.DiagScanFailedTag(), ex);
                Log(Messages.DiagSelfTestErrorPrefix() + ex.GetType().Name + Messages.DiagSelfTestMessagePrefix() + ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Saves the non-interactive flag and log directory into the static fields, forces
        /// non-interactive mode and re-applies the current log directory. Returns SetLogDirectory's
        /// result, which RunSelfTest treats as success only when null; an exception becomes its
        /// type name.
        /// </summary>
        internal static string? BeginLogCapture()
        {
            _logScopeSavedFlag = BridgeEnvironment.NonInteractiveRun;
            _logScopeSavedDir = AppLogger.GetLogDirectory();
            BridgeEnvironment.NonInteractiveRun = true;
            try { return AppLogger.SetLogDirectory(AppLogger.GetLogDirectory()); }
            catch (Exception ex) { return ex.GetType().Name; }
        }
        /// <summary>
        /// Restores the saved flag, and the saved directory only when one was recorded; errors are
        /// ignored.
        /// </summary>
        internal static void EndLogCapture()
        {
            try
            {
                BridgeEnvironment.NonInteractiveRun = _logScopeSavedFlag;
                if (!string.IsNullOrEmpty(_logScopeSavedDir))
                { AppLogger.SetLogDirectory(_logScopeSavedDir); }
            }
            catch { }
        }
        /// <summary>
        /// Disables the run button and clears the log, then runs the self-check with its output
        /// gathered in a buffer, so nothing from the run shows until it returns; the buffer is then
        /// logged as one block with a summary. Exit code 0 means all passed; otherwise the failure
        /// count comes from the returned report.
        /// </summary>
        public void RunSelfTest()
        {
            bool scoped = false;
            try
            {
                var buf = new StringBuilder();
                _run.Enabled = false;
                Cursor = Cursors.WaitCursor;
                _out.Clear();
                Log(Messages.DiagSelfTestStarted() + DateTime.Now.ToString(Messages.DiagTimeStamp()) + Messages.DiagSelfTestTriggerSuffix());
                {
                    string? mkdir = BeginLogCapture();
                    // Only a null return counts as scoped, and EndLogCapture in finally runs only
                    // then.
                    scoped = mkdir == null;
                    if (!scoped) { Log(Messages.DiagSelfTestScopeFail() + mkdir + Messages.DiagParenClose()); }
                }
                // Null lines from the runner are buffered as the empty-log text.
                int exitCode = SelfCheckRunner.Run(line => buf.AppendLine(line ?? Messages.DiagLogEmpty()), out CheckReport r);
                Log(buf.ToString());
                Log(Messages.DiagSelfTestSummary());
                Log(exitCode == 0 ? Messages.DiagSelfTestRuntimeOk() : Messages.DiagSelfTestRuntimeFailed() + r.CountFailures().ToString() + Messages.DiagSelfTestRuntimeFailedSuffix());
                _ctx.Owner.Status(Messages.DiagSelfTestFinished() + (exitCode == 0 ? Messages.DiagSelfTestAllPassed() : r.CountFailures().ToString() + Messages.DiagSelfTestFailedCountSuffix()));
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.DiagSelfTestFailedTag(), ex);
                Log(Messages.DiagSelfTestFailPrefix() + ex.GetType().Name + Messages.DiagSelfTestMessagePrefix() + ex.Message);
                Log(ex.StackTrace ?? Messages.DiagLogEmpty());
            }
            finally
            {
                if (scoped) { EndLogCapture(); }
                _run.Enabled = true;
                Cursor = Cursors.Default;
            }
        }
        /// <summary>
        /// Builds a plain-text report: runtime and OS, base and log paths, config and cache
        /// directories each with an exists flag, installed channel, config path and source, any
        /// config warnings, then each install target with state and reason and each artifact with
        /// state and version marker. With a null ctx a no-context line replaces the source and no
        /// warnings print.
        /// </summary>
        internal static string BuildEnvironmentReport(DeployPlanner? ctx)
        {
            var sb = new StringBuilder();
            sb.AppendLine(Messages.DiagLiveHeader() + DateTime.Now.ToString(Messages.DiagTimeStamp()) + Messages.DiagSelfTestTriggerSuffix());
            sb.AppendLine(Messages.DiagLiveChannel() + BridgeEnvironment.GetChannelBadge());
            sb.AppendLine(Messages.DiagLiveRuntime() + RuntimeInformation.FrameworkDescription);
            sb.AppendLine(Messages.DiagLiveOs() + RuntimeInformation.ProcessArchitecture.ToString() + Messages.DiagLiveOsMiddle() + RuntimeInformation.OSDescription);
            sb.AppendLine(Messages.DiagLiveAtasBase() + AppContext.BaseDirectory);
            sb.AppendLine(Messages.DiagLiveDiagLog() + AppLogger.GetCurrentLogPath());
            sb.AppendLine(Messages.DiagLiveConfigDir() + BridgeEnvironment.GetConfigDir() + (Directory.Exists(BridgeEnvironment.GetConfigDir()) ? Messages.DiagEnvExistsYes() : Messages.DiagEnvExistsNo()));
            sb.AppendLine(Messages.DiagLiveCacheDir() + BridgeEnvironment.GetCacheDir() + (Directory.Exists(BridgeEnvironment.GetCacheDir()) ? Messages.DiagEnvExistsYes() : Messages.DiagEnvExistsNo()));
            sb.AppendLine(Messages.DiagLiveInstalledChannel() + BridgeEnvironment.GetInstalledChannel());
            sb.AppendLine(Messages.DiagLiveConfigPath() + BridgeConfig.ResolveConfigPath());
            sb.AppendLine(ctx == null ? Messages.DiagLiveNoChartContext() : BridgeConfig.ResolveRelativePath(ctx.ConfigSourceNote, Messages.DiagLiveCfgSourceFallback()));
            List<string>? cfgWarnings = ctx == null ? null : ctx.ConfigWarnings;
            if (cfgWarnings != null && cfgWarnings.Count > 0)
            {
                sb.AppendLine(Messages.DiagLiveCfgParseWarnings());
                foreach (string warn in cfgWarnings) { sb.AppendLine(Messages.DiagLiveWarnPrefix() + warn); }
            }
            sb.AppendLine();
            var targets = BridgeEnvironment.BuildInstallItems(true);
            sb.AppendLine(Messages.DiagLiveInstallCount() + targets.Count.ToString() + Messages.DiagLiveInstallCountSuffix());
            foreach (InstallTarget i in targets)
            {
                string reason;
                // The package state comes with a reason string printed after the state label.
                InstallState s = ArtifactInstaller.GetPackageState(i, out reason);
                sb.AppendLine(Messages.DiagLiveItemPrefix() + i.GetKindLabel() + Messages.DiagLiveRegistryMid() + i.DisplayName + Messages.DiagListParen() + ArtifactInstaller.GetStateLabel(s) + Messages.DiagRowBreak() + reason + Messages.DiagParenClose());
                sb.AppendLine(Messages.DiagLiveLocation() + i.TargetDir);
                sb.AppendLine(Messages.DiagLiveDetectionEvidence() + i.Detail);
                foreach (ArtifactFile a in i.Artifacts)
                {
                    BridgeSnapshot v = ArtifactInstaller.GetArtifactStatus(a);
                    string? marker = ArtifactInstaller.ReadVersionMarker(a.Destination);
                    // Optional artifacts get a tag in the second indent slot; a null version
                    // marker prints the empty-log text instead of a version.
                    sb.AppendLine(Messages.DiagIndent() + (a.Optional ? Messages.DiagLiveOptionalTag() : Messages.DiagIndent()) + a.Destination + Messages.DiagListParen() + ArtifactInstaller.GetStateLabel(v.State) + (marker == null ? Messages.DiagLogEmpty() : Messages.DiagLiveVersionPrefix() + marker));
                }
            }
            sb.AppendLine();
            sb.AppendLine(Messages.DiagLiveHint());
            return sb.ToString();
        }
        /// <summary>
        /// Announces the refresh on the status bar, then replaces the log with the environment
        /// report; a failure is appended to the log instead.
        /// </summary>
        private void ShowEnvironment()
        {
            try
            {
                _ctx.Owner.Status(Messages.DiagLiveRefreshed());
                ShowText(Messages.DiagCopyBtn(), BuildEnvironmentReport(_ctx));
            }
            catch (Exception ex)
            { Log(Messages.DiagLiveFailPrefix() + ex.Message); }
        }
        /// <summary>
        /// Replaces the log with the embedded resource manifest followed by either the missing
        /// resource names or an all-present line.
        /// </summary>
        private void ShowResources()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(Messages.DiagResTitle());
                sb.AppendLine();
                sb.Append(EmbeddedResources.BuildManifest());
                sb.AppendLine();
                if (EmbeddedResources.MissingResources().Count > 0)
                {
                    sb.AppendLine(Messages.DiagResMissing());
                    foreach (string name in EmbeddedResources.MissingResources())
                    {
                        sb.AppendLine(Messages.DiagListBullet() + name);
                    }
                }
                else
                {
                    sb.AppendLine(Messages.DiagResAllPresent());
                }
                _out.Clear();
                Log(sb.ToString());
            }
            catch (Exception ex)
            { Log(Messages.DiagResFailPrefix() + ex.Message); }
        }
        /// <summary>
        /// Replaces the log content with text in a single Log call.
        /// </summary>
        private void ShowText(string title, string text)
        {
            _out.Clear();
            Log(text);
        }
        /// <summary>
        /// Copies the whole log text through Theme.CopyWithNotice, passing the owner and the dialog
        /// title.
        /// </summary>
        private void CopyOut()
        { Theme.CopyWithNotice(_out.Text, _ctx.Owner, Messages.DiagCopyDialogTitle()); }
        /// <summary>
        /// Button handlers forward to the matching actions.
        /// </summary>
        private void OnLiveStatus(object? s, EventArgs e) { RunScan(); }
        private void OnRunDiag(object? s, EventArgs e) { RunSelfTest(); }
        private void OnEnv(object? s, EventArgs e) { ShowEnvironment(); }
        private void OnResources(object? s, EventArgs e) { ShowResources(); }
        private void OnCopyOut(object? s, EventArgs e) { CopyOut(); }
        /// <summary>
        /// Clearing leaves the empty style and tips as they are; FitLog then shrinks the row to the
        /// three-line minimum, at least 96 pixels.
        /// </summary>
        private void OnClear(object? s, EventArgs e) { _out.Clear(); FitLog(); }
        /// <summary>
        /// Sets the relay log's IncludeTraffic to the checkbox state on every change; the box
        /// starts unchecked.
        /// </summary>
        private void OnTrafficChanged(object? s, EventArgs e)
        { AtasBridgeRelay.Log.IncludeTraffic = _traffic.Checked; }
    }
}
