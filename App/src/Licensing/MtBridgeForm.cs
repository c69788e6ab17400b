/*
 * Registers a demo MT4 account by running an external Node script and showing its progress and
 * result. StartSignup checks the runtime through NodeRuntime and launches the process with
 * redirected output. Every stdout or stderr line goes through HandleLine, which moves to the UI
 * thread, writes the line to the colored log and asks NodeRuntime.ParseAuthResponse whether it is
 * a result line. A success result is kept in _account for the copy buttons. StopIt and Dispose
 * kill the process tree, and OnProcessExited clears _proc, restores the buttons and settles the
 * status pill.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// 「MT4 账户」内页：点「一键注册」即可拿到免费模拟账号（MT4 的 login / 密码）。
    ///
    /// 真正干活的是 Node 脚本，这里负责：找 Node 与脚本目录 → 拉起进程、把日志实时灌进文本框 →
    /// 解析它打印的结果行 → 显示出来 + 留着一份好让「复制全部」 → 收尾。
    ///
    /// Node 不可用时，状态行报具体哪儿坏了（见 <see cref="RefreshReadyStatus"/>）。
    /// </summary>
    internal sealed class RegistrationPanel : UserControl
    {
        /// <summary>
        /// Host-level logger. It is never null: the constructor replaces a null argument with a
        /// no-op delegate, so the calls below need no null check.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// The running Node process, or null when idle. StartSignup sets it only after a successful
        /// Start. OnProcessExited and Dispose clear it. A non-null value is what blocks a second
        /// concurrent run.
        /// </summary>
        private Process _proc;
        /// <summary>
        /// Mirrors the show-browser checkbox and is passed to NodeRuntime.CreateStartInfo on the
        /// next start. Changing it mid-run does not affect the running process.
        /// </summary>
        private bool _headed;
        private bool _lastRunOk;        // 上一趟真的拿到账号了——退出时就别报「已停止」
        /// <summary>
        /// Set by StopIt before killing the process, so OnProcessExited keeps the pill StopIt
        /// already showed instead of overwriting it with the unexpected-exit warning. Reset after
        /// every exit and at every start.
        /// </summary>
        private bool _stopping;

        // —— 本次会话的账户（拉起进程前置空；结果行到达时填入）——
        private AccountInfo _account;

        // —— 控件 ——
        private RadioButton _rb14;
        private RadioButton _rb30;
        private CheckBox _rbShowBrowser;
        private Button _btnStart;
        private Button _btnStop;
        private Label _lblPill;
        private RichTextBox _logBox;
        private Label _logEmpty;                                     // 实时日志卡片内的占位文字
        private Label _logHint;
        private Label _lblAcctSystem;
        private Label _lblAcctId;
        private Label _lblAcctPwd;
        private Label _lblReady;
        private Label _lblAcctHint;
        private Control _logCard;
        private Control _acctCard;
        internal const string LogHintEmpty = "还没开始注册 —— 点上面「一键注册」，过程会实时写在这里";
        internal const string LogHintCaveat = "不保存历史（关掉窗口就没了）";

        /// <summary>
        /// Line limit handed to Theme.AppendLogLine with every appended line.
        /// </summary>
        internal const int LogCap = 800;
        /// <summary>
        /// Starts at 14 to match _rb14, which is created checked. Afterwards only the two radio
        /// handlers change it.
        /// </summary>
        private int _days = 14;

        /// <summary>
        /// BuildUi must run before RefreshReadyStatus, because RefreshReadyStatus silently returns
        /// while _lblReady is still null.
        /// </summary>
        public RegistrationPanel(Action<string> log)
        {
            _log = log ?? delegate(string _) { };
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            BackColor = Theme.Background();
            BuildUi();
            RefreshReadyStatus();
        }

        #region ---- 版式 ----

        private void BuildUi()
        {
            // Three rows: a fixed 48-pixel control bar, an 8-pixel spacer left empty, and the
            // cards, which take all remaining height.
            TableLayoutPanel root = Theme.CreateDockedGrid(1, 3);
            root.Dock = DockStyle.Fill;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(BuildControlBar(), 0, 0);
            root.Controls.Add(BuildCards(), 0, 2);
            Controls.Add(root);
        }

        // 注册控制：天数、显示浏览器、开始 / 停止，右侧是状态胶囊
        private Control BuildControlBar()
        {
            TableLayoutPanel bar = Theme.CreateDockedGrid(2, 1);
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The fixed 104-pixel second column holds the status pill. The first column stretches
            // for the controls.
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104f));
            bar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            FlowLayoutPanel row = Theme.CreateWrapRow();
            row.Dock = DockStyle.Fill;
            // Wrapping is turned off so the radios, checkbox and buttons stay on one line inside
            // the fixed-height bar.
            row.WrapContents = false;
            _rb14 = Theme.CreateRadioButton(Resources.Messages.aPK(), true, OnDays14Changed);
            _rb30 = Theme.CreateRadioButton(Resources.Messages.aPk(), false, OnDays30Changed);
            _rbShowBrowser = Theme.CreateCheckBox(Resources.Messages.aPL(), false, OnShowBrowserChanged);
            _btnStart = Theme.CreatePrimaryButton(Resources.Messages.aIL(), 140, OnStartClick);
            _btnStop = Theme.CreateButton(Resources.Messages.aPl(), 90, OnStopClick);
            // Stop stays disabled until StartSignup has a running process and is disabled again by
            // OnProcessExited.
            _btnStop.Enabled = false;
            row.Controls.Add(_rb14);
            row.Controls.Add(_rb30);
            row.Controls.Add(_rbShowBrowser);
            row.Controls.Add(_btnStart);
            row.Controls.Add(_btnStop);

            _lblPill = Theme.CreatePillLabel(Resources.Messages.aPM(), Theme.StatusIdleSoft(), Theme.StatusIdle());
            _lblPill.Anchor = AnchorStyles.None;

            bar.Controls.Add(row, 0, 0);
            bar.Controls.Add(_lblPill, 1, 0);
            return bar;
        }

        // 左：实时日志；右：账号信息
        private Control BuildCards()
        {
            TableLayoutPanel grid = Theme.CreateDockedGrid(2, 1);
            // The log card gets 58% of the width and the account card 42%. CardsAligned later
            // checks that their tops and bottoms line up.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Control logCard = BuildLogCard();
            Control acctCard = BuildAccountCard();
            foreach (Control card in new Control[] { logCard, acctCard })
            {
                card.Dock = DockStyle.Fill;
                card.Margin = new Padding(0);
            }
            grid.Controls.Add(logCard, 0, 0);
            grid.Controls.Add(acctCard, 1, 0);
            return grid;
        }

        private Control BuildLogCard()
        {
            GroupBox card = Theme.CreateCardGroup(Resources.Messages.aPm());
            // Kept so LayoutSnapshot and CardsAligned can read the card's final bounds.
            _logCard = card;

            TableLayoutPanel inner = Theme.CreateDockedGrid(1, 2);
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Label hint = Theme.CreateInlineLabel(Resources.Messages.aPN(), false);
            hint.ForeColor = Theme.TextFaint2();
            hint.TextAlign = ContentAlignment.MiddleRight;
            hint.Dock = DockStyle.Fill;
            _logHint = hint;

            _logBox = new Theme.LogRichTextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                ReadOnly = true,
                Font = Theme.MonoFont(),
                BackColor = Theme.SurfaceAlt2(),
                ForeColor = Theme.Text2(),
                BorderStyle = BorderStyle.None,
                HideSelection = false,
                DetectUrls = false
            };

            _logEmpty = Theme.CreateWrappedProse(Resources.Messages.aPn(), Theme.TextMuted2());
            _logEmpty.TextAlign = ContentAlignment.TopLeft;
            _logEmpty.Dock = DockStyle.Top;
            _logEmpty.Padding = new Padding(0, Theme.ScaleForDpi(6), 0, 0);
            _logEmpty.Visible = true;
            // The box starts hidden behind the placeholder. RefreshLogEmptyState decides from then
            // on which of the two is visible, based on whether the box holds text.
            _logBox.Visible = false;

            inner.Controls.Add(hint, 0, 0);
            // The header hint and the placeholder are never visible together: RefreshLogEmptyState
            // shows the hint only when the log has text and the placeholder only when it is empty.
            inner.Controls.Add(_logEmpty, 0, 0);
            inner.Controls.Add(_logBox, 0, 1);
            card.Controls.Add(inner);
            RefreshLogEmptyState();
            return card;
        }

        private Control BuildAccountCard()
        {
            GroupBox card = Theme.CreateCardGroup(Resources.Messages.aPO());
            _acctCard = card;

            // Eight rows, of which seven get controls. The last percent row takes the leftover
            // height so the fixed and auto rows above stay packed at the top.
            TableLayoutPanel inner = Theme.CreateDockedGrid(1, 8);
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _lblAcctSystem = Theme.CreatePillLabel(Resources.Messages.aPo(), Theme.StatusIdleSoft(), Theme.StatusIdle());
            inner.Controls.Add(_lblAcctSystem, 0, 0);
            // The out parameters wire the created value labels into _lblAcctId and _lblAcctPwd,
            // which ShowAccount and ResetAccount later rewrite.
            inner.Controls.Add(BuildCopyRow(Resources.Messages.aPP(), out _lblAcctId, OnCopyIdClick), 0, 1);
            inner.Controls.Add(BuildCopyRow(Resources.Messages.aPp(), out _lblAcctPwd, OnCopyPasswordClick), 0, 2);

            Button copyAll = Theme.CreateButton(Resources.Messages.aPQ(), 220, OnCopyAllClick);
            copyAll.Dock = DockStyle.Fill;
            inner.Controls.Add(copyAll, 0, 3);

            _lblAcctHint = Theme.CreateWrappedProse(Resources.Messages.aPq(), Theme.MutedText());
            _lblAcctHint.Dock = DockStyle.Fill;
            inner.Controls.Add(_lblAcctHint, 0, 4);

            // Starts with placeholder text; RefreshReadyStatus, called right after BuildUi,
            // replaces it with the runtime report.
            _lblReady = Theme.CreateProseLabel(Resources.Messages.c(), Theme.MutedText());
            _lblReady.Dock = DockStyle.Fill;
            inner.Controls.Add(_lblReady, 0, 5);

            Label note = Theme.CreateWrappedProse(Resources.Messages.aPR(), Theme.MutedText());
            note.Dock = DockStyle.Fill;
            inner.Controls.Add(note, 0, 6);

            card.Controls.Add(inner);
            return card;
        }

        // 一行「标题 | 值 | 复制」
        private Control BuildCopyRow(string caption, out Label value, EventHandler onCopy)
        {
            TableLayoutPanel row = Theme.CreateDockedGrid(3, 1);
            // Caption and copy-button widths are DPI-scaled; the middle column takes whatever
            // width remains, so long values shrink there first.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)Theme.ScaleForDpi(46)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, (float)Theme.ScaleForDpi(72)));

            Label label = Theme.CreateBodyLabel(caption);
            label.Dock = DockStyle.Fill;

            // AutoEllipsis truncates long IDs visibly instead of clipping them. UseMnemonic is off
            // so an ampersand inside a password is shown as typed rather than as an access-key
            // marker.
            value = new Label
            {
                Text = Resources.Messages.fL(),
                Dock = DockStyle.Fill,
                AutoSize = false,
                AutoEllipsis = true,
                UseMnemonic = false,
                Font = Theme.MonoFont(),
                ForeColor = Theme.Text2(),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };

            Button copy = Theme.CreateGhostButton(Resources.Messages.rz(), onCopy);
            copy.Dock = DockStyle.Fill;

            row.Controls.Add(label, 0, 0);
            row.Controls.Add(value, 1, 0);
            row.Controls.Add(copy, 2, 0);
            return row;
        }
        #endregion

        #region ---- 状态胶囊 / 天数 ----

        private void SetPill(string text, Color bg, Color fg)
        {
            Theme.UpdatePillLabel(_lblPill, text, bg, fg);
        }

        internal int CurrentDays
        {
            get { return _days; }
        }

        // 快照读数：任何故障都只返回异常类型名
        internal string DescribePill()
        {
            try
            {
                if (_lblPill == null)
                {
                    return Resources.Messages.GD();
                }
                double contrast = Theme.ContrastRatio(_lblPill.ForeColor, _lblPill.BackColor);
                return _lblPill.Text + Resources.Messages.an()
                    + (Theme.IsSoftTint(_lblPill.BackColor) ? Resources.Messages.Sg() : Resources.Messages.SG())
                    + Resources.Messages.aPr() + contrast.ToString(Resources.Messages.xD(), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return Resources.Messages.mJ() + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Any value other than 30 selects 14, so for example 7 or 0 ends up as 14. _days follows
        /// through the radio handlers, which act only when their box becomes checked.
        /// </summary>
        internal void SelectDays(int v)
        {
            if (v == 30)
            {
                _rb30.Checked = true;
            }
            else
            {
                _rb14.Checked = true;
            }
        }

        internal bool DaysSelectionValid
        {
            // True only when exactly one of the two radios is checked. Both checked or both clear
            // reads as invalid.
            get { return _rb14.Checked != _rb30.Checked; }
        }

        internal string LayoutSnapshot
        {
            get
            {
                // Before both cards exist the snapshot is a fixed message; afterwards it lists
                // each card's top, bottom, height and runtime type name.
                if (_logCard == null || _acctCard == null)
                {
                    return Resources.Messages.aPS();
                }
                return Resources.Messages.aPs()
                    + _logCard.Top + Resources.Messages.Dk() + _logCard.Bottom
                    + Resources.Messages.aPT() + _logCard.Height
                    + Resources.Messages.aBr() + _logCard.GetType().Name
                    + Resources.Messages.aPt()
                    + _acctCard.Top + Resources.Messages.Dk() + _acctCard.Bottom
                    + Resources.Messages.aPT() + _acctCard.Height
                    + Resources.Messages.aBr() + _acctCard.GetType().Name
                    + Resources.Messages.bl();
            }
        }

        internal bool CardsAligned
        {
            get
            {
                if (_logCard == null || _acctCard == null)
                {
                    return false;
                }
                // Allows one pixel of rounding. For example, tops of 10 and 11 pass, but tops of
                // 10 and 12 fail, and both tops and both bottoms must pass.
                return Math.Abs(_logCard.Top - _acctCard.Top) <= 1 && Math.Abs(_logCard.Bottom - _acctCard.Bottom) <= 1;
            }
        }

        // 不跑 Node，直接填一份示例日志与示例账号
        internal void GenerateAccount()
        {
            for (int i = 1; i <= 12; i++)
            {
                AppendMt(Resources.Messages.aPU() + i + Resources.Messages.aPu());
            }
            AppendMt(Resources.Messages.aPV());
            AppendMt(Resources.Messages.aPv());
            AppendMt(Resources.Messages.aPW());
            AppendMt(Resources.Messages.aPw());
            AppendMt(Resources.Messages.aPX());

            AccountInfo sample = new AccountInfo
            {
                UserId = Resources.Messages.aPx(),
                Password = Resources.Messages.aPY(),
                System = Resources.Messages.aPy(),
                Professional = true,
                Days = 30
            };
            // Stored in _account as well as shown, so the copy buttons act on the sample exactly
            // as on a real result.
            _account = sample;
            ShowAccount(sample);
            // Must come before the suffix below: RefreshReadyStatus overwrites _lblReady.Text,
            // which would erase a suffix appended earlier.
            RefreshReadyStatus();
            if (_lblReady != null) { _lblReady.Text = _lblReady.Text + Resources.Messages.aPZ(); }
        }
        #endregion

        #region ---- Node 就绪状态 ----

        /// <summary>
        /// Rechecks the Node runtime each time it is called. A ready runtime shows its summary and
        /// directory in faint text; otherwise the problem and the bundled runtime directory are
        /// shown in the warning color. It does nothing before the account card is built.
        /// </summary>
        public void RefreshReadyStatus()
        {
            if (_lblReady == null)
            {
                return;
            }
            NodeRuntime.RuntimeStatus status = NodeRuntime.InspectRuntime(null);
            if (status.Ready)
            {
                _lblReady.Text = Resources.Messages.aPz() + status.GetSummary() + Resources.Messages.xt() + status.Dir;
                _lblReady.ForeColor = Theme.TextFaint2();
                return;
            }
            _lblReady.Text = Resources.Messages.apA() + status.Problem + Resources.Messages.apa() + NodeRuntime.GetBundledDir() + Resources.Messages.apB();
            _lblReady.ForeColor = Theme.StatusWarn();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Rechecks the runtime every time the panel becomes visible, so a runtime installed
            // while the panel was hidden is reported as soon as it is shown.
            if (Visible)
                RefreshReadyStatus();
        }
        #endregion

        #region ---- 注册进程 ----

        private void StartSignup()
        {
            // Only one run at a time: a second click while a process exists only warns on the
            // pill.
            if (_proc != null)
            {
                SetPill(Resources.Messages.apb(), Theme.StatusWarnSoft(), Theme.StatusWarn());
                return;
            }
            // The runtime is inspected again right before launching rather than trusting the last
            // status shown, and its NodePath and Dir feed CreateStartInfo.
            NodeRuntime.RuntimeStatus status = NodeRuntime.InspectRuntime(null);
            if (!status.Ready)
            {
                SetPill(Resources.Messages.ahJ(), Theme.StatusBadSoft(), Theme.StatusBad());
                AppendMt(Resources.Messages.apC() + status.Problem);
                RefreshReadyStatus();
                return;
            }

            // Clears everything from the previous run so a stale account, success flag or stop
            // flag cannot affect how this run's exit is reported.
            _account = null;
            _lastRunOk = false;
            _stopping = false;
            ResetAccount();
            _logBox.Clear();
            RefreshLogEmptyState();
            AppendMt(Resources.Messages.apc() + _days + Resources.Messages.apD()
                + (_headed ? Resources.Messages.apd() : Resources.Messages.c()) + Resources.Messages.apE());

            try
            {
                ProcessStartInfo psi = NodeRuntime.CreateStartInfo(status.NodePath, status.Dir, _days, _headed);
                // EnableRaisingEvents is required for Exited to fire at all. Without it _proc
                // would never be cleared and Start would stay disabled.
                Process proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                proc.OutputDataReceived += OnOutputData;
                proc.ErrorDataReceived += OnErrorData;
                proc.Exited += OnProcessExitedEvent;
                // If Start returns false, _proc stays null and the buttons keep their idle state,
                // so the user can simply try again.
                if (!proc.Start())
                {
                    AppendMt(Resources.Messages.ape());
                    SetPill(Resources.Messages.Yw(), Theme.StatusBadSoft(), Theme.StatusBad());
                    return;
                }
                // Asynchronous line reading can only begin after Start. From here OnOutputData and
                // OnErrorData receive lines on background threads.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // Exited is raised off the UI thread and OnProcessExited posts itself back with
                // BeginInvoke. Because this method runs on the UI thread, that posted call cannot
                // run before _proc is assigned here.
                _proc = proc;
                _btnStart.Enabled = false;
                _btnStop.Enabled = true;
                SetPill(Resources.Messages.sE(), Theme.AccentSoft2(), Theme.AccentOnSoft2());
                _log(Resources.Messages.apF() + status.NodePath + Resources.Messages.apf() + _days + Resources.Messages.apG());
            }
            catch (Exception ex)
            {
                // A failure anywhere in setup leaves the panel idle: no process recorded, Start
                // enabled, Stop disabled.
                _proc = null;
                _btnStart.Enabled = true;
                _btnStop.Enabled = false;
                SetPill(Resources.Messages.Yw(), Theme.StatusBadSoft(), Theme.StatusBad());
                AppendMt(Resources.Messages.apg() + ex.Message);
                _log(Resources.Messages.apg() + ex.Message);
            }
        }

        /// <summary>
        /// Requests termination but does not clear _proc; the Exited path does that once the
        /// process really ends, keeping a single owner for cleanup.
        /// </summary>
        private void StopIt(string reason)
        {
            Process proc = _proc;
            if (proc == null)
            {
                // With nothing running, the pill is simply reset to idle.
                SetPill(Resources.Messages.aPM(), Theme.StatusIdleSoft(), Theme.StatusIdle());
                return;
            }
            // Must be set before Kill, so that an Exited callback posted after the kill sees it
            // and leaves the stop message on the pill.
            _stopping = true;
            try
            {
                // Passing true kills the whole process tree, including any children the Node
                // script started. Exceptions, for example when the process has already exited, are
                // ignored.
                proc.Kill(true);
            }
            catch
            {
            }
            AppendMt(Resources.Messages.apH() + reason + Resources.Messages.aph());
            SetPill(reason, Theme.StatusWarnSoft(), Theme.StatusWarn());
            _log(Resources.Messages.apI() + reason);
        }

        // 每一行输出都进日志；能解析成结果的那一行再显示账号或失败原因
        private void HandleLine(string line)
        {
            try
            {
                // Lines arrive on thread-pool threads. When the control has a handle, the work is
                // posted to the UI thread. If posting throws, for example because the handle is
                // being destroyed, the line is dropped rather than crashing a background thread.
                if (IsHandleCreated && InvokeRequired)
                {
                    BeginInvoke(new Action(() => HandleLine(line)));
                    return;
                }
            }
            catch
            {
                return;
            }

            AppendMt(line);
            // Every line is logged first; only lines the parser recognizes with a non-null Kind go
            // on to the result handling below.
            LineResult result = NodeRuntime.ParseAuthResponse(line);
            if (result == null || result.Kind == null)
            {
                return;
            }
            // When the kind matches this resource string, the line is taken as the account result;
            // any other non-null kind falls through to the failure branch.
            if (result.Kind == Resources.Messages.K())
            {
                // A result without an account still yields an empty AccountInfo, so ShowAccount
                // and the copy handlers never see a null _account after success.
                _account = result.Account ?? new AccountInfo();
                // A missing or non-positive day count falls back to the selected length. For
                // example, a reported 0 with the 30-day radio selected is stored as 30.
                if (_account.Days <= 0)
                {
                    _account.Days = _days;
                }
                ShowAccount(_account);
                SetPill(Resources.Messages.lt(), Theme.StatusOkSoft(), Theme.StatusOk());
                // Makes OnProcessExited keep the success pill when the script later exits.
                _lastRunOk = true;
                _log(Resources.Messages.api() + _account.UserId + Resources.Messages.If() + _account.Days + Resources.Messages.apG());
                return;
            }

            SetPill(Resources.Messages.S(), Theme.StatusBadSoft(), Theme.StatusBad());
            AppendMt(Resources.Messages.apJ() + (result.FailType ?? Resources.Messages.IG()) + Resources.Messages.xB() + result.FailMessage);
            _log(Resources.Messages.apJ() + (result.FailType ?? Resources.Messages.IG()) + Resources.Messages.xB() + result.FailMessage);
            // Advice is appended only when the classifier returns a non-empty string, so unknown
            // failures show just their type and message.
            string advice = NodeRuntime.ClassifyProblem(result.FailType, result.FailMessage);
            if (advice.Length > 0)
            {
                AppendMt(Resources.Messages.apj() + advice);
                _log(Resources.Messages.apj() + advice);
            }
        }

        /// <summary>
        /// Runs once per process exit, on the UI thread when a handle exists. It is the only normal
        /// path that releases the process.
        /// </summary>
        private void OnProcessExited()
        {
            try
            {
                if (IsHandleCreated && InvokeRequired)
                {
                    BeginInvoke(new Action(OnProcessExited));
                    return;
                }
            }
            catch
            {
                return;
            }

            // _proc is taken and cleared before anything else so a new StartSignup is allowed
            // immediately, even if Dispose below throws.
            Process proc = _proc;
            _proc = null;
            _btnStart.Enabled = true;
            _btnStop.Enabled = false;
            // Pill priority: a run that produced an account stays successful. An exit without
            // success and without StopIt shows the warning. After StopIt, the stop reason already
            // on the pill is kept.
            if (_lastRunOk)
            {
                SetPill(Resources.Messages.lt(), Theme.StatusOkSoft(), Theme.StatusOk());
            }
            else if (!_stopping)
            {
                SetPill(Resources.Messages.apK(), Theme.StatusWarnSoft(), Theme.StatusWarn());
            }
            // Reset here so the next run starts without a stale stop flag even if StartSignup's
            // reset is skipped by an early return.
            _stopping = false;
            try
            {
                if (proc != null)
                {
                    proc.Dispose();
                }
            }
            catch
            {
            }
        }
        #endregion

        #region ---- 账号显示 ----

        /// <summary>
        /// Empty ID or password fields show the placeholder, and the day hint falls back to _days
        /// when the account has none, so a partial result still renders.
        /// </summary>
        private void ShowAccount(AccountInfo account)
        {
            if (_lblAcctSystem != null)
            {
                _lblAcctSystem.Text = account.DisplayName;
                _lblAcctSystem.BackColor = Theme.StatusOkSoft();
                _lblAcctSystem.ForeColor = Theme.StatusOk();
            }
            if (_lblAcctId != null) { _lblAcctId.Text = string.IsNullOrEmpty(account.UserId) ? Resources.Messages.fL() : account.UserId; }
            if (_lblAcctPwd != null) { _lblAcctPwd.Text = string.IsNullOrEmpty(account.Password) ? Resources.Messages.fL() : account.Password; }
            if (_lblAcctHint != null) { _lblAcctHint.Text = Resources.Messages.apk() + (account.Days > 0 ? account.Days : _days) + Resources.Messages.apL(); }
        }

        /// <summary>
        /// Restores exactly the texts and idle colors set when the card was built, so a new run
        /// starts from the same empty card.
        /// </summary>
        private void ResetAccount()
        {
            if (_lblAcctSystem != null)
            {
                _lblAcctSystem.Text = Resources.Messages.aPo();
                _lblAcctSystem.BackColor = Theme.StatusIdleSoft();
                _lblAcctSystem.ForeColor = Theme.StatusIdle();
            }
            if (_lblAcctId != null) { _lblAcctId.Text = Resources.Messages.fL(); }
            if (_lblAcctPwd != null) { _lblAcctPwd.Text = Resources.Messages.fL(); }
            if (_lblAcctHint != null) { _lblAcctHint.Text = Resources.Messages.aPq(); }
        }

        private void CopyToClipboard(string text, string what)
        {
            // Clipboard.SetText throws on null or empty text, so empty values are turned into a
            // warning before the call.
            if (string.IsNullOrEmpty(text))
            {
                SetPill(Resources.Messages.apl() + what, Theme.StatusWarnSoft(), Theme.StatusWarn());
                return;
            }
            try
            {
                // The clipboard can be held by another program or need an STA thread. Such
                // failures only change the pill and add a log line.
                Clipboard.SetText(text);
                SetPill(Resources.Messages.apM() + what, Theme.StatusOkSoft(), Theme.StatusOk());
            }
            catch (Exception ex)
            {
                SetPill(Resources.Messages.apm(), Theme.StatusBadSoft(), Theme.StatusBad());
                AppendMt(Resources.Messages.apN() + ex.Message);
            }
        }
        #endregion

        #region ---- 彩色日志 ----

        /// <summary>
        /// Each line's color comes from LogGreenish, and the empty-state toggle is re-evaluated
        /// after every append so the placeholder disappears with the first line.
        /// </summary>
        private void AppendMt(string t)
        {
            Theme.AppendLogLine(_logBox, t, LogGreenish(t), LogCap);
            RefreshLogEmptyState();
        }

        // 日志为空时只显示占位文字，否则显示日志框与标题提示
        private void RefreshLogEmptyState()
        {
            try
            {
                if (_logHint == null)
                {
                    return;
                }
                // A null box counts as empty, so the placeholder stays visible until the log box
                // exists and has text.
                bool empty = _logBox == null || string.IsNullOrEmpty(_logBox.Text);
                string hint = empty ? Resources.Messages.c() : Resources.Messages.apn();
                // The hint text is only reassigned when it actually differs, avoiding needless
                // relayout on every appended line.
                if (!string.Equals(_logHint.Text, hint, StringComparison.Ordinal))
                {
                    _logHint.Text = hint;
                }
                _logHint.Visible = !empty;
                if (_logBox != null)
                {
                    _logBox.Visible = !empty;
                }
                if (_logEmpty != null)
                {
                    _logEmpty.Visible = empty;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors are swallowed, so calling this before the log box exists does nothing.
        /// </summary>
        internal void ClearLog()
        {
            try
            {
                _logBox.Clear();
                RefreshLogEmptyState();
            }
            catch
            {
            }
        }

        // 快照读数——只是个状态面包屑，任何故障都不会把调用方拉挂掉
        internal string DescribeLogState()
        {
            try
            {
                bool empty = _logBox == null || string.IsNullOrEmpty(_logBox.Text);
                // Reports emptiness, hint text, visibility of the box and placeholder, placeholder
                // size and text length. Missing controls are reported with a marker, and a missing
                // placeholder or text gives a length of -1.
                return Resources.Messages.apO() + (empty ? Resources.Messages.mo() : Resources.Messages.mP())
                    + Resources.Messages.apo() + (_logHint == null ? Resources.Messages.IG() : _logHint.Text)
                    + Resources.Messages.apP() + (_logBox == null ? Resources.Messages.IG() : _logBox.Visible.ToString())
                    + Resources.Messages.app() + (_logEmpty == null ? Resources.Messages.IG() : _logEmpty.Visible.ToString())
                    + Resources.Messages.apQ() + (_logEmpty == null ? Resources.Messages.IG() : _logEmpty.Width + Resources.Messages.dE() + _logEmpty.Height)
                    + Resources.Messages.apq() + (_logEmpty == null || _logEmpty.Text == null ? -1 : _logEmpty.Text.Length);
            }
            catch (Exception ex)
            {
                return Resources.Messages.mJ() + ex.GetType().Name;
            }
        }

        internal string DescribeLogSize
        {
            get
            {
                if (_logBox != null)
                {
                    return _logBox.Width + Resources.Messages.dE() + _logBox.Height;
                }
                return Resources.Messages.IG();
            }
        }

        /// <summary>
        /// Picks a line color from ordinal substring checks in fixed priority: failure markers
        /// first, then success markers, then a warning prefix that must start the line. A line
        /// containing both a failure and a success marker is therefore colored as a failure.
        /// </summary>
        private static Color LogGreenish(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return Theme.Text2();
            }
            if (line.IndexOf(Resources.Messages.apR(), StringComparison.Ordinal) >= 0
                || line.IndexOf(Resources.Messages.S(), StringComparison.Ordinal) >= 0
                || line.IndexOf(Resources.Messages.apr(), StringComparison.Ordinal) >= 0)
            {
                return Theme.StatusBad();
            }
            if (line.IndexOf(Resources.Messages.apS(), StringComparison.Ordinal) >= 0
                || line.IndexOf(Resources.Messages.lt(), StringComparison.Ordinal) >= 0)
            {
                return Theme.StatusOk();
            }
            if (line.StartsWith(Resources.Messages.aps(), StringComparison.Ordinal))
            {
                return Theme.StatusWarn();
            }
            return Theme.Text2();
        }
        #endregion

        #region ---- 生命周期 / 事件 ----

        protected override void Dispose(bool disposing)
        {
            // Each step has its own try, so a failed kill still lets the process object be
            // disposed. _proc is then cleared so no handler keeps using it.
            if (disposing)
            {
                try
                {
                    if (_proc != null)
                    {
                        _proc.Kill(true);
                    }
                }
                catch
                {
                }
                try
                {
                    if (_proc != null)
                    {
                        _proc.Dispose();
                    }
                }
                catch
                {
                }
                _proc = null;
            }
            base.Dispose(disposing);
        }

        private void OnDays14Changed(object sender, EventArgs e)
        {
            // CheckedChanged also fires when a radio becomes unchecked; acting only on the checked
            // one keeps _days from being set by the radio that was just cleared.
            if (_rb14.Checked)
            {
                _days = 14;
            }
        }

        private void OnDays30Changed(object sender, EventArgs e)
        {
            if (_rb30.Checked)
            {
                _days = 30;
            }
        }

        private void OnShowBrowserChanged(object sender, EventArgs e)
        {
            _headed = _rbShowBrowser.Checked;
        }

        private void OnStartClick(object sender, EventArgs e)
        {
            StartSignup();
        }

        private void OnStopClick(object sender, EventArgs e)
        {
            StopIt(Resources.Messages.apT());
        }

        private void OnCopyIdClick(object sender, EventArgs e)
        {
            // Without an account the value passed in is handed to CopyToClipboard, whose empty
            // check turns the click into a warning.
            CopyToClipboard(_account == null ? Resources.Messages.c() : _account.UserId, Resources.Messages.aPP());
        }

        private void OnCopyPasswordClick(object sender, EventArgs e)
        {
            CopyToClipboard(_account == null ? Resources.Messages.c() : _account.Password, Resources.Messages.aPp());
        }

        private void OnCopyAllClick(object sender, EventArgs e)
        {
            // Copy-all needs a whole account, so without one it warns directly instead of going
            // through CopyToClipboard.
            if (_account == null)
            {
                SetPill(Resources.Messages.apt(), Theme.StatusWarnSoft(), Theme.StatusWarn());
                return;
            }
            CopyToClipboard(_account.ToClipboardText, Resources.Messages.apU());
        }

        private void OnOutputData(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the stream and is skipped rather than logged.
            if (e.Data != null)
            {
                HandleLine(e.Data);
            }
        }

        private void OnErrorData(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                // stderr lines get a prefix so they stand out in the log, but they are still
                // parsed like stdout lines.
                HandleLine(Resources.Messages.LV() + e.Data);
            }
        }

        private void OnProcessExitedEvent(object sender, EventArgs e)
        {
            OnProcessExited();
        }
        #endregion
    }

    /// <summary>
    /// 注册拿到的账户：login / 密码 / 服务器名，外加是否专业版与天数。
    /// </summary>
    public sealed class AccountInfo
    {
        /// <summary>
        /// All three strings start from the same resource value. DisplayName and ShowAccount treat
        /// an empty value as missing.
        /// </summary>
        public string UserId = Resources.Messages.c();
        public string Password = Resources.Messages.c();
        public string System = Resources.Messages.c();
        public bool Professional;
        public int Days;

        public string DisplayName
        {
            get
            {
                // An empty server name falls back to the same default used for the sample account;
                // the professional flag adds a suffix.
                return (string.IsNullOrEmpty(System) ? Resources.Messages.aPy() : System)
                    + (Professional ? Resources.Messages.apu() : Resources.Messages.c());
            }
        }

        public string ToClipboardText
        {
            get
            {
                // The global:: prefix is required because the field named System hides the System
                // namespace inside this class. The result is two labeled lines, login then
                // password.
                return Resources.Messages.apV() + UserId + global::System.Environment.NewLine
                    + Resources.Messages.apv() + Password;
            }
        }
    }

    /// <summary>Node 脚本打印的一行结果：成功时带账户，失败时带失败类型与消息。</summary>
    public sealed class LineResult
    {
        public string Kind;
        public AccountInfo Account;

        public string FailType;
        public string FailMessage;

        /// <summary>
        /// A shared instance with every field null; HandleLine treats a null Kind as an ordinary
        /// log line.
        /// </summary>
        public static readonly LineResult None = new LineResult();
    }
}
