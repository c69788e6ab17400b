/*
 * A WinForms user control that builds the relay page and keeps it current. It puts a setup guide,
 * accept modes, a status block, an accept panel, a mirror panel, recent activity, and runtime
 * details with a test order card and log into one scrolling grid. It also wraps trade,
 * reconciliation and risk cards in separate views that other code gets through getters. The
 * constructor builds the layout first, then hooks the log sinks and starts a one-second UI timer
 * that drives refreshes. Layout passes share the _laying flag so a resize or relayout can't
 * re-enter itself. The guide reuses its deployment facts for five seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AtasBridgeRelay;
using Resources;


namespace Licensing
{
    internal sealed partial class AcceptOrdersPanel : UserControl
    {
        // ---- UI ----
        private readonly DeployPlanner _ctx;
        /// <summary>
        /// Created in BuildRuntimeButtons and starts disabled.
        /// </summary>
        private Button _stop;
        private Button _clear;
        private Button _openLog;
        private Button _diag;

        /// <summary>
        /// Created in BuildTestOrderButton as a tinted button.
        /// </summary>
        private Button _testOrder;
        private Label _roleWarn;
        private Label _testResult;
        private TableLayoutPanel _testBox;
        private Label[] _statValues;
        private StatusPill _atasLight;
        private StatusPill _eaLight;
        private Label _lightHint;
        private CheckBox _traffic;
        private RichTextBox _log;
        private TableLayoutPanel _page;
        private Panel _summarySlot;
        private TableLayoutPanel _statusBlock;
        private TableLayoutPanel _tradeCardTable;
        private TableLayoutPanel _reconTable;
        private TableLayoutPanel _riskTable;
        private FlowLayoutPanel _logBar;

        // ---- runtime ----
        private Relay _relay;
        private Thread _thread;
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so its Tick handler can touch controls without
        /// marshalling.
        /// </summary>
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Declared volatile, so a write on one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool _stopping;
        private bool _wantRunning;
        private System.Windows.Forms.Timer _restartTimer;
        private bool _restarting;
        private readonly List<DateTime> _restartAttemptsUtc = new List<DateTime>();
        private bool _gaveUpNotified;

        /// <summary>
        /// Filled by RefreshHero and placed as the first, fixed-height row of the runtime details
        /// grid.
        /// </summary>
        private global::App.MessageBanner _hero;

        private Control _tradeCard;
        private global::DeployUi.LayoutPage _tradesView;
        private Label _tradeAcks;
        private Label _tradeRejected;
        private Label _tradeCloses;
        private Label _tradeLast;
        private Control _tradeHelpBox;
        private Control _tradeHelpRow;
        private Control _reconHelpRow;
        private int _tradeFillExtra;
        private int _riskFillExtra;
        private const int TradeTableFillMaxExtra = 320;
        private const int DetailFillMaxExtra = 220;
        private global::App.MetricPanel _tradeMetric;
        private FlowLayoutPanel _tradeChips;
        private global::App.OrderBlotter _tradeTable;
        private int _tradeShownCount = -1;
        private DateTime _tradeShownAt = DateTime.MinValue;
        private const int TradeTableHeight = 360;
        private const int TradeTableEmptyHeight = 220;

        // v1.4.0-1 C: 组合校对面板 — 执行端/真实组合 对账。
        private Control _reconCard;
        private global::DeployUi.LayoutPage _reconView;
        private Label _reconStatus;
        private Label _reconSnapshot;
        private Label _reconPill;
        private global::App.MetricPanel _reconMetric;
        private TextBox _reconList;
        private RiskLimitPanel _reconRows;
        private RiskLimitPanel _guardrailRows;
        private FlowLayoutPanel _reconEmpty;
        private const string ReconIdleHint = "接上执行端后每 5 秒自动比对；也可以点「发一笔测试单」触发。";

        // v1.4.0-1 D: 风控监察窗口
        private Control _riskCard;
        private global::DeployUi.LayoutPage _riskView;
        private Label _riskStatus;
        private Label _riskPill;
        private global::App.MetricPanel _riskMetric;
        private Button _riskResume;
        private TextBox _riskList;

        /// <summary>
        /// Keyed case-insensitively, so keys differing only in letter case share one radio button.
        /// </summary>
        private readonly Dictionary<string, RadioButton> _acceptModeRadios = new Dictionary<string, RadioButton>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _acceptLocal = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private string _acceptTextSig = Messages.Empty();
        /// <summary>
        /// Case-insensitive like the dictionaries above it.
        /// </summary>
        private readonly HashSet<string> _acceptOnlineKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<AcceptSession> _acceptSessions = new List<AcceptSession>();
        private Control _acceptCard;
        private FlowLayoutPanel _acceptModes;
        private TableLayoutPanel _acceptTable;
        private Label _acceptStatus;
        private bool _acceptSyncing;
        private int _acceptSyncRelayouts;
        private int _acceptLocalReflows;
        private int _acceptChrome;
        private bool _fittingAcceptCard;
        private Control _guideCard;
        /// <summary>
        /// One slot per guide step, indexes 0 to 2, filled by BuildGuideRow; RefreshGuide skips a
        /// step whose title or status slot is still null.
        /// </summary>
        private readonly Label[] _guideTitles = new Label[3];
        private readonly Label[] _guidePills = new Label[3];
        private readonly Label[] _guideStatus = new Label[3];
        private bool _guideAnyTarget;
        private bool _guideAllInstalled;
        private bool _guideMappingReady;
        private int _guideTargetCount;
        private int _guideMappingCount;
        /// <summary>
        /// Starts at MinValue, so the first RefreshGuide finds far more than five seconds elapsed
        /// and computes the facts at once.
        /// </summary>
        private DateTime _guideFactsAt = DateTime.MinValue;
        /// <summary>
        /// A private lock object, so no code outside this class can lock on it.
        /// </summary>
        private readonly object _logQueueGate = new object();
        private readonly List<string> _logQueue = new List<string>();
        private int _logLineCount;
        internal const int LogQueueMax = 4000;
        /// <summary>
        /// Starts at -1, which ClientSize.Width never equals, so the first time the control becomes
        /// visible it counts as resized and gets a full relayout.
        /// </summary>
        private int _laidOutWidth = -1;
        private bool _lastEaBlocked;
        /// <summary>
        /// Backing values for the public GetPending…Count getters and private setters below.
        /// </summary>
        private int PendingTradeCount;
        private int PendingReconCount;
        /// <summary>
        /// Re-entrancy guard shared by RelayoutPage and RelayoutAndRefresh; while it is set, a
        /// nested layout request returns at once.
        /// </summary>
        private bool _laying;
        private global::App.ChannelListPanel _mirror;
        private Label _scopeNote;
        private global::App.ActivityPanel _recentWorkbench;
        private TableLayoutPanel _recentWorkbenchBlock;
        private Control _runtimeDetails;
        private bool _fittingWorkbenchRows;
        private Form _runtimeDialog;
        private bool _fittingRuntimeDetails;
        private bool _runtimeDiagnosticsRequested;
        private readonly global::LayoutAudit.RelayStateCache _accountSnapshots = new global::LayoutAudit.RelayStateCache();

        /// <summary>EA gating light details — attach-state light, connected light and the hint next to them.</summary>
        internal string BuildStatusSummary()
        {
            // Each part falls back to the Unavailable text when its control hasn't been built, so
            // the summary can be taken before the layout exists.
            string attach = _atasLight == null ? Messages.Unavailable() : _atasLight.Detail();
            string ea = _eaLight == null ? Messages.Unavailable() : _eaLight.Detail();
            string hint = _lightHint == null ? Messages.Unavailable() : (_lightHint.Text ?? Messages.Empty());
            return Messages.LightsPrefix() + attach + Messages.LightsEaSeparator() + ea + Messages.LightsHintSeparator() + hint + Messages.ClosingSuffix();
        }
        /// <summary>
        /// Resetting the timestamp makes the five-second check in RefreshGuide pass, so the facts
        /// are recomputed in the same call instead of on a later tick.
        /// </summary>
        internal void InvalidateGuideFacts() { _guideFactsAt = DateTime.MinValue; RefreshGuide(); }

        /// <summary>Pill text, tint kind and title of each guide step, joined in one line.</summary>
        internal string BuildGuideSummary()
        {
            var sb = new StringBuilder();
            // Runs over the same three step slots that BuildGuideRow fills.
            for (int i = 0; i < 3; i++)
            {
                Label pi = _guidePills[i], ti = _guideTitles[i];
                // Only the first step gets no leading separator. The tint label comes from
                // Theme.IsSoftTint on the pill's back colour, and a missing pill counts as solid.
                sb.Append(i == 0 ? Messages.Empty() : Messages.Separator()).Append(Messages.PillPrefix())
                  .Append(pi == null ? Messages.Unavailable() : (pi.Text ?? Messages.Empty()))
                  .Append(Messages.FieldSeparator()).Append(pi != null && Theme.IsSoftTint(pi.BackColor) ? Messages.SoftTintLabel() : Messages.SolidTintLabel()).Append(Messages.TitlePrefix())
                  .Append(ti == null ? Messages.Unavailable() : (ti.Text ?? Messages.Empty()))
                  .Append(Messages.ClosingSuffix());
            }
            return sb.ToString();
        }
        internal Control GetSummarySlot() { return _summarySlot; }

        /// <summary>
        /// Static, so one counter is shared by every instance of the panel.
        /// </summary>
        internal static int CtAutoStartRequestsForDiagnostics;


        /// <summary>
        /// The order matters. Controls are built before the log sinks and timer can call into them,
        /// and the role warning and status are painted once so the page doesn't wait for the first
        /// tick.
        /// </summary>
        public AcceptOrdersPanel(DeployPlanner ctx)
        {
            _ctx = ctx;
            Dock = DockStyle.Fill;
            this.BuildLayout();
            // Registers WriteLog with the app logger and WriteLogMessage with Log.Sink, so log
            // lines raised elsewhere reach this panel.
            global::App.AppLogger.AddSink(new Action<string>(WriteLog));
            Log.Sink += WriteLogMessage;
            // Fires every 1000 ms and calls OnRefreshRequested.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += OnRefreshRequested;
            _timer.Start();
            RefreshRoleWarning();
            RefreshStatus();
        }

        /// <summary>TRUE while the embedded relay is running.</summary>
        public bool IsRelayRunning() { return _relay != null && _relay.IsRunning; }

        public int GetPendingTradeCount()
        {
            return PendingTradeCount;
        }

        private void SetPendingTradeCount(int crw)
        {
            PendingTradeCount = crw;
        }

        public int GetPendingReconCount()
        {
            return PendingReconCount;
        }

        private void SetPendingReconCount(int crx)
        {
            PendingReconCount = crx;
        }

        /// <summary>
        /// Only delegates to StartRelay with false; what the flag selects is decided inside
        /// StartRelay.
        /// </summary>
        public void RefreshRelayState()
        {
            StartRelay(false);
        }

        public RelayStatus GetRelayStatus()
        {
            // Any exception from GetStatus becomes null, which callers must treat as no status.
            // RefreshHero, for example, reads null as zero senders and zero downstream.
            try { return _relay == null ? null : _relay.GetStatus(); }
            catch { return null; }
        }

        public UserControl GetTradesView() { return _tradesView; }

        public UserControl GetReconView() { return _reconView; }

        public UserControl GetRiskView() { return _riskView; }


        /// <summary>
        /// Picks the first matching banner in a fixed order: a stopped or misconfigured service,
        /// then relay not running, no senders, no downstream, needs-attention, and otherwise
        /// connected. For example, with the service fine, the relay running, SenderCount 2 and
        /// DownstreamCount 0, the waiting-receiver banner is shown, even if the service also needs
        /// attention.
        /// </summary>
        private void RefreshHero(bool running, RelayStatus status)
        {
            if (_hero == null) return;
            try
            {
                var service = LicenseManager.Instance().GetStatus();
                bool notRunning = service == global::LayoutAudit.TripleRecord.NotRunning
                    || service == global::LayoutAudit.TripleRecord.ConfigError
                    || service == global::LayoutAudit.TripleRecord.ConfigInvalid
                    || service == global::LayoutAudit.TripleRecord.Stopped;
                bool attention = service == global::LayoutAudit.TripleRecord.NeedsAttention;
                int senders = status == null ? 0 : status.SenderCount;
                int downstream = status == null ? 0 : status.DownstreamCount;
                // One handler instance, reused by the stopped and needs-attention branches.
                EventHandler stopped = new EventHandler(OnPublishRequested);

                if (notRunning)
                {
                    // Only NotRunning gets the stopped title; the two config states and Stopped
                    // get the unavailable title. All four share the stopped body.
                    var text = service == global::LayoutAudit.TripleRecord.NotRunning
                        ? Messages.RelayStoppedTitle()
                        : Messages.RelayUnavailableTitle();
                    _hero.SetContent(text, Messages.RelayStoppedBody(), Theme.StatusBad(), Theme.StatusBadSoft(), Messages.ReviewLinkText(), stopped);
                }
                else if (!running)
                {
                    _hero.SetContent(Messages.RelayStartingTitle(), Messages.RelayStartingBody(),
                        Theme.StatusWarn(), Theme.StatusWarnSoft(), Messages.RestartLinkText(), new EventHandler(OnRestartRequested));
                }
                else if (senders == 0)
                {
                    _hero.SetContent(Messages.WaitingSenderTitle(), Messages.WaitingSenderBody(),
                        Theme.StatusWarn(), Theme.StatusWarnSoft(), Messages.SenderSetupLinkText(), new EventHandler(OnSuspendRequested));
                }
                else if (downstream == 0)
                {
                    _hero.SetContent(Messages.WaitingReceiverTitle(), Messages.WaitingReceiverBody(),
                        Theme.StatusWarn(), Theme.StatusWarnSoft(), Messages.ResumeLinkText(), new EventHandler(OnResumeRequested));
                }
                else if (attention)
                {
                    _hero.SetContent(Messages.NeedsAttentionTitle(), Messages.NeedsAttentionBody(),
                        Theme.StatusWarn(), Theme.StatusWarnSoft(), Messages.ReviewLinkText(), stopped);
                }
                else
                {
                    // The connected state shows no link: empty link text and a null handler.
                    _hero.SetContent(Messages.ConnectedTitle(), Messages.ConnectedBody(),
                        Theme.StatusOk(), Theme.StatusOkSoft(), Messages.Empty(), null);
                }
            }
            catch { }
        }

        /// <summary>
        /// The accept card and mirror panel go into the page as fixed rows at their own height plus
        /// vertical margin, and recent activity as an auto row. The hero, guide, modes, status
        /// block, accept status and test card go into the runtime details grid, which is built
        /// inside its own new panel.
        /// </summary>
        private void BuildLayout()
        {
            _page = Theme.CreateScrollGrid(this, 1);

            _summarySlot = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface2(), Margin = new Padding(0), Name = Messages.SummarySlotName() };
            _hero = new global::App.MessageBanner();

            Control guide = this.BuildGuideCard();
            Control modes = this.BuildAcceptModes();
            Control card = this.BuildStatusBlock();
            _acceptCard = this.BuildAcceptPanel();
            Theme.AddFixedRow(_page, _acceptCard, _acceptCard.Height + _acceptCard.Margin.Vertical);
            Control mirror = this.BuildMirrorPanel();
            Theme.AddFixedRow(_page, mirror, mirror.Height + mirror.Margin.Vertical);
            Theme.AddRow(_page, this.BuildRecentWorkbench());
            _runtimeDetails = Theme.CreateScrollGrid(new Panel(), 1);
            Theme.AddFixedRow((TableLayoutPanel)_runtimeDetails, _hero, _hero.Height);
            Theme.AddRow((TableLayoutPanel)_runtimeDetails, guide);
            Theme.AddRow((TableLayoutPanel)_runtimeDetails, modes);
            Theme.AddRow((TableLayoutPanel)_runtimeDetails, card);
            // Relies on _acceptStatus having been set by one of the builders called above.
            Theme.AddRow((TableLayoutPanel)_runtimeDetails, _acceptStatus);
            _tradeCard = this.BuildTradeCard();
            // Trade, recon and risk cards are each wrapped in a LayoutPage exposed by its getter.
            // Only the trade and risk views get a FillHandler.
            _tradesView = new global::DeployUi.LayoutPage(_tradeCard);
            _tradesView.FillHandler = new Action<int>(this.SetTradeFillExtra);
            _reconCard = this.BuildReconCard();
            _reconView = new global::DeployUi.LayoutPage(_reconCard);
            _riskCard = this.BuildRiskPanel();
            _riskView = new global::DeployUi.LayoutPage(_riskCard);
            _riskView.FillHandler = new Action<int>(this.SetRiskFillExtra);

            Control secRuntime = this.BuildTestCard();
            Theme.AddRow((TableLayoutPanel)_runtimeDetails, secRuntime);
            // Flags the test card through Theme.MarkMustFit.
            Theme.MarkMustFit(secRuntime);
            // Layout changes in the runtime details grid call OnStatusLayoutChanged.
            _runtimeDetails.Layout += OnStatusLayoutChanged;
            // First full layout pass, once every row exists.
            this.RelayoutAndRefresh();
        }

        protected override void OnResize(System.EventArgs e)
        {
            base.OnResize(e);
            // Resizing only runs the width pass, through the re-entrancy guard.
            RelayoutPage();
        }

        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) return;
            // v1.14.5904: 切回本页时若尺寸没变就不会自动重排 — 用户从别的标签/窗口回来会看到
            // 内容宽度没铺满、右侧留白。尺寸变化时回到顶部并完整重排。
            bool resized = ClientSize.Width != _laidOutWidth;
            // Setting the scroll position is wrapped so a failure there doesn't stop the relayout.
            try { if (resized) AutoScrollPosition = new Point(0, 0); } catch { }
            if (resized)
            {
                RelayoutAndRefresh();
            }
        }

        /// <summary>
        /// v1.7.0-4 B: width-only responsive pass to avoid a vertical layout loop.
        /// </summary>
        private void RelayoutPage()
        {
            // Skips the pass if one is already running, and clears the flag in finally even when
            // LayoutPage throws.
            if (_laying) return;
            _laying = true;
            try
            {
                LayoutPage();
            }
            finally { _laying = false; }
        }

        private void LayoutPage()
        {
            try
            {
                if (_page == null) return;
                // Uses the page grid's width, falling back to the control's; a width of zero or
                // less means nothing is laid out yet.
                int pageW = _page.ClientSize.Width > 0 ? _page.ClientSize.Width : ClientSize.Width;
                if (pageW <= 0) return; // not laid out yet; skip noisy retries
                if (_logBar != null)
                    Theme.FitFlowHeight(_logBar); // fit the toolbar row
                // Refits the accept card and the recent activity rows to the current width.
                ReflowAcceptCard();
                FitRecentWorkbenchRows();
                // Records ClientSize.Width, the same measure OnVisibleChanged compares. An
                // exception skips this line, so the next show counts as resized and retries.
                _laidOutWidth = ClientSize.Width;
            }
            catch { }
        }

        private void RelayoutAndRefresh()
        {
            // These two steps run even when a pass is already in progress; only the page layout
            // below is guarded.
            FitRuntimeDetails();
            _acceptSyncRelayouts++;
            if (_laying) return;
            _laying = true;
            try
            {
                // Returning here still clears _laying through the finally block.
                if (_page == null) return;
                // LayoutPage runs on both sides of Theme.RelayoutSection, so rows that the section
                // relayout resizes are fitted again in the same pass.
                LayoutPage();
                Theme.RelayoutSection(_page);
                LayoutPage();
            }
            catch { }
            finally { _laying = false; }
        }

        private Control BuildGuideCard()
        {
            _guideCard = Theme.CreateCardGroup(Messages.GuideCardTitle());
            // One column and three rows, each an absolute 34 pixels scaled for DPI. Row i holds
            // step i, matching the guide arrays.
            TableLayoutPanel steps = Theme.CreateDockedGrid(1, 3);
            steps.Dock = DockStyle.Top; steps.AutoSize = true;
            steps.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            steps.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 3; i++)
            {
                steps.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(34)));
                steps.Controls.Add(this.BuildGuideRow(i), 0, i);
            }
            _guideCard.Controls.Add(steps);
            return _guideCard;
        }
        /// <summary>One guide step: a pill, an ellipsized title in a fixed column and an ellipsized status.</summary>
        private Control BuildGuideRow(int idx)
        {
            // The pill takes its natural width, the title a fixed 236 pixels so titles line up
            // across rows, and the status the rest.
            TableLayoutPanel row = Theme.CreateDockedGrid(3, 1);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); // pill: natural width
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 236f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // UseMnemonic false makes an ampersand in the text show as itself rather than mark an
            // access key, and AutoEllipsis trims text that overflows the fixed column.
            Label title = new Label { Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 6, 5) };
            Label status = new Label { Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, UseMnemonic = false, ForeColor = Theme.MutedText(), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 5, 6, 5) };
            Label pill = Theme.CreatePillLabel(Messages.PillPlaceholder(), Theme.StatusIdleSoft(), Theme.StatusIdle());
            pill.Anchor = AnchorStyles.Left;
            pill.Margin = new Padding(2, 5, 6, 5);
            // RefreshGuide and BuildGuideSummary read these controls back by the same index.
            _guidePills[idx] = pill; _guideTitles[idx] = title; _guideStatus[idx] = status;
            row.Controls.Add(pill, 0, 0);
            row.Controls.Add(title, 1, 0);
            row.Controls.Add(status, 2, 0);
            return row;
        }

        private void OnGuideLinkClicked(int idx)
        {
            try
            {
                // Step 0 opens the deploy page, step 1 the diagnostics page, and any other index
                // does nothing. Navigation errors are swallowed.
                if (idx == 0) _ctx.Owner.NavigateFromWorkspace(Messages.DeployPageName());
                else if (idx == 1) _ctx.Owner.NavigateFromWorkspace(Messages.DiagnosticsPageName());
            }
            catch { }
        }

        private void RefreshGuide()
        {
            try
            {
                if (_guideCard == null) return;
                // Deployment and mapping facts are reused for five seconds. A call three seconds
                // after the last computation reuses them; a call five or more seconds after
                // recomputes.
                bool needFacts = (DateTime.UtcNow - _guideFactsAt).TotalSeconds >= 5d;
                if (needFacts)
                {
                    // Stamped before the facts are computed, so if computing throws, the next
                    // attempt still waits five seconds.
                    _guideFactsAt = DateTime.UtcNow;
                    var targets = _ctx.DeployTargets; _guideTargetCount = targets == null ? 0 : targets.Count;
                    // allInstalled starts true only when there is at least one target. Unavailable
                    // targets are ignored, and any available target whose package isn't UpToDate
                    // clears it. Example: three targets, two available, one of them outdated,
                    // gives anyTarget true and allInstalled false.
                    bool anyTarget = false, allInstalled = _guideTargetCount > 0;
                    if (targets != null)
                        foreach (var target in targets)
                            if (target != null && target.Available)
                            {
                                anyTarget = true;
                                string packaged;
                                if (global::LayoutAudit.ArtifactInstaller.GetPackageState(target, out packaged) != global::App.InstallState.UpToDate) allInstalled = false;
                            }
                    // With no available target at all, nothing counts as installed.
                    if (!anyTarget) allInstalled = false;
                    _guideAnyTarget = anyTarget; _guideAllInstalled = allInstalled;
                    int mappingCount;
                    // Returns the ready flag and gives the active rule count through the out
                    // parameter.
                    bool mappingReady = global::App.SetupSteps.CountActiveRules(_ctx.Symbols, out mappingCount);
                    _guideMappingCount = mappingCount; _guideMappingReady = mappingReady;
                }
                // The relay running state is read on every call and isn't cached with the other
                // facts.
                bool running = IsRelayRunning();
                // actIdx is the step marked as next. Every other step is either done or pending.
                int actIdx = global::App.SetupSteps.NextPendingStep(_guideAnyTarget, _guideAllInstalled, _guideMappingReady, running);
                for (int i = 0; i < 3; i++)
                {
                    Label title = _guideTitles[i];
                    Label status = _guideStatus[i];
                    if (title == null || status == null) continue;
                    bool done = global::App.SetupSteps.AreStepsDone(i, _guideAnyTarget, _guideAllInstalled, _guideMappingReady, running);
                    bool isCurrent = i == actIdx;
                    // Done takes priority over current, so a step that is both shows as done in
                    // the OK colours.
                    string text = done ? Messages.StepDone() : (isCurrent ? Messages.StepNext() : Messages.StepPending());
                    Theme.UpdatePillLabel(_guidePills[i], text, done ? Theme.StatusOkSoft() : (isCurrent ? Theme.AccentSoft2() : Theme.StatusIdleSoft()),
                        done ? Theme.StatusOk() : (isCurrent ? Theme.Accent2() : Theme.StatusIdle()));
                    title.Text = global::App.SetupSteps.GetStepTitle(i);
                    title.ForeColor = done ? Theme.StatusOk() : (isCurrent ? Theme.Accent2() : Theme.TextFaint2());
                    title.Font = isCurrent ? Theme.BodyStrongFont() : Theme.BodyFont();
                    // The step status text is built from the cached facts plus the live running
                    // flag.
                    status.Text = global::App.SetupSteps.GetStepStatus(i, _guideAnyTarget, _guideTargetCount, _guideAllInstalled, _guideMappingCount, _guideMappingReady, running);
                    status.ForeColor = isCurrent ? Theme.Text2() : Theme.MutedText();
                }
            }
            catch { }
        }

        private Control BuildAcceptModes()
        {
            // The section body is filled by AddRoleWarning.
            return Theme.CreateSection(Messages.AcceptModesTitle(), new Action<TableLayoutPanel>(AddRoleWarning));
        }

        private Control BuildRuntimeButtons()
        {
            Control row = Theme.CreateWrapRow();
            // Starts disabled; each button is wired to its handler here.
            _stop = Theme.CreateButton(Messages.StopButtonText(), 120, OnRefreshRowsRequested);
            _stop.Enabled = false;
            _diag = Theme.CreateButton(Messages.DiagnosticsButtonText(), 120, new EventHandler(OnCloseRuntimeRequested));
            _clear = Theme.CreateButton(Messages.ClearLogButtonText(), 110, OnClearLogRequested);
            _openLog = Theme.CreateGhostButton(Messages.OpenLogButtonText(), OnExportRequested);
            row.Controls.Add(_stop);
            row.Controls.Add(_diag);
            row.Controls.Add(_clear);
            row.Controls.Add(_openLog);
            return row;
        }

        /// <summary>Button row hosting the test order trigger.</summary>
        private Control BuildTestOrderButton()
        {
            Control row = Theme.CreateWrapRow();
            _testOrder = Theme.CreateTintedButton(Messages.TestOrderButtonText(), 150, OnFlushRequested);
            row.Controls.Add(_testOrder);
            return row;
        }

        /// <summary>Card holding the test order row, its help, the result box, the log bar and the log box.</summary>
        private Control BuildTestCard()
        {
            // Five rows: the test button, help, result box and log bar size to content, and the
            // log box is fixed at 220 pixels.
            Control card = Theme.CreateCardGroup(Messages.TestCardTitle());
            TableLayoutPanel body = Theme.CreateDockedGrid(1, 5);
            body.Dock = DockStyle.Top; body.AutoSize = true;
            body.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 220f));
            body.Controls.Add(this.BuildTestOrderButton(), 0, 0);
            body.Controls.Add(Theme.CreateHelpBlock(Messages.TestHelpTitle(), Messages.TestHelpBody()), 0, 1);
            body.Controls.Add(this.BuildTestResultBox(), 0, 2);
            body.Controls.Add(this.BuildLogBar(), 0, 3);
            body.Controls.Add(this.BuildLogBox(), 0, 4);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>The result box, hidden until a test order runs.</summary>
        private Control BuildTestResultBox()
        {
            _testBox = Theme.CreateDockedGrid(1, 1);
            // Auto-size is off, so the box keeps a set size rather than growing to its text.
            _testBox.AutoSize = false;
            _testBox.Dock = DockStyle.Top;
            _testBox.Margin = new Padding(6, 2, 6, 6);
            _testBox.Padding = new Padding(10, 8, 10, 8);
            _testBox.BackColor = Theme.DefaultPanelColor();
            _testBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _testBox.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _testResult = Theme.CreateWrappedProse(Messages.Empty(), Theme.Text2());
            _testBox.Controls.Add(_testResult, 0, 0);
            _testBox.Visible = false; // nothing to show until the first test runs
            return _testBox;
        }

        /// <summary>Repaints the test box from the latest result, or shows the running state.</summary>
        internal void ShowTestResult(OrderResult result, bool running)
        {
            try
            {
                if (result == null && !running)
                {
                    _testBox.Visible = false;
                    // A relayout follows each change to the box's visibility or text, so the
                    // page's row heights match the box.
                    RelayoutAndRefresh();
                    return;
                }
                Color fg;
                string tag;
                if (running)
                {
                    fg = Theme.MutedText();
                    tag = Messages.TestRunningTag();
                }
                else
                {
                    // result can't be null here, because the first check returned when it was null
                    // and not running. Rejected and Error share the bad colour, and any unlisted
                    // verdict is shown as unconfirmed.
                    switch (result.Verdict)
                    {
                        case Verdict.Ok:
                            fg = Theme.StatusOk();
                            tag = Messages.TestReceivedTag();
                            break;
                        case Verdict.Ignored:
                            fg = Theme.StatusWarn();
                            tag = Messages.TestUnconfirmedTag();
                            break;
                        case Verdict.Rejected:
                        case Verdict.Error:
                            fg = Theme.StatusBad();
                            tag = Messages.TestRejectedTag();
                            break;
                        default:
                            fg = Theme.StatusWarn();
                            tag = Messages.TestUnconfirmedTag();
                            break;
                    }
                }
                string reading = tag + Messages.Separator() + (running ? Messages.TestRunningText() : result.Headline);
                // The dry-run note is left off for NoAck, NotConnected and RelayDown.
                if (!running && result.DryRun && result.Verdict != Verdict.NoAck
                    && result.Verdict != Verdict.NotConnected && result.Verdict != Verdict.RelayDown)
                    reading += Messages.TestDryRunNote();
                // Detail is appended only for a finished test and only when it isn't empty.
                if (!running && !string.IsNullOrEmpty(result.Detail))
                    reading = reading + Messages.DetailSeparator() + result.Detail;
                _testResult.Text = reading;
                _testResult.ForeColor = fg;
                _testBox.Visible = true;
                RelayoutAndRefresh();
            }
            catch { }
        }
    }
}
