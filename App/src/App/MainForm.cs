using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using App.Cards;
using AtasMtBridge.Diagnostics;
using DeployUi;
using LayoutAudit;
using Licensing;
using LicenseManager = Licensing.LicenseManager;
using Messages = global::Resources.Messages;

namespace App
{
    internal sealed partial class MainForm : Form
    {
        private const int WM_NCCALCSIZE = 131;
        private const int WM_NCHITTEST = 132;
        private const int WM_NCACTIVATE = 134;
        private const int WM_GETMINMAXINFO = 36;
        private const int MONITOR_DEFAULTTONEAREST = 2;
        private const int LogicalResizeBorder = 8;
        private const int HTCLIENT_ = 1;
        private const int HTCAPTION_ = 2;
        private const int HTMINBUTTON_ = 8;
        private const int HTMAXBUTTON_ = 9;
        private const int HTLEFT_ = 10;
        private const int HTRIGHT_ = 11;
        private const int HTTOP_ = 12;
        private const int HTTOPLEFT_ = 13;
        private const int HTTOPRIGHT_ = 14;
        private const int HTBOTTOM_ = 15;
        private const int HTBOTTOMLEFT_ = 16;
        private const int HTBOTTOMRIGHT_ = 17;
        private const int HTCLOSE_ = 20;
        private const int SM_CXSIZEFRAME = 32;
        private const int SM_CYSIZEFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;
        internal static int CaptionHitCountForDiagnostics;
        internal static int CaptionButtonHitCountForDiagnostics;
        private bool _syncingPagesForDpi;
        internal static int DpiChangedCountForDiagnostics;
        private readonly DeployPlanner _ctx;
        private SetupPanel _deploy;
        private MappingPanel _symbols;
        private AcceptOrdersPanel _run;
        private LogDiagnosticsPanel _logsDiag;
        private RegistrationPanel _rithmic;
        private TabbedPanel _followSeg;
        private SummaryCard _indicators;
        private StatusStrip _status;
        private ToolStripStatusLabel _statusLeft;
        private NotifyIcon _tray;
        private ContextMenuStrip _trayMenu;
        private ToolStripMenuItem _trayShow;
        private ToolStripMenuItem _trayStart;
        private ToolStripMenuItem _trayStop;
        private ToolStripMenuItem _trayExit;
        private ToolStripMenuItem _trayTheme;
        private Label _sumRelay;
        private Label _sumAtas;
        private Label _sumEa;
        private Label _sumToday;
        private Label _sumLic;
        private TableLayoutPanel _vitalsStrip;
        private bool _vitalsCompact;
        private StatusDot _dotRelay;
        private StatusDot _dotAtas;
        private StatusDot _dotEa;
        private StatusDot _dotToday;
        private StatusDot _dotLic;
        private SlotCell _cellRelay;
        private SlotCell _cellAtas;
        private SlotCell _cellEa;
        private SlotCell _cellToday;
        private SlotCell _cellLic;
        private Control _summaryStrip;
        private TableLayoutPanel _rightGrid;
        private const int RowVitals = 0;
        private const int RowPage = 1;
        private const int RowActions = 2;
        private const int RowStatus = 3;
        private ToolStripStatusLabel _statusConn;
        private bool _resizeDragActive;
        private bool _resizeFrozen;
        internal const int WM_SETREDRAW = 11;
        internal static int ResizeFreezeCountForDiagnostics;
        internal static int ResizeSizesDuringFreezeForDiagnostics;
        private Panel _host;
        private TableLayoutPanel _root;
        private TitleBar _band;
        private PageHeader _workbenchHeader;
        private readonly Dictionary<int, Control[]> _pageHeaderActions;
        private readonly Dictionary<int, bool> _pageHeaderActionsAllowed;
        private string _workbenchTitle;
        private string _workbenchSubtitle;
        private int _navIndex;
        private readonly List<ItemTile> _navItems;
        private ItemTile _navSettings;
        private SidebarItem _licenseBlock;
        private Action _licenseChanged;
        private Button _btnStart;
        private Button _btnStop;
        private System.Windows.Forms.Timer _trayTimer;
        private System.Windows.Forms.Timer _primeTimer;
        private string _trayTip;
        private Icon _trayIconBase;
        private Icon _trayIconCurrent;
        private ToolStripStatusLabel _updateLink;
        private bool _updateCheckRunning;
        private DateTime _lastUpdateCheckUtc;
        private bool _updateBusy;
        private string _updateVersion;
        private string _updateNotes;
        private bool _reallyExit;
        public static bool HeadlessMode;
        internal static int SyncPageHeightWritesForDiagnostics;
        internal static int SyncPageHeightMaxDeltaForDiagnostics;
        private string _primeReport;
        private int _visibleHostsMin;
        private readonly List<Section> _sections;
        internal int SectionSyncCountForDiagnostics;
        internal string LastSectionSyncReasonForDiagnostics;
        private int _themeApplyCount;
        internal int ThemeSyncHeavyWorkForDiagnostics;
        private bool _inThemeSync;
        public string RestoreBreakdown;
        private bool _persistBounds;
        internal static Func<StartupChoice> AskCloseForDiagnostics;
        internal static int AskCloseCountForDiagnostics;
        private long _switchTotal, _switchPrep, _switchSwap, _switchSync, _switchReload;
        internal static int HostLayoutCountForDiagnostics;
        private int _switchLayoutCount;
        private System.Windows.Forms.Timer _sizeWatchTimer;
        private string _switchDetail;
        public bool ResizeTraceOnForDiagnostics;
        private readonly List<string> _resizeTrace;
        private Stopwatch _resizeTraceClock;
        public int PrimePagesCount;
        private Action<string> UpdateProgressSink;

        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// Borderless window: the non-client handling below removes the system frame and caption,
        /// yet keeps native resize, snap and maximize through the hit-test codes it returns.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // When wParam is zero, lParam points to a single RECT rather than
                // NCCALCSIZE_PARAMS. The base handler deals with that case, because reading it as
                // the larger struct would run past the buffer.
                case WM_NCCALCSIZE:
                    if (m.WParam == IntPtr.Zero)
                    {
                        base.WndProc(ref m);
                        return;
                    }
                    // A maximized window is placed so that its frame hangs off the monitor edges.
                    // Without this inset the outer strip of content would be clipped. For example,
                    // if frame plus padded border come to 8 at the window's DPI, every side of the
                    // client rect moves in by 8.
                    if (IsZoomed(Handle))
                    {
                        // On input the first rect holds the proposed window rect, and on output it
                        // is taken as the new client rect, so editing it in place sets the client
                        // area.
                        NcCalcSizeParams nccalcsize = (NcCalcSizeParams)Marshal.PtrToStructure(m.LParam, typeof(NcCalcSizeParams));
                        uint dpi = 96u;
                        try { dpi = GetDpiForWindow(Handle); } catch { }
                        // GetDpiForWindow returns 0 on failure. The floor keeps the metric lookups
                        // at 96 DPI or above.
                        if (dpi < 96u) dpi = 96u;
                        int sizeX = GetSystemMetricsForDpi(SM_CXSIZEFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
                        // Windows has only one padded-border metric, so SM_CXPADDEDBORDER is
                        // applied on both axes.
                        int sizeY = GetSystemMetricsForDpi(SM_CYSIZEFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi);
                        nccalcsize.ProposedRect.left += sizeX; nccalcsize.ProposedRect.top += sizeY;
                        nccalcsize.ProposedRect.right -= sizeX; nccalcsize.ProposedRect.bottom -= sizeY;
                        Marshal.StructureToPtr(nccalcsize, m.LParam, false);
                    }
                    // In the normal state the rect is returned unchanged with result 0, which
                    // makes the client area equal the window rect, so no system frame remains.
                    m.Result = IntPtr.Zero;
                    return;

                // Returning TRUE lets the activation change go ahead but skips the default
                // non-client repaint, which would otherwise draw a system title bar over the
                // custom one.
                case WM_NCACTIVATE:
                    m.Result = (IntPtr)1;
                    return;

                // Every non-client hit test is answered here, so the custom caption band drags,
                // resizes and acts as the minimize, maximize and close buttons.
                case WM_NCHITTEST:
                    m.Result = (IntPtr)HitTestNonClient(m.LParam);
                    return;

                default:
                    base.WndProc(ref m);
                    return;
            }
        }
        /// <summary>
        /// Maps a screen point, packed as in WM_NCHITTEST's lParam, to an HT code. Order: caption
        /// buttons first, then resize borders (normal state only), then the caption band;
        /// everything else is client.
        /// </summary>
        private int HitTestNonClient(IntPtr lParam)
        {
            try
            {
                long lp = lParam.ToInt64();
                // Each coordinate is a signed 16-bit word. Casting through short keeps negative
                // values on monitors left of or above the primary one; for example, low word
                // 0xFF9C gives x = -100.
                Point point = base.PointToClient(new Point((int)(short)(lp & 0xFFFF), (int)(short)((lp >> 16) & 0xFFFF)));
                if (_band != null)
                {
                    // Buttons are tested before the borders, so a button in a corner of the window
                    // is never taken as a resize corner.
                    CaptionButton hitButton = _band.HitTest(point);
                    if (hitButton == CaptionButton.Close)
                    {
                        CaptionButtonHitCountForDiagnostics++;
                        return HTCLOSE_;
                    }
                    if (hitButton == CaptionButton.Maximize)
                    {
                        CaptionButtonHitCountForDiagnostics++;
                        return HTMAXBUTTON_;
                    }
                    if (hitButton == CaptionButton.Minimize)
                    {
                        CaptionButtonHitCountForDiagnostics++;
                        return HTMINBUTTON_;
                    }
                }

                // A maximized or minimized window has no resize border, so every border code is
                // limited to the normal state.
                if (base.WindowState == FormWindowState.Normal)
                {
                    // The border is 8 logical pixels at the form's current DPI, for example 12
                    // device pixels at 144 DPI.
                    int num = Compat.LogicalToDeviceUnits(this, 8);
                    bool flag = point.X < num;
                    bool flag2 = point.X >= base.ClientSize.Width - num;
                    bool flag3 = point.Y >= base.ClientSize.Height - num;
                    bool flag4 = point.Y < num;

                    // Inside the caption band only the left and right edges resize. The top edge
                    // there belongs to the caption, so the band offers no top or corner resize.
                    if (_band != null && point.Y < _band.Height)
                    {
                        if (flag) return HTLEFT_;
                        if (flag2) return HTRIGHT_;
                    }
                    else
                    {
                        if (flag4 && flag) { return HTTOPLEFT_; }
                        if (flag4 && flag2) { return HTTOPRIGHT_; }
                        if (flag3 && flag) { return HTBOTTOMLEFT_; }
                        if (flag3 && flag2) { return HTBOTTOMRIGHT_; }
                        if (flag) { return HTLEFT_; }
                        if (flag2) { return HTRIGHT_; }
                        if (flag3) { return HTBOTTOM_; }
                        if (flag4) { return HTTOP_; }
                    }
                }
                // The rest of the band is a drag area. HTCAPTION also brings the system's
                // double-click maximize and drag-to-snap.
                if (_band != null && point.Y >= 0 && point.Y < _band.Height)
                {
                    CaptionHitCountForDiagnostics++;
                    return HTCAPTION_;
                }

                return HTCLIENT_;
            }
            catch
            {
                // Falling back to HTCLIENT keeps the window usable if the band lookup or the
                // coordinate conversion throws.
                return HTCLIENT_;
            }
        }

        internal void ExecuteCaptionButton(CaptionButton button)
        {
            if (_band == null) return;
            if (button == CaptionButton.Minimize) _band.RequestMinimize();
            else if (button == CaptionButton.Maximize) _band.RequestMaximize();
            else if (button == CaptionButton.Close) _band.RequestClose();
        }
        internal TitleBar CaptionBand() { return _band; }
#if !MONO // Mono's WinForms has no DpiChangedEventArgs nor OnDpiChanged, and the override would keep MainForm from loading
        /// <summary>
        /// Theme.CurrentDpi is updated first, because the metric refresh, the section sync and the
        /// caption height below all read it through the theme scaling.
        /// </summary>
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            try
            {
                DpiChangedCountForDiagnostics++;
                try
                {
                    Theme.CurrentDpi = base.DeviceDpi;
                    Theme.CurrentDpiWrites++;
                }
                catch { }
                MetricPanel.RefreshMetricsRecursive(this);
                try { SyncSectionLayout(); } catch { }
                try { SyncActivePageForDpi(); } catch { }
                // The scaled minimum changes with DPI and must still fit the largest working area,
                // so it is recomputed here.
                ApplyMinimumSize();
                SyncCaptionRowHeight();
                if (_band != null)
                    _band.Invalidate();
            }
            catch { }
        }
#endif
        private void SyncActivePageForDpi()
        {
            // Reentrancy guard: the layout performed below can lead back into this method.
            if (_syncingPagesForDpi) return;
            _syncingPagesForDpi = true;
            try
            {
                if (_navIndex < 0 || _navIndex >= _sections.Count) return;
                Section s = _sections[_navIndex];
                Control body = s.Body;
                // Nothing to lay out until the body has a handle; a page not yet shown is handled
                // later by PrimePages.
                if (body == null || !body.IsHandleCreated) return;
                // Puts the body back under its own page in case it was reparented, before the two
                // layout passes.
                if (s.Page != null) body.Parent = s.Page;
                try { body.PerformLayout(); } catch { }
                if (s.Page != null) { try { s.Page.PerformLayout(); } catch { } }
                try { Invalidate(true); } catch { }
            }
            finally
            {
                _syncingPagesForDpi = false;
            }
        }
        private void SyncCaptionRowHeight()
        {
            try
            {
                if (_band == null || _root == null || _root.RowStyles.Count == 0) return;
                uint dpi = 0;

                try { dpi = GetDpiForWindow(Handle); } catch { }
                // The caption row is 40 logical pixels scaled by the window DPI; for example, 144
                // DPI gives 60. When the DPI is unavailable (0), the band's own TitleHeight is
                // used.
                float newH = (dpi >= 96u) ? (float)System.Math.Round(40d * (dpi / 96d)) : _band.TitleHeight();
                RowStyle rs = _root.RowStyles[0];
                if (rs.SizeType != SizeType.Absolute) rs.SizeType = SizeType.Absolute;
                // Each write triggers a layout of the root table, so values are written only when
                // they change.
                if (rs.Height != newH) rs.Height = newH;
            }
            catch { }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            // DeviceDpi reflects the actual monitor only once the handle exists, so the theme DPI
            // and metrics are refreshed here as well as in later DPI changes.
            base.OnHandleCreated(e);
            try
            {
                Theme.CurrentDpi = Compat.DeviceDpi(this);
                Theme.CurrentDpiWrites++;
            }
            catch { }
            MetricPanel.RefreshMetricsRecursive(this);
            SyncCaptionRowHeight();
            try { SyncSectionLayout(); } catch { }
            // Posted so the DPI relayout runs after handle creation and the first layout have
            // finished.
            try { BeginInvoke(new Action(RefreshDpiLayout)); } catch { }
        }
        internal int WindowDpi()
        {
            try { return (int)GetDpiForWindow(Handle); }
            catch { return 0; }
        }
        internal Control HostPanel() { return _host; }
        internal Control RootLayout() { return _root; }
        /// <summary>
        /// Packs the client point into an lParam the same way Windows does, so the name comes from
        /// the very same hit-test path. Masking with 0xFFFF keeps negative coordinates as
        /// two's-complement words.
        /// </summary>
        internal string CursorNameAt(int x, int y)
        {
            Point p = base.PointToScreen(new Point(x, y));
            long lp = ((long)p.X & 0xFFFF) | (((long)p.Y & 0xFFFF) << 16);
            switch (HitTestNonClient((IntPtr)lp))
            {
                case HTCAPTION_: return Messages.Sr();
                case HTMINBUTTON_: return Messages.SS();
                case HTMAXBUTTON_: return Messages.Ss();
                case HTCLOSE_: return Messages.ST();
                case HTLEFT_: return Messages.St();
                case HTRIGHT_: return Messages.SU();
                case HTTOP_: return Messages.Su();
                case HTBOTTOM_: return Messages.SV();
                case HTTOPLEFT_: return Messages.Sv();
                case HTTOPRIGHT_: return Messages.SW();
                case HTBOTTOMLEFT_: return Messages.Sw();
                case HTBOTTOMRIGHT_: return Messages.SX();
                default: return Messages.Sx();
            }
        }
        /// <summary>
        /// OnResizeBegin also fires when the window is only moved, so it just arms the flag. The
        /// freeze waits for an actual size change.
        /// </summary>
        protected override void OnResizeBegin(EventArgs e)
        {
            base.OnResizeBegin(e);
            _resizeDragActive = true;
        }
        protected override void OnResize(EventArgs e)
        {
            // The first size change of a drag suspends layout and turns drawing off with
            // WM_SETREDRAW(FALSE); later sizes are only counted. OnResizeEnd must undo both, or
            // the window stays unpainted.
            if (_resizeDragActive && !_resizeFrozen && base.IsHandleCreated)
            {
                _resizeFrozen = true;
                ResizeFreezeCountForDiagnostics++;
                try { SuspendLayout(); } catch { }
                try { SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); } catch { }
            }
            if (_resizeFrozen) ResizeSizesDuringFreezeForDiagnostics++;
            base.OnResize(e);
        }
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            _resizeDragActive = false;
            // Nothing to undo when the drag was a move without any size change.
            if (!_resizeFrozen) return;
            _resizeFrozen = false;
            // Drawing is switched back on before the layout pass so the final layout paints.
            // WM_SETREDRAW(TRUE) alone does not repaint, hence the Invalidate(true) at the end.
            try { SendMessage(Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero); } catch { }
            try { ResumeLayout(true); PerformLayout(); } catch { }
            try { if (_host != null) _host.PerformLayout(); } catch { }
            // Section row heights depend on the final width, so they are recomputed once here
            // rather than on every intermediate size.
            try { SyncSectionLayout(); } catch { }
            try { Invalidate(true); } catch { }
        }
        internal SidebarItem LicenseBlock() { return _licenseBlock; }
        /// <summary>
        /// Setup order matters. The minimum size is set before the client size so the first size is
        /// already clamped. Layout comes before config, and config before the tray. Resize and
        /// Shown are hooked last, so sizing during construction does not start section syncs.
        /// </summary>
        public MainForm()
        {
            _ctx = new DeployPlanner();
            _pageHeaderActions = new Dictionary<int, Control[]>();
            _pageHeaderActionsAllowed = new Dictionary<int, bool>();
            _workbenchTitle = Messages.SY();
            _workbenchSubtitle = Messages.Sy();
            _navIndex = -1;
            _navItems = new List<ItemTile>();
            _trayTip = Messages.c();
            _updateNotes = Messages.c();
            _primeReport = Messages.SZ();
            // int.MaxValue means no switch has been observed yet for the minimum-visible-hosts
            // figure.
            _visibleHostsMin = int.MaxValue;
            _sections = new List<Section>();
            LastSectionSyncReasonForDiagnostics = Messages.Sz();
            RestoreBreakdown = Messages.sA();
            _switchDetail = Messages.sa();
            _resizeTrace = new List<string>();
            _ctx.Owner = this;
            Text = Messages.NJ() + BridgeEnvironment.GetChannelBadge();
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            // Baseline for font-based autoscaling; WinForms scales the form by the current font's
            // size against these dimensions.
            AutoScaleDimensions = new SizeF(7f, 17f);
            Font = Theme.BodyFont();
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = MinimumClientSize();
            // Initial size in logical units, passed through the theme's DPI scaling.
            ClientSize = new Size(Theme.ScaleForDpi(1180), Theme.ScaleForDpi(860));
            ApplyMinimumSize();
            Icon = LoadAppIcon();
            BuildLayout();
            LoadConfig();
            SetupTray();
            Theme.StyleToolStrip(MainMenuStrip);
            Theme.StyleToolStrip(_trayMenu);
            ApplyThemeToSections();
            RefreshRunButtons();
            AppLogger.LogWarning(Messages.sB());
            {
                List<string> mj = EmbeddedResources.MissingResources();
                // Missing embedded resources are logged once at startup, with their names joined
                // into one line.
                if (mj.Count > 0) AppLogger.LogTagged(Messages.sb() + string.Join(Messages.sC(), mj.ToArray()));
            }
            Resize += OnFormResize;
            Shown += OnFormShown;
        }
        /// <summary>
        /// Section hosts are mounted lazily and can be detached, so they are not always inside the
        /// form's control tree and are themed one by one.
        /// </summary>
        private void ApplyThemeToSections()
        {
            Theme.ApplyThemeRecursive(this);

            for (int i = 0; i < _sections.Count; i++)
            {
                try
                {
                    Control host = _sections[i].Host;
                    if (host != null) Theme.ApplyThemeRecursive(host);
                }
                catch { }
            }
        }
        /// <summary>
        /// Compact mode (relay stopped) shows only the first and last columns at 50% each; full
        /// mode shows all five at 20%. Example: compact widths are 50, 0, 0, 0, 50. Hidden columns
        /// get 0%, so they collapse.
        /// </summary>
        private void SetVitalsCompact(bool compact)
        {
            try
            {
                if (_vitalsStrip == null || _vitalsCompact == compact) return;
                _vitalsCompact = compact;
                // Slots 0 and 4 are null, so those two cells are never hidden.
                Control[] cells = new Control[] { null, _cellAtas, _cellEa, _cellToday, null };
                for (int c = 0; c < 5; c++)
                {
                    bool vis = !compact || c == 0 || c == 4;
                    if (cells[c] != null) cells[c].Visible = vis;
                    _vitalsStrip.ColumnStyles[c].SizeType = SizeType.Percent;
                    _vitalsStrip.ColumnStyles[c].Width = vis ? (compact ? 50f : 20f) : 0f;
                }
                _vitalsStrip.PerformLayout();
            }
            catch { }
        }
        internal string DescribeVitalsState()
        {
            try
            {
                int[] cols = _vitalsStrip == null ? new int[0] : _vitalsStrip.GetColumnWidths();
                string widths = Messages.c();
                for (int i = 0; i < cols.Length; i++) widths += (i == 0 ? Messages.c() : Messages.BE()) + cols[i].ToString();
                string v = Messages.c();
                SlotCell[] cells = new SlotCell[] { _cellRelay, _cellAtas, _cellEa, _cellToday, _cellLic };
                for (int i = 0; i < cells.Length; i++)
                    v += (i == 0 ? Messages.c() : Messages.BE()) + ((cells[i] != null && cells[i].Visible) ? Messages.EX() : Messages.aO());
                return Messages.sc() + (_vitalsCompact ? Messages.mo() : Messages.mP()) + Messages.sD() + widths + Messages.EQ() + v;
            }
            catch (Exception e) { return Messages.mJ() + e.GetType().Name; }
        }
        /// <summary>
        /// running is whether the relay runs; downstreamCount and upstreamCount are the counts from
        /// RefreshStatus. When stopped every cell is Idle; when running, a side with a count of zero
        /// shows Warn.
        /// </summary>
        private void UpdateVitals(bool running, int downstreamCount, int upstreamCount)
        {
            try
            {
                if (_sumRelay == null) return;
                // Compact whenever the relay is not running.
                SetVitalsCompact(!running);
                _sumRelay.Text = running ? Messages.sE() : Messages.sd();
                _sumRelay.ForeColor = running ? Theme.StatusOk() : Theme.TextMuted2();
                SetDot(_dotRelay, running ? SlotState.Ok : SlotState.Idle, running);
                SetCell(_cellRelay, running ? SlotState.Ok : SlotState.Idle);
                _sumAtas.Text = running ? (downstreamCount > 0 ? Messages.EN() : Messages.se()) : Messages.sd();
                _sumAtas.ForeColor = downstreamCount > 0 ? Theme.StatusOk() : (running ? Theme.StatusWarn() : Theme.TextMuted2());
                SetDot(_dotAtas, downstreamCount > 0 ? SlotState.Ok : (running ? SlotState.Warn : SlotState.Idle), running);
                SetCell(_cellAtas, downstreamCount > 0 ? SlotState.Ok : (running ? SlotState.Warn : SlotState.Idle));
                _sumEa.Text = running ? (upstreamCount > 0 ? Messages.EN() : Messages.se()) : Messages.sd();
                _sumEa.ForeColor = upstreamCount > 0 ? Theme.StatusOk() : (running ? Theme.StatusWarn() : Theme.TextMuted2());
                SetDot(_dotEa, upstreamCount > 0 ? SlotState.Ok : (running ? SlotState.Warn : SlotState.Idle), running);
                SetCell(_cellEa, upstreamCount > 0 ? SlotState.Ok : (running ? SlotState.Warn : SlotState.Idle));
                int port = 0, http = 0;
                try { port = _ctx.Conn.DownstreamPort; http = _ctx.Conn.HttpPort; } catch { }
                // While running, the relay text is replaced by both configured ports; the ports
                // stay 0 if the connection config cannot be read.
                if (_sumRelay != null & running) _sumRelay.Text = Messages.sF() + port.ToString() + Messages.sf() + http.ToString();
                if (_sumToday != null)
                {
                    TradeJournal.JournalSummary st = TradeJournal.GetTodaySummary();
                    bool any = st.Orders > 0 || st.Acks > 0;
                    _sumToday.Text = any ? (Messages.sg() + st.Orders.ToString() + Messages.sH() + st.Acks.ToString()) : Messages.sG();
                    // Any rejected order today turns the cell Bad, even if other orders went
                    // through.
                    _sumToday.ForeColor = st.Rejected > 0 ? Theme.StatusBad() : (any ? Theme.StatusOk() : Theme.TextMuted2());
                    SetDot(_dotToday, st.Rejected > 0 ? SlotState.Bad : (any ? SlotState.Ok : SlotState.Idle), any);
                    SetCell(_cellToday, st.Rejected > 0 ? SlotState.Bad : (any ? SlotState.Ok : SlotState.Idle));
                }
                if (_statusConn != null)
                {
                    string r = running ? Messages.sI() : Messages.sh();
                    string aS = running ? (downstreamCount > 0 ? Messages.sj() : Messages.sJ()) : Messages.si();
                    string e = running ? (upstreamCount > 0 ? (Messages.sL() + upstreamCount.ToString()) : Messages.sk()) : Messages.sK();
                    _statusConn.Text = r + Messages.IA() + aS + Messages.IA() + e;
                    // Green only while running with both counts above zero; a zero count while
                    // running shows the warning colour.
                    _statusConn.ForeColor = !running ? Theme.TextMuted2() : (downstreamCount > 0 && upstreamCount > 0 ? Theme.StatusOk() : Theme.StatusWarn());
                }
            }
            catch { }
        }
        private static void SetDot(StatusDot d, SlotState s, bool lit) { try { if (d != null) d.SetDotState(s, lit); } catch { } }
        private static void SetCell(SlotCell c, SlotState s) { try { if (c != null) c.SetCellSlot(s); } catch { } }
        /// <summary>
        /// Root table: row 0 is the caption band across both columns; row 1 holds the sidebar and
        /// the right grid. The right grid rows are the page header, the page host, a 0-height
        /// action row and a 26-unit status strip.
        /// </summary>
        private void BuildLayout()
        {
            SuspendLayout();
            PassthroughPanel root = new PassthroughPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(164)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _root = root;

            // The single-row setup above is replaced: row styles are cleared and rebuilt as
            // caption plus content.
            root.RowCount = 2;
            root.RowStyles.Clear();

            _band = new TitleBar();
            _band.Subtitle = Messages.sl();
            _band.AddMinimizeRequested(OnMinimizeRequested);
            _band.AddMaximizeRequested(OnMaximizeRequested);
            _band.AddCloseRequested(OnCloseRequested);
            // Starting height; SyncCaptionRowHeight later sets the DPI-scaled value.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, _band.TitleHeight()));

            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            TableLayoutPanel right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, PageHeader.PreferredHeight()));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(26)));

            // All panels share _ctx; LoadConfig runs after BuildLayout and fills in its connection
            // settings and symbols.
            _deploy = new SetupPanel(_ctx, null);
            _symbols = new MappingPanel(_ctx);
            _run = new AcceptOrdersPanel(_ctx);
            _logsDiag = new LogDiagnosticsPanel(_ctx);
            _rithmic = new RegistrationPanel(new Action<string>(AppLogger.LogWarning));
            _host = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background(),
                Margin = new Padding(0)
            };
            try { _host.Layout += (s, e) => HostLayoutCountForDiagnostics++; } catch { }
            // Add order fixes the section indices: 0 run, 1 follow tabs, 2 symbols, 3 deploy, 4
            // logs, 5 registration. The sidebar, RefreshWorkbenchHeader and BuildRunButtons all
            // rely on these indices.
            AddSection(Messages.sM(), Messages.sm(), _run, 300, IconPainter.IconKind.Home, Messages.sN(), false);
            _followSeg = new TabbedPanel(new[] { Messages.sn(), Messages.sO(), Messages.so() }, new UserControl[] { _run.GetTradesView(), _run.GetReconView(), _run.GetRiskView() });
            AddSection(Messages.sP(), Messages.sP(), _followSeg, 320, IconPainter.IconKind.Activity, Messages.sp(), false);
            AddSection(Messages.jl(), Messages.jl(), _symbols, 430, IconPainter.IconKind.Swap, Messages.sQ(), false);
            AddSection(Messages.sq(), Messages.sq(), _deploy, 700, IconPainter.IconKind.Deploy, Messages.sR(), false);
            AddSection(Messages.sr(), Messages.sr(), _logsDiag, 340, IconPainter.IconKind.Doc, Messages.sS(), false);
            AddSection(Messages.ss(), Messages.ss(), _rithmic, 560, IconPainter.IconKind.Link, Messages.sT(), false);
            _licenseBlock = new SidebarItem(Messages.st(), ShowLicenseDialog);

            _navSettings = new ItemTile(-1, Messages.sU(), IconPainter.IconKind.Sliders, Theme.TextMuted2(), Messages.su(), OnSettingsNav, true, false);

            _rightGrid = right;

            _summaryStrip = BuildVitalsStrip();
            // Built for its cell and label references; the strip itself stays hidden.
            _summaryStrip.Visible = false;

            _workbenchHeader = new PageHeader();
            // Replays header actions recorded before the header existed; later calls to
            // SetPageHeaderActions go straight to the header.
            foreach (KeyValuePair<int, Control[]> pageHeaderAction in _pageHeaderActions)
            {
                _workbenchHeader.SetActions(pageHeaderAction.Key, pageHeaderAction.Value);
                bool actionsAllowed;
                if (_pageHeaderActionsAllowed.TryGetValue(pageHeaderAction.Key, out actionsAllowed))
                    _workbenchHeader.SetActionAllowed(pageHeaderAction.Key, actionsAllowed);
            }
            // Must come after the header exists, because it registers the run buttons as page 0
            // actions.
            BuildRunButtons();

            right.Controls.Add(_workbenchHeader, 0, 0);
            right.Controls.Add(_host, 0, 1);

            _status = new StatusStrip();
            _status.SizingGrip = false;
            _status.Dock = DockStyle.Fill;
            // Spring makes this label take all free width, pushing the other items to the right.
            _statusLeft = new ToolStripStatusLabel(Messages.sV()) { Spring = true };
            _statusLeft.TextAlign = ContentAlignment.MiddleLeft;

            // Hidden until an update is found. Added last, so it sits at the right end after the
            // connection label.
            _updateLink = new ToolStripStatusLabel(Messages.c()) { Visible = false, IsLink = true };
            _updateLink.Click += OnUpdateLinkClick;

            _status.Items.Add(_statusLeft);

            _statusConn = new ToolStripStatusLabel(Messages.c())
            {
                Spring = false,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Theme.TextMuted2()
            };
            _status.Items.Add(_statusConn);

            _status.Items.Add(_updateLink);
            right.Controls.Add(_status, 0, 3);

            root.Controls.Add(_band, 0, 0);
            root.SetColumnSpan(_band, 2);
            // The passthrough panel asks this callback whether a point on the band should act as
            // caption; points on caption buttons do not.
            root.CaptionPassthrough = IsCaptionPassthrough;

            int px = Theme.ScaleForDpi(8);
            root.EdgePad = px;

            Control nav = BuildSidebar();
            nav.Margin = new Padding(px, 0, 0, px);
            root.Controls.Add(nav, 0, 1);
            right.Margin = new Padding(0, 0, px, px);
            root.Controls.Add(right, 1, 1);

            Controls.Add(root);
            // ShowSection(0) needs the controls in place. Before the handle exists PrepareSection
            // returns early, so page 0 gets its layout later through PrimePages.
            ResumeLayout(true);
            ShowSection(0);
            Shown += OnShownSync;
            Load += OnFormLoad;
            _licenseChanged = OnLicenseChanged;
            // Debounce: OnFormResize restarts this timer, so PrimePages runs 400 ms after the last
            // resize.
            _primeTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _primeTimer.Tick += OnPrimeTimerTick;
            FormClosing += HandleFormClosing;
        }
        /// <summary>
        /// Sidebar layout: the nav stack fills the top, and settings plus the license block sit in
        /// the fixed 96-unit bottom row. The second column is 1 pixel wide and holds no control.
        /// </summary>
        private Control BuildSidebar()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Theme.Surface2(),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(96)));

            Panel stack = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface2(),
                Margin = new Padding(0),
                Padding = new Padding(0, Theme.ScaleForDpi(16), 0, 0)
            };

            // Display order differs from section order: section 2 is listed before section 1. Each
            // tile carries its section index, so clicks still open the right page.
            Control[] rev = new Control[]
            {
                CreateSidebarLabel(Messages.sv(), false),
                _navItems[0],
                _navItems[2],
                _navItems[1],
                CreateSidebarLabel(Messages.sW(), true),
                _navItems[3],
                _navItems[4],
                CreateSidebarLabel(Messages.sw(), true),
                _navItems[5]
            };
            // Top-docked controls are laid out from the back of the z-order, so the control added
            // last ends up highest. Adding in reverse therefore puts rev[0] at the top.
            for (int i = rev.Length - 1; i >= 0; i--) stack.Controls.Add(rev[i]);
            grid.Controls.Add(stack, 0, 0);

            TableLayoutPanel right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Surface2(),
                Margin = new Padding(0),
                Padding = new Padding(0),
                ColumnCount = 1,
                RowCount = 3
            };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(8)));

            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(48)));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(40)));

            Panel div = new Panel
            {
                Dock = DockStyle.Top,
                Height = Theme.ScaleForDpi(1),
                BackColor = Theme.Border2(),
                Margin = new Padding(Theme.ScaleForDpi(4), 0, Theme.ScaleForDpi(12), 0)
            };
            right.Controls.Add(div, 0, 0);

            _navSettings.Dock = DockStyle.Fill;
            _licenseBlock.Dock = DockStyle.Fill;
            right.Controls.Add(_navSettings, 0, 1);
            right.Controls.Add(_licenseBlock, 0, 2);

            grid.Controls.Add(right, 0, 1);
            return grid;
        }
        /// <summary>
        /// Grouped labels (small) get a tall top padding with a divider drawn 24 units down inside
        /// it. Math.Max keeps the line's end at or after its start on very narrow widths.
        /// </summary>
        private static Control CreateSidebarLabel(string label, bool small = false)
        {
            Label l = new Label
            {
                Text = label,
                Font = Theme.CaptionFont(),
                ForeColor = Theme.TextFaint2(),
                BackColor = Theme.Surface2(),
                Dock = DockStyle.Top,
                Height = Theme.MeasureLineHeight(Theme.CaptionFont()) + Theme.ScaleForDpi(small ? 64 : 24),
                Padding = new Padding(Theme.ScaleForDpi(16), Theme.ScaleForDpi(small ? 48 : 8), 0, 0),
                Margin = new Padding(0)
            };
            if (small)
            {
                l.Paint += (s, ea) =>
                {
                    using (Pen pen = new Pen(Theme.Border2()))
                    {
                        ea.Graphics.DrawLine(pen, Theme.ScaleForDpi(4), Theme.ScaleForDpi(24), Math.Max(Theme.ScaleForDpi(4), l.Width - Theme.ScaleForDpi(12)), Theme.ScaleForDpi(24));
                    }
                };
            }
            return l;
        }
        public int SectionCount() { return _sections.Count; }
        internal (int, TitleBar, Control, Control, Button, Button, Control, (Control, Control)) SnapshotLayoutState()
        {
            return (_navIndex, _band, _host, _summaryStrip, _btnStart, _btnStop,
                _navSettings, (_licenseBlock, _status));
        }
        /// <summary>
        /// Nulls become the empty message, so the header never receives null. The header text
        /// changes right away only while page 0 is showing.
        /// </summary>
        internal void SetWorkbenchTitles(string title, string subtitle)
        {
            _workbenchTitle = title ?? Messages.c();
            _workbenchSubtitle = subtitle ?? Messages.c();
            if (_navIndex == 0 && _workbenchHeader != null)
                _workbenchHeader.SetText(_workbenchTitle, _workbenchSubtitle);
        }
        /// <summary>
        /// Stores the actions for one page, dropping nulls and duplicates while keeping order;
        /// negative indices are ignored. The allowed flag defaults to true only when none was set,
        /// so an earlier disallow survives.
        /// </summary>
        internal void SetPageHeaderActions(int navIndex, params Control[] actions)
        {
            if (navIndex < 0) return;
            List<Control> uniqueActions = new List<Control>();
            if (actions != null)
            {
                foreach (Control action in actions)
                {
                    if (action != null && !uniqueActions.Contains(action))
                        uniqueActions.Add(action);
                }
            }
            _pageHeaderActions[navIndex] = uniqueActions.ToArray();
            if (!_pageHeaderActionsAllowed.ContainsKey(navIndex))
                _pageHeaderActionsAllowed[navIndex] = true;
            if (_workbenchHeader != null)
            {
                _workbenchHeader.SetActions(navIndex, _pageHeaderActions[navIndex]);
                // Shows the actions of the current page, which may differ from navIndex.
                _workbenchHeader.ShowActionsFor(_navIndex);
            }
        }
        internal void SetPageHeaderActionAllowed(int navIndex, bool allowed)
        {
            _pageHeaderActionsAllowed[navIndex] = allowed;
            if (_workbenchHeader != null) _workbenchHeader.SetActionAllowed(navIndex, allowed);
        }
        /// <summary>
        /// Page 0 uses the overridable workbench titles. Other pages use their section title with a
        /// fixed subtitle, and indices without a case (such as 4) get the default subtitle.
        /// </summary>
        private void RefreshWorkbenchHeader()
        {
            if (_workbenchHeader == null || _navIndex < 0 || _navIndex >= _sections.Count) return;
            string sectionTitle = _sections[_navIndex].Title;
            string sectionSubtitle;
            switch (_navIndex)
            {
                case 0:
                    sectionTitle = _workbenchTitle;
                    sectionSubtitle = _workbenchSubtitle;
                    break;
                case 1:
                    sectionSubtitle = Messages.sX();
                    break;
                case 2:
                    sectionSubtitle = Messages.sx();
                    break;
                case 3:
                    sectionSubtitle = Messages.sY();
                    break;
                case 5:
                    sectionSubtitle = Messages.sy();
                    break;
                case 6:
                    sectionSubtitle = Messages.sZ();
                    break;
                default:
                    sectionSubtitle = Messages.sz();
                    break;
            }

            _workbenchHeader.SetText(sectionTitle, sectionSubtitle);
            _workbenchHeader.ShowActionsFor(_navIndex);
            // The run buttons are checked again when page 0 shows, since relay state may have
            // changed while another page was visible.
            if (_navIndex == 0) RefreshRunButtons();
        }
        /// <summary>
        /// Each section is a host (scrolling, bars hidden) holding an auto-sized page docked to the
        /// top, whose single absolute row holds the body. height seeds both that row and
        /// FallbackHeight.
        /// </summary>
        private void AddSection(string navTitle, string sectionTitle, UserControl content, int height, IconPainter.IconKind symbol, string subtitle, bool solo = false)
        {
            // Taken before the add, so it equals the section's index in _sections and is the value
            // the nav tile reports on click.
            int idx = _sections.Count;

            ScrollBarHidingPanel host = new ScrollBarHidingPanel();

            TableLayoutPanel page = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(Theme.ScaleForDpi(24), Theme.ScaleForDpi(8), Theme.ScaleForDpi(24), Theme.ScaleForDpi(24))
            };
            page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            page.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

            content.Dock = DockStyle.Fill;
            content.Margin = new Padding(0);
            page.Controls.Add(content, 0, 0);

            host.Controls.Add(page);

            _sections.Add(new Section { Title = sectionTitle, NavTitle = navTitle, Host = host, Page = page, Body = content, Row = 0, FallbackHeight = height });
            ItemTile nav = new ItemTile(idx, navTitle, symbol, Theme.TextFaint2(), subtitle, ShowSection, solo, true);

            _navItems.Add(nav);
        }
        /// <summary>
        /// A host joins _host on first use only. The Parent check prevents adding it twice and also
        /// mounts again a host detached by ApplyDisplayMode.
        /// </summary>
        private void MountSection(Section s)
        {
            try
            {
                if (s == null || s.Host == null || _host == null) return;
                if (s.Host.Parent == null) _host.Controls.Add(s.Host);
            }
            catch { }
        }
        /// <summary>
        /// Returns -1 when there is no host or the count cannot be read.
        /// </summary>
        public int HostControlCount()
        {
            try { return _host == null ? -1 : _host.Controls.Count; }
            catch { return -1; }
        }
        /// <summary>
        /// Out-of-range indices are ignored. A target last laid out at a different host width is
        /// prepared again first, so it appears at the right height.
        /// </summary>
        public void ShowSection(int index)
        {
            if (index < 0 || index >= _sections.Count) return;
            Stopwatch total = Stopwatch.StartNew();
            int hostLayout0 = HostLayoutCountForDiagnostics;
            long prep = 0, swap = 0, sync = 0, reload = 0;
            try
            {
                Section target = _sections[index];
                int curW = _host == null ? 0 : _host.ClientSize.Width;
                bool resized = false;
                if (curW > 0 && target.LaidOutWidth != curW)
                {
                    Stopwatch tPrep = Stopwatch.StartNew();
                    PrepareSection(target, false);
                    tPrep.Stop();
                    prep = tPrep.ElapsedMilliseconds;
                    resized = true;
                }

                // Layout is suspended for the swap, so mounting, showing and hiding trigger one
                // layout afterwards instead of one per change.
                Stopwatch tSwap = Stopwatch.StartNew();
                SuspendLayout();
                _host.SuspendLayout();
                try
                {
                    Control targetHost = _sections[index].Host;
                    MountSection(_sections[index]);
                    _visibleHostsMin = Math.Min(_visibleHostsMin, CountVisibleHosts());
                    if (targetHost != null)
                    {
                        // The target is shown and raised before the others are hidden, so at least
                        // one host stays visible throughout. _visibleHostsMin records the lowest
                        // count seen; 0 would mean an empty frame was shown.
                        targetHost.Visible = true;
                        targetHost.BringToFront();
                        _visibleHostsMin = Math.Min(_visibleHostsMin, CountVisibleHosts());
                    }
                    for (int i = 0; i < _sections.Count; i++)
                    {
                        if (i == index) continue;
                        Control h = _sections[i].Host;
                        if (h != null && h.Visible) h.Visible = false;
                        _visibleHostsMin = Math.Min(_visibleHostsMin, CountVisibleHosts());
                    }

                    for (int i = 0; i < _navItems.Count; i++)
                        _navItems[i].Selected = (i == index);
                    _navIndex = index;
                    RefreshWorkbenchHeader();
                }
                finally
                {
                    // ResumeLayout(false) leaves layout to the single explicit PerformLayout
                    // below.
                    _host.ResumeLayout(false);
                    ResumeLayout(false);
                }

                if (_host != null) { _host.PerformLayout(); _host.Invalidate(); }
                tSwap.Stop();
                swap = tSwap.ElapsedMilliseconds;

                // Without a resize the sync step below is skipped, so the accept card is checked
                // here instead.
                if (!resized && _run != null)
                {
                    try { if (_run.IsAcceptCardShorterThanTable()) _run.RefreshAcceptLayout(); } catch { }
                }

                Stopwatch tSync = Stopwatch.StartNew();
                if (resized) { SyncSectionLayout(); if (_host != null) _host.PerformLayout(); }
                tSync.Stop();
                sync = tSync.ElapsedMilliseconds;
                // The logs page reloads its content every time it is shown.
                if (index == FindSectionByNavTitle(Messages.TA()))
                {
                    Stopwatch tReload = Stopwatch.StartNew();
                    try { _logsDiag.RefreshLogs(); } catch { }
                    tReload.Stop();
                    reload = tReload.ElapsedMilliseconds;
                }
            }
            catch { }
            finally
            {
                // Timings are stored in finally, so a failed switch still reports how far it got.
                total.Stop();
                _switchTotal = total.ElapsedMilliseconds;
                SetSwitchLayoutCount(HostLayoutCountForDiagnostics - hostLayout0);
                _switchPrep = prep;
                _switchSwap = swap;
                _switchSync = sync;
                _switchReload = reload;
                _switchDetail = string.Format(Messages.Ta(), total.ElapsedMilliseconds, prep, swap, sync, reload);
            }
        }
        /// <summary>
        /// Writes the measured height into the page row only when it differs by more than 1 pixel
        /// (430 against 431 is left alone), so rounding cannot cause endless relayout.
        /// </summary>
        private static void SyncPageHeight(Section s)
        {
            if (s == null || s.Page == null || s.Body == null) return;
            try
            {
                int want = MeasureSectionHeight(s);
                RowStyle rs = s.Page.RowStyles[s.Row];
                if (Math.Abs(rs.Height - want) <= 1) return;
                SetupPanel.LogDiagnostic(() => Messages.Bto() + ((int)rs.Height).ToString() + Messages.dm() + want.ToString());
                SyncPageHeightWritesForDiagnostics++;
                int delta = (int)Math.Abs(rs.Height - want);
                if (delta > SyncPageHeightMaxDeltaForDiagnostics)
                    SyncPageHeightMaxDeltaForDiagnostics = delta;
                // Suspending and resuming turns the SizeType and Height writes into a single page
                // layout.
                try { s.Page.SuspendLayout(); } catch { }
                rs.SizeType = SizeType.Absolute;
                rs.Height = want;
                try { s.Page.ResumeLayout(false); s.Page.PerformLayout(); } catch { }
            }
            catch { }
        }
        /// <summary>
        /// Lays out a section at the current host width while keeping it behind the visible page.
        /// With unmount set, the host is hidden again afterwards, even when preparation fails.
        /// </summary>
        private void PrepareSection(Section s, bool unmount)
        {
            try
            {
                if (s == null || s.Host == null || s.Body == null) return;
                // Without a handle the measurements below give no usable sizes.
                if (!IsHandleCreated) return;

                MountSection(s);
                s.Host.Visible = true;
                // The host is made visible so it can be measured, and sent to the back so the
                // current page stays on top.
                s.Host.SendToBack();
                if (_host != null) _host.PerformLayout();
                if (s.Body.Controls.Count > 0)
                {
                    TableLayoutPanel inner = s.Body.Controls[0] as TableLayoutPanel;
                    if (inner != null) Theme.RelayoutSection(inner);
                }

                SyncPageHeight(s);

                // Records the width, so ShowSection and PrimePages skip this section until the
                // width changes.
                if (_host != null) s.LaidOutWidth = _host.ClientSize.Width;

                try
                {
                    if (s.Body == _logsDiag) _logsDiag.PrewarmLayout();
                }
                catch { }
            }
            catch { }
            finally
            {
                if (unmount)
                {
                    try { s.Host.Visible = false; } catch { }
                }
            }
        }
        /// <summary>
        /// Lays out every hidden section in advance at the current host width, so later switches
        /// need no preparation. A width of 0 (minimized or not yet sized) skips the pass. The
        /// visible section is only marked, because SyncSectionLayout keeps it current.
        /// </summary>
        private void PrimePages()
        {
            try
            {
                if (_inThemeSync) ThemeSyncHeavyWorkForDiagnostics++;
                if (_host == null) { _primeReport = Messages.TB(); return; }
                int width = _host.ClientSize.Width;
                if (width <= 0) { _primeReport = Messages.Tb() + width.ToString() + Messages.TC(); return; }
                int done = 0;
                Stopwatch sw = Stopwatch.StartNew();
                foreach (Section s in _sections)
                {
                    if (s.Host == null || s.Body == null) continue;
                    if (s.LaidOutWidth == width) continue;
                    if (s.Host.Visible) { s.LaidOutWidth = width; continue; }
                    PrepareSection(s, true);
                    done++;
                }
                sw.Stop();
                PrimePagesCount += done;
                // Example: with 6 sections and 4 prepared, the report gives 4 done and 2 skipped.
                _primeReport = Messages.Tc() + done.ToString() + Messages.TD() + width.ToString()
                    + Messages.Td() + sw.ElapsedMilliseconds.ToString() + Messages.TE()
                    + (_sections.Count - done).ToString() + Messages.Te();
            }
            catch (Exception e) { _primeReport = Messages.TF() + e.Message + Messages.cg(); }
        }
        public string PrimeReport() { return _primeReport; }
        internal int SectionIndexOf(string navTitle)
        {
            return FindSectionByNavTitle(navTitle);
        }
        /// <summary>
        /// Exact ordinal match; the first section with that nav title wins, and -1 means none.
        /// </summary>
        private int FindSectionByNavTitle(string navTitle)
        {
            for (int i = 0; i < _sections.Count; i++)
                if (string.Equals(_sections[i].NavTitle, navTitle, StringComparison.Ordinal)) return i;
            return -1;
        }
        public void NavigateToSection(string navTitle, bool openDiag)
        {
            int i = FindSectionByNavTitle(navTitle);
            // Fallback: the first section whose title contains the text, compared ordinally and
            // case-sensitively.
            if (i < 0)
            {
                for (int j = 0; j < _sections.Count; j++)
                    if (!string.IsNullOrEmpty(_sections[j].Title) && _sections[j].Title.IndexOf(navTitle, StringComparison.Ordinal) >= 0) { i = j; break; }
            }
            if (i >= 0) ShowSection(i);
            if (openDiag) RefreshLogsPage(true);
        }
        public void RefreshLogsPage(bool openDetails)
        {
            try
            {
                NavigateTo(Messages.TA());
                if (_logsDiag != null) _logsDiag.ShowDiagnostics();
            }
            catch { }
            if (openDetails && _logsDiag != null) _logsDiag.ClearDiagnostics();
        }
        /// <summary>
        /// Five equal 20% columns: relay, the two connection cells, today's activity and license.
        /// It starts Idle and compact, because the relay is not running yet.
        /// </summary>
        private Control BuildVitalsStrip()
        {
            TableLayoutPanel strip = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Theme.Surface2(),
                Margin = new Padding(0),
                Padding = new Padding(24, 0, 24, 0)
            };
            for (int i = 0; i < 5; i++)
                strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            strip.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            _vitalsStrip = strip;

            strip.Controls.Add(CreateVitalsCell(Messages.sI(), Messages.sd(), out _dotRelay, out _sumRelay, out _cellRelay), 0, 0);

            strip.Controls.Add(CreateVitalsCell(Messages.Tf(), Messages.fL(), out _dotAtas, out _sumAtas, out _cellAtas), 1, 0);

            strip.Controls.Add(CreateVitalsCell(Messages.TG(), Messages.fL(), out _dotEa, out _sumEa, out _cellEa), 2, 0);

            strip.Controls.Add(CreateVitalsCell(Messages.Tg(), Messages.fL(), out _dotToday, out _sumToday, out _cellToday), 3, 0);

            strip.Controls.Add(CreateVitalsCell(Messages.TH(), Messages.fL(), out _dotLic, out _sumLic, out _cellLic), 4, 0);
            try
            {
                // Clicking the license cell opens the license dialog.
                _cellLic.Cursor = Cursors.Hand;
                _cellLic.Click += OnLicenseCellClick;
            }
            catch { }
            SetCell(_cellRelay, SlotState.Idle);
            SetCell(_cellAtas, SlotState.Idle);
            SetCell(_cellEa, SlotState.Idle);
            SetCell(_cellToday, SlotState.Idle);
            SetCell(_cellLic, SlotState.Idle);
            SetVitalsCompact(true);
            SetDot(_dotRelay, SlotState.Idle, false);
            SetDot(_dotAtas, SlotState.Idle, false);
            SetDot(_dotEa, SlotState.Idle, false);
            SetDot(_dotToday, SlotState.Idle, false);
            SetDot(_dotLic, SlotState.Idle, false);
            Theme.ReservedHook(_sumRelay, Messages.Th());
            Theme.ReservedHook(_sumAtas, Messages.TI());
            Theme.ReservedHook(_sumEa, Messages.Ti() + _ctx.Conn.DownstreamPort.ToString() + Messages.jB());
            Theme.ReservedHook(_sumRelay, Messages.TJ());
            return strip;
        }
        /// <summary>
        /// Cell layout: a 20-unit dot column, a 52-unit caption column and the rest for the value.
        /// UseMnemonic is false, so an ampersand in the text shows literally.
        /// </summary>
        private static Control CreateVitalsCell(string caption, string detail, out StatusDot dot, out Label valueLabel, out SlotCell cell)
        {
            dot = new StatusDot() { Anchor = AnchorStyles.None, Margin = new Padding(0) };
            Label cap = new Label
            {
                Text = caption,
                Dock = DockStyle.Fill,
                AutoSize = false,
                AutoEllipsis = true,
                UseMnemonic = false,
                ForeColor = Theme.TextFaint2(),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };
            valueLabel = new Label
            {
                Text = detail,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                UseMnemonic = false,
                Margin = new Padding(0)
            };
            var g = new SlotCell
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new Padding(0, 3, 24, 3)
            };
            cell = g;

            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(20)));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(52)));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            g.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            g.Controls.Add(dot, 0, 0);
            g.Controls.Add(cap, 1, 0);
            g.Controls.Add(valueLabel, 2, 0);
            return g;
        }
        /// <summary>
        /// None maps to Transparent, which SlotCell reads as "use the surface colour".
        /// </summary>
        private static Color SoftTint(SlotState s)
        {
            switch (s)
            {
                case SlotState.Ok: return Theme.StatusOkSoft();
                case SlotState.Warn: return Theme.StatusWarnSoft();
                case SlotState.Accent: return Theme.AccentSoft2();
                case SlotState.Idle: return Theme.StatusIdleSoft();
                case SlotState.Bad: return Theme.StatusBadSoft();
                default: return Color.Transparent;
            }
        }
        private static Color StrongTint(SlotState s)
        {
            switch (s)
            {
                case SlotState.Ok: return Theme.StatusOk();
                case SlotState.Warn: return Theme.StatusWarn();
                case SlotState.Accent: return Theme.Accent2();
                case SlotState.Idle: return Theme.StatusIdle();
                case SlotState.Bad: return Theme.StatusBad();
                default: return Color.Empty;
            }
        }
        /// <summary>
        /// sem is always Idle, so the license cell background stays neutral and only the dot, the
        /// lit flag and the text tint carry the state. Expired, clock rollback and invalid all map
        /// to Bad; any other state is unlit.
        /// </summary>
        private static void MapLicenseState(TripleRecord s, out SlotState sem, out SlotState dot, out bool lit, out Color tint)
        {
            sem = SlotState.Idle;
            switch (s)
            {
                case TripleRecord.Ok:
                    dot = SlotState.Ok; lit = true; tint = Theme.StatusOk(); return;
                case TripleRecord.ExpiringSoon:
                    dot = SlotState.Warn; lit = true; tint = Theme.StatusWarn(); return;
                case TripleRecord.Expired:
                case TripleRecord.ClockRollbackDetected:
                case TripleRecord.Invalid:
                    dot = SlotState.Bad; lit = true; tint = Theme.StatusBad(); return;
                default:
                    dot = SlotState.Idle; lit = false; tint = Theme.TextMuted2(); return;
            }
        }
        internal static string DescribeLicenseState(TripleRecord s)
        {
            SlotState sem, dot;
            bool lit;
            Color tint;
            MapLicenseState(s, out sem, out dot, out lit, out tint);
            return s.ToString() + Messages.Tj() + sem + Messages.TK() + dot + Messages.Tk() + lit + Messages.TL() +
                tint.R.ToString(Messages.pi()) + tint.G.ToString(Messages.pi()) + tint.B.ToString(Messages.pi());
        }
        internal int VisibleHostsMin() { return _visibleHostsMin; }
        internal void ResetVisibleHostsMin() { _visibleHostsMin = int.MaxValue; }
        private int CountVisibleHosts()
        {
            int n = 0;
            for (int i = 0; i < _sections.Count; i++)
            {
                try
                {
                    Control h = _sections[i].Host;
                    if (h != null && h.Visible) n++;
                }
                catch { }
            }
            return n;
        }
        public int SectionTotal() { return _sections.Count; }
        /// <summary>
        /// Takes the height from the first source that gives a positive value: the body's own
        /// report (IDeployHost), the inner control's height minus the slack added last time, its
        /// preferred height, then FallbackHeight. Slack is then added and the result clamped to
        /// 80..20000.
        /// </summary>
        private static int MeasureSectionHeight(Section s)
        {
            try
            {
                int body = 0;
                IDeployHost j = s.Body as IDeployHost;
                if (j != null)
                {
                    try { body = j.GetPreferredHeight(); } catch { body = 0; }
                }

                if (body <= 0 && s.Body.Controls.Count > 0)
                {
                    Control inner = s.Body.Controls[0];
                    // The inner control already fills a row that includes the previous slack.
                    // Subtracting that slack stops the height from growing by the slack on every
                    // pass. Example: inner 502 with previous slack 2 gives 500, plus slack 2 gives
                    // 502 again.
                    body = inner.Height - s.AppliedSlack;
                    if (body <= 0) body = inner.PreferredSize.Height;
                }
                if (body <= 0)
                {
                    body = (int)s.FallbackHeight;
                }

                // Slack is the body's vertical margin plus 2. It is remembered so the next
                // measurement can remove it.
                int slack = s.Body.Margin.Vertical + 2;
                s.AppliedSlack = slack;
                body += slack;
                if (body < 80) body = 80;
                if (body > 20000) body = 20000;
                return body;
            }
            catch { return (int)s.FallbackHeight; }
        }
        /// <summary>
        /// Resizes the page rows of visible sections to their measured content and passes the
        /// remaining viewport to DPI-aware bodies. It does nothing when there are no sections, the
        /// window is minimized or the client width is 0, since measuring then yields collapsed
        /// heights.
        /// </summary>
        public void SyncSectionLayout()
        {
            SetupPanel.LogDiagnostic(() => Messages.BtN());
            if (SetupPanel.IsLayoutDiagnosticsEnabled)
            {
                SectionSyncCountForDiagnostics++;
                try
                {
                    // Skips the first two frames so the recorded reason starts further up the call
                    // chain, and stops after about 160 characters.
                    StackTrace st = new StackTrace(2, false);
                    System.Text.StringBuilder rb = new System.Text.StringBuilder();
                    for (int i = 0; i < st.FrameCount && rb.Length < 160; i++)
                    {
                        System.Reflection.MethodBase f = st.GetFrame(i) == null ? null : st.GetFrame(i).GetMethod();
                        if (f == null) continue;
                        if (rb.Length > 0) rb.Append(Messages.Tl());
                        rb.Append(f.DeclaringType == null ? Messages.IG() : f.DeclaringType.Name).Append('.').Append(f.Name);
                    }
                    LastSectionSyncReasonForDiagnostics = rb.ToString();
                }
                catch { }
            }
            try
            {
                if (_inThemeSync) ThemeSyncHeavyWorkForDiagnostics++;
                if (_sections.Count == 0 || _host == null) return;
                if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0) return;
                bool moved = false;
                foreach (Section s in _sections)
                {
                    if (s.Page == null || s.Body == null) continue;
                    if (s.Host == null || !s.Host.Visible) continue;
                    Theme.IKeyboardAware sb = s.Body as Theme.IKeyboardAware;
                    // A body that reports keyboard activity keeps its row height, so the control
                    // in use is not moved under the user.
                    if (sb != null && sb.KeyboardActive) continue;
                    int before = (int)s.Page.RowStyles[s.Row].Height;
                    SyncPageHeight(s);
                    if ((int)s.Page.RowStyles[s.Row].Height != before) moved = true;

                    try
                    {
                        Theme.IDpiAware fs = s.Body as Theme.IDpiAware;
                        if (fs != null)
                        {
                            int page = (int)s.Page.RowStyles[s.Row].Height;
                            // Space left in the host below the page; negative when the page is
                            // taller than the viewport.
                            int viewportDef = s.Host.ClientSize.Height - page;

                            fs.ApplyDpi(viewportDef);
                        }
                    }
                    catch { }
                }
                // The host is laid out once, and only if some row changed.
                if (moved) _host.PerformLayout();
            }
            catch { }
        }
        /// <summary>
        /// Entries stay 0 for a missing row or a section whose lookup throws.
        /// </summary>
        public int[] GetPageRowHeights()
        {
            int[] outH = new int[_sections.Count];
            for (int i = 0; i < _sections.Count; i++)
            {
                try
                {
                    RowStyle rsty = _sections[i].Row < _sections[i].Page.RowStyles.Count ? _sections[i].Page.RowStyles[_sections[i].Row] : null;
                    outH[i] = rsty == null ? 0 : (int)rsty.Height;
                }
                catch { }
            }
            return outH;
        }
        public int[] GetBodyHeights()
        {
            int[] outH = new int[_sections.Count];
            for (int i = 0; i < _sections.Count; i++)
            {
                try
                {
                    if (_sections[i].Body != null && _sections[i].Body.Controls.Count > 0)
                        outH[i] = _sections[i].Body.Controls[0].Height;
                }
                catch { }
            }
            return outH;
        }
        public void PumpLayoutPasses()
        {
            try { Theme.ExpandAllToggles(); } catch { }
            // Three passes with message pumping, because each pass can change measurements that
            // the next pass then picks up.
            for (int i = 0; i < 3; i++) { SyncSectionLayout(); Application.DoEvents(); }
        }
        /// <summary>
        /// Registered as page 0 header actions. Stop starts hidden, since the relay is not running
        /// at startup.
        /// </summary>
        private void BuildRunButtons()
        {
            _btnStop = Theme.CreateButton(Messages.TM(), 100, OnStopClick);
            _btnStop.Anchor = AnchorStyles.Right;
            _btnStop.Margin = new Padding(4, 4, 4, 4);

            _btnStart = Theme.CreatePrimaryButton(Messages.Tm(), 100, OnStartClick);
            _btnStart.Anchor = AnchorStyles.Right;

            _btnStart.Margin = new Padding(4, 4, 0, 4);
            try { _btnStop.Visible = false; } catch { }
            Button btnDefaults = Theme.CreateGhostButton(Messages.TN(), OnDefaultsClick);
            SetPageHeaderActions(0, btnDefaults, _btnStop, _btnStart);
        }
        /// <summary>
        /// Exactly one of Start and Stop is visible: Start while stopped, Stop while running.
        /// Buttons are restyled only when something changed, because restyling repaints them.
        /// </summary>
        private void RefreshRunButtons()
        {
            bool run = false;
            try { run = _run != null && _run.IsRelayRunning(); } catch { }
            try
            {
                if (_btnStart != null)
                {
                    Theme.FlatButton prim = _btnStart as Theme.FlatButton;
                    bool wantVis = !run;
                    bool wantEnabled = !run;
                    bool wantPrimary = !run;
                    bool changed = _btnStart.Visible != wantVis || _btnStart.Enabled != wantEnabled
                                   || (prim != null && prim.IsPrimary != wantPrimary);
                    _btnStart.Visible = wantVis;
                    _btnStart.Enabled = wantEnabled;
                    if (prim != null) prim.IsPrimary = wantPrimary;
                    if (changed) Theme.RestyleButton(_btnStart);
                }
                if (_btnStop != null)
                {
                    Theme.FlatButton prim = _btnStop as Theme.FlatButton;
                    bool wantVis = run;
                    bool wantEnabled = run;
                    bool wantPrimary = run;
                    bool changed = _btnStop.Visible != wantVis || _btnStop.Enabled != wantEnabled
                                   || (prim != null && prim.IsPrimary != wantPrimary);
                    _btnStop.Visible = wantVis;
                    _btnStop.Enabled = wantEnabled;
                    if (prim != null) prim.IsPrimary = wantPrimary;
                    if (changed) Theme.RestyleButton(_btnStop);
                }
            }
            catch { }
        }
        public void ToggleTheme()
        {
            ApplyTheme(!Theme.IsDarkMode());
        }
        public int ThemeApplyCount() { return _themeApplyCount; }
        /// <summary>
        /// Asking for the current mode does nothing and is not counted. _inThemeSync marks layout
        /// work done during the switch for ThemeSyncHeavyWorkForDiagnostics.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            if (Theme.IsDarkMode() == dark) return;
            _themeApplyCount++;
            _inThemeSync = true;
            try { ApplyThemeCore(dark); }
            finally { _inThemeSync = false; }
        }
        private void ApplyThemeCore(bool dark)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Theme.SetDarkMode(dark);
            ApplyThemeToSections();

            Theme.StyleToolStrip(_trayMenu);
            try { _trayTheme.Checked = Theme.IsDarkMode(); } catch { }
            long t1 = sw.ElapsedMilliseconds;
            // false skips auto-restart, the update check, alerts and the layout sync; those stay
            // with the tray timer.
            RefreshStatus(false);
            long t2 = sw.ElapsedMilliseconds;
            SetStatusText(Messages.Tn() + Theme.ThemeName() + Messages.TO());
            LayoutChecks.WriteThemePref(Theme.IsDarkMode());
            long t3 = sw.ElapsedMilliseconds;
            Invalidate(true);
            // Cleared before pumping messages, so work run by DoEvents is not counted as
            // theme-sync work.
            _inThemeSync = false;
            Application.DoEvents();
            long t4 = sw.ElapsedMilliseconds;
            AppLogger.LogWarning(Messages.To() + Theme.ThemeName() + Messages.TP() + t4.ToString() + Messages.Tp() + t1.ToString() + Messages.TQ() + (t2 - t1).ToString() + Messages.Tq() + (t3 - t2).ToString() + Messages.TR() + (t4 - t3).ToString() + Messages.bl());
            // PrimePages and the layout sync are queued to run after the repaint; if queuing fails
            // (no handle), they run inline.
            try { BeginInvoke(new Action(AfterThemeApplied)); }
            catch
            {
                _inThemeSync = false;
                try { PrimePages(); } catch { }
                try { SyncSectionLayout(); } catch { }
            }
        }
        public void ShowLicenseDialog()
        {
            try
            {
                using (ActivationForm f = new ActivationForm(new ActivationHandler(ActivateLicense)))
                {
                    f.ShowDialog(this);
                }
                RefreshLicenseBlock();
            }
            catch (Exception e) { AppLogger.LogException(Messages.Tr(), e); }
        }
        /// <summary>
        /// error is assigned first, so the out parameter is set on every path. Exceptions become a
        /// false return carrying their message.
        /// </summary>
        private bool ActivateLicense(string key, out string error)
        {
            error = Messages.c();
            try
            {
                return LicenseManager.Instance().A(key, out error);
            }
            catch (Exception e)
            {
                error = Messages.TS() + e.Message;
                return false;
            }
        }
        public void ShowSettings() { ShowSettingsDialog(0); }
        internal void ShowSetupDialog() { ShowSettingsDialog(2); }
        /// <summary>
        /// ShowSettings opens page 0 first and ShowSetupDialog opens page 2.
        /// </summary>
        private void ShowSettingsDialog(int until)
        {
            try
            {
                using (SettingsForm dlg = new SettingsForm(this))
                {
                    dlg.GoToPage(until);
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception e) { AppLogger.LogException(Messages.Ts(), e); }
        }
        public void RefreshLicenseBlock()
        {
            try
            {
                if (_licenseBlock == null) return;
                LicenseManager cx = LicenseManager.Instance();
                Color tint;
                switch (cx.GetStatus())
                {
                    case TripleRecord.Ok: tint = Theme.StatusOk(); break;
                    case TripleRecord.ExpiringSoon: tint = Theme.StatusWarn(); break;
                    case TripleRecord.Expired:
                    case TripleRecord.Invalid: tint = Theme.StatusBad(); break;
                    default: tint = Theme.StatusIdle(); break;
                }
                string head = string.IsNullOrEmpty(cx.j()) ? Messages.TH() : cx.j();
                // The card line falls back when the key is empty or equals the placeholder
                // message.
                string sub = string.IsNullOrEmpty(cx.GetCardKey()) || cx.GetCardKey() == Messages.fL()
                    ? Messages.Tt() : (cx.GetCardKey() + Messages.TT());
                _licenseBlock.SetContent(head, sub, tint);
                if (_cellLic != null)
                {
                    string capHead = head;
                    // The cell shows only the part of the heading before the first separator. With
                    // no separator, or one at index 0, the heading is kept whole.
                    int headEnd = capHead.IndexOf(Messages.If(), StringComparison.Ordinal);
                    if (headEnd <= 0) headEnd = capHead.IndexOf(Messages.IA(), StringComparison.Ordinal);
                    if (headEnd > 0) capHead = capHead.Substring(0, headEnd);
                    SlotState csem, cdot;
                    bool clit;
                    Color ctint;
                    MapLicenseState(cx.GetStatus(), out csem, out cdot, out clit, out ctint);
                    SetCell(_cellLic, csem);
                    SetDot(_dotLic, cdot, clit);
                    if (_sumLic != null)
                    {
                        _sumLic.Text = capHead;
                        _sumLic.ForeColor = ctint;
                    }
                }
            }
            catch { }
        }
        internal string DescribeLicenseCell()
        {
            try
            {
                if (_cellLic == null) return Messages.Eq();
                Color back = _cellLic.CellBackColor();
                return Messages.TU() + _cellLic.CellSlot().ToString()
                    + Messages.Tu() + back.R.ToString(Messages.pi()) + back.G.ToString(Messages.pi()) + back.B.ToString(Messages.pi())
                    + Messages.TV() + Theme.StatusIdleSoft().R.ToString(Messages.pi()) + Theme.StatusIdleSoft().G.ToString(Messages.pi()) + Theme.StatusIdleSoft().B.ToString(Messages.pi())
                    + Messages.Tv() + (_dotLic == null ? Messages.IG() : _dotLic.CurrentSlot().ToString())
                    + Messages.TW() + (_dotLic != null && _dotLic.IsLit()).ToString()
                    + Messages.Tw() + (_sumLic == null ? Messages.IG() : (_sumLic.ForeColor.R.ToString(Messages.pi()) + _sumLic.ForeColor.G.ToString(Messages.pi()) + _sumLic.ForeColor.B.ToString(Messages.pi()))) + Messages.eR() + (_sumLic == null ? Messages.c() : _sumLic.Text) + Messages.cd();
            }
            catch (Exception e) { return Messages.mJ() + e.GetType().Name; }
        }
        public void OpenFolder(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                if (!Directory.Exists(path))
                {
                    MessageBox.Show(this, Messages.Sc() + path, Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                ProcessStartInfo psi = new ProcessStartInfo(Messages.SD(), Messages.Io() + path + Messages.Io()) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, Messages.Sd() + e.Message + Messages.bn() + path, Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Loads the merged settings into _ctx. On failure the previous connection config stays in
        /// place and Symbols is at least an empty list.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                string sel;
                JsonObject root = LayoutAudit.BridgeConfig.LoadMergedSettings(true, out sel);
                _ctx.ConfigSourceNote = sel;
                _ctx.ConfigPath = LayoutAudit.BridgeConfig.ResolveConfigPath();
                _ctx.ConfigFingerprint = ConfigFingerprint.Of(LayoutAudit.BridgeConfig.ResolveConfigPath());
                AppLogger.LogWarning(Messages.TX() + ConfigFingerprint.Display(_ctx.ConfigFingerprint) + Messages.Tx() + LayoutAudit.BridgeConfig.ResolveConfigPath());

                ProxyConfig c = new ProxyConfig();
                List<VolumeRule> syms = new List<VolumeRule>();
                LayoutAudit.BridgeConfig.ApplySettings(root, c, syms);
                var conn = root[Messages.g()] as JsonObject;
                var down = conn != null ? conn[Messages.Je()] as JsonObject : null;
                var http = conn != null ? conn[Messages.hZ()] as JsonObject : null;
                // Port entries in the nested connection objects override what ApplySettings
                // produced; a missing object or key keeps the earlier value.
                if (down != null) c.DownstreamPort = ReadInt(down, Messages.iX(), c.DownstreamPort);
                if (http != null) c.HttpPort = ReadInt(http, Messages.iX(), c.HttpPort);
                _ctx.Conn = c;
                _ctx.Symbols = syms;
                // Cleared before refilling, so repeated loads do not pile up warnings.
                _ctx.ConfigWarnings.Clear();
                _ctx.ConfigWarnings.AddRange(LayoutAudit.BridgeConfig.LastInertValueWarnings);
                if (_ctx.ConfigWarnings.Count > 0) _ctx.ConfigSourceNote += Messages.TY() + _ctx.ConfigWarnings.Count.ToString() + Messages.Ty();
            }
            catch (Exception e)
            {
                AppLogger.LogException(Messages.TZ(), e);
                _ctx.ConfigSourceNote = Messages.Tz() + e.Message;
                if (_ctx.Symbols == null) _ctx.Symbols = new List<VolumeRule>();
            }
        }
        /// <summary>
        /// Accepts an integer or a fractional number, which is truncated (5000.9 becomes 5000). A
        /// missing key or any other value returns fallback.
        /// </summary>
        private static int ReadInt(JsonObject o, string key, int fallback)
        {
            var n = o[key];
            if (n == null) return fallback;
            try { return n.GetValue<int>(); } catch { }
            try { return (int)n.GetValue<double>(); } catch { }
            return fallback;
        }

        public void ReloadRunState()
        {
            try { _run.RefreshRoleWarning(); } catch { }
            try { _run.RefreshStatus(); } catch { }
        }
        public void SetStatusText(string text)
        {
            try { if (_statusLeft != null) _statusLeft.Text = text ?? Messages.c(); } catch { }
        }
        public void SetStatusTextIfAny(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            SetStatusText(text);
        }
        public string StatusText()
        {
            try { return _statusLeft == null ? Messages.c() : _statusLeft.Text; }
            catch { return Messages.c(); }
        }
        public AtasBridgeRelay.RelayStatus GetRelayStatus()
        {
            try { return _run == null ? null : _run.GetRelayStatus(); }
            catch { return null; }
        }
        public DeployPlanner GetAppContext() { return _ctx; }
        public int PageCount() { return _sections.Count; }
        public void NavigateToIndex(int index, bool openDetails = false)
        {
            ShowSection(index);
            if (openDetails) RefreshLogsPage(true);
        }
        public void NavigateToTitle(string navTitle, bool openDetails)
        {
            NavigateToSection(navTitle, openDetails);
        }
        public void NavigateTo(string navTitle)
        {
            NavigateToSection(navTitle, false);
        }
        public string GetSectionTitle(int index)
        {
            if (index < 0 || index >= _sections.Count) return Messages.c();
            return _sections[index].NavTitle;
        }
        public RegistrationPanel RithmicPanel() { return _rithmic; }
        public TabbedPanel FollowSegment() { return _followSeg; }
        public SummaryCard Indicators() { return _indicators; }
        public LogDiagnosticsPanel LogsPage() { return _logsDiag; }
        public MappingPanel SymbolsPage() { return _symbols; }
        public AcceptOrdersPanel RunPanel() { return _run; }
        public SetupPanel DeployPage() { return _deploy; }
        public Control GetSectionHost(int index)
        {
            if (index < 0 || index >= _sections.Count) return null;
            return _sections[index].Host;
        }
        public void RefreshAllData()
        {
            try { _symbols?.ReloadSettings(); } catch { }
            try { _run?.RefreshRoleWarning(); } catch { }
            try { _run?.RefreshStatus(); } catch { }
        }
        /// <summary>
        /// Makes the tray visible again, restores the window, shows it and raises it. Each step is
        /// timed into RestoreBreakdown.
        /// </summary>
        public void ShowMainWindow()
        {
            try
            {
                Stopwatch total = Stopwatch.StartNew();
                Stopwatch tPrecheck = Stopwatch.StartNew();

                if (_tray != null) _tray.Visible = true;
                tPrecheck.Stop();
                long pre = tPrecheck.ElapsedMilliseconds;

                Stopwatch tMin = Stopwatch.StartNew();
                // Restored from minimized before Show, otherwise the window would reappear still
                // minimized.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                tMin.Stop(); long min = tMin.ElapsedMilliseconds;
                long maxR;
                maxR = 0;
                Stopwatch tShow = Stopwatch.StartNew(); Show(); tShow.Stop(); long show = tShow.ElapsedMilliseconds;
                Stopwatch tFront = Stopwatch.StartNew(); Activate(); tFront.Stop(); long front = tFront.ElapsedMilliseconds;
                Stopwatch tFocus = Stopwatch.StartNew(); BringToFront(); Focus(); tFocus.Stop(); long focus = tFocus.ElapsedMilliseconds;

                total.Stop();
                RestoreBreakdown = Messages.tA() + pre.ToString() + Messages.ta() + maxR.ToString() + Messages.tB() + min.ToString()
                    + Messages.tb() + show.ToString() + Messages.tC() + front.ToString() + Messages.tc() + focus.ToString()
                    + Messages.tD() + total.ElapsedMilliseconds.ToString() + Messages.L();
            }
            catch { }
        }
        public void SaveRunState()
        {
            try { _run?.StopRelay(true); } catch { }
        }
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PersistBounds
        {
            get { return _persistBounds; }
            set { _persistBounds = value; }
        }
        /// <summary>
        /// The saved size is clamped to MinimumSize..10000 and the rect moved onto a screen. Bounds
        /// are set in the normal state before maximizing, so RestoreBounds keeps the saved rect.
        /// </summary>
        public void RestoreWindowBounds()
        {
            try
            {
                Rectangle saved;
                bool maximized;
                if (!LayoutChecks.TryLoadLayout(out saved, out maximized)) return;
                int width = Math.Max(MinimumSize.Width, Math.Min(saved.Width, 10000));
                int height = Math.Max(MinimumSize.Height, Math.Min(saved.Height, 10000));
                Rectangle bounds = new Rectangle(saved.X, saved.Y, width, height);
                bounds = ClampRectToScreens(bounds, GetWorkingAreas());
                // Manual is needed, otherwise CenterScreen overrides the location on the first
                // show.
                StartPosition = FormStartPosition.Manual;
                WindowState = FormWindowState.Normal;
                Bounds = bounds;
                if (maximized) WindowState = FormWindowState.Maximized;
            }
            catch (Exception e) { AppLogger.LogTagged(Messages.td() + e.Message); }
        }
        internal static bool IsRectVisibleOnScreen(Rectangle rect)
        {
            return IsRectVisibleOnAny(rect, null);
        }
        /// <summary>
        /// A rect counts as visible when one area overlaps it by at least 120×40, or by its full
        /// size when it is smaller; for example, a rect 100 wide needs all 100. Null or empty areas
        /// mean every screen's working area. A failure counts as not visible.
        /// </summary>
        internal static bool IsRectVisibleOnAny(Rectangle rect, Rectangle[] areas)
        {
            try
            {
                if (areas == null || areas.Length == 0)
                {
                    List<Rectangle> all = new List<Rectangle>();
                    foreach (Screen screen in Screen.AllScreens) all.Add(screen.WorkingArea);
                    areas = all.ToArray();
                }
                foreach (Rectangle area in areas)
                {
                    Rectangle hit = Rectangle.Intersect(area, rect);
                    if (hit.Width >= Math.Min(120, rect.Width) && hit.Height >= Math.Min(40, rect.Height)) return true;
                }
            }
            catch { }
            return false;
        }
        internal static Size MinimumClientSize()
        {
            return new Size(Theme.ScaleForDpi(1024), Theme.ScaleForDpi(620));
        }
        internal static Rectangle[] GetWorkingAreas()
        {
            List<Rectangle> areas = new List<Rectangle>();
            try
            {
                foreach (Screen screen in Screen.AllScreens) areas.Add(screen.WorkingArea);
            }
            catch { }
            return areas.ToArray();
        }
        /// <summary>
        /// Picks the largest area by pixel count, computed in long to avoid overflow. Zero-sized
        /// areas are skipped; Rectangle.Empty is returned when none remain.
        /// </summary>
        internal static Rectangle LargestScreenArea(Rectangle[] areas)
        {
            Rectangle best = Rectangle.Empty;
            if (areas == null) return best;
            long bestArea = -1L;
            foreach (Rectangle area in areas)
            {
                if (area.Width <= 0 || area.Height <= 0) continue;
                long size = (long)area.Width * area.Height;
                if (size > bestArea) { bestArea = size; best = area; }
            }
            return best;
        }
        internal static Rectangle LargestWorkingArea()
        {
            return LargestScreenArea(GetWorkingAreas());
        }
        internal static Size ClampSize(Size size, Size limit)
        {
            // A non-positive limit means no limit.
            if (limit.Width <= 0 || limit.Height <= 0) return size;
            return new Size(Math.Min(size.Width, limit.Width), Math.Min(size.Height, limit.Height));
        }
        /// <summary>
        /// Picks the area with the most overlap; if nothing overlaps, the first valid area wins
        /// (overlap 0 beats -1). The rect is shrunk to fit and then shifted inside. Example: x
        /// 1800, width 400 on an area spanning 0..1920 gives x 1520.
        /// </summary>
        internal static Rectangle ClampRectToScreens(Rectangle rect, Rectangle[] areas)
        {
            if (areas == null || areas.Length == 0) return rect;
            Rectangle best = Rectangle.Empty;
            long bestOverlap = -1L;
            foreach (Rectangle area in areas)
            {
                if (area.Width <= 0 || area.Height <= 0) continue;
                Rectangle hit = Rectangle.Intersect(area, rect);
                long overlap = (long)hit.Width * hit.Height;
                if (overlap > bestOverlap) { bestOverlap = overlap; best = area; }
            }
            if (best.Width <= 0) return rect;
            int width = Math.Min(rect.Width, best.Width);
            int height = Math.Min(rect.Height, best.Height);
            int x = Math.Min(Math.Max(rect.X, best.Left), best.Right - width);
            int y = Math.Min(Math.Max(rect.Y, best.Top), best.Bottom - height);
            return new Rectangle(x, y, width, height);
        }
        /// <summary>
        /// Caps the scaled minimum at the largest working area so the window still fits a small
        /// display; for example, a minimum 1536 wide on a 1366-wide screen becomes 1366. The client
        /// size is then adjusted to respect both limits.
        /// </summary>
        internal void ApplyMinimumSize()
        {
            try
            {
                Rectangle area = LargestWorkingArea();
                if (area.Width <= 0 || area.Height <= 0) return;
                MinimumSize = ClampSize(MinimumClientSize(), area.Size);
                Size client = new Size(Math.Min(ClientSize.Width, area.Width), Math.Min(ClientSize.Height, area.Height));
                if (client.Width < MinimumSize.Width) client.Width = MinimumSize.Width;
                if (client.Height < MinimumSize.Height) client.Height = MinimumSize.Height;
                if (client != ClientSize) ClientSize = client;
            }
            catch (Exception e) { AppLogger.LogTagged(Messages.tE() + e.Message); }
        }
        /// <summary>
        /// Only when PersistBounds is set. A maximized or minimized window saves RestoreBounds, so
        /// the normal rect is kept together with the maximized flag.
        /// </summary>
        private void SaveWindowBounds()
        {
            if (!PersistBounds) return;
            try
            {
                bool maximized = WindowState == FormWindowState.Maximized;
                Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                if (bounds.Width <= 0 || bounds.Height <= 0) return;
                LayoutChecks.SaveLayout(bounds, maximized);
            }
            catch { }
        }
        /// <summary>
        /// Bounds are saved on every close attempt. ExitApplication sets _reallyExit, so its own
        /// Close skips the prompt. Only user closes are intercepted; other close reasons proceed.
        /// Action None lets the close go ahead; otherwise the close is cancelled and replaced by
        /// tray, exit or a prompt.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                SaveWindowBounds();
                if (_reallyExit)
                {
                    DisposeTray();
                    return;
                }
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    CloseDecision action = ActionStorage.ResolveCloseAction(ActionStorage.LoadAction(null), _tray != null, HeadlessMode);
                    if (action == CloseDecision.Close) return;
                    e.Cancel = true;
                    if (action == CloseDecision.Tray) HideToTray();
                    else if (action == CloseDecision.Exit) ExitApplication();
                    else AskCloseAction();
                }
            }
            catch (Exception ex) { AppLogger.LogException(Messages.te(), ex); }
        }
        /// <summary>
        /// AskCloseForDiagnostics, when set, replaces the dialog. A choice is saved only when
        /// Remember is set and it is not Ask. Ask itself does nothing, which leaves the window
        /// open.
        /// </summary>
        private void AskCloseAction()
        {
            bool running = false;
            try { running = _run != null && _run.IsRelayRunning(); } catch { }
            string message = running ? Messages.tf() : Messages.tF();
            AskCloseCountForDiagnostics++;
            StartupChoice choice;
            Func<StartupChoice> ask = AskCloseForDiagnostics;
            if (ask != null)
            {
                choice = ask();
            }
            else
            {
                choice = default(StartupChoice);
                try
                {
                    using (StartupDialog dlg = StartupDialog.Create(message))
                    {
                        dlg.ShowDialog(this);
                        choice.Action = dlg.ChosenAction();
                        choice.Remember = dlg.RememberChoice();
                    }
                }
                catch (Exception e)
                {
                    AppLogger.LogException(Messages.tG(), e);
                    choice = AskCloseWithMessageBox(message);
                }
            }
            if (choice.Remember && choice.Action != CloseAction.Ask) ActionStorage.SaveAction(choice.Action, null);
            if (choice.Action == CloseAction.Tray)
            {
                HideToTray();
                return;
            }
            if (choice.Action == CloseAction.Exit) ExitApplication();
        }
        /// <summary>
        /// Yes hides to the tray, No exits, Cancel returns Ask and the window stays. If even the
        /// message box fails, the result is Exit so closing is not blocked.
        /// </summary>
        private StartupChoice AskCloseWithMessageBox(string message)
        {
            StartupChoice choice = default(StartupChoice);
            choice.Action = CloseAction.Ask;
            choice.Remember = false;
            try
            {
                DialogResult answer = MessageBox.Show(this, message, Messages.HX(), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (answer == DialogResult.Yes) choice.Action = CloseAction.Tray;
                else if (answer == DialogResult.No) choice.Action = CloseAction.Exit;
            }
            catch (Exception e)
            {
                AppLogger.LogException(Messages.tg(), e);
                choice.Action = CloseAction.Exit;
            }
            return choice;
        }
        /// <summary>
        /// Disposing the tray here removes the notification-area icon, which would otherwise linger
        /// until the pointer passes over it.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try { DisposeTray(); } catch { }
        }
        internal Control[] GetVitalsCells()
        {
            return new Control[] { _cellRelay, _cellAtas, _cellEa, _cellToday };
        }
        internal string GetLogsReport()
        {
            try { return _logsDiag == null ? Messages.Eq() : _logsDiag.GetDiagnosticsText(); }
            catch (Exception e) { return Messages.mJ() + e.GetType().Name; }
        }
        internal string GetLogsSnapshot()
        {
            try { return _logsDiag == null ? Messages.Eq() : _logsDiag.GetLogsText(); }
            catch { return Messages.SJ(); }
        }
        internal long[] SwitchTimings()
        {
            return new long[] { _switchTotal, _switchPrep, _switchSwap, _switchSync, _switchReload };
        }
        internal int SwitchLayoutCount() { return _switchLayoutCount; }
        private void SetSwitchLayoutCount(int value) { _switchLayoutCount = value; }
        internal int HostClientWidth()
        {
            try { return _host != null ? _host.ClientSize.Width : 0; }
            catch { return 0; }
        }
        internal string DescribeLayoutState()
        {
            try
            {
                bool visible = _summaryStrip != null && _summaryStrip.Visible;
                bool docked = _summaryStrip != null && _rightGrid != null && _summaryStrip.Parent == _rightGrid && _rightGrid.GetRow(_summaryStrip) == 0;
                string host = _host != null ? _host.Height.ToString() : Messages.tH();
                string conn = _statusConn == null ? Messages.Eq() : _statusConn.Text;
                return Messages.th() + visible.ToString() + Messages.tI() + docked.ToString() + Messages.mQ() + host + Messages.ti() + conn + Messages.cd();
            }
            catch { return Messages.SJ(); }
        }
        public void StartSizeWatch()
        {
            try
            {
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1000 };
                t.Tick += OnSizeWatchTick;
                t.Start();
                _sizeWatchTimer = t;
                LogSizeWatch();
                AppLogger.LogWarning(Messages.tJ());
            }
            catch { }
        }
        private void LogSizeWatch()
        {
            try
            {
                int hostTop = 0;
                string hostClient = Messages.IG();
                if (_host != null)
                {
                    hostClient = _host.ClientSize.Width.ToString() + Messages.dE() + _host.ClientSize.Height.ToString();

                    ScrollableControl sc = _host.Parent as ScrollableControl;
                    if (sc != null) hostTop = Math.Abs(sc.AutoScrollPosition.Y);
                }
                RegistrationPanel rp = _rithmic;
                string fwSize = rp == null ? Messages.IG() : ((Control)rp).Width.ToString() + Messages.dE() + ((Control)rp).Height.ToString();
                string fwTab = rp == null ? Messages.IG() : rp.DescribeLogSize;
                int fwPage = 0;
                for (int i = 0; i < _sections.Count; i++)
                    if (_sections[i].Body == (Control)rp && _sections[i].Page != null) fwPage = _sections[i].Page.Height;
                string scroll = Messages.c();
                try
                {
                    for (int i = 0; i < _sections.Count; i++)
                    {
                        Section s = _sections[i];
                        if (s.Body != (Control)rp) continue;
                        int inner = s.Body.Controls.Count > 0 ? s.Body.Controls[0].Height : -1;
                        float rowH = s.Page == null ? -1f : s.Page.RowStyles[s.Row].Height;
                        scroll = Messages.tj() + s.Body.Height.ToString() + Messages.tK() + inner.ToString() + Messages.tk() + s.Body.Margin.Vertical.ToString() + Messages.tL() + rowH.ToString() + Messages.tl() + MeasureSectionHeight(s).ToString();
                    }
                }
                catch { }
                AppLogger.LogWarning(Messages.tM() + Width.ToString() + Messages.dE() + Height.ToString()
                    + Messages.tm() + ClientSize.Width.ToString() + Messages.dE() + ClientSize.Height.ToString()
                    + Messages.tN() + WindowState.ToString()
                    + Messages.tn() + hostClient + Messages.tO() + hostTop.ToString()
                    + Messages.to() + fwSize + Messages.tP() + fwTab + Messages.tp() + fwPage.ToString() + scroll);
            }
            catch { }
        }
        /// <summary>
        /// Flags a mismatch when the tile count differs from the section count or when not exactly
        /// one tile is selected.
        /// </summary>
        public string BuildStatusReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.tQ());
            StatusDot[] dots = new StatusDot[] { _dotRelay, _dotAtas, _dotEa, _dotToday };
            string[] names = new string[] { Messages.sI(), Messages.Js(), Messages.TG(), Messages.tq() };
            for (int i = 0; i < dots.Length; i++)
            {
                StatusDot d = dots[i];
                if (d == null) { sb.AppendLine(Messages.bI() + names[i] + Messages.tR()); continue; }
                Rectangle tRect = Rectangle.Empty;
                try { tRect = d.RectangleToScreen(d.ClientRectangle); } catch { }
                string col = string.Format(Messages.tr(), d.CurrentColor().R, d.CurrentColor().G, d.CurrentColor().B);
                sb.AppendLine(string.Format(Messages.tS(), d.Width == 8 && d.Height == 8 && d.Visible ? Messages.ae() : Messages.aE(), names[i], d.Width, d.Height, tRect.X, tRect.Y, col, d.IsLit() ? Messages.tT() : Messages.ts(), d.Visible));
            }
            sb.AppendLine(Messages.tt());
            int activeReal = 0;
            for (int i = 0; i < _navItems.Count; i++)
            {
                ItemTile it = _navItems[i];
                if (it.Selected) activeReal++;
                bool tabDrawnH = it.Height == Theme.ScaleForDpi(48) && it.Width > 0;
                bool tabVisible = it.Visible;
                sb.AppendLine(string.Format(Messages.tU(), tabDrawnH && tabVisible ? Messages.ae() : Messages.aE(), i + 1, it.GetLabel(), it.Width, it.Height, it.Selected, tabVisible));
            }

            sb.AppendLine(string.Format(Messages.tu(), _navItems.Count, _sections.Count, activeReal));
            if (_navItems.Count != _sections.Count || activeReal != 1) sb.AppendLine(Messages.tV());
            return sb.ToString();
        }
        /// <summary>
        /// The scroll range is Maximum − client height + 1; fraction 0 is the top and 1 the bottom.
        /// AutoScrollPosition is set positive but reads back negative, hence Abs.
        /// </summary>
        public int ScrollToFraction(double fraction)
        {
            try
            {
                ScrollableControl vp = ActiveScrollHost();
                if (vp == null) return 0;
                int range = Math.Max(0, vp.VerticalScroll.Maximum - vp.ClientSize.Height + 1);
                vp.AutoScrollPosition = new Point(0, (int)(range * fraction));
                vp.PerformLayout();
                Application.DoEvents();
                return Math.Abs(vp.AutoScrollPosition.Y);
            }
            catch { return 0; }
        }
        private ScrollableControl ActiveScrollHost()
        {
            try
            {
                if (_navIndex < 0 || _navIndex >= _sections.Count) return null;
                return _sections[_navIndex].Host as ScrollableControl;
            }
            catch { return null; }
        }
        public string BuildContrastReport()
        {
            List<string> offenders = new List<string>();
            int visible = 0;
            CollectBrightControls(this, this, offenders, ref visible);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.tv() + Theme.ThemeName() + Messages.tW());
            sb.AppendLine(Messages.tw() + visible.ToString() + Messages.tX() + offenders.Count.ToString() + Messages.Lj());
            for (int i = 0; i < System.Math.Min(8, offenders.Count); i++) sb.AppendLine(Messages.Qo() + offenders[i]);
            sb.AppendLine(offenders.Count == 0 ? Messages.tY() : Messages.tx());
            return sb.ToString();
        }
        /// <summary>
        /// Counts visible controls and lists those whose effective background has a relative
        /// luminance above 0.75; for example, (200,200,200) is about 0.78. Hidden controls and
        /// their children are skipped.
        /// </summary>
        private static void CollectBrightControls(Control reference, Control c, List<string> offenders, ref int visible)
        {
            if (!c.Visible) return;
            visible++;
            Color cb = EffectiveBackColor(c, reference);
            if (cb != Color.Transparent)
            {
                double lum = (0.2126 * cb.R + 0.7152 * cb.G + 0.0722 * cb.B) / 255.0;
                if (lum > 0.75)
                {
                    string col = c.GetType().Name;
                    try { if (!string.IsNullOrEmpty(c.Text)) col += Messages.Qj() + Abbreviate(c.Text) + Messages.QK(); } catch { }
                    offenders.Add(col + Messages.ty() + cb.R.ToString(Messages.pi()) + cb.G.ToString(Messages.pi()) + cb.B.ToString(Messages.pi()) + Messages.tZ() + (c.Parent == null ? Messages.Hh() : c.Parent.GetType().Name));
                }
            }
            foreach (Control k in c.Controls) CollectBrightControls(reference, k, offenders, ref visible);
        }
        /// <summary>
        /// Walks up the parents to the first non-transparent BackColor, stopping at reference.
        /// </summary>
        private static Color EffectiveBackColor(Control c, Control reference)
        {
            for (Control p = c; p != null; p = p.Parent)
            {
                if (p.BackColor != Color.Transparent) return p.BackColor;
                if (p == reference) break;
            }
            return Color.Transparent;
        }
        /// <summary>
        /// Line breaks are replaced, and text longer than 18 characters is cut to 18 plus a marker.
        /// </summary>
        private static string Abbreviate(string s)
        {
            if (s == null) return Messages.c();
            s = s.Replace(Messages.ou(), Messages.CK()).Replace(Messages.aJ(), Messages.CK());
            return s.Length > 18 ? s.Substring(0, 18) + Messages.Ps() : s;
        }
        public string BuildSectionSizeReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.tz());
            foreach (Section s in _sections)
            {
                int body = 0, hr = 0; bool byMetric = false;
                try
                {
                    hr = s.Host.ClientSize.Height;
                    if (s.Body.Controls.Count > 0) body = s.Body.Controls[0].Height;
                    ScrollableControl sc = s.Host as ScrollableControl;
                    byMetric = sc != null && sc.VerticalScroll.Visible;
                }
                catch { }
                int overflow = s.Host.Visible ? Math.Max(0, hr - body) : 0;
                RowStyle rsty = s.Row < s.Page.RowStyles.Count ? s.Page.RowStyles[s.Row] : null;
                sb.AppendLine(string.Format(Messages.UA(), s.Title, s.Host.Visible ? Messages.UB() : Messages.Ua(), (int)(rsty == null ? 0 : rsty.Height), hr, body, byMetric ? Messages.UB() : Messages.Ua(), overflow));
            }
            return sb.ToString();
        }
        public string BuildSectionReport(int index)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (index < 0 || index >= _sections.Count) return sb.ToString();
            Control body = _sections[index].Body;
            ScrollableControl host = body as ScrollableControl;
            sb.AppendLine(Messages.Ub() + _sections[index].Title + Messages.UC());
            sb.AppendLine(Messages.Uc() + body.Height.ToString() + Messages.UD() + ((host != null && host.AutoScroll)).ToString() + Messages.Ud() + (host != null ? host.AutoScrollPosition.Y : 0).ToString() + Messages.UE() + ((host != null && host.VerticalScroll.Visible)).ToString());
            if (body.Controls.Count == 0) return sb.ToString();
            Control inner = body.Controls[0];
            sb.AppendLine(Messages.Ue() + inner.GetType().Name + Messages.UF() + inner.Height.ToString() + Messages.Uf() + inner.Width.ToString() + Messages.UG() + inner.Dock.ToString() + Messages.Ug() + inner.AutoSize.ToString());
            AppendControlTree(sb, inner, 1);
            return sb.ToString();
        }
        private static void AppendControlTree(System.Text.StringBuilder sb, Control c, int depth)
        {
            if (depth > 3) return;
            foreach (Control k in c.Controls)
            {
                string txt = Abbreviate(k.Text);
                int pad = 0;
                try { pad = Theme.MeasureContentHeight(k); } catch { }
                sb.AppendLine(string.Format(Messages.UH(), new string(' ', depth * 4), k.Top, k.Height, k.Width, pad, k.MaximumSize.Width, k.MaximumSize.Height, k.GetType().Name, txt.Length > 0 ? (Messages.Uh() + txt + Messages.Io()) : Messages.c()));
                AppendControlTree(sb, k, depth + 1);
            }
        }
        internal string BuildRunButtonReport()
        {
            try
            {
                return Messages.UI() + (_btnStart != null && _btnStart.Visible).ToString()
                    + Messages.Ui() + (_btnStart != null && _btnStart.Enabled).ToString()
                    + Messages.UJ() + (_btnStop != null && _btnStop.Visible).ToString()
                    + Messages.Uj() + (_btnStop != null && _btnStop.Enabled).ToString();
            }
            catch (Exception e) { return Messages.mJ() + e.GetType().Name; }
        }
        internal void RefreshLayoutSafe()
        {
            try { RefreshNow(); }
            catch { }
        }
        public void RunLayoutPasses(int cycles)
        {
            for (int i = 0; i < cycles; i++) { try { SyncSectionLayout(); } catch { } Application.DoEvents(); }
        }
        public float GetPageRowHeight(int index)
        {
            try
            {
                if (index < 0 || index >= _sections.Count) return -1f;
                Section s = _sections[index];
                return s.Page == null ? -1f : s.Page.RowStyles[s.Row].Height;
            }
            catch { return -1f; }
        }
        public string SwitchDetail() { return _switchDetail; }
        /// <summary>
        /// A manual override that the next SyncSectionLayout replaces whenever the measured height
        /// differs by more than 1.
        /// </summary>
        public void SetPageRowHeight(int index, int height)
        {
            try
            {
                if (index < 0 || index >= _sections.Count) return;
                Section s = _sections[index];
                if (s == null || s.Page == null) return;
                RowStyle rs = s.Page.RowStyles[s.Row];
                rs.SizeType = SizeType.Absolute;
                rs.Height = height;
                s.Page.PerformLayout();
                if (_host != null) _host.PerformLayout();
            }
            catch { }
        }
        /// <summary>
        /// Cycles from index, wrapping with modulo, then shows the previous page again (page 0 if
        /// none was shown).
        /// </summary>
        public long[] MeasureSectionSwitches(int index, int rounds)
        {
            List<long> outMs = new List<long>();
            if (index < 0 || index >= _sections.Count) return outMs.ToArray();
            int save = _navIndex;
            Stopwatch sw = new Stopwatch();
            for (int r = 0; r < rounds; r++)
            {
                int j = (index + r) % _sections.Count;
                sw.Reset();
                sw.Start();
                ShowSection(j);
                sw.Stop();
                outMs.Add(sw.ElapsedMilliseconds);
                Application.DoEvents();
            }
            ShowSection(save < 0 ? 0 : save);
            return outMs.ToArray();
        }
        /// <summary>
        /// Only the switch to dark is timed; the switch back is not. The method ends in the dark
        /// state.
        /// </summary>
        public long[] MeasureThemeToggles(bool dark, int rounds)
        {
            List<long> outMs = new List<long>();
            Stopwatch sw = new Stopwatch();
            for (int r = 0; r < rounds; r++)
            {
                sw.Reset();
                sw.Start();
                ApplyTheme(dark);
                Application.DoEvents();
                sw.Stop();
                outMs.Add(sw.ElapsedMilliseconds);
                ApplyTheme(!dark);
                Application.DoEvents();
            }
            ApplyTheme(dark);
            Application.DoEvents();
            return outMs.ToArray();
        }
        public string ScrollStateSummary()
        {
            try
            {
                VScrollProperties sc = _host == null ? null : _host.VerticalScroll;
                int width = _host == null ? -1 : _host.ClientSize.Width;
                return width.ToString() + Messages.UK() + (sc != null && sc.Visible).ToString() + Messages.bl();
            }
            catch { return Messages.IG(); }
        }
        /// <summary>
        /// Side effects: navigates to the logs page and scrolls its host to 200 and back to 0.
        /// </summary>
        public string BuildSectionDump()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                int idx = -1;
                for (int i = 0; i < _sections.Count; i++)
                {
                    if (_sections[i].NavTitle != null && _sections[i].NavTitle.IndexOf(Messages.TA(), StringComparison.Ordinal) >= 0)
                    { idx = i; break; }
                }
                if (idx < 0) return Messages.Uk();
                ShowSection(idx);
                Application.DoEvents();
                Section s = _sections[idx];
                sb.AppendLine(Messages.UL() + s.Host.Width + Messages.dE() + s.Host.Height + Messages.fP() + s.Host.ClientSize.Width + Messages.dE() + s.Host.ClientSize.Height + Messages.UD() + ((ScrollableControl)s.Host).AutoScroll + Messages.Ul() + ((ScrollableControl)s.Host).AutoScrollPosition + Messages.UM() + ((ScrollableControl)s.Host).AutoScrollMinSize);
                sb.AppendLine(Messages.Um() + s.Page.Width + Messages.dE() + s.Page.Height + Messages.tL() + ((int)s.Page.RowStyles[s.Row].Height));
                sb.AppendLine(Messages.UN() + s.Body.Width + Messages.dE() + s.Body.Height + Messages.If() + s.Body.GetType().Name + Messages.bl());
                foreach (Control k in s.Body.Controls)
                    sb.AppendLine(Messages.Nq() + k.GetType().Name + Messages.CK() + k.Width + Messages.dE() + k.Height + Messages.PX() + k.Location + Messages.UG() + k.Dock + Messages.Un() + k.Visible + (k is ScrollableControl ? (Messages.UO() + ((ScrollableControl)k).AutoScroll + Messages.Uo() + ((ScrollableControl)k).AutoScrollMinSize + Messages.Ul() + ((ScrollableControl)k).AutoScrollPosition) : Messages.c()));
                ScrollableControl h = s.Host as ScrollableControl;
                if (h != null)
                {
                    h.AutoScrollPosition = new Point(0, 200);
                    Application.DoEvents();
                    sb.AppendLine(Messages.UP() + h.AutoScrollPosition);
                    foreach (Control k in s.Body.Controls)
                        sb.AppendLine(Messages.Nq() + k.GetType().Name + Messages.PX() + k.Location + Messages.GT() + k.Height + Messages.Up() + (k.Top < ((Control)h).ClientSize.Height && k.Bottom > 0));
                    h.AutoScrollPosition = new Point(0, 0);
                    Application.DoEvents();
                }
            }
            catch (Exception e) { sb.AppendLine(Messages.UQ() + e.Message); }
            return sb.ToString();
        }
        private static bool ConfigExists()
        {
            try { return File.Exists(LayoutAudit.BridgeConfig.ResolveConfigPath()); } catch { return false; }
        }
        private static DataGridView FindGrid(Control c)
        {
            if (c == null) return null;
            DataGridView g = c as DataGridView;
            if (g != null && g.Visible && g.IsHandleCreated && g.Width > 40 && g.Height > 40) return g;
            foreach (Control k in c.Controls)
            {
                DataGridView found = FindGrid(k);
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Samples the right-most 17 columns of the rendered grid, the usual vertical scrollbar
        /// width at 96 DPI, on every third row. active counts samples above 0.75 luminance. Returns
        /// -1 for a grid under 20 px or when there are no samples.
        /// </summary>
        private static double MeasureScrollbarBrightness(DataGridView g, out int active)
        {
            active = 0;
            int w = g.Width, h = g.Height;
            if (w < 20 || h < 20) return -1;
            using (Bitmap bmp = new Bitmap(w, h))
            {
                g.DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
                double sum = 0;
                int n = 0;
                for (int x = Math.Max(0, w - 17); x < w; x++)
                    for (int y = 0; y < h; y += 3)
                    {
                        Color p = bmp.GetPixel(x, y);
                        double lum = (0.2126 * p.R + 0.7152 * p.G + 0.0722 * p.B) / 255.0;
                        sum += lum; n++;
                        if (lum > 0.75) active++;
                    }
                return n == 0 ? -1 : sum / n;
            }
        }
        /// <summary>
        /// Side effects: toggles the theme twice to measure both themes, briefly forces dark for
        /// the whole-grid sample, then returns to the starting theme.
        /// </summary>
        public string BuildGridBrightnessReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.Uq());
            DataGridView g = FindGrid(this);
            if (g == null) { sb.AppendLine(Messages.UR()); return sb.ToString(); }

            Theme.IsDarkMode();
            int cW; double cMean = MeasureScrollbarBrightness(g, out cW);

            // The pause gives the theme repaint time to land before sampling.
            ToggleTheme();
            Application.DoEvents(); System.Threading.Thread.Sleep(250); Application.DoEvents();
            int tW; double tMean = MeasureScrollbarBrightness(g, out tW);
            ToggleTheme();
            Application.DoEvents();
            sb.AppendLine(Messages.Ur() + g.Width + Messages.Pr() + g.Height + Messages.US());
            sb.AppendLine(Messages.Us() + cMean.ToString(Messages.UT()) + Messages.Ut() + cW);
            sb.AppendLine(Messages.UU() + tMean.ToString(Messages.UT()) + Messages.Ut() + tW);
            bool dark = Theme.IsDarkMode();
            if (!dark) { ToggleTheme(); Application.DoEvents(); }

            int coW = g.Width, coH = g.Height;
            int totalActive = 0, coN = 0;
            double coSum = 0;
            Dictionary<string, int> col = new Dictionary<string, int>();
            using (Bitmap bmp = new Bitmap(coW, coH))
            {
                g.DrawToBitmap(bmp, new Rectangle(0, 0, coW, coH));
                // The whole grid is sampled every 5 px, and the four most frequent colours are
                // reported.
                for (int x = 0; x < coW; x += 5)
                    for (int y = 0; y < coH; y += 5)
                    {
                        Color p = bmp.GetPixel(x, y);
                        double lum = (0.2126 * p.R + 0.7152 * p.G + 0.0722 * p.B) / 255.0;
                        coSum += lum; coN++;
                        if (lum > 0.75) totalActive++;
                        string key = Messages.ci() + p.R.ToString(Messages.pi()) + p.G.ToString(Messages.pi()) + p.B.ToString(Messages.pi());
                        col[key] = col.ContainsKey(key) ? col[key] + 1 : 1;
                    }
            }
            List<KeyValuePair<string, int>> top = new List<KeyValuePair<string, int>>(col);
            top.Sort((x, y) => y.Value.CompareTo(x.Value));
            System.Text.StringBuilder top4 = new System.Text.StringBuilder();
            for (int i = 0; i < top.Count && i < 4; i++) top4.Append(top[i].Key).Append(Messages.Pr() + top[i].Value.ToString() + Messages.CK());
            string brightness = Messages.Uu() + coN + Messages.UV() + (coN == 0 ? -1 : coSum / coN).ToString(Messages.UT())
                + Messages.Ut() + totalActive + Messages.If() + (coN == 0 ? 0 : totalActive * 100 / coN) + Messages.Uv() + top4;
            if (!dark) { ToggleTheme(); Application.DoEvents(); }
            sb.AppendLine(Messages.Qo() + brightness);

            if (cW == 0 && cMean < 0.25) sb.AppendLine(Messages.UW());
            else sb.AppendLine(Messages.Uw() + cW + Messages.UX());
            return sb.ToString();
        }
        public string BuildLabelColorReport()
        {
            Dictionary<string, int> allowed = new Dictionary<string, int>();
            List<string> allowedOrder = new List<string>();
            foreach (Color c in new Color[] { Theme.Text2(), Theme.TextMuted2(), Theme.TextFaint2() })
            {
                string k = Messages.ci() + c.R.ToString(Messages.pi()) + c.G.ToString(Messages.pi()) + c.B.ToString(Messages.pi());
                if (!allowed.ContainsKey(k)) { allowed[k] = 1; allowedOrder.Add(k); }
            }
            Dictionary<string, int> seen = new Dictionary<string, int>();
            List<string> off = new List<string>();
            int total = 0;
            VisitProseLabels(_deploy, delegate (Label l)
            {
                total++;
                string k = Messages.ci() + l.ForeColor.R.ToString(Messages.pi()) + l.ForeColor.G.ToString(Messages.pi()) + l.ForeColor.B.ToString(Messages.pi());
                seen[k] = seen.ContainsKey(k) ? seen[k] + 1 : 1;
                if (!allowed.ContainsKey(k)) off.Add(k + Messages.Uh() + Abbreviate(l.Text) + Messages.Io());
            });
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.Ux() + string.Join(Messages.oD(), allowedOrder.ToArray()) + Messages.tW());
            sb.AppendLine(Messages.UY() + total + Messages.Uy() + seen.Count + Messages.UZ());
            foreach (var kv in seen) sb.AppendLine(Messages.Qo() + kv.Key + Messages.Uz() + kv.Value);
            for (int i = 0; i < off.Count && i < 8; i++) sb.AppendLine(Messages.uA() + off[i]);
            sb.AppendLine(off.Count == 0 ? (total > 0 ? Messages.uC() : Messages.ub()) : (Messages.ua() + off.Count + Messages.uB()));
            return sb.ToString();
        }
        private static void VisitProseLabels(Control c, Action<Label> f)
        {
            if (c == null) return;
            foreach (Control k in c.Controls)
            {
                Label l = k as Label;
                if (l != null && !string.IsNullOrEmpty(l.Text) && Theme.IsSectionTitle(l)) f(l);
                VisitProseLabels(k, f);
            }
        }
        /// <summary>
        /// Rounds of 0 or less become 3 after the header line is written. Each round minimizes
        /// through WM_SYSCOMMAND and then restores through ShowMainWindow.
        /// </summary>
        public string BuildRestoreReport(int rounds)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.uc() + rounds + Messages.uD());
            if (rounds <= 0) rounds = 3;
            int primed = PrimePagesCount;
            for (int n = 1; n <= rounds; n++)
            {
                try
                {
                    MinimizeViaSysCommand();
                    PumpFor(250);
                    Stopwatch tHide = Stopwatch.StartNew();
                    ShowMainWindow();
                    tHide.Stop();
                    long hideMs = tHide.ElapsedMilliseconds;
                    Stopwatch tWait = Stopwatch.StartNew();
                    PumpFor(900);
                    tWait.Stop();
                    sb.AppendLine(Messages.ud() + n + Messages.uE() + hideMs + Messages.ue() + tWait.ElapsedMilliseconds + Messages.uF() + WindowState + Messages.uf() + RestoreBreakdown);
                }
                catch (Exception e) { sb.AppendLine(Messages.ud() + n + Messages.uG() + e.GetType().Name + Messages.ad() + e.Message); }
            }
            sb.AppendLine(Messages.ug() + primed + Messages.Jv() + PrimePagesCount + Messages.uH());
            return sb.ToString();
        }
        /// <summary>
        /// Waits while pumping messages, so timers and layout keep running during the wait.
        /// </summary>
        private void PumpFor(int ms)
        {
            DateTime stop = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < stop) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }
        /// <summary>
        /// 0x0112 is WM_SYSCOMMAND and 0xF020 is SC_MINIMIZE, the same path as Minimize in the
        /// system menu.
        /// </summary>
        private void MinimizeViaSysCommand()
        {
            try { SendMessage(Handle, 0x0112, (IntPtr)0xF020, IntPtr.Zero); }
            catch { }
        }
        public void RequestMinimize()
        {
            MinimizeViaSysCommand();
        }
        internal void LogResizeTrace()
        {
            if (!ResizeTraceOnForDiagnostics) return;
            try
            {
                int navRow = -1;
                try { navRow = (int)_sections[_navIndex].Page.RowStyles[_sections[_navIndex].Row].Height; }
                catch { }
                _resizeTrace.Add(_resizeTraceClock.ElapsedMilliseconds.ToString() + Messages.uh() + ClientSize.Width.ToString() + Messages.dE() + ClientSize.Height.ToString() + Messages.uI() + WindowState + Messages.ui() + (_root == null ? -1 : _root.Width).ToString() + Messages.uJ() + (_host == null ? -1 : _host.Width).ToString() + Messages.uj() + navRow.ToString());
            }
            catch { }
        }
        /// <summary>
        /// Runs the trace in the current theme and then in the other one, and ends back in the
        /// starting theme.
        /// </summary>
        public string BuildResizeReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.uK());
            bool run = Theme.IsDarkMode();
            for (int i = 0; i < 2; i++)
            {
                sb.Append(RunResizeTrace());
                try { ApplyTheme(!Theme.IsDarkMode()); Application.DoEvents(); } catch { }
            }
            if (Theme.IsDarkMode() != run) { try { ApplyTheme(run); } catch { } }
            return sb.ToString();
        }
        private string RunResizeTrace()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            _resizeTrace.Clear();
            _resizeTraceClock = Stopwatch.StartNew();
            ResizeTraceOnForDiagnostics = true;
            int p0 = PrimePagesCount;
            int sync0 = SyncPageHeightWritesForDiagnostics;
            int calls0 = Theme.CallsForDiagnostics;
            try
            {
                MinimizeViaSysCommand();
                PumpFor(300);
                Stopwatch tShow = Stopwatch.StartNew();
                ShowMainWindow();
                tShow.Stop();
                long showMs = tShow.ElapsedMilliseconds;
                PumpFor(900);
                ResizeTraceOnForDiagnostics = false;
                sb.AppendLine(Messages.uk() + Theme.ThemeName() + Messages.uL() + showMs.ToString() + Messages.ul() + _resizeTrace.Count.ToString() + Messages.uM() + p0.ToString() + Messages.um() + PrimePagesCount.ToString() + Messages.uN() + sync0.ToString() + Messages.um() + SyncPageHeightWritesForDiagnostics.ToString() + Messages.un() + calls0.ToString() + Messages.um() + Theme.CallsForDiagnostics.ToString() + Messages.uO() + SyncPageHeightMaxDeltaForDiagnostics.ToString() + Messages.uo());
                foreach (string line in _resizeTrace) sb.AppendLine(Messages.Qo() + line);
            }
            catch (Exception e) { sb.AppendLine(Messages.uP() + e.GetType().Name + Messages.ad() + e.Message); }
            finally { ResizeTraceOnForDiagnostics = false; }
            return sb.ToString();
        }
        public string DisplayModeName(int which)
        {
            switch (which)
            {
                case 0: return Messages.up();
                case 1: return Messages.uQ();
                case 2: return Messages.uq();
                case 3: return Messages.uR();
                case 4: return Messages.ur();
                default: return Messages.uS();
            }
        }
        /// <summary>
        /// Diagnostic display modes. First every host is mounted with only the current one visible.
        /// Then 1 hides the page host, 2 hides the whole root, 3 detaches the inactive hosts and 4
        /// detaches all of them. Detached hosts come back through MountSection or the next call.
        /// </summary>
        public void ApplyDisplayMode(int mode)
        {
            try
            {
                if (_host != null) _host.Visible = true;
                if (_root != null) _root.Visible = true;
                for (int i = 0; i < _sections.Count; i++)
                {
                    Control h = _sections[i].Host;
                    if (h == null) continue;
                    if (h.Parent == null && _host != null) _host.Controls.Add(h);
                    h.Visible = (i == _navIndex);
                }
                switch (mode)
                {
                    case 1: if (_host != null) _host.Visible = false; break;
                    case 2: if (_root != null) _root.Visible = false; break;
                    case 3:
                        for (int i = 0; i < _sections.Count; i++)
                        {
                            if (i == _navIndex) continue;
                            Control h = _sections[i].Host;
                            if (h != null && h.Parent != null) h.Parent.Controls.Remove(h);
                        }
                        break;
                    case 4:
                        for (int i = 0; i < _sections.Count; i++)
                        {
                            Control h = _sections[i].Host;
                            if (h != null && h.Parent != null) h.Parent.Controls.Remove(h);
                        }
                        break;
                }
            }
            catch { }
        }
        /// <summary>
        /// Refreshes the deploy targets five times with timings, then writes a PNG of the deploy
        /// panel into the temp work directory.
        /// </summary>
        public string BuildDeployReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.us());
            for (int i = 1; i <= 5; i++)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    _deploy.RefreshTargets(false);
                    sw.Stop();
                    sb.AppendLine(Messages.ud() + i + Messages.uT() + sw.ElapsedMilliseconds + Messages.ut() + (_deploy.StatusText ?? Messages.uU()));
                }
                catch (Exception e) { sb.AppendLine(Messages.ud() + i + Messages.uu() + e.GetType().Name + Messages.ad() + e.Message); }
            }
            try
            {
                string mismatch = _deploy.DescribeRows();
                sb.AppendLine(mismatch.Length == 0 ? Messages.uv() : (Messages.uV() + mismatch));
            }
            catch (Exception e) { sb.AppendLine(Messages.uW() + e.Message); }
            try
            {
                sb.AppendLine(Messages.he() + _deploy.DescribeBusyState());
            }
            catch (Exception e) { sb.AppendLine(Messages.uw() + e.Message); }
            try
            {
                Application.DoEvents();
                SetupPanel g = _deploy;
                if (g != null && g.Width > 0 && g.Height > 0)
                {
                    Bitmap bmp = new Bitmap(g.Width, g.Height);
                    g.DrawToBitmap(bmp, new Rectangle(0, 0, g.Width, g.Height));
                    string dir = Path.Combine(BridgeEnvironment.GetTempWorkDir(), Messages.uX());
                    Directory.CreateDirectory(dir);
                    string pngPath = Path.Combine(dir, Messages.ux());
                    bmp.Save(pngPath, System.Drawing.Imaging.ImageFormat.Png);
                    bmp.Dispose();
                    sb.AppendLine(Messages.uY() + pngPath);
                }
            }
            catch (Exception e) { sb.AppendLine(Messages.uy() + e.GetType().Name + Messages.ad() + e.Message); }
            return sb.ToString();
        }
        public string BuildDeployContrastReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.uZ());
            try { _deploy.RefreshTargets(false); }
            catch (Exception e) { sb.AppendLine(Messages.uz() + e.GetType().Name + Messages.ad() + e.Message); }
            Application.DoEvents();
            sb.Append(BuildContrastReport());
            return sb.ToString();
        }
        /// <summary>
        /// Side effect: it ends by calling _run.Stop(), so the relay state changes.
        /// </summary>
        public string BuildRecoveryReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine(Messages.VA());
            sb.AppendLine(Messages.Va() + DescribeRunButtons());
            try { _run.RefreshRelayState(); }
            catch (Exception e) { sb.AppendLine(Messages.VB() + e.Message); }
            RefreshRunButtons(); try { RefreshTray(); } catch { }
            sb.AppendLine(Messages.Vb() + DescribeRunButtons());
            sb.AppendLine(Messages.VC() + StatusText() + Messages.Io());
            sb.AppendLine(Messages.Vc() + DescribeDots());
            SaveScreenshot(Messages.VD());
            sb.AppendLine(Messages.Vd() + Path.Combine(BridgeEnvironment.GetTempWorkDir(), Messages.VD()) + Messages.VE() + Theme.ThemeName() + Messages.bl());
            try { _run.Stop(); }
            catch { }
            RefreshRunButtons(); try { RefreshTray(); } catch { }
            sb.AppendLine(Messages.Ve() + DescribeRunButtons());
            sb.AppendLine(Messages.Vc() + DescribeDots());
            sb.AppendLine(Messages.VC() + StatusText() + Messages.Io());
            return sb.ToString();
        }
        private string DescribeDots()
        {
            try
            {
                StatusDot[] dots = new StatusDot[] { _dotRelay, _dotAtas, _dotEa, _dotToday };
                string[] names = new string[] { Messages.sI(), Messages.Js(), Messages.TG(), Messages.tq() };
                List<string> parts = new List<string>();
                for (int i = 0; i < dots.Length; i++)
                {
                    StatusDot d = dots[i];
                    parts.Add(d == null
                        ? names[i] + Messages.VF()
                        : string.Format(Messages.Vf(), names[i], d.CurrentColor().R, d.CurrentColor().G, d.CurrentColor().B, d.IsLit() ? Messages.VG() : Messages.ts()));
                }
                return string.Join(Messages.CK(), parts.ToArray());
            }
            catch (Exception e) { return Messages.Vg() + e.Message + Messages.cg(); }
        }
        /// <summary>
        /// Captures the whole form into the temp work directory; failures are ignored.
        /// </summary>
        private void SaveScreenshot(string fileName)
        {
            try
            {
                string path = Path.Combine(BridgeEnvironment.GetTempWorkDir(), fileName);
                using (Bitmap bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
                AppLogger.LogWarning(Messages.VH() + path);
            }
            catch { }
        }
        private string DescribeRunButtons()
        {
            bool run = false;
            try { run = _run != null && _run.IsRelayRunning(); } catch { }
            Theme.FlatButton sp = _btnStart as Theme.FlatButton;
            Theme.FlatButton pp = _btnStop as Theme.FlatButton;
            bool adopted = _btnStart.Enabled == !run && _btnStop.Enabled == run;
            return Messages.Vh() + (run ? Messages.sE() : Messages.s()) + Messages.VI() + _btnStart.Text
                + Messages.Vi() + _btnStart.Enabled.ToString() + Messages.VJ() + (sp != null && sp.IsPrimary).ToString()
                + Messages.Vj() + _btnStart.BackColor.R.ToString(Messages.pi()) + _btnStart.BackColor.G.ToString(Messages.pi()) + _btnStart.BackColor.B.ToString(Messages.pi())
                + Messages.VK() + _btnStop.Enabled.ToString() + Messages.VJ() + (pp != null && pp.IsPrimary).ToString()
                + Messages.Vk() + (adopted ? Messages.Vl() : Messages.VL());
        }
        /// <summary>
        /// Nothing is created in headless mode. The early return also skips the delayed update
        /// check below.
        /// </summary>
        private void SetupTray()
        {
            try
            {
                if (HeadlessMode) return;
                _trayIconBase = this.Icon ?? LoadAppIcon();
                _trayMenu = new ContextMenuStrip();
                _trayShow = new ToolStripMenuItem(Messages.VM());
                _trayShow.Click += OnTrayShow;
                _trayMenu.Items.Add(_trayShow);
                _trayMenu.Items.Add(new ToolStripSeparator());
                _trayStart = new ToolStripMenuItem(Messages.Tm());
                _trayStart.Click += OnTrayStart;
                _trayMenu.Items.Add(_trayStart);
                _trayStop = new ToolStripMenuItem(Messages.TM());
                _trayStop.Click += OnTrayStop;
                _trayMenu.Items.Add(_trayStop);
                _trayMenu.Items.Add(new ToolStripSeparator());
                _trayTheme = new ToolStripMenuItem(Messages.Vm()) { CheckOnClick = false, Checked = Theme.IsDarkMode() };
                _trayTheme.Click += OnTrayTheme;
                _trayMenu.Items.Add(_trayTheme);
                _trayMenu.Items.Add(new ToolStripMenuItem(Messages.VN(), null, OnTrayOpenFolder));
                _trayMenu.Items.Add(new ToolStripMenuItem(Messages.Vn(), null, delegate (object s, EventArgs ea)
                {
                    try
                    {
                        MessageBox.Show(Messages.hw() + BridgeEnvironment.GetChannelBadge() + Environment.NewLine + Environment.NewLine + Messages.Btn() + Environment.NewLine + Messages.BtO() + Environment.NewLine + AppLogger.GetLogDirectory(),
                            Messages.Vn(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch { }
                }));
                _trayMenu.Items.Add(new ToolStripSeparator());
                _trayExit = new ToolStripMenuItem(Messages.VO());
                _trayExit.Click += OnTrayExit;
                _trayMenu.Items.Add(_trayExit);
                _tray = new NotifyIcon
                {
                    Icon = _trayIconBase,
                    Text = Messages.HX(),
                    Visible = true,
                    ContextMenuStrip = _trayMenu
                };
                _tray.DoubleClick += OnTrayDoubleClick;
                AlertDispatcher.BalloonSink = new Action<string, string>(ShowBalloon);
                // Every 2 s the tray timer runs a full status refresh.
                _trayTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                _trayTimer.Tick += OnTrayTimerTick;
                _trayTimer.Start();
                RefreshTray();
            }
            catch (Exception e) { AppLogger.LogTagged(Messages.Vo() + e.Message); }
            try
            {
                // One-shot: the first tick stops and disposes its own timer, so the update check
                // starts once, 4 s after setup.
                var updTimer = new System.Windows.Forms.Timer { Interval = 4000 };
                updTimer.Tick += delegate (object us, EventArgs ue)
                {
                    updTimer.Stop();
                    updTimer.Dispose();
                    StartUpdateCheck();
                };
                updTimer.Start();
            }
            catch { }
        }
        /// <summary>
        /// The text is title plus body when a body is given, otherwise the title alone. It is
        /// capped at 260 characters plus a marker.
        /// </summary>
        private void ShowBalloon(string title, string body)
        {
            try
            {
                if (_tray == null) return;
                string text = string.IsNullOrEmpty(body) ? Messages.c() : (title + Messages.bn() + body);
                if (text.Length == 0) text = title ?? Messages.c();
                if (text.Length > 260) text = text.Substring(0, 260) + Messages.Ps();
                _tray.ShowBalloonTip(6000, string.IsNullOrEmpty(title) ? Messages.HX() : title, text,
                    ToolTipIcon.Info);
            }
            catch { }
        }
        /// <summary>
        /// Runs on every full refresh. Expired raises the expiry alert; Ok with 7 or fewer days
        /// left raises the expiring alert, with negative days shown as 0.
        /// </summary>
        private void CheckLicenseAlerts()
        {
            try
            {
                LicenseManager li = LicenseManager.Instance();
                if (li == null) return;
                TripleRecord s = li.GetStatus();
                if (s == TripleRecord.Expired)
                    AlertDispatcher.RaiseAlert(AlertKind.LicenseExpired);
                else if (s == TripleRecord.Ok && li.GetDaysLeft() <= 7)
                    AlertDispatcher.DispatchAlert(AlertKind.LicenseExpiring,
                        Messages.VP(),
                        Messages.Vp() + Math.Max(0, li.GetDaysLeft()).ToString() + Messages.VQ());
            }
            catch { }
        }
        private void RefreshTray()
        {
            RefreshStatus(true);
        }
        internal void RefreshNow()
        {
            RefreshTray();
        }
        /// <summary>
        /// A full refresh (tray timer) also drives auto-restart, the hourly update check, alert
        /// ticks, license alerts, the section sync and the run buttons. A non-full refresh only
        /// updates the vitals, the license block and the tray.
        /// </summary>
        private void RefreshStatus(bool full)
        {
            try
            {
                bool runningNow = false;
                int downstreamCount = 0;
                int upstreamCount = 0;

                try
                {
                    runningNow = _run != null && _run.IsRelayRunning();
                    downstreamCount = _run == null ? 0 : _run.GetPendingTradeCount();
                    upstreamCount = _run == null ? 0 : _run.GetPendingReconCount();
                }
                catch { }

                if (!HeadlessMode & full)
                {
                    try { if (_run != null) _run.CheckAutoRestart(); } catch { }
                    // At most one check per hour from here. The default last-check time is far in
                    // the past, so the first full refresh starts one.
                    try { if ((DateTime.UtcNow - _lastUpdateCheckUtc).TotalSeconds >= 3600d) StartUpdateCheck(); } catch { }
                    try { AlertDispatcher.OnTick(runningNow, downstreamCount, upstreamCount); } catch { }
                    try { CheckLicenseAlerts(); } catch { }
                }

                UpdateVitals(runningNow, downstreamCount, upstreamCount);
                RefreshLicenseBlock();
                if (full)
                {
                    SyncSectionLayout();
                    RefreshRunButtons();
                }

                if (_tray == null) return;

                ConnectionHealth state;
                string status;

                // Stopped when not running, Healthy when both counts are positive, Partial
                // otherwise.
                if (!runningNow)
                {
                    state = ConnectionHealth.Stopped;
                    status = Messages.Vq();
                }
                else if (downstreamCount > 0 && upstreamCount > 0)
                {
                    state = ConnectionHealth.Healthy;
                    status = Messages.VR() + downstreamCount.ToString() + Messages.Vr() + upstreamCount.ToString() + Messages.VS();
                }
                else
                {
                    state = ConnectionHealth.Partial;
                    status = Messages.VR()
                        + (downstreamCount > 0 ? Messages.VT() : Messages.Vs())
                        + Messages.oD()
                        + (upstreamCount > 0 ? Messages.VU() : Messages.Vt());
                }

                Icon stateIcon = CreateStateIcon(_trayIconBase, state);
                // CreateStateIcon builds a new icon on every call, so the tray icon is replaced on
                // every refresh. The previous icon is disposed unless it is the base icon, which
                // must stay alive for later badges.
                if (stateIcon != null && !ReferenceEquals(stateIcon, _trayIconCurrent))
                {
                    _tray.Icon = stateIcon;

                    if (_trayIconCurrent != null && !ReferenceEquals(_trayIconCurrent, _trayIconBase))
                    {
                        try { _trayIconCurrent.Dispose(); } catch { }
                    }

                    _trayIconCurrent = stateIcon;
                }

                string tip = Messages.Vu() + status;
                // Kept within NotifyIcon's tooltip length limit. Setting it only on change avoids
                // resending the same text every 2 s.
                if (tip.Length > 62) tip = tip.Substring(0, 62);
                if (tip != _trayTip)
                {
                    _tray.Text = tip;
                    _trayTip = tip;
                }

                if (_trayStart != null) _trayStart.Enabled = !runningNow;
                if (_trayStop != null) _trayStop.Enabled = runningNow;
            }
            catch { }
        }

        /// <summary>
        /// Draws the base icon at 32×32 with a 13 px status badge in the bottom-right corner, 1 px
        /// from the edge: x = y = 32 − 13 − 1 = 18. Returns baseI on any failure.
        /// </summary>
        private static Icon CreateStateIcon(Icon baseI, ConnectionHealth state)
        {
            try
            {
                int size = 32;
                using (Bitmap canvas = new Bitmap(size, size))
                {
                    using (Graphics gc = Graphics.FromImage(canvas))
                    {
                        gc.Clear(Color.Transparent);
                        gc.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        if (baseI != null)
                        {
                            try
                            {
                                Icon scaled = new Icon(baseI, new Size(size, size));
                                gc.DrawIcon(scaled, new Rectangle(0, 0, size, size));
                            }
                            catch { }
                        }
                    }
                    Color stateColor = (state == ConnectionHealth.Partial)
                        ? Theme.StatusWarn() : ((state == ConnectionHealth.Healthy) ? Theme.StatusOk() : Theme.StatusBad());
                    using (Graphics g = Graphics.FromImage(canvas))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        int d = 13;
                        int x = size - d - 1, y = size - d - 1;
                        // The ring is drawn first and the fill on top, so only the outer half of
                        // the 2-pixel white pen stays visible as an outline.
                        using (Pen ring = new Pen(Color.White, 2f))
                            g.DrawEllipse(ring, x, y, d, d);
                        using (SolidBrush fill = new SolidBrush(stateColor))
                            g.FillEllipse(fill, x, y, d, d);
                    }
                    // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own.
                    // The clone is an independent copy, so DestroyIcon can free the handle in
                    // finally.
                    IntPtr hIcon = canvas.GetHicon();
                    try
                    {
                        using (Icon made = Icon.FromHandle(hIcon))
                        {
                            return (Icon)made.Clone();
                        }
                    }
                    finally
                    {
                        try { DestroyIcon(hIcon); } catch { }
                    }
                }
            }
            catch { return baseI; }
        }
        public bool HasTray() { return _tray != null; }
        public bool TrayVisible() { return _tray != null && _tray.Visible; }
        public string TrayText() { return _tray != null ? _tray.Text : Messages.c(); }
        public bool HasTrayIcon() { return _tray != null && _tray.Icon != null; }
        public List<string> GetTrayMenuLabels()
        {
            List<string> outv = new List<string>();
            try
            {
                if (_trayMenu == null) return outv;
                foreach (ToolStripItem it in _trayMenu.Items)
                {
                    if (it is ToolStripSeparator) continue;
                    outv.Add(it.Text + (it.Enabled ? Messages.c() : Messages.VV()));
                }
            }
            catch { }
            return outv;
        }
        public void RequestStatusRefresh() { RefreshTray(); }
        public void RequestExit()
        {
            try { ExitApplication(); } catch { }
        }
        public void StartRun()
        {
            try { _run?.RefreshRelayState(); } catch { }
        }
        public void StopRun()
        {
            try { _run?.Stop(); } catch { }
        }
        public bool IsRunning() { try { return _run != null && _run.IsRelayRunning(); } catch { return false; } }
        /// <summary>
        /// Stops the relay and the supervisor, saves bounds and removes the tray; the form itself
        /// is not closed here.
        /// </summary>
        public void RestartApplication()
        {
            try
            {
                AppLogger.LogWarning(Messages.Vv());
                try { _run?.StopRelay(true); } catch { }
                try { if (ProcessSupervisor.IsRunning()) AppLogger.LogWarning(Messages.VW() + ProcessSupervisor.Stop()); } catch { }
                try { SaveWindowBounds(); } catch { }
                DisposeTray();
            }
            catch (Exception e) { AppLogger.LogException(Messages.Vw(), e); }
        }
        /// <summary>
        /// _reallyExit is set before anything else, so the FormClosing raised by Close() lets the
        /// form close. Close runs in finally even if a shutdown step throws.
        /// </summary>
        public void ExitApplication()
        {
            try
            {
                _reallyExit = true;
                AppLogger.LogWarning(Messages.VX());
                try { _run?.StopRelay(true); } catch { }
                try { if (ProcessSupervisor.IsRunning()) AppLogger.LogWarning(Messages.Vx() + ProcessSupervisor.Stop()); } catch { }
                DisposeTray();
            }
            catch (Exception e) { AppLogger.LogException(Messages.VY(), e); }
            finally
            {
                try { Close(); } catch { }
            }
        }
        /// <summary>
        /// Each part is released in its own try and then set to null, so a repeated call or a
        /// partial failure releases nothing twice. Hiding the icon before Dispose removes it from
        /// the notification area at once.
        /// </summary>
        private void DisposeTray()
        {
            try
            {
                if (_trayTimer != null)
                {
                    _trayTimer.Stop();
                    _trayTimer.Dispose();
                    _trayTimer = null;
                }
            }
            catch { }
            try
            {
                if (_tray != null)
                {
                    _tray.Visible = false;
                    _tray.Dispose();
                    _tray = null;
                }
            }
            catch { }
            try
            {
                if (_trayIconCurrent != null && !ReferenceEquals(_trayIconCurrent, _trayIconBase))
                    _trayIconCurrent.Dispose();
                _trayIconCurrent = null;
            }
            catch { }
            try
            {
                if (_trayMenu != null)
                {
                    _trayMenu.Dispose();
                    _trayMenu = null;
                }
            }
            catch { }
        }
        public void HideToTray()
        {
            try { Hide(); AppLogger.LogWarning(Messages.Vy()); }
            catch (Exception e) { AppLogger.LogException(Messages.VZ(), e); }
        }
        /// <summary>
        /// Looks for the icon file next to the executable, then falls back to the system
        /// application icon, then to null.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                string icoPath = BridgeEnvironment.CombinePaths(new string[] { AppContext.BaseDirectory, Messages.Vz() });
                if (File.Exists(icoPath)) return new Icon(icoPath);
            }
            catch { }
            try { return SystemIcons.Application; } catch { }
            return null;
        }
        /// <summary>
        /// Only one check runs at a time: the flag is set here on the UI thread and cleared in
        /// RunUpdateCheck's finally. The timestamp is taken at the start, so a failed check also
        /// waits the full hour.
        /// </summary>
        private void StartUpdateCheck()
        {
            if (_updateCheckRunning) return;
            _updateCheckRunning = true;
            _lastUpdateCheckUtc = DateTime.UtcNow;
            System.Threading.Tasks.Task.Run(new Action(RunUpdateCheck));
        }
        /// <summary>
        /// Manual check. Messages go to report when one is given, otherwise to the status bar.
        /// Fetching runs on the thread pool and results come back through BeginInvoke.
        /// </summary>
        public void CheckForUpdatesWithReport(Action<string> report)
        {
            Action<string> say = msg =>
            {
                try
                {
                    if (report != null) { report(msg); return; }
                }
                catch { }
                try { SetStatusText(msg); } catch { }
            };
            try
            {
                say(Messages.vA());
                System.Threading.Tasks.Task.Run(() =>
                {
                    string mine = Messages.KX();
                    string found = null, notes = null, fail = null;
                    try
                    {
                        string err, status;
                        // Key passed to FetchManifest; disposed in finally whatever the fetch
                        // does.
                        ECDsa pins = Triple.a(Messages.vK());
                        try
                        {
                            UpdateManifest man = UpdateManager.FetchManifest(Messages.ve(), pins, out err, out status);
                            if (man == null)
                                fail = string.IsNullOrEmpty(status) ? Messages.Btu() : status;
                            else if (UpdateManifest.IsNewerVersion(man.Version, mine))
                            { found = man.Version; notes = man.Notes ?? Messages.c(); }
                        }
                        finally { if (pins != null) pins.Dispose(); }
                    }
                    catch (Exception e) { fail = e.GetType().Name + Messages.ad() + e.Message; }
                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (found != null) { _updateVersion = found; _updateNotes = notes; say(Messages.BtV() + found + Messages.Btv() + mine + Messages.BtW()); }
                                else if (fail != null) say(Messages.va() + fail + Messages.Btw());
                                else say(Messages.BtX() + mine + Messages.Btx());
                            }
                            catch { }
                        }));
                    }
                    catch { }
                });
            }
            catch (Exception e) { say(Messages.va() + e.Message); }
        }
        public bool HasPendingUpdate() { return !string.IsNullOrEmpty(_updateVersion); }
        public void PromptUpdate()
        {
            InstallUpdate(false);
        }
        /// <summary>
        /// Requires a pending version and no install already running. silentRestart skips the
        /// confirmation; RunUpdateCheck uses it after asking its own question.
        /// </summary>
        public void InstallUpdate(bool silentRestart)
        {
            if (_updateBusy || string.IsNullOrEmpty(_updateVersion)) return;
            if (!silentRestart)
            {
                string notes = string.IsNullOrWhiteSpace(_updateNotes) ? Messages.c()
                    : (Messages.vC() + _updateNotes.Trim() + Messages.vc());
                string ask = Messages.vB() + _updateVersion + Messages.vb() + notes
                    + Messages.vD();
                DialogResult go = MessageBox.Show(
                    this, ask, Messages.vd(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (go != DialogResult.Yes)
                {
                    // Declining hides the link but keeps the pending version, so PromptUpdate can
                    // still start the install later.
                    if (_updateLink != null) _updateLink.Visible = false;
                    return;
                }
            }
            _updateBusy = true;
            // Captured so progress text refers to the confirmed version, even if a later check
            // replaces _updateVersion.
            string wantVersion = _updateVersion;
            if (_updateLink != null) _updateLink.Text = Messages.vE() + wantVersion + Messages.Ps();
            string baseUrl = Messages.ve();
            System.Threading.Tasks.Task.Run(() =>
            {
                string status = null, err = null;
                try
                {
                    using (ECDsa pins = Triple.a(Messages.vK()))
                    {
                        err = UpdateManager.RunUpdate(baseUrl, pins, (got, total) => ReportDownloadProgress(wantVersion, got, total), out status);
                    }
                }
                catch (Exception e) { err = Messages.BtY() + e.GetType().Name + Messages.ad() + e.Message; }
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // _updateBusy is cleared on the UI thread in both outcomes, so a failed
                        // install can be retried.
                        _updateBusy = false;
                        if (err != null)
                        {
                            if (_updateLink != null)
                            {
                                _updateLink.Text = Messages.Bty();
                                _updateLink.Visible = true;
                            }
                            MessageBox.Show(this, Messages.BtZ() + err,
                                Messages.vd(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        if (_updateLink != null) _updateLink.Visible = false;
                        DialogResult ask = MessageBox.Show(this,
                            status + Messages.Btz(),
                            Messages.vd(),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (ask == DialogResult.Yes)
                        {
                            // Only prepares the restart: relay, supervisor and tray are shut down.
                            // The following message appears unless the launch was silent.
                            RestartApplication();
                            if (!LayoutChecks.IsSilentLaunch())
                            {
                                MessageBox.Show(this, Messages.BUA(), Messages.vd(),
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            }
                        }
                    }));
                }
                catch { }
            });
        }
        /// <summary>
        /// Called from the download worker. The sink is read once here, and both UI updates are
        /// posted with BeginInvoke.
        /// </summary>
        private void ReportDownloadProgress(string v, long got, long total)
        {
            var text = UpdateManager.FormatProgress(v, got, total);
            Action<string> sink = UpdateProgressSink;
            try
            {
                base.BeginInvoke(new Action(() =>
                {
                    try { if (_updateLink != null) { _updateLink.Text = text; _updateLink.Visible = true; } } catch { }
                    try { if (sink != null) sink(text); } catch { }
                }));
            }
            catch { }
        }
        public void SetUpdateProgressSink(Action<string> sink) { UpdateProgressSink = sink; }
        /// <summary>
        /// Queued work can arrive after the form is closed, so a disposed or disposing form returns
        /// at once.
        /// </summary>
        private void RefreshDpiLayout()
        {
            if (IsDisposed || Disposing) return;
            MetricPanel.RefreshMetricsRecursive(this);
            SyncCaptionRowHeight();
            try { SyncSectionLayout(); } catch { }
        }
        /// <summary>
        /// The trace comes first, so minimize events are logged too. The section sync is posted to
        /// run after the resize settles, and restarting the prime timer pushes PrimePages past the
        /// last resize.
        /// </summary>
        private void OnFormResize(object sender, EventArgs e)
        {
            try
            {
                if (!IsHandleCreated || IsDisposed) return;
                LogResizeTrace();
                if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0) return;
                BeginInvoke(new MethodInvoker(SyncSectionLayoutSafe));
                if (_primeTimer != null) { _primeTimer.Stop(); _primeTimer.Start(); }
            }
            catch { }
        }
        private void SyncSectionLayoutSafe()
        {
            try { SyncSectionLayout(); } catch { }
        }
        /// <summary>
        /// The minimum size is checked again once the form is on an actual screen.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            ApplyMinimumSize();
            try { SyncSectionLayout(); } catch { }
        }
        private void OnMinimizeRequested(object s, EventArgs ea) { WindowState = FormWindowState.Minimized; }
        private void OnMaximizeRequested(object s, EventArgs ea) { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }
        private void OnCloseRequested(object s, EventArgs ea) { Close(); }
        private void OnSettingsNav(int index) { ShowSettings(); }
        private void OnUpdateLinkClick(object s, EventArgs ea) { PromptUpdate(); }

        /// <summary>
        /// p is in root-table coordinates. It is translated to band coordinates and passes through
        /// only on caption area outside the buttons.
        /// </summary>
        private bool IsCaptionPassthrough(Point p)
        {
            TitleBar captionBand = _band;
            if (captionBand == null || captionBand.Width <= 0 || captionBand.Height <= 0) return false;
            if (p.Y < captionBand.Top || p.Y >= captionBand.Top + captionBand.Height) return false;
            if (p.X < captionBand.Left || p.X >= captionBand.Left + captionBand.Width) return false;
            return captionBand.HitTest(new Point(p.X - captionBand.Left, p.Y - captionBand.Top)) == CaptionButton.None;
        }
        private void OnShownSync(object s, EventArgs ea)
        {
            try
            {
                SyncSectionLayout();
            }
            catch { }
        }
        /// <summary>
        /// Pages are laid out before license startup. The stored _licenseChanged delegate is
        /// registered, so the same instance identifies the handler.
        /// </summary>
        private void OnFormLoad(object s, EventArgs ea)
        {
            PrimePages();
            try { LicenseManager.Instance().K(); LicenseManager.Instance().StartHeartbeat(); LicenseManager.Instance().AddChangedHandler(_licenseChanged); }
            catch (Exception e) { AppLogger.LogException(Messages.vF(), e); }
            RefreshLicenseBlock();
        }
        /// <summary>
        /// The refresh is posted with BeginInvoke, so it runs on the UI thread whichever thread
        /// raises the change. Nothing happens before a handle exists or after disposal.
        /// </summary>
        private void OnLicenseChanged()
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(RefreshLicenseBlock));
            }
            catch { }
        }
        private void OnPrimeTimerTick(object sender, EventArgs e)
        {
            try { _primeTimer.Stop(); } catch { }
            PrimePages();
        }
        private void OnLicenseCellClick(object s, EventArgs ea) { try { ShowLicenseDialog(); } catch { } }
        /// <summary>
        /// The final status reflects the state actually reached after Stop, not the request.
        /// </summary>
        private void OnStopClick(object s, EventArgs ea)
        {
            SetStatusText(Messages.vf());
            try { _run.Stop(); } catch (Exception e) { SetStatusText(Messages.vG() + e.Message); }
            RefreshRunButtons();
            bool run = false;
            try { run = _run.IsRelayRunning(); } catch { }
            SetStatusText(run ? Messages.vg() : Messages.Vq());
        }
        /// <summary>
        /// Ports are read after the attempt; they stay 0 if the connection config cannot be read.
        /// </summary>
        private void OnStartClick(object s, EventArgs ea)
        {
            SetStatusText(Messages.vH());
            try { _run.RefreshRelayState(); } catch (Exception e) { SetStatusText(Messages.vh() + e.Message); }
            RefreshRunButtons();
            bool run = false;
            try { run = _run.IsRelayRunning(); } catch { }
            if (run)
            {
                int up = 0, down = 0;
                try { up = _ctx.Conn.UpstreamPort; down = _ctx.Conn.DownstreamPort; } catch { }
                SetStatusText(Messages.vI() + up.ToString() + Messages.vi() + down.ToString() + Messages.vJ());
            }
            else SetStatusText(Messages.vj());
        }
        private void OnDefaultsClick(object s, EventArgs ea) { _run.RequestRender(); }
        private void AfterThemeApplied()
        {
            try { PrimePages(); } catch { }
            try { SyncSectionLayout(); } catch { }
        }
        private void OnSizeWatchTick(object sender, EventArgs e) { LogSizeWatch(); }
        private void OnTrayShow(object s, EventArgs ea) { ShowMainWindow(); }
        private void OnTrayStart(object s, EventArgs ea) { try { _run.RefreshRelayState(); ShowMainWindow(); } catch { } }
        private void OnTrayStop(object s, EventArgs ea) { try { _run.Stop(); } catch { } }
        private void OnTrayTheme(object s, EventArgs ea) { try { ToggleTheme(); } catch { } }
        private void OnTrayOpenFolder(object s, EventArgs ea) { try { LayoutAudit.HelpActions.OpenAppFolder(this); } catch { } }
        private void OnTrayExit(object s, EventArgs ea) { ExitApplication(); }
        private void OnTrayDoubleClick(object s, EventArgs ea) { ShowMainWindow(); }
        private void OnTrayTimerTick(object s, EventArgs ea) { RefreshTray(); }
        /// <summary>
        /// Runs on the thread pool. A newer version is always shown in the status link. The balloon
        /// and the question appear only when the version is also newer than the stored one.
        /// </summary>
        private void RunUpdateCheck()
        {
            try
            {
                string fetchErr, status;
                ECDsa pins = Triple.a(Messages.vK());
                try
                {
                    UpdateManifest man = UpdateManager.FetchManifest(Messages.ve(), pins, out fetchErr, out status);
                    if (man == null || !UpdateManifest.IsNewerVersion(man.Version, Messages.KX())) return;
                    _updateVersion = man.Version;
                    _updateNotes = man.Notes ?? Messages.c();

                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (_updateLink != null)
                            {
                                _updateLink.Text = Messages.vB() + man.Version + Messages.BtP();
                                _updateLink.Visible = true;
                            }
                            bool newFound = UpdateManager.IsNewerVersion(man.Version, Messages.KX(), UpdateManager.GetStoredVersion());
                            if (newFound && _tray != null)
                            {
                                _tray.ShowBalloonTip(5000, Messages.HX(), Messages.vB() + man.Version + Messages.Btp(), ToolTipIcon.Info);
                            }
                            if (newFound)
                            {
                                string askMsg = Messages.vB() + man.Version + Messages.BtQ()
                                    + (string.IsNullOrWhiteSpace(_updateNotes) ? Messages.c()
                                        : (Messages.vC() + _updateNotes.Trim() + Messages.vc()))
                                    + Messages.Btq();

                                DialogResult ask;
                                try
                                {
                                    ask = MessageBox.Show(this, askMsg, Messages.BtR(),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                                }
                                catch (Exception e) { AppLogger.LogException(Messages.Btr(), e); return; }

                                // Stored after any answer, so the same version is not offered
                                // again. If the message box throws, the return above comes first
                                // and the offer repeats next time.
                                UpdateManager.SetStoredVersion(man.Version);
                                AppLogger.LogWarning(Messages.BtS()
                                    + man.Version + Messages.Bts() + ask.ToString() + Messages.BtT());
                                // The user has already agreed here, so the install skips its own
                                // confirmation.
                                if (ask == DialogResult.Yes) InstallUpdate(true);
                            }
                            else
                            {
                                AppLogger.LogWarning(Messages.Btt()
                                    + man.Version + Messages.BtU());
                            }
                        }
                        catch { }
                    }));
                }
                finally { if (pins != null) pins.Dispose(); }
            }
            catch { }
            finally { _updateCheckRunning = false; }
        }

        /// <summary>
        /// Small square indicator painted in the strong tint of its slot. While lit, and with
        /// animations enabled, it pulses its alpha.
        /// </summary>
        private sealed class StatusDot : Control
        {
            private SlotState _slot;
            private bool _lit;
            private readonly System.Windows.Forms.Timer _breathTimer;
            private Color _color = Color.Empty;
            private float _breath = 1f;

            public StatusDot()
            {
                Size = new Size(Theme.ScaleForDpi(8), Theme.ScaleForDpi(8));
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
                _breathTimer = new System.Windows.Forms.Timer { Interval = 40 };
                _breathTimer.Tick += OnBreathTick;
            }

            public Color CurrentColor() { return _color; }
            public bool IsLit() { return _lit; }
            public SlotState CurrentSlot() { return _slot; }
            /// <summary>
            /// The background follows the parent cell's tint so the square blends into the cell.
            /// Returns early when nothing changed. The timer runs only while lit.
            /// </summary>
            public void SetDotState(SlotState slot, bool lit)
            {
                SlotCell row = Parent as SlotCell;
                Color rowBack = row != null ? row.CellBackColor() : Theme.Surface2();
                Color color = MainForm.StrongTint(slot);
                if (_slot == slot && _lit == lit && BackColor == rowBack) return;
                _slot = slot;
                _color = color;
                _lit = lit;
                BackColor = rowBack;
                try
                {
                    if (_lit && AnimationSettings.AnimationsEnabled)
                    {
                        if (!_breathTimer.Enabled) _breathTimer.Start();
                    }
                    else
                    {
                        _breathTimer.Stop();
                        _breath = 1f;
                    }
                }
                catch { }
                try { Invalidate(); } catch { }
            }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                try
                {
                    SlotCell row = Parent as SlotCell;
                    using (SolidBrush back = new SolidBrush(row != null ? row.CellBackColor() : Theme.Surface2()))
                        e.Graphics.FillRectangle(back, ClientRectangle);
                }
                catch { base.OnPaintBackground(e); }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                try
                {
                    // Unlit or None draws nothing over the background.
                    if (!_lit || _slot == SlotState.None) return;
                    Graphics g = e.Graphics;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    Color drawn = MainForm.StrongTint(_slot);
                    // Alpha is 255 × breath; for example, 0.85 gives 217.
                    if (_breath < 0.999f) drawn = Color.FromArgb((int)Math.Round((double)(255f * _breath)), drawn);
                    using (SolidBrush dot = new SolidBrush(drawn)) g.FillRectangle(dot, ClientRectangle);
                }
                catch { }
            }
            private void OnBreathTick(object sender, EventArgs e)
            {
                try
                {
                    // 2.4 s cycle with breath between 0.85 and 1.0; phase 0.25 gives 1.0 and phase
                    // 0.75 gives 0.85. Environment.TickCount turns negative after about 24.9 days,
                    // and the negative remainder only shifts the phase.
                    double phase = (Environment.TickCount % 2400) / 2400.0;
                    _breath = 0.85f + 0.15f * (0.5f + 0.5f * (float)Math.Sin(2 * Math.PI * phase));
                    Invalidate();
                }
                catch { }
            }
        }

        /// <summary>
        /// Vitals cell that paints its background with the soft tint of its slot; slot None paints
        /// the normal background.
        /// </summary>
        private sealed class SlotCell : TableLayoutPanel
        {
            private SlotState _slot;
            public SlotCell()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                    | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            }
            public void SetCellSlot(SlotState lane) { if (_slot == lane) return; _slot = lane; try { Invalidate(); } catch { } }
            public SlotState CellSlot() { return _slot; }
            /// <summary>
            /// Same colour the cell paints, with Surface2 standing in for None, so child dots can
            /// match it.
            /// </summary>
            public Color CellBackColor() { Color tint = MainForm.SoftTint(_slot); return tint == Color.Transparent ? Theme.Surface2() : tint; }
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                try
                {
                    Color tint = MainForm.SoftTint(_slot);
                    if (tint == Color.Transparent) { base.OnPaintBackground(e); return; }
                    using (SolidBrush back = new SolidBrush(tint)) e.Graphics.FillRectangle(back, ClientRectangle);
                }
                catch { base.OnPaintBackground(e); }
            }
        }

        /// <summary>
        /// Row is always 0, since each page has one row. LaidOutWidth -1 forces the first
        /// preparation. AppliedSlack is the slack MeasureSectionHeight added last time.
        /// </summary>
        private sealed class Section
        {
            public string Title;
            public string NavTitle;
            public Control Host;
            public TableLayoutPanel Page;
            public Control Body;
            public int Row;
            public float FallbackHeight;
            public int AppliedSlack;
            public int LaidOutWidth = -1;
        }

        private struct ScreenPoint
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// Field order and types must match NCCALCSIZE_PARAMS (three RECTs, then the WINDOWPOS
        /// pointer), or marshalling reads the wrong memory.
        /// </summary>
        private struct NcCalcSizeParams
        {
            public NativeRect ProposedRect;
            public NativeRect PreviousWindowRect;
            public NativeRect PreviousClientRect;
            public IntPtr lppos;
        }

        /// <summary>
        /// None is the default for a new cell or dot and paints nothing special.
        /// </summary>
        private enum SlotState
        {
            None = 0,
            Ok = 1,
            Warn = 2,
            Bad = 3,
            Idle = 4,
            Accent = 5
        }

        private struct NativeRect { public int left, top, right, bottom; }

        private enum ConnectionHealth
        {
            Stopped = 0,
            Partial = 1,
            Healthy = 2
        }
    }
}
