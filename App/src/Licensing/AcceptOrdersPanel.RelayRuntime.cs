/*
 * Builds the relay status and log sections of the accept-orders panel and manages the lifecycle of
 * an in-process relay. Log lines from any thread go into a locked queue, and RefreshStatus moves
 * them into the rich text box. RefreshStatus also polls the relay to fill six value labels and two
 * status pills, then refreshes the other panel sections. StartRelay builds a RelayConfig from the
 * connection settings, wires trade and state events to journal, position and risk handlers, wraps
 * the upstream gate, and runs RunRelay on a background thread; StopRelay clears the wanted state
 * and joins that thread. CheckAutoRestart uses the shared flags _wantRunning, _stopping,
 * _restarting and _gaveUpNotified, together with a rate limiter, to decide whether to arm a
 * 3-second restart timer.
 */
using System.Globalization;
using App;
using AtasBridgeRelay;
using AtasMtBridge.Diagnostics;
using LayoutAudit;
using Messages = Resources.Messages;

namespace Licensing;

internal sealed partial class AcceptOrdersPanel : UserControl
{
    /// <summary>
    /// Builds a two-column grid split 62/38 percent, with a connection card on the left and a
    /// status-light card on the right. The grid, the value labels, the pills and the hint are kept
    /// in fields so RefreshStatus can update them later.
    /// </summary>
    private Control BuildStatusBlock()
    {
        var grid = Theme.CreateDockedGrid(2, 1);
        _statusBlock = grid;
        grid.Dock = DockStyle.Top;
        grid.AutoSize = false;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var connBox = Theme.CreateCardGroup(Messages.sM());
        connBox.AutoSize = false;
        connBox.Dock = DockStyle.Fill;
        var conn = Theme.CreateDockedGrid(2, 7);
        conn.Dock = DockStyle.Fill;
        conn.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(150)));
        conn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Row height is the body font height plus 4, but never below 20. For example, a 15-pixel
        // font gives 20 and an 18-pixel font gives 22.
        int rowH = Math.Max(20, Theme.GetFontHeight(Theme.BodyFont()) + 4);
        for (int r = 0; r < 7; r++)
        {
            conn.RowStyles.Add(new RowStyle(SizeType.Absolute, rowH));
        }
        // The six captions map to indexes 0 to 5 of _statValues, and RefreshStatus writes by those
        // same indexes, so any reordering here must be matched there.
        string[] labels = { Messages.aqj(), Messages.aqK(), Messages.aqk(), Messages.aqL(), Messages.aql(), Messages.aqM() };
        _statValues = new Label[6];
        for (int i = 0; i < labels.Length; i++)
        {
            conn.Controls.Add(Theme.CreateInlineLabel(labels[i], false), 0, i);
            _statValues[i] = Theme.CreateEllipsisLabel(Messages.fL());
            _statValues[i].Dock = DockStyle.Fill;
            _statValues[i].Margin = new Padding(3, 1, 3, 1);
            conn.Controls.Add(_statValues[i], 1, i);
        }
        // The seventh row's value label is not kept in a field, so RefreshStatus never changes its
        // text.
        conn.Controls.Add(Theme.CreateInlineLabel(Messages.aqm(), true), 0, 6);
        var hb = Theme.CreateEllipsisLabel(Messages.aqN());
        hb.Dock = DockStyle.Fill;
        hb.Margin = new Padding(3, 1, 3, 1);
        conn.Controls.Add(hb, 1, 6);
        connBox.Controls.Add(conn);

        var lightBox = Theme.CreateCardGroup(Messages.aqn());
        lightBox.AutoSize = false;
        lightBox.Dock = DockStyle.Fill;
        var lights = Theme.CreateDockedGrid(1, 4);
        lights.Dock = DockStyle.Fill;
        lights.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Two fixed 36-unit rows hold the two pills, an auto-sized row holds the hint text, and a
        // percent row takes the remaining height.
        lights.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        lights.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        lights.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lights.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _atasLight = new StatusPill { Dock = DockStyle.Fill, Margin = new Padding(4) };
        _eaLight = new StatusPill { Dock = DockStyle.Fill, Margin = new Padding(4) };
        lights.Controls.Add(_atasLight, 0, 0);
        lights.Controls.Add(_eaLight, 0, 1);
        var hint = Theme.CreateWrappedProse(Messages.aqO(), Theme.MutedText());
        hint.Dock = DockStyle.Fill;
        _lightHint = hint;
        lights.Controls.Add(hint, 0, 2);
        // An empty filler panel fills the 100-percent row so the pills and hint stay packed at the
        // top of the card.
        lights.Controls.Add(new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) }, 0, 3);
        lightBox.Controls.Add(lights);

        grid.Controls.Add(connBox, 0, 0);
        grid.Controls.Add(lightBox, 1, 0);
        return grid;
    }

    /// <summary>
    /// Row with the traffic checkbox and a muted label showing only the file name of the current
    /// log. A fallback message is used when the logger reports no path.
    /// </summary>
    private Control BuildLogBar()
    {
        var bar = Theme.CreateWrapRow();
        _logBar = bar;
        _traffic = Theme.CreateCheckBox(Messages.aqo(), false, OnTrafficChanged);
        bar.Controls.Add(_traffic);
        var where = Theme.CreateInlineLabel(Messages.Nl() + Path.GetFileName(AppLogger.GetCurrentLogPath() ?? Messages.Mj()), false);
        where.ForeColor = Theme.MutedText();
        bar.Controls.Add(where);
        return bar;
    }

    /// <summary>
    /// Read-only, monospaced box with URL detection off; FlushLogQueue appends colored lines to it
    /// and trims it.
    /// </summary>
    private Control BuildLogBox()
    {
        _log = new Theme.LogRichTextBox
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
        return _log;
    }

    /// <summary>
    /// Only queues the line and never touches the control, so it can be called from any thread;
    /// WriteLogMessage below does the same.
    /// </summary>
    private void WriteLog(string message)
    {
        EnqueueLog(message);
    }

    private void WriteLogMessage(string message)
    {
        EnqueueLog(message);
    }

    /// <summary>
    /// Null or empty lines are dropped. Other lines go into the shared queue under _logQueueGate,
    /// capped at LogQueueMax, so the queue cannot grow past that cap between flushes.
    /// </summary>
    private void EnqueueLog(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return;
        }
        lock (_logQueueGate)
        {
            AddBounded(_logQueue, line, LogQueueMax);
        }
    }

    /// <summary>
    /// Appends the item, then removes the oldest entries from the front when the count exceeds max.
    /// For example, max 3 with [a,b,c] plus d gives [b,c,d]. A null list or a max of zero or less
    /// adds nothing.
    /// </summary>
    internal static void AddBounded(List<string> list, string item, int max)
    {
        if (list == null || max <= 0)
        {
            return;
        }
        list.Add(item);
        if (list.Count > max)
        {
            list.RemoveRange(0, list.Count - max);
        }
    }

    /// <summary>
    /// Reads the queue length under the same lock the writers use, so the count is consistent with
    /// concurrent enqueues.
    /// </summary>
    internal int LogQueueCount
    {
        get
        {
            lock (_logQueueGate)
            {
                return _logQueue.Count;
            }
        }
    }

    /// <summary>
    /// Copies and clears the queue under the lock, then writes outside it so producers are not held
    /// up while the text box updates. It touches _log, so it is called from RefreshStatus rather
    /// than from the enqueue side.
    /// </summary>
    private void FlushLogQueue()
    {
        List<string> pending;
        lock (_logQueueGate)
        {
            if (_logQueue.Count == 0)
            {
                return;
            }
            pending = new List<string>(_logQueue);
            _logQueue.Clear();
        }
        try
        {
            _log.SuspendLayout();
            foreach (string line in pending)
            {
                var color = ColorForLine(line);
                // Placing a zero-length selection at the end makes SelectionColor apply to the
                // text appended next, so each line gets its own color.
                _log.SelectionStart = _log.TextLength;
                _log.SelectionLength = 0;
                _log.SelectionColor = color;
                _log.AppendText(line + Environment.NewLine);
                _logLineCount++;
            }
            // Keeps the box at 2000 lines. _logLineCount is reduced by the number of lines
            // reported removed and clamped at zero.
            int removed = Theme.TrimLogLines(_log, 2000);
            if (removed > 0)
            {
                _logLineCount = Math.Max(0, _logLineCount - removed);
            }
            // Moves the caret to the end and scrolls so the newest line is visible after each
            // batch.
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }
        catch
        {
        }
        finally
        {
            // ResumeLayout has its own try so that a failure in it does not escape after an
            // earlier failure was already swallowed.
            try
            {
                _log.ResumeLayout();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the color of the first marker found, in fixed priority: the first two checks ignore
    /// case and the last three are case-sensitive. A null line or no match gives the muted color. A
    /// line containing both the first and second markers takes the first marker's color.
    /// </summary>
    internal static Color ColorForLine(string line)
    {
        if (line == null)
        {
            return Theme.TextMuted2();
        }
        if (line.IndexOf(Messages.aqP(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Theme.StatusBad();
        }
        if (line.IndexOf(Messages.aqp(), StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return Theme.StatusWarn();
        }
        if (line.IndexOf(Messages.aqQ(), StringComparison.Ordinal) >= 0)
        {
            return Theme.TextFaint2();
        }
        if (line.IndexOf(Messages.aqq(), StringComparison.Ordinal) >= 0)
        {
            return Theme.StatusOk();
        }
        if (line.IndexOf(Messages.aqR(), StringComparison.Ordinal) >= 0)
        {
            return Theme.Accent2();
        }
        return Theme.TextMuted2();
    }

    /// <summary>
    /// When the connection role equals one specific value, shows a red warning that includes the
    /// upstream port; otherwise shows muted default text. It then re-lays out, and any exception is
    /// swallowed.
    /// </summary>
    public void RefreshRoleWarning()
    {
        try
        {
            if (_ctx.Conn != null && string.Equals(_ctx.Conn.Role, Messages.Jd(), StringComparison.OrdinalIgnoreCase))
            {
                _roleWarn.Text = Messages.aqr() + _ctx.Conn.UpstreamPort.ToString() + Messages.aqS();
                _roleWarn.ForeColor = Theme.StatusBad();
            }
            else
            {
                _roleWarn.Text = Messages.aqs();
                _roleWarn.ForeColor = Theme.TextMuted2();
            }
            RelayoutAndRefresh();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Flushes queued log lines first, then reads the relay's status and running flag and lets the
    /// relay run its accept-orders reload check. A throwing GetStatus is treated the same as having
    /// no status.
    /// </summary>
    public void RefreshStatus()
    {
        try
        {
            FlushLogQueue();
            RelayStatus? status = null;
            if (_relay != null)
            {
                try
                {
                    status = _relay.GetStatus();
                }
                catch
                {
                    status = null;
                }
            }
            bool running = _relay != null && _relay.IsRunning;
            if (_relay != null)
            {
                try
                {
                    _relay.TickAcceptOrdersReload();
                }
                catch
                {
                }
            }
            // Without status, all six values reset to the placeholder, and the first three show
            // the configured ports instead of live endpoints.
            if (status == null)
            {
                for (int i = 0; i < _statValues.Length; i++)
                {
                    _statValues[i].Text = Messages.fL();
                }
                _statValues[0].Text = Messages.aqT() + _ctx.Conn.UpstreamPort.ToString();
                _statValues[1].Text = Messages.aqT() + _ctx.Conn.DownstreamPort.ToString();
                _statValues[2].Text = Messages.KZ() + _ctx.Conn.HttpPort.ToString() + Messages.an();
            }
            else
            {
                // With status, row 0 gets one of two suffixes depending on whether the relay runs.
                // Rows 3 and 4 list sender and target names, or fallback text when those lists are
                // empty. Row 4 adds an extra note when more than one downstream is connected.
                _statValues[0].Text = (status.UpstreamEndpoint ?? Messages.fL()) + (running ? Messages.c() : Messages.aqt());
                _statValues[1].Text = status.DownstreamEndpoint ?? Messages.aqU();
                _statValues[2].Text = status.HttpEndpoint ?? Messages.aqu();
                _statValues[3].Text = status.SenderCount.ToString() + Messages.qm()
                    + (status.Senders.Count == 0 ? Messages.aqV() : string.Join(Messages.Ij(), status.Senders.ToArray()));
                _statValues[4].Text = status.DownstreamCount.ToString() + Messages.Lj()
                    + (status.Targets.Count == 0 ? Messages.c() : Messages.IJ() + string.Join(Messages.Ij(), status.Targets.ToArray()))
                    + (status.DownstreamCount > 1 ? Messages.aqv() : Messages.c());
                _statValues[5].Text = status.HistoryCount.ToString() + Messages.aqW() + status.GlobalSeq.ToString();
            }
            // A side counts as up only when status exists, the relay is running and that side has
            // at least one connection; these two flags drive the pill states.
            bool upstreamUp = status != null && running && status.SenderCount > 0;
            bool downstreamUp = status != null && running && status.DownstreamCount > 0;
            // The pending counts fall back to zero when no status is available.
            SetPendingTradeCount(status == null ? 0 : status.SenderCount);
            SetPendingReconCount(status == null ? 0 : status.DownstreamCount);
            RefreshHero(running, status);
            // The upstream pill is Idle when stopped, Ok with the sender names when up, and Bad
            // otherwise.
            _atasLight.SetStatus(
                Messages.qy(),
                !running ? PillState.Idle : upstreamUp ? PillState.Ok : PillState.Bad,
                !running ? Messages.c() : upstreamUp ? Messages.Wa() + string.Join(Messages.Ij(), status.Senders.ToArray()) : Messages.aqw());
            // Blocked only when the downstream is up and the status reports a block. The status
            // bar text is set only on the change into the blocked state, tracked through
            // _lastEaBlocked, so it is not repeated every tick; leaving the blocked state only
            // updates the flag.
            bool eaBlocked = downstreamUp && status != null && status.TargetTradeBlocked;
            string blockedReason = status == null ? Messages.c() : status.TargetTradeBlockedReason;
            if (eaBlocked != _lastEaBlocked)
            {
                _lastEaBlocked = eaBlocked;
                if (eaBlocked)
                {
                    _ctx.Owner.SetStatusText(Messages.aqX() + blockedReason + Messages.aqx());
                }
            }
            // The downstream pill is Idle when stopped, Bad with the port when nothing is
            // connected, Warn with the reason when blocked, and Ok with the target names
            // otherwise.
            _eaLight.SetStatus(
                Messages.TG(),
                !running ? PillState.Idle : !downstreamUp ? PillState.Bad : eaBlocked ? PillState.Warn : PillState.Ok,
                !running ? Messages.c()
                    : !downstreamUp ? Messages.aqy() + _ctx.Conn.DownstreamPort.ToString() + Messages.bl()
                    : eaBlocked ? Messages.aqY() + blockedReason + Messages.bl()
                    : Messages.Wa() + string.Join(Messages.Ij(), status.Targets.ToArray()));
            if (_lightHint != null)
            {
                string hintText = !running ? Messages.aqz() : Messages.aqZ();
                // Assigns the hint text only when it differs from what is already shown.
                if (_lightHint.Text != hintText)
                {
                    _lightHint.Text = hintText;
                }
            }
            // The stop button is enabled only while the relay runs. Each dependent section then
            // refreshes in turn, and any exception is logged rather than thrown.
            _stop.Enabled = running;
            RefreshGuide();
            RefreshTrades();
            RefreshRecon(null);
            RefreshRiskStatus();
            RefreshAcceptCard();
            RefreshMirrorAndStatus();
        }
        catch (Exception ex)
        {
            AppLogger.LogException(Messages.aRA(), ex);
        }
    }

    /// <summary>
    /// Checks in order that the relay is running, that a usable symbol rule exists and that the
    /// ratio can be computed. Each failure shows a result card, writes a debug line and returns
    /// without sending.
    /// </summary>
    public void RunTestOrder()
    {
        try
        {
            if (!IsRelayRunning())
            {
                // The detail shows the configured upstream port, or 8888 when there is no
                // connection config.
                var down = new OrderResult
                {
                    Verdict = Verdict.RelayDown,
                    DryRun = _ctx.Conn != null && _ctx.Conn.DryRun,
                    Headline = Messages.aRa(),
                    Detail = Messages.aRB() + (_ctx.Conn == null ? 8888 : _ctx.Conn.UpstreamPort).ToString() + Messages.bl()
                };
                ShowTestResult(down, false);
                LogDebug(Messages.aRb());
                return;
            }
            // Takes the first rule that is non-null, enabled and has a non-blank Atas symbol;
            // later rules are ignored.
            VolumeRule? rule = null;
            if (_ctx.Symbols != null)
            {
                foreach (VolumeRule candidate in _ctx.Symbols)
                {
                    if (candidate != null && candidate.Enabled && !string.IsNullOrWhiteSpace(candidate.Atas))
                    {
                        rule = candidate;
                        break;
                    }
                }
            }
            if (rule == null)
            {
                var noSymbol = new OrderResult
                {
                    Verdict = Verdict.NoSymbol,
                    DryRun = _ctx.Conn != null && _ctx.Conn.DryRun,
                    Headline = Messages.aRC(),
                    Detail = Messages.aRc()
                };
                ShowTestResult(noSymbol, false);
                LogDebug(Messages.aRD());
                return;
            }
            // TryComputeRatio produces the volume to send and a display text from the rule's ratio
            // and minimum volume. A false result aborts with an error card that shows those
            // inputs.
            if (!OrderBridge.TryComputeRatio(rule.Ratio, rule.VolumeMin, out decimal atasVolume, out string ratioText))
            {
                var failed = new OrderResult
                {
                    Verdict = Verdict.Error,
                    DryRun = _ctx.Conn != null && _ctx.Conn.DryRun,
                    AtasSymbol = rule.Atas,
                    MtSymbol = rule.Infix,
                    Headline = Messages.aRd(),
                    Detail = Messages.JK() + rule.Atas + Messages.aRE() + rule.Ratio.ToString() + Messages.aRe() + rule.VolumeMin.ToString() + Messages.aRF()
                };
                ShowTestResult(failed, false);
                LogDebug(Messages.aRf());
                return;
            }
            // A live order, meaning dry-run is off or there is no connection config, needs an
            // explicit Yes in a warning dialog. Dry-run skips the prompt.
            bool dryRun = _ctx.Conn != null && _ctx.Conn.DryRun;
            if (!dryRun)
            {
                var answer = MessageBox.Show(
                    _ctx.Owner,
                    Messages.aRG() + rule.Atas + Messages.Jv() + (string.IsNullOrEmpty(rule.Infix) ? Messages.aRg() : rule.Infix)
                        + Messages.aRH() + ratioText + Messages.aRh()
                        + rule.VolumeMin.ToString(Messages.aPF(), CultureInfo.InvariantCulture) + Messages.aRI(),
                    Messages.HX(),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    LogDebug(Messages.aRi());
                    return;
                }
            }
            // Disables the button and puts the result card into its pending state before the
            // worker starts. If setup throws, the catch re-enables the button.
            _testOrder.Enabled = false;
            ShowTestResult(null, true);
            LogDebug(Messages.aRJ() + rule.Atas + Messages.aRj() + ratioText + Messages.aRK()
                + rule.VolumeMin.ToString(Messages.aPF(), CultureInfo.InvariantCulture) + Messages.aRk()
                + (dryRun ? Messages.aRl() : Messages.aRL()));
            // Copies the values into locals so the background thread works from a fixed snapshot.
            // With no connection config, port falls back to 8888 and magic to a fixed constant.
            int port = _ctx.Conn == null ? 8888 : _ctx.Conn.UpstreamPort;
            long magic = _ctx.Conn == null ? 20260214L : _ctx.Conn.Magic;
            string atas = rule.Atas;
            string mt = rule.Infix;
            new Thread(() => ExecuteTestOrder(atas, mt, atasVolume, port, magic, dryRun))
            {
                IsBackground = true,
                Name = Messages.aRM()
            }.Start();
        }
        catch (Exception ex)
        {
            AppLogger.LogException(Messages.aRm(), ex);
            try
            {
                _testOrder.Enabled = true;
            }
            catch
            {
            }
            ShowTestResult(new OrderResult { Verdict = Verdict.Error, Headline = Messages.aRN() + ex.Message }, false);
        }
    }

    /// <summary>
    /// Returns early if the relay is already running. The automatic flag changes two things for the
    /// role checked in RefreshRoleWarning: manual starts ask for confirmation and automatic ones
    /// only log; on error, manual starts show a dialog and automatic ones dispatch an alert.
    /// </summary>
    private void StartRelay(bool automatic = false)
    {
        try
        {
            if (_relay != null && _relay.IsRunning)
            {
                LogDebug(Messages.aRn());
                return;
            }
            _ctx.Owner.RequestStatusRefresh();
            if (!automatic && string.Equals(_ctx.Conn.Role, Messages.Jd(), StringComparison.OrdinalIgnoreCase))
            {
                var answer = MessageBox.Show(
                    _ctx.Owner,
                    Messages.aRO() + _ctx.Conn.UpstreamPort.ToString() + Messages.aRo(),
                    Messages.HX(),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    LogDebug(Messages.aRP());
                    return;
                }
            }
            else if (automatic && string.Equals(_ctx.Conn.Role, Messages.Jd(), StringComparison.OrdinalIgnoreCase))
            {
                LogDebug(Messages.aRp());
            }
            // Set before the config is built, so if a later step throws, _wantRunning stays true
            // and CheckAutoRestart may try again.
            _wantRunning = true;
            // All three listeners bind to the same host value, with ports taken from the
            // connection settings. Downstream and HTTP are always enabled.
            var config = new RelayConfig();
            config.Listen.Host = Messages.JE();
            config.Listen.Port = _ctx.Conn.UpstreamPort;
            config.Downstream.Enabled = true;
            config.Downstream.Host = Messages.JE();
            config.Downstream.Port = _ctx.Conn.DownstreamPort;
            config.Http.Enabled = true;
            config.Http.Host = Messages.JE();
            config.Http.Port = _ctx.Conn.HttpPort;
            config.LoadedFrom = Messages.aRQ();
            try
            {
                Directory.CreateDirectory(BridgeEnvironment.ResolveLogDir());
            }
            catch
            {
            }
            // The relay's logger stops echoing to the console and takes its size, retention, level
            // and directory settings from AppLogger. It is then initialised on the same current
            // log file.
            AtasBridgeRelay.Log.EchoToConsole = false;
            config.Logging.MaxFileMb = AppLogger.MaxFileMb;
            config.Logging.KeepFiles = AppLogger.KeepFiles;
            config.Logging.KeepDays = AppLogger.KeepDays;
            config.Logging.Level = AppLogger.MinLevel;
            config.Logging.Dir = BridgeEnvironment.ResolveLogDir();
            try
            {
                AtasBridgeRelay.Log.Init(AppLogger.GetCurrentLogPath());
            }
            catch
            {
            }
            // Fingerprints the config file on disk and logs it next to the fingerprint held in the
            // context. An extra debug line is written only when both are non-empty and differ.
            string fingerprint = ConfigFingerprint.Of(LayoutAudit.BridgeConfig.ResolveConfigPath());
            AppLogger.LogWarning(Messages.aRq() + _ctx.Conn.Role + Messages.aRR() + _ctx.Conn.UpstreamPort.ToString()
                + Messages.aRr() + _ctx.Conn.DownstreamPort.ToString() + Messages.aRS() + _ctx.Conn.HttpPort.ToString()
                + Messages.aRs() + ConfigFingerprint.Display(_ctx.ConfigFingerprint) + Messages.aRT() + ConfigFingerprint.Display(fingerprint));
            if (!string.IsNullOrEmpty(_ctx.ConfigFingerprint) && !string.IsNullOrEmpty(fingerprint)
                && !string.Equals(_ctx.ConfigFingerprint, fingerprint, StringComparison.Ordinal))
            {
                LogDebug(Messages.aRt() + fingerprint + Messages.aRU() + _ctx.ConfigFingerprint + Messages.aRu());
            }
            // Each start replaces the previous relay reference. ObserveRelayState is hooked up
            // before the event handlers are attached.
            _relay = new Relay(config);
            ObserveRelayState(_relay);
            try
            {
                // Accept orders are loaded from file before the card refresh so the card can show
                // them. Each later subscription has its own try, so one failure does not skip the
                // rest.
                _relay.LoadAcceptOrdersFromFile();
            }
            catch
            {
            }
            try
            {
                RefreshAcceptCard();
            }
            catch
            {
            }
            try
            {
                // TradeObserved feeds the journal, the position tracker, the risk guard and the
                // blocked-trade notice. StateObserved feeds the position tracker and the risk
                // guard.
                _relay.TradeObserved += TradeJournal.Record;
            }
            catch
            {
            }
            try
            {
                _relay.TradeObserved += PositionTracker.ForwardTradeEvent;
            }
            catch
            {
            }
            try
            {
                _relay.StateObserved += PositionTracker.ApplySnapshot;
            }
            catch
            {
            }
            try
            {
                _relay.TradeObserved += RiskGuard.OnTradeEvent;
            }
            catch
            {
            }
            try
            {
                _relay.StateObserved += RiskGuard.OnStateSnapshot;
            }
            catch
            {
            }
            try
            {
                _relay.TradeObserved += NotifyBlockedTrade;
            }
            catch
            {
            }
            // If attaching the license or wrapping the gate throws, the upstream gate is set to
            // Relay.DenyNewOrderGate and the user is warned. The relay thread still starts
            // afterwards.
            try
            {
                LicenseManager.Instance().AttachRelay(_relay);
                _relay.UpstreamGate = RiskGuard.WrapGate(_relay.UpstreamGate);
            }
            catch (Exception ex)
            {
                AppLogger.LogException(Messages.aRV(), ex);
                _relay.UpstreamGate = Relay.DenyNewOrderGate;
                LogDebug(Messages.aRv());
                LogDebug(Messages.aRW() + ex.GetType().Name + Messages.ad() + ex.Message);
                try
                {
                    _ctx.Owner.SetStatusText(Messages.aRw());
                    MessageBox.Show(
                        _ctx.Owner,
                        Messages.aRX() + ex.GetType().Name + Messages.ad() + ex.Message + Messages.aRx(),
                        Messages.aRY(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                catch
                {
                }
            }
            // Clears _stopping before the thread starts so a previous stop does not keep
            // CheckAutoRestart suppressed.
            _stopping = false;
            _thread = new Thread(RunRelay);
            _thread.IsBackground = true;
            _thread.Name = Messages.aRy();
            _thread.Start();
            LogDebug(Messages.aRZ() + config.Listen.Host + Messages.cJ() + config.Listen.Port.ToString()
                + Messages.aaa() + config.Downstream.Host + Messages.cJ() + config.Downstream.Port.ToString()
                + Messages.aRz() + config.Http.Host + Messages.cJ() + config.Http.Port.ToString() + Messages.an());
            LogDebug(Messages.arA());
            _ctx.Owner.SetStatusText(Messages.ara());
            // If ShouldAccept is false, StopEngine is queued on the owner via BeginInvoke.
            // Otherwise the diagnostic counter increments and TryStartSession is queued the same
            // way, so neither runs inline here.
            if (!ShouldAccept())
            {
                bool supervised = ProcessSupervisor.IsRunning();
                LogDebug(supervised ? Messages.arb() : Messages.arB());
                _ctx.Owner.BeginInvoke(new Action(StopEngine));
            }
            else
            {
                try
                {
                    CtAutoStartRequestsForDiagnostics++;
                    _ctx.Owner.BeginInvoke(new Action(TryStartSession));
                }
                catch
                {
                }
            }
            // A start that reaches this point clears the restart history and the gave-up flag,
            // which resets the rate-limit window.
            _restartAttemptsUtc.Clear();
            _gaveUpNotified = false;
        }
        catch (Exception ex)
        {
            // Manual starts report the error in a dialog and automatic ones dispatch a RelayDied
            // alert. The finally block refreshes status in both cases.
            AppLogger.LogException(Messages.arC(), ex);
            LogDebug(Messages.arc() + ex.Message);
            if (!automatic)
            {
                MessageBox.Show(
                    _ctx.Owner,
                    Messages.arD() + ex.Message + Messages.ard(),
                    Messages.HX(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            else
            {
                AlertDispatcher.DispatchAlert(AlertKind.RelayDied, Messages.arE(), ex.Message + Messages.are() + 3.ToString() + Messages.arF());
            }
        }
        finally
        {
            RefreshStatus();
        }
    }

    /// <summary>
    /// Posts ShowFailure to the control's thread via BeginInvoke; any failure to post is swallowed.
    /// </summary>
    private void ReportFailure(Exception ex)
    {
        try
        {
            BeginInvoke(new MethodInvoker(() => ShowFailure(ex)));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Acts only when the relay is wanted, is not stopping or already restarting, is not currently
    /// running, and auto-restart is enabled in the alert settings.
    /// </summary>
    public void CheckAutoRestart()
    {
        try
        {
            if (!_wantRunning || _stopping || _restarting)
            {
                return;
            }
            if (_relay != null && _relay.IsRunning)
            {
                return;
            }
            if (!AlertDispatcher.GetSettings().AutoRestartRelay)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // When the limiter refuses, the give-up log line, alert and dialog happen once, until
            // a successful start resets _gaveUpNotified.
            if (!AttemptLimiter.TryAcquire(_restartAttemptsUtc, now))
            {
                if (!_gaveUpNotified)
                {
                    _gaveUpNotified = true;
                    LogDebug(Messages.arf() + 3.ToString() + Messages.arG());
                    AlertDispatcher.RaiseAlert(AlertKind.RelayRestartGaveUp);
                    try
                    {
                        MessageBox.Show(
                            _ctx.Owner,
                            Messages.arg() + 3.ToString() + Messages.arH(),
                            Messages.HX(),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                    catch
                    {
                    }
                }
                return;
            }
            // Records the attempt time and sets _restarting to block re-entry. It then starts a
            // single timer, created on first use, whose tick handler performs the restart.
            _restartAttemptsUtc.Add(now);
            _restarting = true;
            int attempt = AttemptLimiter.CountRecent(_restartAttemptsUtc, now);
            LogDebug(Messages.arh() + attempt.ToString() + Messages.an() + 3.ToString() + Messages.arI() + 3.ToString() + Messages.ari());
            AlertDispatcher.RaiseAlert(AlertKind.RelayRestarted);
            if (_restartTimer == null)
            {
                // Created once with a 3000 ms interval and reused for later attempts, so the Tick
                // handler is attached only once.
                _restartTimer = new System.Windows.Forms.Timer { Interval = 3000 };
                _restartTimer.Tick += OnRestartTimerTick;
            }
            _restartTimer.Start();
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Messages.arJ() + ex.Message);
        }
    }

    /// <summary>
    /// Returns a one-line diagnostic of the lifecycle flags and the recent attempt count. On an
    /// exception it returns an error text instead of throwing.
    /// </summary>
    public string DescribeState()
    {
        try
        {
            return Messages.arj() + _wantRunning.ToString()
                + Messages.arK() + (_relay != null && _relay.IsRunning).ToString()
                + Messages.ark() + _stopping.ToString()
                + Messages.arL() + _restarting.ToString()
                + Messages.arl() + _restartAttemptsUtc.Count.ToString()
                + Messages.arM() + _gaveUpNotified.ToString();
        }
        catch (Exception ex)
        {
            return Messages.mJ() + ex.Message;
        }
    }

    public void Stop()
    {
        StopRelay(false);
    }

    /// <summary>
    /// Ends the account snapshot session, clears _wantRunning and stops the restart timer so no
    /// auto-restart follows. It then stops the relay and waits up to 2500 ms for its thread; a
    /// timeout is only logged. quiet skips the status bar text.
    /// </summary>
    public void StopRelay(bool quiet)
    {
        _accountSnapshots.EndSession();
        try
        {
            _wantRunning = false;
            try
            {
                if (_restartTimer != null)
                {
                    _restartTimer.Stop();
                }
            }
            catch
            {
            }
            _restarting = false;
            // With no relay instance it returns early, but the finally block still stops the
            // supervisor and refreshes status.
            if (_relay == null)
            {
                return;
            }
            _stopping = true;
            LogDebug(Messages.vf());
            _relay.Stop();
            try
            {
                if (_thread != null && !_thread.Join(2500))
                {
                    LogDebug(Messages.arm());
                }
            }
            catch
            {
            }
            LogDebug(Messages.arN());
            if (!quiet)
            {
                _ctx.Owner.SetStatusText(Messages.Vq());
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogException(Messages.arn(), ex);
            LogDebug(Messages.arO() + ex.Message);
        }
        finally
        {
            // Stops the supervised process if it is running, whatever happened above, then
            // refreshes status; each step swallows its own errors.
            try
            {
                if (ProcessSupervisor.IsRunning())
                {
                    LogDebug(Messages.aro());
                    ProcessSupervisor.Stop();
                }
            }
            catch
            {
            }
            try
            {
                RefreshStatus();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Creates a wrap row with DPI-scaled top padding of 38. A per-row dictionary of control widths
    /// is captured by all three handlers, so the added, layout and paint steps share it.
    /// </summary>
    private static FlowLayoutPanel CreateWrappingPanel()
    {
        var row = Theme.CreateWrapRow();
        var widths = new Dictionary<Control, int>();
        row.Padding = new Padding(0, Theme.ScaleForDpi(38), 0, 0);
        row.ControlAdded += (sender, e) => OnWrapRowControlAdded(row, widths, e);
        row.Layout += (sender, e) => OnWrapRowLayout(row, widths, e);
        row.Paint += (sender, e) => OnWrapRowPaint(row, widths, e);
        return row;
    }
}
