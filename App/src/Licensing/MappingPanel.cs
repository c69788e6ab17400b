/*
 * Shows a mapping grid inside a card box, with a toolbar, a note, an action bar and a help block
 * below it, plus a hidden log box. Connection settings live in a group box that belongs to no
 * parent until ShowConnectionDialog places it in a modal dialog. ReloadSettings has the owner
 * reload the configuration into the shared context and then fills the fields and the grid from it.
 * ApplyConfiguration collects the inputs, merges them into the loaded JSON, validates the result
 * and asks for confirmation, then writes to the config path and the selected targets before
 * updating the context. Layout keeps the card box exactly as tall as the grid content plus its
 * chrome through SyncGridBoxHeight. Reentrancy flags guard that sync, RunBatched defers it, and a
 * posted SyncSectionLayout follows it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// 「连接」页：上半是映射表（每行一个品种的交易对），连接设置在单独的对话框里编辑。
    /// </summary>
    internal sealed partial class MappingPanel : UserControl
    {
        /// <summary>
        /// Shared context: reload reads Conn, Symbols and ConfigSourceNote from it, and apply
        /// writes Conn, Symbols, ConfigPath and ConfigSourceNote back to it.
        /// </summary>
        private readonly DeployPlanner _ctx;
        /// <summary>
        /// The mapping grid is created in CreateGridBox; most members check it for null because the
        /// diagnostics may be called at any time.
        /// </summary>
        private EntryGrid _list;

        private global::LayoutAudit.ComboPanel _role;
        /// <summary>
        /// CaptureSettings snapshots these text boxes in the fixed order upstream, downstream,
        /// http, client id, magic, and restores them in the same order.
        /// </summary>
        private TextBox _upstream, _downstream, _http, _clientId, _magic;
        private CheckBox _dryRun;
        private Label _sourceNote, _mappingCount;
        private RichTextBox _result;
        private TableLayoutPanel _page, _midBlock;
        private GroupBox _gridBox;
        private TableLayoutPanel _gridLayout;
        /// <summary>
        /// Created in BuildLayout but never added to the page; it gets a parent only while the
        /// connection dialog is open, which is why Dispose handles it separately.
        /// </summary>
        private Control _settingsBox;
        private TableLayoutPanel _settingsFields;
        /// <summary>
        /// Non-null only while ShowConnectionDialog is showing its dialog; it blocks a second
        /// dialog and is the preferred owner for message boxes and the preview window.
        /// </summary>
        private Form _connectionDialog;
        private CheckBox _adv;
        private FlowLayoutPanel _gridBar;
        private Control _gridNote;
        private Control _mappingHelp;
        private TableLayoutPanel _gridToolbar;
        /// <summary>
        /// Set by grid edits and cleared by ReloadSettings, or by ApplyConfiguration when at least
        /// one write succeeded and none failed.
        /// </summary>
        private bool _mappingDirty;
        /// <summary>
        /// Fallback row height returned by GetGridRowHeight when the grid is missing or reports a
        /// non-positive row pitch.
        /// </summary>
        private const int GridRowHeight = 32;
        /// <summary>
        /// Floor for the card box height: for example, chrome 36 plus list 96 gives 132, which is
        /// raised to 232.
        /// </summary>
        private const int GridBoxMinHeight = 232;
        /// <summary>
        /// _gridSizing blocks SyncGridBoxHeight from re-entering itself; _gridSyncQueued keeps at
        /// most one OnGridSyncTick posted at a time.
        /// </summary>
        private bool _gridSizing, _gridSyncQueued;
        // 批量更新期间为 true：推迟大框高度同步，末尾统一收尾。
        private bool _deferGridSizing;

        /// <summary>测试用：RunLayout 的调用次数（不含重入）。</summary>
        internal int PageLayoutsForDiagnostics;
        /// <summary>
        /// _laying blocks RunLayout from re-entering itself; _insideLayoutPass is true while
        /// OnLayout runs the sync, so the sync does not suspend and resume _page in the middle of a
        /// layout pass.
        /// </summary>
        private bool _laying, _insideLayoutPass;
        /// <summary>
        /// Line cap passed to Theme.AppendLogLine for every entry added to the result log.
        /// </summary>
        internal const int LogCap = 500;

        /// <summary>批量调整界面后统一重排一次。</summary>
        private void RunBatched(System.Action change)
        {
            // 把 _list 及所有祖先控件暂停布局，结束时逐个恢复。
            System.Collections.Generic.List<System.Windows.Forms.Control> paused = new System.Collections.Generic.List<System.Windows.Forms.Control>();
            // Walks from the grid up through its parents and stops at this panel; if _list is
            // still null nothing is suspended and only the change runs.
            for (System.Windows.Forms.Control c = _list; c != null; c = c.Parent)
            { c.SuspendLayout(); paused.Add(c); if (c == this) break; }
            // While the flag is set, every SyncGridBoxHeight call (for example from the grid's
            // HeightChanged) returns early, so the box height is worked out once at the end
            // instead of once per row.
            _deferGridSizing = true;
            try { change(); }
            finally
            {
                // The flag must be cleared before the sync, or SyncGridBoxHeight would return
                // early here as well.
                _deferGridSizing = false;
                // The sync runs while the ancestors are still suspended, so the new box height and
                // row style do not cause intermediate layouts.
                SyncGridBoxHeight();
                // Resume without layout, then lay out the box, the grid and the page explicitly;
                // each call has its own try so one failure does not skip the rest.
                foreach (System.Windows.Forms.Control c in paused) { c.ResumeLayout(performLayout: false); }
                try { _gridBox.PerformLayout(); } catch { }
                try { _list.PerformLayout(); } catch { }
                try { _page.PerformLayout(); } catch { }
                // Lets the main form adjust its section layout to the new page height.
                NotifySectionLayout();
            }
        }
        /// <summary>大框的边框与标题高度，由 SyncGridBoxHeight 记录。</summary>
        private int _gridChrome = -1;
        /// <summary>SyncGridBoxHeight 最近计算的大框目标高度。</summary>
        private int _gridWantH = -1;
        /// <summary>
        /// Client width at the last RunLayout that finished without an exception; -1 forces the
        /// first resize or show to lay out.
        /// </summary>
        private int _laidOutWidth = -1;
        public MappingPanel(DeployPlanner ctx)
        {
            // The context must be set before BuildLayout, because CreateActionBar calls
            // _ctx.Owner.
            _ctx = ctx;
            Dock = DockStyle.Fill;
            // Controls must exist before ReloadSettings, which writes to _role, the text boxes,
            // _list and _result.
            BuildLayout();
            ReloadSettings();
        }
        private void BuildLayout()
        {
            // Built hidden and without a parent; ShowConnectionDialog reparents it on demand.
            _settingsBox = CreateSettingsBox();
            _settingsBox.Visible = false;
            // A one-column grid hosts the page; AutoScroll is then switched off on the panel
            // itself.
            _page = Theme.CreateScrollGrid(this, 1);
            AutoScroll = false;
            Theme.AddRow(_page, CreateHeader());
            // The 240 is only an initial row height; SetGridRowHeight overwrites it with the box
            // height plus margins.
            Theme.AddFixedRow(_page, CreateGridBox(), 240);
            // _gridToolbar and _gridNote are assigned inside CreateGridBox, so these rows must be
            // added after that call.
            Theme.AddRow(_page, _gridToolbar);
            Theme.AddRow(_page, _gridNote);
            Theme.AddRow(_page, CreateMidBlock());
            Theme.AddRow(_page, CreateActionBar());
            // _mappingHelp is assigned inside CreateActionBar, so it can only be added after the
            // action bar.
            Theme.AddRow(_page, _mappingHelp);
            // The log box is added to the panel itself, not to _page, and stays hidden until the
            // dialog borrows it.
            CreateResultBox();
        }
        private Control CreateRatioHelp() => Theme.CreateHelpBlock(Resources.Messages.RatioHelpTitle(), Resources.Messages.RatioHelpBody());
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A change of height alone does not re-run layout; only a width different from the
            // last laid-out width does.
            if (ClientSize.Width != _laidOutWidth) RunLayout();
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Comparing the current width with the width at the last layout decides whether
            // anything changed while the page was hidden.
            if (!Visible) return;   // 隐藏页的布局是纯浪费的重排，切回来再统一排一次
            bool _resetScroll = ClientSize.Width != _laidOutWidth;
            // The scroll position resets only when the width changed, and failures are ignored.
            try { if (_resetScroll) AutoScrollPosition = new Point(0, 0); } catch { }
            if (!_resetScroll) return;
            // 推迟一拍再排版。
            BeginInvoke(new System.Action(RunDeferredLayout));
        }
        private void RunLayout()
        {
            // Nested calls, for example from resizes that happen during the width changes below,
            // return at once.
            if (_laying) return;
            _laying = true;
            // Counts every non-reentrant entry, including the early returns below.
            PageLayoutsForDiagnostics++;
            try
            {
                if (_page == null) return;
                // Falls back to the panel width when the page grid has not been sized yet; a
                // non-positive result skips the pass.
                int outerWidth = _page.ClientSize.Width > 0 ? _page.ClientSize.Width : ClientSize.Width;
                if (outerWidth <= 0) return;
                // Example: outer width 800, page padding 12 on each side and no margin gives a
                // fixed width of 776; Math.Max keeps it at 1 or more.
                if (_midBlock != null) Theme.SetFixedWidth(_midBlock, Math.Max(1, outerWidth - _page.Padding.Horizontal - _midBlock.Margin.Horizontal));
                if (_gridBox != null) Theme.SetFixedWidth(_gridBox, Math.Max(1, outerWidth - _page.Padding.Horizontal - _gridBox.Margin.Horizontal));
                if (_gridBar != null) Theme.FitFlowHeight(_gridBar);
                SyncGridBoxHeight();
                // Recorded only after a pass with no exception, so a failed pass is retried on the
                // next resize or show.
                _laidOutWidth = ClientSize.Width;
            }
            catch { }
            finally { _laying = false; }
        }
        private Control CreateHeader()
        {
            // Two columns: an auto-sized count label on the left, and the source note filling the
            // rest.
            TableLayoutPanel header = Theme.CreateDockedGrid(2, 1);
            header.Dock = DockStyle.Top;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _mappingCount = Theme.CreateLabel(Resources.Messages.Empty(), true);
            _mappingCount.Margin = new Padding(0, Theme.ScaleForDpi(8), Theme.ScaleForDpi(24), Theme.ScaleForDpi(8));
            _sourceNote = Theme.CreateWrappedProse(Resources.Messages.Empty(), Theme.MutedText());
            // The source note sits against the right edge of its fill column.
            _sourceNote.TextAlign = ContentAlignment.MiddleRight;
            _sourceNote.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _sourceNote.Margin = new Padding(0, Theme.ScaleForDpi(8), 0, Theme.ScaleForDpi(8));
            header.Controls.Add(_mappingCount, 0, 0);
            header.Controls.Add(_sourceNote, 1, 0);
            return header;
        }
        private void UpdateSourceNote()
        {
            if (_sourceNote == null) return;
            // Shows the unsaved-edits text while _mappingDirty is set and the saved text
            // otherwise, then refreshes the count.
            _sourceNote.Text = _mappingDirty ? Resources.Messages.SourceNoteDirty() : Resources.Messages.SourceNoteSaved();
            UpdateMappingCount();
        }

        private void UpdateMappingCount()
        {
            // Format is total lines, separator, enabled lines, suffix; for example, 5 lines with 3
            // enabled gives "5", the separator, "3", then the suffix.
            if (_mappingCount != null && _list != null)
                _mappingCount.Text = _list.LineCount().ToString() + Resources.Messages.MappingCountSeparator() + _list.EnabledLineCount().ToString() + Resources.Messages.MappingCountSuffix();
        }
        /// <summary>同步大框高度：映射表实际占用 + 边框与标题高度，不低于 GridBoxMinHeight。</summary>
        private void SyncGridBoxHeight()
        {
            // Skipped while controls are missing, while already sizing, or while RunBatched defers
            // it; RunBatched runs one sync when it ends.
            if (_gridBox == null || _list == null || _gridSizing || _deferGridSizing) return;
            _gridSizing = true;
            bool suspendedGridPage = false;
            // Outside a layout pass the page is suspended, so changing the row style and the box
            // height leads to a single layout on resume.
            if (!_insideLayoutPass)
            {
                try { _page.SuspendLayout(); suspendedGridPage = true; }
                catch { suspendedGridPage = false; }
            }
            try
            {
                UpdateMappingCount();
                int listNeed = _list.TotalHeight();
                // Chrome is the box border and title (its height minus its display rectangle),
                // plus the content host's vertical padding and the grid's vertical margin; for
                // example 22 + 8 + 6 = 36.
                int chromeNow = Math.Max(0, _gridBox.Height - _gridBox.DisplayRectangle.Height) + (_gridLayout == null ? 0 : _gridLayout.Padding.Vertical) + _list.Margin.Vertical;
                _gridChrome = chromeNow;
                // Example: chrome 36 and list need 300 give 336; list need 64 gives 100, which is
                // raised to the 232 floor.
                int want = chromeNow + listNeed;
                if (want < GridBoxMinHeight) want = GridBoxMinHeight;
                _gridWantH = want;
                // Updates the page row first; a changed row height also counts as a change that
                // needs the follow-up tick.
                bool gridTextChanged = SetGridRowHeight(want);
                if (_gridBox.Height != want)
                {
                    _gridBox.Height = want;
                    // When the page was suspended here, its resume in the finally block does the
                    // layout; otherwise the box lays out at once.
                    if (!suspendedGridPage)
                        _gridBox.PerformLayout();  // 让 _gridBox 立即把高度吃到它的内部布局里
                    gridTextChanged = true;
                }
                // Posts one OnGridSyncTick per burst of changes; if BeginInvoke throws (for
                // example, with no handle yet), the flag resets so a later sync can post again.
                if (gridTextChanged && !_gridSyncQueued) { _gridSyncQueued = true; try { BeginInvoke(new System.Action(OnGridSyncTick)); } catch { _gridSyncQueued = false; } }
            }
            catch { }
            finally
            {
                // Resuming with performLayout true applies the pending row and height changes in
                // one pass.
                if (suspendedGridPage) { try { _page.ResumeLayout(performLayout: true); } catch { } }
                _gridSizing = false;
            }
        }
        /// <summary>把根 RowStyles 中 _gridBox 所在行的行高设为目标（Height + 上下边距）。</summary>
        private bool SetGridRowHeight(int height)
        {
            if (_page == null || _gridBox == null) return false;
            try
            {
                int row = _page.GetRow(_gridBox);
                // A row that is negative or outside RowStyles is treated as no change.
                if (row < 0 || row >= _page.RowStyles.Count) return false;
                // The row must also hold the box's margins: a box of 300 with margins of 4 and 4
                // needs a row of 308.
                float want = height + _gridBox.Margin.Vertical;
                RowStyle rs = _page.RowStyles[row];
                // Differences under half a pixel count as no change, so float rounding alone does
                // not post another sync tick.
                if (Math.Abs(rs.Height - want) < 0.5f) return false;
                rs.Height = want;
                return true;
            }
            catch { return false; }
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The previous value is saved and restored, so nested layout passes leave the flag
            // correct for the outer pass.
            bool _was = _insideLayoutPass;
            _insideLayoutPass = true;
            try { SyncGridBoxHeight(); }
            finally { _insideLayoutPass = _was; }
        }
        private Control CreateGridBox()
        {
            // Card box with an empty title that hosts only the grid; its height is driven by
            // SyncGridBoxHeight, not by AutoSize.
            _gridBox = Theme.CreateCardGroup(Resources.Messages.Empty());
            _gridBox.Name = Resources.Messages.GridBoxName();
            _gridBox.AutoSize = false;
            _gridBox.Dock = DockStyle.Top;
            // Starts at the floor; the first sync sets the real height.
            _gridBox.Height = GridBoxMinHeight;
            TableLayoutPanel contentHost = _gridLayout = Theme.CreateDockedGrid(1, 1);
            contentHost.Dock = DockStyle.Fill;
            contentHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _list = new EntryGrid { Dock = DockStyle.Fill };
            // Any edit in the grid marks the mapping dirty and refreshes the header texts.
            _list.AddEntriesEdited(new System.Action(MarkMappingDirty));
            // When the grid's height changes, the card box is resized to match; RunBatched
            // suppresses this during bulk changes.
            _list.HeightChanged = SyncGridBoxHeight;
            _gridBar = Theme.CreateWrapRow();
            _gridBar.FlowDirection = FlowDirection.LeftToRight;
            _gridBar.Controls.Add(Theme.CreateButton(Resources.Messages.AddLineButton(), 0, OnAddLineClicked));
            _gridBar.Controls.Add(Theme.CreateButton(Resources.Messages.ReloadButton(), 110, OnReloadClicked));
            _gridBar.AutoSize = true;
            _gridBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The button row never wraps and sizes itself to its buttons.
            _gridBar.WrapContents = false;
            _gridBar.Dock = DockStyle.Fill;

            // The advanced-options check box sits in the toolbar's right-hand column.
            Control _advLink = CreateAdvancedToggle();
            _advLink.Anchor = AnchorStyles.Right;
            _advLink.Margin = new Padding(0, 0, Theme.ScaleForDpi(12), 0);

            contentHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            contentHost.Controls.Add(_list, 0, 0);

            // 底部工具栏：映射操作在左，附加选项在右。
            _gridToolbar = Theme.CreateDockedGrid(2, 1);
            _gridToolbar.Name = Resources.Messages.GridToolbarName();
            _gridToolbar.AutoSize = true;
            _gridToolbar.Dock = DockStyle.Top;
            _gridToolbar.Margin = new Padding(0, Theme.ScaleForDpi(22), 0, 0);
            _gridToolbar.Padding = new Padding(0, Theme.ScaleForDpi(16), 0, 0);
            _gridToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _gridToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _gridToolbar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _gridToolbar.Controls.Add(_gridBar, 0, 0);
            _gridToolbar.Controls.Add(_advLink, 1, 0);
            // 工具栏顶部一根细分线。
            _gridToolbar.Paint += PaintToolbarSeparator;

            Label note = Theme.CreateWrappedProse(Resources.Messages.GridNoteText(), Theme.MutedText());
            note.Name = Resources.Messages.GridNoteName();
            _gridNote = note;
            note.Margin = new Padding(0, Theme.ScaleForDpi(16), 0, Theme.ScaleForDpi(16));
            // Only the content host goes into the card box, so the box's chrome is just the
            // border, the title and the host padding.
            _gridBox.Controls.Add(contentHost);
            return _gridBox;
        }
        private Control CreateMidBlock()
        {
            // One column and two rows, both starting at an absolute height of 0.
            _midBlock = Theme.CreateDockedGrid(1, 2);
            _midBlock.Dock = DockStyle.Top;
            _midBlock.AutoSize = true;
            _midBlock.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _midBlock.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _midBlock.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            _midBlock.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            // _list already exists at this point in BuildLayout, so this pushes AdvancedMode false
            // into the grid inside a batch and refreshes the header.
            SetAdvanced(false);
            return _midBlock;
        }

        private Control CreateAdvancedToggle()
        {
            _adv = Theme.CreateCheckBox(Resources.Messages.AdvancedOptions(), false, OnAdvancedChanged);
            _adv.Name = Resources.Messages.AdvancedToggleName();
            Theme.TrackExpandToggle(_adv);
            return _adv;
        }
        /// <summary>
        /// Batches the grid's mode switch so its height change leads to a single resize; all
        /// failures are swallowed.
        /// </summary>
        private void SetAdvanced(bool advanced) { try { if (_list != null) RunBatched(() => _list.AdvancedMode = advanced); UpdateSourceNote(); } catch { } }

        private void NotifySectionLayout()
        {
            // Only a main-form host is notified; any other host form is ignored.
            try { (FindForm() as global::App.MainForm)?.SyncSectionLayout(); } catch { }
        }
        private Control CreateActionBar()
        {
            FlowLayoutPanel bar = Theme.CreateWrapRow();
            bar.Name = Resources.Messages.ActionBarName();
            bar.Padding = new Padding(0, Theme.ScaleForDpi(16), 0, 0);
            bar.Paint += (s, e) => { using (Pen pen = new Pen(Theme.Border2())) e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0); };

            _mappingHelp = CreateRatioHelp();
            // Takes the table at cell (0,0) of the help block, which must hold exactly one Button,
            // or Single throws during construction.
            TableLayoutPanel mappingTable = (TableLayoutPanel)((TableLayoutPanel)_mappingHelp).GetControlFromPosition(0, 0);
            Button mappingPrimary = mappingTable.Controls.OfType<Button>().Single();
            // The help block's button moves into this bar, and its original table is hidden.
            mappingTable.Controls.Remove(mappingPrimary);
            mappingTable.Visible = false;
            bar.Controls.Add(mappingPrimary);
            Button apply = Theme.CreatePrimaryButton(Resources.Messages.ApplyButton(), 0, (s, e) => ApplyConfiguration());
            // The apply button goes into the owner's page header at slot 2, not into this bar.
            _ctx.Owner.SetPageHeaderActions(2, new Control[] { apply });
            bar.Controls.Add(Theme.CreateGhostButton(Resources.Messages.PreviewButton(), (s, e) => PreviewConfiguration()));
            bar.Controls.Add(Theme.CreateGhostButton(Resources.Messages.OpenConfigFolderButton(), (s, e) => _ctx.Owner.OpenFolder(global::App.BridgeEnvironment.GetCacheDir())));
            bar.Controls.Add(Theme.CreateGhostButton(Resources.Messages.ShowLogButton(), (s, e) =>
            {
                // The viewer shows a snapshot of the log text and is disposed after its modal loop
                // ends.
                using (Form viewer = CreateTextViewer(_result.Text))
                {
                    viewer.Text = Resources.Messages.LogViewerTitle();
                    viewer.ShowDialog(_ctx.Owner);
                }
            }));
            // The moved help button gets no left margin, so it lines up with the bar's left edge;
            // every other control gets 4 on each side.
            foreach (Control eo in bar.Controls) eo.Margin = new Padding(eo == mappingPrimary ? 0 : 4, 4, 4, 4);
            Theme.TrimFlowButtonPadding(bar);
            return bar;
        }

        private Control CreateResultBox()
        {
            // The log box stays hidden on the page; ShowConnectionDialog moves it into the dialog
            // and puts it back afterwards.
            _result = Theme.CreateLogBox();
            _result.Visible = false;
            _result.Name = Resources.Messages.ResultBoxName();
            Controls.Add(_result);
            return _result;
        }
        private Control CreateSettingsBox()
        {
            GroupBox box = Theme.CreateCardGroup(Resources.Messages.ConnectionSettingsTitle());
            box.AutoSize = false;
            box.Dock = DockStyle.Top;
            box.Margin = new Padding(0, Theme.ScaleForDpi(8), 0, Theme.ScaleForDpi(8));
            box.Padding = new Padding(Theme.ScaleForDpi(12), Theme.ScaleForDpi(8), Theme.ScaleForDpi(12), Theme.ScaleForDpi(8));
            Theme.MarkMustFit(box);

            // 左边标签、右边输入框，各行等间距。
            TableLayoutPanel grid = _settingsFields = Theme.CreateDockedGrid(2, 8);
            grid.Dock = DockStyle.Fill;
            grid.AutoSize = false;
            grid.Margin = new Padding(0);
            Theme.MarkMustFit(grid);
            // The label column starts with no width; LayoutSettingsFields sets it to the widest
            // label.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < 8; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute));
            // Index 0 is the primary role and 1 the secondary; LoadConnectionFields and
            // CaptureSettings depend on this order.
            _role = Theme.CreateDropdown(new[] { Resources.Messages.RoleOptionPrimary(), Resources.Messages.RoleOptionSecondary() }, null, 260);
            _upstream = Theme.CreateTextBox(Resources.Messages.Empty(), 140);
            _downstream = Theme.CreateTextBox(Resources.Messages.Empty(), 140);
            _http = Theme.CreateTextBox(Resources.Messages.Empty(), 140);
            _clientId = Theme.CreateTextBox(Resources.Messages.Empty(), 200);
            _magic = Theme.CreateTextBox(Resources.Messages.Empty(), 160);
            _dryRun = Theme.CreateCheckBox(Resources.Messages.DryRunLabel(), false, null);
            _role.Margin = new Padding(0);
            _upstream.Margin = new Padding(0);
            _downstream.Margin = new Padding(0);
            _http.Margin = new Padding(0);
            _clientId.Margin = new Padding(0);
            _magic.Margin = new Padding(0);
            _dryRun.Margin = new Padding(0);
            _role.Dock = DockStyle.Fill;
            _upstream.Dock = DockStyle.Fill;
            _downstream.Dock = DockStyle.Fill;
            _http.Dock = DockStyle.Fill;
            _clientId.Dock = DockStyle.Fill;
            _magic.Dock = DockStyle.Fill;
            _dryRun.AutoSize = false;
            _dryRun.Dock = DockStyle.Fill;
            // r moves on after each field, so the hint ends up in row 7.
            int r = 0;
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.RoleFieldLabel(), false), 0, r);
            grid.Controls.Add(_role, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.UpstreamPortLabel(), false), 0, r);
            grid.Controls.Add(_upstream, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.DownstreamPortLabel(), false), 0, r);
            grid.Controls.Add(_downstream, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.HttpPortLabel(), false), 0, r);
            grid.Controls.Add(_http, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.ClientIdLabel(), false), 0, r);
            grid.Controls.Add(_clientId, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.MagicLabel(), false), 0, r);
            grid.Controls.Add(_magic, 1, r++);
            grid.Controls.Add(Theme.CreateInlineLabel(Resources.Messages.DryRunFieldLabel(), false), 0, r);
            grid.Controls.Add(_dryRun, 1, r++);
            Label src = Theme.CreateInlineLabel(Resources.Messages.SettingsSourceHint(), true);
            src.AutoEllipsis = false;
            grid.Controls.Add(src, 0, r);
            grid.SetColumnSpan(src, 2);
            box.Controls.Add(grid);
            return box;
        }

        /// <summary>
        /// Sizes the settings grid for a given box width and returns the box height it needs. Label
        /// column = widest single-column label + 16 scaled. Each row height = the larger of the
        /// body line height + 8 and every cell's height + 4.
        /// </summary>
        private int LayoutSettingsFields(int width)
        {
            _settingsBox.Width = width;
            int labels = 0;
            foreach (Control co in _settingsFields.Controls)
                if (_settingsFields.GetColumn(co) == 0 && _settingsFields.GetColumnSpan(co) == 1)
                    labels = Math.Max(labels, Theme.MeasureTextWidth(co.Text, co.Font));
            // Example: a widest label of 90 gives a label column of 106 at 100% scaling.
            labels += Theme.ScaleForDpi(16);
            _settingsFields.ColumnStyles[0].Width = labels;
            // Inner width of the box: for example, width 560 with padding 12 on each side gives
            // 536, with at least 8 scaled.
            int fieldWidth = Math.Max(Theme.ScaleForDpi(8), width - _settingsBox.Padding.Horizontal);
            int total = 0;
            for (int bl = 0; bl < _settingsFields.RowCount; bl++)
            {
                int rowHeight = Theme.MeasureLineHeight(Theme.BodyFont()) + Theme.ScaleForDpi(8);
                foreach (Control co in _settingsFields.Controls)
                {
                    if (_settingsFields.GetRow(co) != bl) continue;
                    // A spanning cell gets the full inner width, the label column gets labels, and
                    // the field column the rest: 536 - 106 = 430 in the example.
                    int columnWidth = _settingsFields.GetColumnSpan(co) == 2 ? fieldWidth : _settingsFields.GetColumn(co) == 0 ? labels : fieldWidth - labels;
                    // A check box loses its glyph width plus 8 from its text width.
                    if (co is CheckBox) columnWidth -= SystemInformation.MenuCheckSize.Width + Theme.ScaleForDpi(8);
                    int wrappedTextHeight = MeasureWrappedHeight(co.Text, co.Font, columnWidth);
                    // Text boxes and combo boxes keep their preferred height because their text
                    // does not wrap; other controls use the wrapped text height.
                    int controlHeight = co is TextBox || co is ComboBox ? co.PreferredSize.Height : wrappedTextHeight;
                    rowHeight = Math.Max(rowHeight, Math.Max(wrappedTextHeight, controlHeight) + Theme.ScaleForDpi(4));
                    // Labels become fixed-size and fill their cell, so they wrap within the row
                    // height measured here.
                    if (co is Label) { co.AutoSize = false; co.Dock = DockStyle.Fill; }
                }
                _settingsFields.RowStyles[bl].Height = rowHeight;
                total += rowHeight;
            }
            _settingsFields.Height = total;
            // Box height = the row total plus the box's vertical padding, one bold title line, and
            // 12 scaled.
            return total + _settingsBox.Padding.Vertical + Theme.MeasureLineHeight(Theme.BodyStrongFont()) + Theme.ScaleForDpi(12);
        }

        private static int MeasureWrappedHeight(string text, Font font, int width)
        {
            // Measures with word wrap in width minus 8 scaled (at least 1) and unlimited height;
            // null text counts as the empty message and a null font as the body font.
            return TextRenderer.MeasureText(text ?? Resources.Messages.Empty(), font ?? Theme.BodyFont(), new Size(Math.Max(1, width - Theme.ScaleForDpi(8)), int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Height;
        }

        // ---- 加载 / 读回 / 应用 ----

        private System.Action CaptureSettings()
        {
            // Takes a snapshot of the role, the five text fields and the dry-run flag; the
            // returned action writes them back and refreshes the field states.
            int role = _role.SelectedIndex;
            TextBox[] fields = { _upstream, _downstream, _http, _clientId, _magic };
            string[] values = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++) values[i] = fields[i].Text;
            bool dryRun = _dryRun.Checked;
            return () =>
            {
                _role.SelectedIndex = role;
                for (int i = 0; i < fields.Length; i++) fields[i].Text = values[i];
                _dryRun.Checked = dryRun;
                RefreshFieldStates();
            };
        }

        /// <summary>打开「连接设置」对话框；关闭时恢复未应用的输入。</summary>
        internal void ShowConnectionDialog(IWin32Window owner)
        {
            // Only one dialog can be open: a second call brings the open one to the front and
            // returns.
            if (_connectionDialog != null)
            {
                _connectionDialog.Activate();
                return;
            }
            RefreshFieldStates();
            // The snapshot taken on open is restored on close, so edits that were not applied are
            // discarded; apply and reload replace the snapshot.
            Action restore = CaptureSettings();
            // Recomputed on each call, so after apply or reload it shows the new config source and
            // the current set of selected targets.
            string appliedSource() => global::LayoutAudit.BridgeConfig.ResolveRelativePath(_ctx.ConfigSourceNote, Resources.Messages.ConfigNoteBase()) + Resources.Messages.WriteTargetsHeading() + DescribeWriteTargets();
            // The log box's page parent is remembered here so the finally block can return it
            // after the dialog borrows it.
            Control oldResultParent = _result.Parent;
            using Form dialog = new Form
            {
                Name = Resources.Messages.ConnectionDialogName(),
                Text = Resources.Messages.ConnectionDialogTitle(),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                AutoScaleMode = AutoScaleMode.None,
                Font = Theme.BodyFont()
            };
            try
            {
                // While this is set, ApplyConfiguration and PreviewConfiguration use the dialog as
                // the owner of their windows.
                _connectionDialog = dialog;

                TableLayoutPanel frame = Theme.CreateDockedGrid(1, 2);
                frame.Dock = DockStyle.Fill;
                frame.Padding = new Padding(Theme.ScaleForDpi(25));
                frame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The second row holds the action buttons; UpdateLayout sets its height from their
                // flow height.
                frame.RowStyles.Add(new RowStyle(SizeType.Absolute));
                dialog.Controls.Add(frame);
                ScrollBarHidingPanel scroll = new ScrollBarHidingPanel();
                frame.Controls.Add(scroll, 0, 0);

                TableLayoutPanel content = Theme.CreateScrollGrid(scroll, 1);
                content.AutoSize = false;
                content.Padding = new Padding(0);
                Theme.MarkMustFit(content);

                Label scope = Theme.CreateWrappedProse(Resources.Messages.ConnectionScopeNote(), Theme.MutedText());
                Label source = Theme.CreateWrappedProse(appliedSource(), Theme.MutedText());
                Label eyebrow = Theme.CreateWrappedProse(Resources.Messages.ConnectionEyebrow(), Theme.TextFaint2());
                eyebrow.Font = Theme.CaptionFont();
                Label heading = Theme.CreateWrappedProse(Resources.Messages.ConnectionDialogTitle(), Theme.Text2());
                heading.Font = Theme.GetSystemScaledFont(7.5f, FontStyle.Bold);
                Label lead = Theme.CreateWrappedProse(Resources.Messages.ConnectionLead(), Theme.MutedText());
                eyebrow.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(2));
                heading.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(6));
                lead.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(12));
                foreach (Label line in new[] { eyebrow, heading, lead })
                {
                    line.AutoSize = false;
                    line.Dock = DockStyle.Fill;
                    // These rows start at height 0; UpdateLayout sets each from the wrapped text
                    // height.
                    Theme.AddFixedRow(content, line, 0);
                }
                foreach (Label note in new[] { scope, source })
                {
                    note.AutoSize = false;
                    note.Dock = DockStyle.Fill;
                    note.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(8));
                    Theme.AddFixedRow(content, note, 0);
                }

                // The shared settings box moves into the dialog; the finally block takes it out
                // again.
                _settingsBox.Visible = true;
                Theme.AddFixedRow(content, _settingsBox, 0);

                // Room for about four log lines: a line height of 15 gives 15 * 4 + 16 = 76.
                int resultHeight = Theme.MeasureLineHeight(_result.Font) * 4 + Theme.ScaleForDpi(16);
                Control resultHost = Theme.WrapWithHeight(_result, resultHeight);
                _result.Visible = true;
                resultHost.Margin = new Padding(0, Theme.ScaleForDpi(8), 0, 0);
                Theme.AddFixedRow(content, resultHost, resultHeight + resultHost.Margin.Vertical);

                // Guards UpdateLayout, because the size changes it makes raise ClientSizeChanged,
                // which calls it again.
                bool sizing = false;
                FlowLayoutPanel actions = Theme.CreateWrapRow();
                void UpdateLayout()
                {
                    if (sizing) return;
                    sizing = true;
                    try
                    {
                        // A scroll bar width is always held back, so the content width does not
                        // change when the vertical bar appears or disappears.
                        int sectionWidth = Math.Max(1, scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                        content.Width = sectionWidth;
                        actions.Width = Math.Max(1, frame.ClientSize.Width - frame.Padding.Horizontal);
                        Theme.FitFlowHeight(actions);
                        // The button row's height is set first, since it fixes the space left for
                        // the scroll area.
                        frame.RowStyles[1].Height = actions.Height + actions.Margin.Vertical;

                        int contentHeight = 0;
                        foreach (Label line in new[] { eyebrow, heading, lead, scope, source })
                        {
                            int lineHeight = MeasureWrappedHeight(line.Text, line.Font, sectionWidth) + line.Margin.Vertical;
                            content.RowStyles[content.GetRow(line)].Height = lineHeight;
                            contentHeight += lineHeight;
                        }
                        // The settings box is laid out at the section width minus its own
                        // horizontal margin; the rows plus the log host then give the full content
                        // height.
                        int settingsHeight = LayoutSettingsFields(sectionWidth - _settingsBox.Margin.Horizontal);
                        int settingsHostHeight = settingsHeight + _settingsBox.Margin.Vertical;
                        content.RowStyles[content.GetRow(_settingsBox)].Height = settingsHostHeight;
                        contentHeight += settingsHostHeight + resultHeight + resultHost.Margin.Vertical;
                        content.Height = contentHeight;
                        _settingsBox.Height = settingsHeight;
                        // The scroll panel scrolls once the content is taller than the panel.
                        scroll.AutoScrollMinSize = new Size(0, contentHeight);
                        content.PerformLayout();
                    }
                    finally { sizing = false; }
                }
                actions.Controls.Add(Theme.CreatePrimaryButton(Resources.Messages.ApplyButton(), Theme.ScaleForDpi(180), (s, e) =>
                {
                    // A failed apply leaves the dialog as it is; on success the fields are
                    // reloaded from _ctx.Conn, which apply has just replaced, and re-captured so
                    // closing does not undo them.
                    if (!ApplyConfiguration()) return;
                    LoadConnectionFields(_ctx.Conn);
                    restore = CaptureSettings();
                    source.Text = appliedSource();
                    UpdateLayout();
                }));
                actions.Controls.Add(Theme.CreateButton(Resources.Messages.ReloadButton(), (s, e) =>
                {
                    // A reload replaces the fields, so the restore snapshot and the source text
                    // are refreshed to match.
                    ReloadSettings();
                    restore = CaptureSettings();
                    source.Text = appliedSource();
                    UpdateLayout();
                }));
                actions.Controls.Add(Theme.CreateGhostButton(Resources.Messages.PreviewButton(), (s, e) => PreviewConfiguration()));
                Button cancel = Theme.CreateButton(Resources.Messages.CloseButton(), (s, e) => dialog.Close());
                // As CancelButton, the close button also answers Esc.
                cancel.DialogResult = DialogResult.Cancel;
                actions.Controls.Add(cancel);
                dialog.CancelButton = cancel;
                frame.Controls.Add(actions, 0, 1);
                Theme.ApplyThemeRecursive(dialog);
                scroll.ClientSizeChanged += (s, e) => UpdateLayout();
                dialog.Shown += (s, e) => UpdateLayout();

                Control owner2 = owner as Control;
                // Uses the working area of the screen showing the owner control, or the main owner
                // when no control was passed.
                Rectangle ownerArea = Screen.FromControl(owner2 ?? _ctx.Owner).WorkingArea;
                // Width = 620 scaled, capped at the screen width minus 24 scaled.
                int width = Math.Min(Theme.ScaleForDpi(620), ownerArea.Width - Theme.ScaleForDpi(24));
                dialog.ClientSize = new Size(width, dialog.ClientSize.Height);
                // A first pass at the chosen width gives the real content and button heights used
                // below.
                UpdateLayout();
                int nonClientHeight = dialog.Height - dialog.ClientSize.Height;
                // Maximum height is the smaller of the screen height and the owner's height, minus
                // the window frame and 8 scaled.
                int maxOuterHeight = Math.Min(ownerArea.Height, owner2 == null ? ownerArea.Height : owner2.Height) - nonClientHeight - Theme.ScaleForDpi(8);
                int height = content.Height + actions.Height + frame.Padding.Vertical;
                // Example: content 700, buttons 40 and padding 50 give 790; with a maximum of 600
                // the client height is 600, and it is never below twice the button row height.
                dialog.ClientSize = new Size(width, Math.Min(height, Math.Max(actions.Height * 2, maxOuterHeight)));
                // Runs again because the new height can change the scroll panel's client width.
                UpdateLayout();

                dialog.ShowDialog(owner ?? _ctx.Owner);
            }
            finally
            {
                // Runs on every close or failure: unapplied input is put back, the settings box is
                // detached and hidden, and the log box goes back to its page parent and is hidden.
                restore();
                _settingsBox.Visible = false;
                if (_settingsBox.Parent != null) _settingsBox.Parent.Controls.Remove(_settingsBox);
                oldResultParent?.Controls.Add(_result);
                _result.Visible = false;
                _connectionDialog = null;
            }
        }
        protected override void Dispose(bool disposing)
        {
            // A parented settings box is disposed with its parent's tree; one without a parent
            // belongs to no tree, so the panel disposes it here.
            if (disposing && _settingsBox != null && _settingsBox.Parent == null)
            {
                _settingsBox.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>读回配置文件并刷新界面。</summary>
        public void ReloadSettings()
        {
            try
            {
                // The owner reloads the configuration first, so _ctx holds fresh Conn, Symbols and
                // source note values before the fields read them.
                _ctx.Owner.LoadConfig();
                UpdateSourceNote();
                LoadConnectionFields(_ctx.Conn);
                // Batched so filling many rows produces a single box resize.
                RunBatched(LoadEntries);
                // Cleared after the entries load, so any dirty flag raised while they were set is
                // dropped.
                _mappingDirty = false; UpdateSourceNote();
                RunLayout();
                // Logs the source note resolved against the loaded-note text; any failure above is
                // logged and appended instead.
                AppendResult(global::LayoutAudit.BridgeConfig.ResolveRelativePath(_ctx.ConfigSourceNote, Resources.Messages.ConfigNoteLoaded()));
            }
            catch (Exception ex)
            {
                global::App.AppLogger.LogException(Resources.Messages.ReloadFailedLog(), ex);
                AppendResult(Resources.Messages.ReloadFailedPrefix() + ex.Message);
            }
        }

        private void LoadConnectionFields(global::LayoutAudit.ProxyConfig cfg)
        {
            // Index 1 only when the role equals the secondary key, ignoring case; any other value,
            // null included, selects index 0.
            _role.SelectedIndex = string.Equals(cfg.Role, Resources.Messages.SecondaryRoleKey(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Numbers are formatted with the invariant culture, so the text does not depend on the
            // user's regional settings.
            _upstream.Text = cfg.UpstreamPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _downstream.Text = cfg.DownstreamPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _http.Text = cfg.HttpPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _clientId.Text = cfg.ClientId;
            _magic.Text = cfg.Magic.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _dryRun.Checked = cfg.DryRun;
            RefreshFieldStates();
        }

        /// <summary>列出已勾选的写入目标。</summary>
        private string DescribeWriteTargets()
        {
            var selected = new System.Collections.Generic.List<string>();
            // Selected targets of the first kind come first, then those of the second kind, each
            // wrapped in its prefix and suffix.
            foreach (global::App.InstallTarget tgt in _ctx.FilterTargetsByKind(global::App.TargetKind.MT5)) if (tgt.Selected) selected.Add(Resources.Messages.Mt5TargetPrefix() + tgt.DisplayName + Resources.Messages.TargetSuffix());
            foreach (global::App.InstallTarget tgt in _ctx.FilterTargetsByKind(global::App.TargetKind.MT4)) if (tgt.Selected) selected.Add(Resources.Messages.Mt4TargetPrefix() + tgt.DisplayName + Resources.Messages.TargetSuffix());
            if (selected.Count == 0) return Resources.Messages.NoWriteTargets();
            // The bullet also goes in front of the first entry, so each entry gets one: two
            // targets give bullet, a, bullet, b.
            return Resources.Messages.WriteTargetsBullet() + string.Join(Resources.Messages.WriteTargetsBullet(), selected.ToArray());
        }

        private void AddLine()
        {
            // The blank line is added in a batch so the box resizes once; failures are written to
            // the log.
            try { RunBatched(AddBlankLine); }
            catch (Exception ex) { AppendResult(Resources.Messages.AddLineFailedPrefix() + ex.Message); }
        }

        private void AppendResult(string msg)
        {
            // Each line gets a timestamp and separator, uses the default color, and the log is
            // capped at LogCap lines.
            Theme.AppendLogLine(_result, DateTime.Now.ToString(Resources.Messages.TimestampFormat()) + Resources.Messages.TimestampSeparator() + msg, Color.Empty, LogCap);
        }

        internal string GetResultText()
        {
            // Returns the empty message when the log box is missing or its text cannot be read.
            try { return _result?.Text ?? Resources.Messages.Empty(); } catch { return Resources.Messages.Empty(); }
        }

        // ---- 诊断 ----

        internal string GetLayoutDiagnostics()
        {
            try
            {
                // One line with the row count, the box and grid heights, the last target height
                // and chrome, the page row height, and whether the rows fit.
                int n = _list.LineCount();
                return Resources.Messages.LayoutDiagRows() + n.ToString() + Resources.Messages.LayoutDiagBoxHeight() + _gridBox.Height.ToString()
                     + Resources.Messages.LayoutDiagWant() + _gridWantH.ToString()
                     + Resources.Messages.LayoutDiagListHeight() + _list.Height.ToString()
                     + Resources.Messages.LayoutDiagListNeed() + _list.TotalHeight().ToString()
                     + Resources.Messages.LayoutDiagChrome() + _gridChrome.ToString()
                     + Resources.Messages.LayoutDiagRowStyle() + DescribeGridRowStyle()
                     + Resources.Messages.LayoutDiagFits() + HasVisibleGridRows().ToString()
                     + Resources.Messages.LayoutDiagEnd();
            }
            catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name + Resources.Messages.DiagErrorSeparator() + ex.Message; }
        }

        internal bool HasVisibleGridRows()
        {
            try
            {
                // True only with at least one line, a positive need, and a grid height that is at
                // most 3 pixels short of its need: need 200 with height 198 passes, height 196
                // fails.
                return _list != null && _list.LineCount() > 0 && _list.TotalHeight() > 0 && _list.Height + 3 >= _list.TotalHeight();
            }
            catch { return false; }
        }

        internal int GridBoxHeight
        {
            get
            {
                // Returns -1 when the box is missing or cannot be read.
                try { return _gridBox == null ? -1 : _gridBox.Height; }
                catch { return -1; }
            }
        }

        internal string GetSettingsDiagnostics()
        {
            try
            {
                int _rowsHeight = _list == null ? 0 : _list.ColumnCount();
                int _pad = 6;
                int _ctrl = 0;
                if (_settingsBox != null)
                {
                    var st = new System.Collections.Generic.Stack<Control>();
                    st.Push(_settingsBox);
                    // Counts the settings box and all its descendants, depth-first, using an
                    // explicit stack.
                    while (st.Count > 0)
                    {
                        Control ct = st.Pop(); _ctrl++;
                        foreach (Control ch in ct.Controls) st.Push(ch);
                    }
                }
                return Resources.Messages.SettingsDiagAdvanced() + (_adv == null ? Resources.Messages.NullText() : _adv.Checked ? Resources.Messages.OnText() : Resources.Messages.OffText())
                     + Resources.Messages.SettingsDiagVisible() + (_settingsBox == null ? Resources.Messages.MissingText() : _settingsBox.Visible.ToString())
                     + Resources.Messages.SettingsDiagControls() + _ctrl.ToString() + Resources.Messages.SettingsDiagRows() + _rowsHeight.ToString() + Resources.Messages.SlashSeparator() + _pad.ToString()
                     + Resources.Messages.SettingsDiagListAdvanced() + (_list == null ? Resources.Messages.MissingText() : _list.AdvancedMode ? Resources.Messages.TrueText() : Resources.Messages.FalseText())
                     + Resources.Messages.SettingsDiagGridAdvanced() + (_list == null ? Resources.Messages.MissingText() : _list.AdvancedMode ? Resources.Messages.TrueText() : Resources.Messages.FalseText());
            }
            catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name; }
        }

        internal string GetGridDiagnostics()
        {
            try { return _list == null ? Resources.Messages.NoGridDiagnostics() : _list.DescribeColumnWidths(); } catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name; }
        }

        /// <summary>切换「附加选项」；没有该控件时返回 false。</summary>
        internal bool ToggleAdvanced()
        {
            try
            {
                if (_adv == null) return false;
                // Flips the advanced check box and returns true; false means there is no check box
                // or flipping it threw.
                _adv.Checked = !_adv.Checked;
                return true;
            }
            catch { return false; }
        }

        internal string GetScrollDiagnostics()
        {
            try
            {
                Theme.CardGroupBox box = null;
                var _st = new System.Collections.Generic.Stack<Control>();
                _st.Push(this);
                // Depth-first search for the first visible card group box below this panel;
                // children of hidden controls are still searched.
                while (_st.Count > 0 && box == null)
                {
                    Control _c = _st.Pop();
                    if (_c != this && _c.Visible) box = _c as Theme.CardGroupBox;
                    if (box != null) break;
                    foreach (Control _ch in _c.Controls) _st.Push(_ch);
                }
                int titleScreenLeft = -1;
                // Screen x of the box plus its last title offset, with a negative offset counted
                // as 0.
                if (box != null) titleScreenLeft = GetScreenX(box) + Math.Max(0, box.LastTitleLeftForDiagnostics);
                string title = box == null ? Resources.Messages.NoCardTitle() : box.Text;
                int boxLeft = box == null ? -1 : box.Left;
                // -99 means the box exists but has no window handle, which keeps it apart from -1
                // for no box.
                int boxScreenLeft = box == null ? -1 : (box.IsHandleCreated ? box.PointToScreen(Point.Empty).X : -99);
                int sourceLeft = GetScreenX(_sourceNote);
                int listLeft = GetScreenX(_list);
                int barLeft = GetScreenX(_gridBar);
                int buttonLeft = -1;
                if (_gridBar != null && _gridBar.Controls.Count > 0)
                    buttonLeft = GetScreenX(_gridBar.Controls[0]);
                return Resources.Messages.ScrollDiagTitleLeft() + titleScreenLeft.ToString()
                     + Resources.Messages.ScrollDiagSourceLeft() + sourceLeft.ToString()
                     + Resources.Messages.ScrollDiagListLeft() + listLeft.ToString()
                     + Resources.Messages.ScrollDiagBarLeft() + barLeft.ToString()
                     + Resources.Messages.ScrollDiagButtonLeft() + buttonLeft.ToString()
                     + Resources.Messages.ScrollDiagInset() + 12.ToString()
                     + Resources.Messages.ScrollDiagTitle() + title
                     + Resources.Messages.ScrollDiagBoxLeft() + boxLeft.ToString()
                     + Resources.Messages.ScrollDiagBoxScreenLeft() + boxScreenLeft.ToString()
                     + Resources.Messages.ScrollDiagBoxVisible() + (box == null ? Resources.Messages.NotAvailableText() : box.Visible.ToString())
                     + Resources.Messages.ScrollDiagTitleOffset() + (box == null ? -1 : box.LastTitleLeftForDiagnostics).ToString();
            }
            catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name; }
        }

        internal string GetMidBlockDiagnostics()
        {
            try
            {
                if (_midBlock == null) return Resources.Messages.NoMidBlock();
                int topH = 0, middleH = 0, bottomH = 0;
                // For rows 0 to 2, keeps the tallest visible child in each row; controls whose row
                // cannot be read get -1 and are skipped.
                foreach (Control ch in _midBlock.Controls)
                {
                    if (!ch.Visible) continue;
                    int row = -1;
                    try { row = _midBlock.GetRow(ch); } catch { }
                    if (row == 0 && ch.Height > topH) topH = ch.Height;
                    else if (row == 1 && ch.Height > middleH) middleH = ch.Height;
                    else if (row == 2 && ch.Height > bottomH) bottomH = ch.Height;
                }
                // The block height left over after subtracting the three row maxima.
                int trueTotalHeight = _midBlock.Height - topH - middleH - bottomH;
                return Resources.Messages.MidDiagHeight() + _midBlock.Height.ToString()
                     + Resources.Messages.MidDiagMiddle() + middleH.ToString()
                     + Resources.Messages.MidDiagBottom() + bottomH.ToString()
                     + Resources.Messages.MidDiagRest() + trueTotalHeight.ToString()
                     + Resources.Messages.MidDiagRowStyle() + _midBlock.RowStyles[1].SizeType.ToString() + Resources.Messages.SlashSeparator() + _midBlock.RowStyles[1].Height.ToString();
            }
            catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name; }
        }

        /// <summary>映射表的实际行高；没有映射表时用默认行高。</summary>
        internal int GetGridRowHeight
        {
            get
            {
                try
                {
                    if (_list == null) return GridRowHeight;
                    // Uses the grid's row pitch when it is positive, otherwise the GridRowHeight
                    // default.
                    return _list.RowPitch() > 0 ? _list.RowPitch() : GridRowHeight;
                }
                catch { return GridRowHeight; }
            }
        }

        internal void CommitGridEdits()
        {
            // Selects the grid's last line; does nothing when the grid is missing and swallows
            // failures.
            try { if (_list == null) return; _list.SelectLastLine(); } catch { }
        }

        internal global::LayoutAudit.ComboPanel SelectedRole() => _role;

        internal void ClickSyncButton()
        {
            // Clicks the toolbar button captioned with the add-line text, so the click goes
            // through the button's normal handler.
            ClickGridButton(Resources.Messages.AddLineButton());
        }

        internal string GetGridSummary()
        {
            try
            {
                int n = 0;
                // Counts only Button children of the toolbar's button row.
                if (_gridBar != null)
                    foreach (object _row in _gridBar.Controls)
                        if (_row is Button) n++;
                return (_list == null ? Resources.Messages.GridSummaryNoList() : _list.DescribeFonts()) + Resources.Messages.GridSummaryButtons() + n.ToString();
            }
            catch (Exception ex) { return Resources.Messages.DiagErrorPrefix() + ex.GetType().Name; }
        }

        internal void RefreshGridLayout()
        {
            // Removes the grid's last line when the grid exists.
            if (_list != null) _list.DeleteLastLine();
        }

        /// <summary>按标题点击映射工具栏上的第一个匹配按钮。</summary>
        private void ClickGridButton(string label)
        {
            if (_gridBar == null) return;
            // Exact caption match; the first match is clicked and no match does nothing.
            foreach (object _row in _gridBar.Controls)
            {
                Button _button = _row as Button;
                if (_button != null && _button.Text == label) { _button.PerformClick(); return; }
            }
        }

        /// <summary>读出 _gridBox 所在行的 RowStyle 高度。</summary>
        private string DescribeGridRowStyle()
        {
            try
            {
                // Reads the page row that holds the card box, formatted with the invariant
                // culture; a negative row or any failure gives the not-available text.
                int row = _page.GetRow(_gridBox);
                if (row < 0) return Resources.Messages.NotAvailableText();
                float h = _page.RowStyles[row].Height;
                return h.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return Resources.Messages.NotAvailableText(); }
        }

        private bool ApplyConfiguration()
        {
            try
            {
                global::LayoutAudit.ProxyConfig incoming;
                System.Collections.Generic.List<global::LayoutAudit.VolumeRule> incomingRows;
                System.Collections.Generic.List<string> messages;
                // CollectSettings reports whether the input is valid and lists its messages; every
                // message is logged, but invalid input is only acted on after the structural check
                // below.
                bool inputsValid = CollectSettings(out incoming, out incomingRows, out messages);
                foreach (string m in messages) AppendResult(Resources.Messages.ErrorPrefix() + m);
                string sourceNote;
                string validateRiskWarning;
                // Loads the merged current settings and the source note that later decides whether
                // overwriting must be confirmed.
                System.Text.Json.Nodes.JsonObject mergedRoot = global::LayoutAudit.BridgeConfig.LoadMergedSettings(true, out sourceNote);
                // Merges the collected connection values and mapping rows into the loaded JSON,
                // and logs each validation warning as information.
                mergedRoot = global::LayoutAudit.BridgeConfig.ApplySettings(mergedRoot, incoming, incomingRows, out var validationWarnings);
                foreach (string vw in validationWarnings) AppendResult(Resources.Messages.InfoPrefix() + vw);
                string candidateJson = global::LayoutAudit.BridgeConfig.SerializeSettings(mergedRoot);
                // The serialized candidate must parse as a JSON object; if not, nothing is written
                // and the method returns false.
                if (!global::LayoutAudit.BridgeConfig.IsJsonObject(candidateJson, out validateRiskWarning))
                {
                    AppendResult(Resources.Messages.InvalidConfigPrefix() + validateRiskWarning);
                    MessageBox.Show(_connectionDialog ?? (IWin32Window)_ctx.Owner, Resources.Messages.InvalidConfigMessage() + validateRiskWarning, Resources.Messages.ApplyCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // The user is asked to go ahead with invalid input only after the candidate has
                // passed the structural check.
                if (!inputsValid)
                {
                    DialogResult dlg = MessageBox.Show(_connectionDialog ?? (IWin32Window)_ctx.Owner, Resources.Messages.WarningsConfirmPrefix() + messages.Count.ToString() + Resources.Messages.WarningsConfirmSuffix(), Resources.Messages.ApplyCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (dlg != DialogResult.Yes) return false;
                }
                // The main config path always comes first, followed by each available and selected
                // deploy target that has a terminal config path.
                var targetIds = new System.Collections.Generic.List<string> { global::LayoutAudit.BridgeConfig.ResolveConfigPath() };
                foreach (global::App.InstallTarget tgt in _ctx.DeployTargets)
                {
                    string id = global::LayoutAudit.BridgeConfig.GetTerminalConfigPath(tgt);
                    if (id != null && tgt.Available && tgt.Selected) targetIds.Add(id);
                }
                // Overwrite confirmation is asked only when the source note contains the marker
                // and at least one target file already exists; No is the default button.
                if (sourceNote != null && sourceNote.Contains(Resources.Messages.OverwriteMarker()))
                {
                    List<string> moreRoots = targetIds.FindAll(p => File.Exists(p));
                    if (moreRoots.Count > 0)
                    {
                        DialogResult _hasMoreMapRows = MessageBox.Show(_connectionDialog ?? (IWin32Window)_ctx.Owner, Resources.Messages.OverwriteConfirmPrefix() + string.Join(Resources.Messages.PathSeparator(), moreRoots.ToArray()) + Resources.Messages.OverwriteConfirmSuffix(), Resources.Messages.ApplyCaption(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (_hasMoreMapRows != DialogResult.Yes) { AppendResult(Resources.Messages.ApplyCancelled()); return false; }
                    }
                }
                // Each PathResult is logged as a success or an error, and the two counts feed the
                // summary and the return value.
                System.Collections.Generic.List<global::LayoutAudit.PathResult> results = global::LayoutAudit.BridgeConfig.WriteConfigFiles(candidateJson, targetIds);
                int ok = 0, fail = 0;
                foreach (global::LayoutAudit.PathResult eu in results)
                {
                    if (eu.Ok) { ok++; AppendResult(Resources.Messages.WriteOkPrefix() + eu.Message); }
                    else { fail++; AppendResult(Resources.Messages.ErrorPrefix() + eu.Message); }
                }
                // The previous connection settings are kept to work out the restart notice; the
                // context then takes the new values and the owner reloads its run state.
                global::LayoutAudit.ProxyConfig previousConfig = _ctx.Conn;
                _ctx.Conn = incoming;
                _ctx.Symbols = incomingRows;
                _ctx.ConfigPath = global::LayoutAudit.BridgeConfig.ResolveConfigPath();
                _ctx.ConfigSourceNote = sourceNote;
                _ctx.Owner.ReloadRunState();

                // A non-empty difference between the old and new settings is logged as a restart
                // notice.
                string restart = global::LayoutAudit.BridgeConfig.DescribeSettingsDiff(previousConfig, incoming);
                if (restart.Length > 0)
                {
                    AppendResult(Resources.Messages.RestartPrefix() + restart);
                    global::App.AppLogger.LogTagged(Resources.Messages.RestartLogPrefix() + restart);
                }

                try
                {
                    // Artifact installation has its own try, so its failure is logged without
                    // changing the write counts or the return value.
                    var deployInfo = global::App.BridgeConfig.InstallArtifacts(mergedRoot, _ctx.DeployTargets);
                    foreach (string dm in deployInfo.Messages) AppendResult(dm);
                    AppendResult(Resources.Messages.InfoPrefix() + deployInfo.Summary);
                    if (deployInfo.Written > 0) AppendResult(Resources.Messages.ArtifactsWritten());
                }
                catch (Exception depEx) { global::App.AppLogger.LogException(Resources.Messages.InstallFailedLog(), depEx); AppendResult(Resources.Messages.InstallFailedPrefix() + depEx.Message); }
                string summary = Resources.Messages.SummaryPrefix() + ok.ToString() + Resources.Messages.SummaryWritten() + (fail > 0 ? Resources.Messages.SummaryFailedPrefix() + fail.ToString() + Resources.Messages.SummaryFailedSuffix() : Resources.Messages.Empty()) + Resources.Messages.SummaryEnd();
                // Dirty is cleared only when at least one write succeeded and none failed.
                if (ok > 0 && fail == 0) _mappingDirty = false;
                UpdateSourceNote();
                AppendResult(summary);
                _ctx.Owner.SetStatusText(summary);
                if (fail > 0) MessageBox.Show(_connectionDialog ?? (IWin32Window)_ctx.Owner, summary + Resources.Messages.SummaryFailedHint(), Resources.Messages.ApplyCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // True when any write succeeded, even with some failures; for example, 2 successes
                // and 1 failure return true after the warning box.
                return ok > 0;
            }
            catch (Exception ex) { global::App.AppLogger.LogException(Resources.Messages.ApplyFailedLog(), ex); AppendResult(Resources.Messages.ApplyFailedPrefix() + ex.Message); MessageBox.Show(_connectionDialog ?? (IWin32Window)_ctx.Owner, Resources.Messages.ApplyFailedMessage() + ex.Message, Resources.Messages.ApplyCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>预览将要写入的配置文本，不写文件。</summary>
        private void PreviewConfiguration()
        {
            try
            {
                global::LayoutAudit.ProxyConfig incoming; System.Collections.Generic.List<global::LayoutAudit.VolumeRule> incomingRows;
                // Runs the same collect, merge and serialize steps as apply, but ignores validity
                // and warnings and writes no files.
                CollectSettings(out incoming, out incomingRows, out _);
                string riskWarningId;
                System.Collections.Generic.List<string> validationWarnings;
                using (Form f = CreateTextViewer(global::LayoutAudit.BridgeConfig.SerializeSettings(global::LayoutAudit.BridgeConfig.ApplySettings(global::LayoutAudit.BridgeConfig.LoadMergedSettings(true, out riskWarningId), incoming, incomingRows, out validationWarnings))))
                    f.ShowDialog(_connectionDialog ?? (IWin32Window)_ctx.Owner);
            }
            catch (Exception ex) { AppendResult(Resources.Messages.PreviewFailedPrefix() + ex.Message); }
        }

        /// <summary>只读的等宽文本查看窗口。</summary>
        internal static Form CreateTextViewer(string text)
        {
            // The caller owns the returned form and must dispose it, as both callers here do with
            // using.
            Form f = new Form { Text = Resources.Messages.PreviewTitle(), StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(Theme.ScaleForDpi(760), Theme.ScaleForDpi(620)), MinimumSize = new Size(Theme.ScaleForDpi(520), Theme.ScaleForDpi(400)), AutoScaleMode = AutoScaleMode.Font, Font = Theme.BodyFont() };
            TextBox tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = Theme.MonoFont(), Text = text };
            f.Controls.Add(tb);
            Theme.ApplyThemeRecursive(f);
            return f;
        }

        private void RunDeferredLayout()
        {
            // The posted call can arrive after the panel has been hidden, disposed or left without
            // a handle, so those cases are checked first.
            try { if (IsHandleCreated && !IsDisposed && Visible) RunLayout(); }
            catch { }
        }

        private void OnGridSyncTick()
        {
            // The flag is cleared before the owner sync, so syncs during that call can post
            // another tick.
            _gridSyncQueued = false;
            try { if (_ctx != null && _ctx.Owner != null) _ctx.Owner.SyncSectionLayout(); } catch { }
        }

        private void MarkMappingDirty()
        {
            // Refreshes the header so the dirty note and the line counts match the edit.
            _mappingDirty = true;
            UpdateSourceNote();
        }

        private void OnAddLineClicked(object sender, EventArgs e) => AddLine();
        private void OnReloadClicked(object sender, EventArgs e) => ReloadSettings();
        private void PaintToolbarSeparator(object sender, PaintEventArgs e) { using (Pen pen = new Pen(Theme.Border2())) e.Graphics.DrawLine(pen, 0, 0, _gridToolbar.Width, 0); }
        /// <summary>
        /// SetAdvanced batches the grid's mode change; the main form's section layout is then
        /// updated for the new page height.
        /// </summary>
        private void OnAdvancedChanged(object sender, EventArgs e) { SetAdvanced(_adv.Checked); NotifySectionLayout(); }
        /// <summary>
        /// Replaces the grid rows with the context's Symbols; ReloadSettings calls it inside a
        /// batch.
        /// </summary>
        private void LoadEntries() => _list.SetEntries(_ctx.Symbols);
        private void AddBlankLine() => _list.AppendBlankLine();

        /// <summary>控件左边缘的屏幕 x；不可见或不存在时返回 -1。</summary>
        internal static int GetScreenX(Control control) { try { return control != null && control.Visible ? control.PointToScreen(Point.Empty).X : -1; } catch { return -1; } }
    }
}
