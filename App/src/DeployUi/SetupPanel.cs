using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;

namespace DeployUi
{
    internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
    {
        private readonly DeployPlanner _ctx;
        private readonly Func<List<InstallTarget>> _discoverTargets;

        private TableLayoutPanel _page;
        private FlowLayoutPanel _rows;
        private RichTextBox _log;
        private ProgressBar _busy;
        private CheckBox _overwriteConfig;
        private Button _refreshBtn;
        private Button _installAllBtn;
        private Button _uninstallAllBtn;
        private Button _connectionSettingsBtn;
        private CheckBox _detailsToggle;
        private TableLayoutPanel _detailsPanel;
        private Label _ctParametersToggle;
        private bool _ctParametersExpandedUnused;
        private bool _ctParametersNeedAttention;
        private Control _ctFieldsPanel;
        private Control _ctParameterHelp;
        private bool _ctErrorShown;
        private Label _summary;
        private Control _summaryBox;
        private TableLayoutPanel _sumRow;
        private Panel _busyHost;
        private Label _busyText;
        private Panel _busyRow;
        private bool _busyOn;
        private TableLayoutPanel _presetTable;
        private Control _logBox;
        private const int LogBoxMaxHeight = 170;
        private const int LogBoxMinHeight = 44;
        private bool _nameColumnQueued;
        private bool _laying;
        private int _relayoutCount;
        private bool _batchingBusy;
        private const int PresetRowHeight = 36;
        private string statusNote;
        private bool _lastShapeReused;
        internal const int LogCap = 2000;

        /// <summary>
        /// Falls back to a fixed height when the page is missing, reports no positive preferred
        /// height, or measuring throws.
        /// </summary>
        int IDeployHost.GetPreferredHeight()
        {
            try
            {
                if (_page == null) return FallbackHeight;
                int height = _page.PreferredSize.Height;
                if (height <= 0) height = _page.GetPreferredSize(Size.Empty).Height;
                if (height <= 0) return FallbackHeight;
                return height;
            }
            catch
            {
                return FallbackHeight;
            }
        }
        /// <summary>
        /// Two scaled body-font units plus 16 scaled px.
        /// </summary>
        private static int FallbackHeight =>
            Theme.ScaleForDpi(Theme.BodyFont()) * 2 +
            Theme.ScaleForDpi(16);

        private int _lastSeenWidthForDiagnostics = -1;

        internal string LastResizeForDiagnostics = Resources.Messages.BwE();
        internal bool IsParametersDialogOpen() => _ctParametersDialog != null;

        internal void SetLayoutHold(bool hold) { }

        /// <summary>
        /// Children are copied out and the collection is cleared before anything is disposed.
        /// Disposing during the foreach over Controls would change the collection being enumerated.
        /// A child that throws on Dispose does not stop the rest from being disposed.
        /// </summary>
        private static void ClearChildren(Control parent)
        {
            if (parent == null) return;
            var children = new List<Control>();
            foreach (Control child in parent.Controls) children.Add(child);
            parent.Controls.Clear();
            foreach (Control child in children)
            {
                try { child.Dispose(); } catch { }
            }
        }

        private int _laidOutWidth = -1;

        private string _metricsSignature = Resources.Messages.c();

        internal string LastRelayoutReasonForDiagnostics = Resources.Messages.Bwe();
        internal static bool IsLayoutDiagnosticsEnabled => DiagLayoutReason;
        /// <summary>
        /// The describe callback only runs when diagnostics are enabled, so callers pay nothing
        /// otherwise. Logging stops once the list passes 4000 entries, and any exception from
        /// describe is swallowed.
        /// </summary>
        internal static void LogDiagnostic(System.Func<string> describe)
        {
            if (DiagLayoutReason)
            {
                if (DiagEvents.Count > 4000)
                    return;
                try { DiagEvents.Add(DiagClock.ElapsedMilliseconds.ToString() + Resources.Messages.Bwf() + describe()); } catch { }
            }
        }

        private int _laidOutTargets = -1, _laidOutRows = -1;
        private readonly List<string> _lastRowKeys = new List<string>();

        public SetupPanel(DeployPlanner ctx,
            Func<List<InstallTarget>> discoverTargets = null)
        {
            _ctx = ctx;
            // Uses the explicit provider if given, otherwise the cached one. If neither exists,
            // LoadIndicators is stored in the cache so later panels reuse it.
            _discoverTargets = discoverTargets ?? ConverterCache.ListProvider ?? (ConverterCache.ListProvider = ConverterCache.Instance.LoadIndicators);
            // The layout must exist before RefreshTargets fills it.
            Dock = DockStyle.Fill; BuildLayout();
            RefreshTargets(false);
        }

        /// <summary>
        /// The diagnostic text is built before _lastSeenWidthForDiagnostics is updated, so it shows
        /// the previous width next to the new one. A width change needs a full relayout; a
        /// height-only change just re-sizes the content.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LastResizeForDiagnostics = Resources.Messages.aGr() + _lastSeenWidthForDiagnostics.ToString() +
                Resources.Messages.dm() + ClientSize.Width.ToString() +
                Resources.Messages.GT() + ClientSize.Height.ToString() +
                Resources.Messages.BwF() + _laidOutWidth.ToString();
            bool widthChanged = ClientSize.Width != _laidOutWidth;
            _lastSeenWidthForDiagnostics = ClientSize.Width;
            if (widthChanged)
            {
                Relayout();
                return;
            }
            RunLayoutGuarded();
        }

        /// <summary>
        /// Nothing happens while hidden. On becoming visible at a different width, the view scrolls
        /// back to the top before relaying out.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) return;
            bool widthChanged = ClientSize.Width != _laidOutWidth;
            try
            {
                if (widthChanged) AutoScrollPosition = new Point(0, 0);
            }
            catch { }
            if (widthChanged) Relayout();
        }

        internal static bool IsAutoStartEntryEnabled()
        {
            try { return CtAutoStartEntryForDiagnostics != null; }
            catch { return false; }
        }

        internal bool IsLayoutRunning => _laying;

        bool Theme.IKeyboardAware.KeyboardActive => _laying;

        /// <summary>
        /// Re-entrancy guard: sizing controls raises resize events that would otherwise start
        /// another layout pass inside this one.
        /// </summary>
        private void RunLayoutGuarded()
        {
            if (_laying) return;
            _laying = true;
            try { LayoutContent(); }
            finally { _laying = false; }
        }

        /// <summary>
        /// Sizes every section and row to the current width. It only records _laidOutWidth when it
        /// completes, so after an exception the next resize still sees a width change and retries.
        /// </summary>
        private void LayoutContent()
        {
            try
            {
                if (_page == null) return;
                // Falls back to this control's width while the page has none yet. A zero width,
                // for example before the first size is known, skips layout entirely.
                int width = _page.ClientSize.Width <= 0 ? ClientSize.Width : _page.ClientSize.Width;
                if (width <= 0) return;

                Theme.SetFixedWidth(_rows, width);
                if (_sumRow != null) Theme.SetFixedWidth(_sumRow, width);
                if (_busyHost != null) Theme.SetFixedWidth(_busyHost, width);
                if (_detailsPanel != null) Theme.SetFixedWidth(_detailsPanel, width);
                if (_presetTable != null) Theme.SetFixedWidth(_presetTable, width);

                // Zero while the rows panel has no width yet, which skips all per-row and
                // per-group sizing below.
                int inner = _rows.ClientSize.Width <= 0 ? 0 : _rows.ClientSize.Width - _rows.Padding.Horizontal;
                if (inner > 0)
                {
                    foreach (PlatformGroup group in _platformGroups)
                    {
                        group.Mark.Size = new Size(Theme.ScaleForDpi(37), Theme.ScaleForDpi(37));
                        group.Select.Size = new Size(Theme.ScaleForDpi(24), Theme.ScaleForDpi(32));
                        group.Header.Padding = new Padding(0, Theme.ScaleForDpi(20), 0, Theme.ScaleForDpi(20));
                        group.Header.ColumnStyles[0].Width = Theme.ScaleForDpi(32);
                        group.Header.ColumnStyles[1].Width = Theme.ScaleForDpi(51);
                        group.Header.ColumnStyles[3].Width = Theme.ScaleForDpi(132);
                        // Group roots and headers never go below 320 px, however narrow the panel
                        // is.
                        Theme.SetFixedWidth(group.Root, Math.Max(320, inner));
                        Theme.SetFixedWidth(group.Header, Math.Max(320, inner));
                    }
                }

                FitPresetRowHeights();

                if (inner > 0)
                {
                    // First pass: size each row and find the tallest measured height. The second
                    // loop then gives every row that same height, e.g. rows measuring 40, 52 and
                    // 46 px all become 52.
                    int rowHeight = 0;
                    foreach (AdapterRow widget in _widgets)
                    {
                        if (widget.Row == null) continue;
                        Theme.SetFixedWidth(widget.Row, Math.Max(320, inner));
                        widget.Row.PerformLayout();
                        Theme.FitFlowHeight(widget.ButtonRow);
                        try
                        {
                            // Assumes the row has at least five columns; the catch covers rows
                            // with fewer. The button column gets its buttons' preferred width plus
                            // 8 scaled px.
                            ColumnStyle buttonColumn = widget.Row.ColumnStyles[4];
                            buttonColumn.Width = widget.ButtonRow.GetPreferredSize(Size.Empty).Width + Theme.ScaleForDpi(8);
                        }
                        catch { }
                        // Row 0 holds the controls at their measured height. Row 1 takes the
                        // remaining space when the path is shown and collapses to zero otherwise.
                        if (widget.Row.RowStyles.Count > 1)
                        {
                            widget.Row.RowStyles[0].SizeType = SizeType.Absolute;
                            widget.Row.RowStyles[0].Height = MeasureControlsHeight(widget);
                            widget.Row.RowStyles[1].SizeType = widget.ShowPath ? SizeType.Percent : SizeType.Absolute;
                            widget.Row.RowStyles[1].Height = widget.ShowPath ? 100f : 0f;
                        }
                        widget.Row.PerformLayout();
                        rowHeight = Math.Max(rowHeight, MeasureWidgetHeight(widget));
                    }

                    foreach (AdapterRow widget in _widgets)
                    {
                        if (widget.Row == null) continue;
                        if (widget.Row.Height != rowHeight) widget.Row.Height = rowHeight;
                        widget.Row.PerformLayout();
                    }

                    // A collapsed group's items height stays 0, so only its header counts. Root
                    // height is header, items, padding and margin, but never less than one scaled
                    // body-font line plus 16 scaled px.
                    foreach (PlatformGroup current in _platformGroups)
                    {
                        var state = new GroupLayoutState();
                        state.group = current;
                        state.expanded = state.group.Expanded;
                        state.itemsHeight = 0;
                        foreach (AdapterRow item in state.group.Rows)
                        {
                            if (state.expanded)
                                state.itemsHeight += item.Row.Height + item.Row.Margin.Vertical;
                        }
                        LogDiagnostic(state.BuildStateKey);

                        int itemsWidth = Math.Max(1, inner);
                        state.group.Items.Size = new Size(itemsWidth, state.itemsHeight);
                        state.group.Items.Visible = state.expanded;
                        int headerHeight = state.group.Header.GetPreferredSize(new Size(itemsWidth, 0)).Height;
                        int minHeight = Theme.ScaleForDpi(Theme.BodyFont()) + Theme.ScaleForDpi(16);
                        int contentHeight = headerHeight + state.itemsHeight + state.group.Root.Padding.Vertical;
                        int rootHeight = Math.Max(minHeight, contentHeight + state.group.Root.Margin.Vertical);

                        // Layout is suspended so the root lays out once on resume instead of after
                        // each size change.
                        state.group.Root.SuspendLayout();
                        try
                        {
                            state.group.Root.RowStyles[1].Height = state.itemsHeight;
                            state.group.Root.Size = new Size(state.group.Root.Width, rootHeight);
                            state.group.Root.PerformLayout();
                            if (state.group.Items != null) state.group.Items.PerformLayout();
                        }
                        finally
                        {
                            state.group.Root.ResumeLayout(true);
                        }
                    }

                    // _rows has AutoSize off, so its height must be set here. It is padding plus
                    // each group root and any other visible child that is not a group root, with a
                    // 40 px floor.
                    int total = _rows.Padding.Vertical;
                    foreach (PlatformGroup group in _platformGroups)
                    {
                        if (group.Root != null)
                            total += group.Root.Height + group.Root.Margin.Vertical;
                    }
                    foreach (Control child in _rows.Controls)
                    {
                        var match = new ChildLayoutState { child = child };
                        if (match.child.Visible && !_platformGroups.Exists(match.MatchesRoot))
                            total += match.child.Height + match.child.Margin.Vertical;
                    }
                    if (total < 40) total = 40;
                    if (_rows.Height != total) _rows.Height = total;
                }

                // OnResize and OnVisibleChanged compare against this width to decide whether a
                // full relayout is needed.
                _laidOutWidth = ClientSize.Width;
            }
            catch { }
        }

        /// <summary>
        /// Controls height plus path height plus row padding plus 8 scaled px. For example, 30 + 20
        /// + 6 + 8 = 64 at 100% scaling.
        /// </summary>
        private static int MeasureWidgetHeight(AdapterRow row)
        {
            int controlsHeight = MeasureControlsHeight(row);
            int pathHeight = row.ShowPath ? MeasurePathHeight(row) : 0;
            return controlsHeight + pathHeight + row.Row.Padding.Vertical + Theme.ScaleForDpi(8);
        }

        /// <summary>
        /// Word-wrapped height of the path label at its current width. If the label has no width
        /// yet, the row width minus 48 scaled px is used. The result is never less than one line,
        /// which is also what a failed measurement falls back to.
        /// </summary>
        private static int MeasurePathHeight(AdapterRow row)
        {
            if (row == null || row.Path == null) return 0;
            Label path = row.Path;
            int textWidth = path.ClientSize.Width - path.Padding.Horizontal;
            if (textWidth <= 0 && row.Row != null)
                textWidth = Math.Max(1, row.Row.ClientSize.Width - Theme.ScaleForDpi(48));
            int textHeight = Theme.MeasureLineHeight(path.Font);
            if (textWidth > 0)
            {
                try
                {
                    textHeight = TextRenderer.MeasureText(path.Text ?? Resources.Messages.c(), path.Font,
                        new Size(textWidth, int.MaxValue),
                        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height;
                }
                catch { }
            }
            return Math.Max(Theme.MeasureLineHeight(path.Font), textHeight) + path.Padding.Vertical + path.Margin.Vertical;
        }

        /// <summary>
        /// Height of the tallest of Select, Name, State and the buttons, each counted with its
        /// margins. AutoSize controls use their preferred height when it exceeds one line of their
        /// font.
        /// </summary>
        private static int MeasureControlsHeight(AdapterRow row)
        {
            int height = 0;
            foreach (Control control in new Control[] { row.Select, row.Name, row.State })
            {
                if (control == null) continue;
                int controlHeight = Theme.MeasureLineHeight(control.Font) + control.Padding.Vertical;
                if (control.AutoSize)
                    controlHeight = Math.Max(controlHeight, control.GetPreferredSize(Size.Empty).Height);
                height = Math.Max(height, controlHeight + control.Margin.Vertical);
            }
            if (row.ButtonRow != null)
            {
                int buttonsHeight = 0;
                foreach (Control button in row.ButtonRow.Controls)
                    buttonsHeight = Math.Max(buttonsHeight, button.GetPreferredSize(Size.Empty).Height + button.Margin.Vertical);
                height = Math.Max(height, buttonsHeight + row.ButtonRow.Padding.Vertical + row.ButtonRow.Margin.Vertical);
            }
            return height;
        }

        internal void RelayoutWithReason(bool busy, string reason)
        {
            SetBusy(busy, reason);
        }

        internal int GetRelayoutCount() => _relayoutCount;

        internal void RequestRelayout()
        {
            Relayout();
        }

        internal void ResetRelayoutCount()
        {
            _relayoutCount = 0;
        }

        internal bool IsDetailsExpanded() => _detailsToggle != null && _detailsToggle.Checked;

        /// <summary>
        /// Full relayout. It does nothing while busy-state batching is on or another layout pass is
        /// running. Because it sets _laying itself, it calls LayoutContent directly;
        /// RunLayoutGuarded would return at once here.
        /// </summary>
        private void Relayout()
        {
            if (_batchingBusy) return;
            if (_laying) return;
            _laying = true;
            _relayoutCount++;
            LogDiagnostic(DescribeLayout);
            if (DiagLayoutReason)
            {
                try
                {
                    // The trace starts two frames above Relayout. Callers are joined until the
                    // text reaches 200 characters; the check comes before each append, so the
                    // result can run a little past 200.
                    var trace = new StackTrace(2, false);
                    var callers = new StringBuilder();
                    for (int i = 0; i < trace.FrameCount && callers.Length < 200; i++)
                    {
                        MethodBase method = trace.GetFrame(i)?.GetMethod();
                        if (method == null) continue;
                        if (callers.Length > 0) callers.Append(Resources.Messages.Tl());
                        callers.Append(method.DeclaringType?.Name).Append('.').Append(method.Name);
                    }
                    LastRelayoutReasonForDiagnostics = callers.ToString();
                }
                catch
                {
                    LastRelayoutReasonForDiagnostics = Resources.Messages.BwG();
                }
            }
            try
            {
                // Returning here still clears _laying in the finally block.
                if (_page == null) return;
                Theme.SetFixedWidth(_page, ClientSize.Width);
                // LayoutContent runs twice. RelayoutSection and FitSummaryHeight can change the
                // section's sizes, so the second pass measures the rows again against the settled
                // layout.
                LayoutContent();
                Theme.RelayoutSection(_page);
                FitSummaryHeight();
                LayoutContent();

                // Estimated details height: padding plus 8 scaled px plus every visible child with
                // its margins. If the table's row heights add up to more, that sum is used
                // instead.
                if (_detailsPanel != null && _detailsToggle != null && _detailsToggle.Checked)
                {
                    int height = _detailsPanel.Padding.Vertical + Theme.ScaleForDpi(8);
                    foreach (Control child in _detailsPanel.Controls)
                    {
                        if (child.Visible) height += child.Height + child.Margin.Vertical;
                    }
                    try
                    {
                        int rowsHeight = _detailsPanel.Padding.Vertical;
                        foreach (int rowHeight in _detailsPanel.GetRowHeights()) rowsHeight += rowHeight;
                        if (rowsHeight > height) height = rowsHeight;
                    }
                    catch { }

                    // AutoSize is turned off and MinimumSize is pinned so the grow-and-shrink
                    // setting does not override the computed height.
                    _detailsPanel.AutoSize = false;
                    if (_detailsPanel.Height != height) _detailsPanel.Height = height;
                    Size minimum = _detailsPanel.MinimumSize;
                    if (minimum.Height != height) _detailsPanel.MinimumSize = new Size(minimum.Width, height);

                    try
                    {
                        int row = _page.GetRow(_detailsPanel);
                        if (row >= 0 && row < _page.RowStyles.Count)
                        {
                            // The page row always ends up Absolute, sized to the panel height plus
                            // its vertical margin.
                            _page.RowStyles[row].SizeType = SizeType.AutoSize;
                            _page.RowStyles[row].Height = Math.Max(_page.RowStyles[row].Height, height + _detailsPanel.Margin.Vertical);
                            _page.RowStyles[row].SizeType = SizeType.Absolute;
                            _page.RowStyles[row].Height = height + _detailsPanel.Margin.Vertical;
                        }
                    }
                    catch { }

                    _detailsPanel.PerformLayout();

                    // Second check after layout. If the table's real row heights add up to more
                    // than the estimate, the panel and its page row grow once more to fit.
                    try
                    {
                        int rowsHeight = _detailsPanel.Padding.Vertical;
                        foreach (int rowHeight in _detailsPanel.GetRowHeights()) rowsHeight += rowHeight;
                        if (rowsHeight > height)
                        {
                            height = rowsHeight;
                            _detailsPanel.Height = height;
                            _detailsPanel.MinimumSize = new Size(_detailsPanel.MinimumSize.Width, height);
                            int row = _page.GetRow(_detailsPanel);
                            if (row >= 0 && row < _page.RowStyles.Count)
                            {
                                _page.RowStyles[row].SizeType = SizeType.Absolute;
                                _page.RowStyles[row].Height = height + _detailsPanel.Margin.Vertical;
                            }
                            _detailsPanel.PerformLayout();
                        }
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                _laying = false;
            }
        }

        /// <summary>
        /// Page row order: target rows, button bar, summary (fixed 34), content, detail buttons,
        /// details panel, log box. The details panel and log box start hidden. The details toggle
        /// is added to this control, not to the page.
        /// </summary>
        private void BuildLayout()
        {
            _page = Theme.CreateScrollGrid(this, 1);
            _log = Theme.CreateLogBox();
            _rows = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                BackColor = Theme.Background(),
                BorderStyle = BorderStyle.None,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            Theme.MarkMustFit(_rows);
            _rows.HandleCreated += OnLayoutChanged;
            Compat.AddDpiChangedAfterParent(_rows, OnSizeChanged);
            _rows.Name = Resources.Messages.amN();
            Theme.AddRow(_page, _rows);

            Control buttonBar = BuildButtonBar();
            buttonBar.Name = Resources.Messages.amn();
            Theme.AddRow(_page, buttonBar);

            Control summaryBar = BuildSummaryBar();
            summaryBar.Name = Resources.Messages.amO();
            Theme.AddFixedRow(_page, summaryBar, 34);

            _connectionSettingsBtn = Theme.CreateGhostButton(Resources.Messages.BLQ(), OnOpenSettings);
            _connectionSettingsBtn.Name = Resources.Messages.Bwg();
            _ctx.Owner?.SetPageHeaderActions(3, new Control[] { _connectionSettingsBtn, _installAllBtn });

            Control content = BuildContent();
            if (content != null) content.Name = Resources.Messages.BwH();
            RebuildMainTable();
            Theme.AddRow(_page, content);

            _detailsToggle = Theme.CreateCheckBox(Resources.Messages.Bwh(), false, OnDetailsToggled);
            _detailsToggle.Name = Resources.Messages.BQA();
            _detailsToggle.Visible = false;
            Controls.Add(_detailsToggle);
            Theme.TrackExpandToggle(_detailsToggle);

            _detailsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Name = Resources.Messages.Bpz(),
                Visible = false
            };
            _detailsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            Control noteRow = Theme.AddLabeledRow(_detailsPanel, Resources.Messages.BwI(), BuildNoteSection());
            if (noteRow != null) noteRow.Name = Resources.Messages.Bwi();
            Control urlSection = BuildUrlSection(_detailsPanel);
            if (urlSection != null) urlSection.Name = Resources.Messages.BwJ();
            Control presetHeader = CreatePresetHeader(_detailsPanel);
            if (presetHeader != null) presetHeader.Name = Resources.Messages.Bwj();

            FlowLayoutPanel detailButtons = Theme.CreateWrapRow();
            detailButtons.Name = Resources.Messages.BQB();
            Button invertButton = Theme.CreateGhostButton(Resources.Messages.BSS(), OnDetailsInverted);
            invertButton.Name = Resources.Messages.BQb();
            Button refreshButton = Theme.CreateGhostButton(Resources.Messages.BRX(), OnRefreshRequested);
            refreshButton.Name = Resources.Messages.BQC();
            Button folderButton = Theme.CreateGhostButton(Resources.Messages.BSs(), OnOpenAppFolder);
            folderButton.Name = Resources.Messages.BQc();
            detailButtons.Controls.Add(invertButton);
            detailButtons.Controls.Add(refreshButton);
            detailButtons.Controls.Add(folderButton);
            detailButtons.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(16));
            Theme.TrimFlowButtonPadding(detailButtons);
            Theme.AddRow(_page, detailButtons);

            Theme.AddRow(_page, _detailsPanel);
            SetRowVisibility(_page, _detailsPanel, false);

            // The log box starts at its minimum height and is hidden until shown.
            Control logBox = Theme.WrapWithHeight(_log, LogBoxMinHeight);
            logBox.Name = Resources.Messages.amo();
            _logBox = logBox;
            Theme.AddFixedRow(_page, logBox, LogBoxMinHeight);
            SetRowVisibility(_page, logBox, false);

            // Initial pass. If the page has no width yet, LayoutContent returns early and the
            // first resize does the sizing.
            Relayout();
        }

        private readonly List<Label> _presetPathLabels = new List<Label>();
        private readonly List<AdapterRow> _widgets = new List<AdapterRow>();
        private readonly List<PlatformGroup> _platformGroups = new List<PlatformGroup>();

        private Color _ctStickyColor = Color.Empty;

        private TextBox _ctHost, _ctPort, _ctUser, _ctPass, _ctSender, _ctTargetId;
        private ComboPanel _ctSub;
        private Button _ctSave, _ctTest, _ctStart, _ctStop, _ctOpenLog;
        private Label _ctStatus, _ctFunds, _ctError, _ctPill;
        private bool _ctTesting;
        private TableLayoutPanel _ctTable;
        private string _ctSticky = null;
        private const string CtPassPlaceholder = "（已保存 · 留空表示不改）";

        private Form _ctParametersDialog;
    }
}
