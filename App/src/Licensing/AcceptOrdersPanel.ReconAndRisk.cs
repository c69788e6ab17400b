/*
 * Drives the reconciliation and risk sections of the accept-orders panel and its accept-mode
 * selector. RefreshRecon reads per-target position sync statuses from PositionTracker and fills
 * the row grid, status text, pill, snapshot-age line and mismatch metric. A staleness override is
 * applied after the normal text is set. BuildRiskPanel creates the risk card and assigns the
 * fields that RefreshRiskStatus later fills from RiskGuard settings, pause state and recent
 * alerts. BuildAcceptPanel adds the mode buttons, ReflowAcceptCard sizes them and the scope note
 * to a single row, and ApplyModePreset writes a mode's per-target accept flags locally and to a
 * running relay.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Licensing;

internal sealed partial class AcceptOrdersPanel : UserControl {
    /// <summary>
    /// Callers may pass the relay state they already know; null makes the method query
    /// IsRelayRunning itself. Text, colour and pill are set in stages, and later stages overwrite
    /// earlier ones. Any exception is logged under a tag rather than thrown to the UI caller.
    /// </summary>
    private void RefreshRecon(bool? relayRunning = null) {
        try {
            // Returns quietly until the card has been built, so refreshes requested before layout
            // do nothing.
            if (_reconCard == null || _reconStatus == null) { return; }
            global::App.PositionSyncStatus latest = global::Licensing.PositionTracker.GetLatest();
            var byTarget = global::Licensing.PositionTracker.GetAllByTarget();
            var running = relayRunning ?? this.IsRelayRunning();
            _reconRows?.BuildRows(byTarget, latest, running);
            // With no per-target entries, the single latest status becomes the only element, so
            // the Any/All checks below always run over at least one status.
            global::App.PositionSyncStatus[] statuses = byTarget.Count == 0
                ? new[] { latest }
                : byTarget.Select(p => p.Value).ToArray();
            bool anySnapshot = statuses.Any(s => s.HasSnapshot);
            bool hasRows = _reconRows.Items().Count > 0;
            _reconEmpty.Visible = !hasRows;
            _reconRows.Visible = hasRows;
            // Audited requires a running relay and a snapshot from every status. For example, with
            // two targets where only one has reported, anySnapshot is true and audited is false,
            // which triggers the override further down.
            bool audited = running && anySnapshot && statuses.All(s => s.HasSnapshot);
            // With several targets, each gets one line: a check or cross, its key, its summary and
            // its expected open count. The colour and pill turn bad if any single target is out of
            // sync.
            if (byTarget.Count > 1) {
                var text = new System.Text.StringBuilder();
                bool anyMismatch = false;
                for (int i = 0; i < byTarget.Count; i++) {
                    global::App.PositionSyncStatus status = byTarget[i].Value;
                    anyMismatch |= !status.IsInSync();
                    text.Append(status.IsInSync() ? "✓ " : "✗ ").Append(byTarget[i].Key).Append("　")
                        .Append(status.BuildSummary());
                    text.Append("（期望 ").Append(status.ExpectedOpen).Append("）");
                    text.AppendLine();
                }
                _reconStatus.Text = text.ToString();
                _reconStatus.ForeColor = anyMismatch ? global::Licensing.Theme.StatusBad() : global::Licensing.Theme.StatusOk();
                ApplyStatusStyle(_reconPill, anyMismatch ? "核对异常" : "审计通过", anyMismatch ? global::Licensing.Theme.StatusBad() : global::Licensing.Theme.StatusOk());
            } else {
                // With one target or none, only the latest status is shown. Without a snapshot the
                // text is a waiting message in muted colour and the pill shows a dash in idle
                // style.
                _reconStatus.Text = latest.HasSnapshot
                    ? (latest.IsInSync() ? "✓ " : "✗ ") + latest.BuildSummary()
                    : "等待下一次执行侧核对…";
                _reconStatus.ForeColor = !latest.HasSnapshot ? global::Licensing.Theme.MutedText()
                    : latest.IsInSync() ? global::Licensing.Theme.StatusOk() : global::Licensing.Theme.StatusBad();
                if (!latest.HasSnapshot) { ApplyStatusStyle(_reconPill, "—", global::Licensing.Theme.StatusIdle()); }
                else { ApplyStatusStyle(_reconPill, latest.IsInSync() ? "审计通过" : "核对异常", latest.IsInSync() ? global::Licensing.Theme.StatusOk() : global::Licensing.Theme.StatusBad()); }
            }
            // The snapshot line and the account list both fall back to a dash until the latest
            // status has a snapshot.
            if (!latest.HasSnapshot) {
                _reconSnapshot.Text = "—";
                if (_reconList != null) { _reconList.Text = "—"; }
            } else {
                // The age is clamped at zero so a snapshot stamped slightly ahead of the local
                // clock never shows a negative age. Beyond 15 seconds the target is flagged as
                // possibly looping or disconnected. For example, at 20 seconds the line starts "快照
                // 20 秒前 · ⚠" and is drawn in warning colour.
                int ageSeconds = (int)Math.Max(0, (DateTime.UtcNow - latest.SnapshotAtUtc).TotalSeconds);
                // An empty target name falls back to a fixed receipt label, so the line always
                // names something.
                string targetName = string.IsNullOrEmpty(latest.TargetName) ? "执行回执" : latest.TargetName;
                _reconSnapshot.Text = "快照 " + ageSeconds + " 秒前 · "
                    + (ageSeconds > 15 ? "⚠ " + targetName + " 可能已循环或断联" : "·" + targetName + " 在线")
                    + " · 期望 " + latest.ExpectedOpen + " 单";
                _reconSnapshot.ForeColor = ageSeconds > 15 ? global::Licensing.Theme.StatusWarn() : global::Licensing.Theme.MutedText();
            }
            // This runs after both branches above, so it replaces their text, colour and pill
            // whenever some snapshot exists but the audit condition fails. The wording depends
            // only on whether the relay is running.
            if (anySnapshot && !audited) {
                _reconStatus.Text = !running ? "等待执行侧回传核对（未松开接单闸门）" : "⚠ 审计过期 — 重新点接单启动";
                _reconStatus.ForeColor = global::Licensing.Theme.StatusWarn();
                ApplyStatusStyle(_reconPill, "审计过期", global::Licensing.Theme.StatusWarn());
            }
            // Sums MismatchCount over the targets that have a snapshot, skipping null entries.
            // When no target has one, the latest status's count is used instead. For example,
            // targets with 2 and 0 mismatches show 2 in bad colour. The number only appears when
            // audited; otherwise the metric shows a dash in idle colour.
            if (_reconMetric != null) {
                int mismatches = 0;
                bool haveSnapshot = false;
                for (int i = 0; i < byTarget.Count; i++) {
                    global::App.PositionSyncStatus status = byTarget[i].Value;
                    if (status != null && status.HasSnapshot) {
                        haveSnapshot = true;
                        mismatches += status.MismatchCount;
                    }
                }
                if (!haveSnapshot && latest != null && latest.HasSnapshot) {
                    haveSnapshot = true;
                    mismatches = latest.MismatchCount;
                }
                _reconMetric.SetValue(haveSnapshot && audited ? mismatches.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
                    !haveSnapshot || !audited ? global::Licensing.Theme.StatusIdle() : mismatches == 0 ? global::Licensing.Theme.StatusOk() : global::Licensing.Theme.StatusBad());
            }
            // The full summary list from PositionTracker is shown only once the latest status has
            // a snapshot.
            _reconList.Text = latest.HasSnapshot ? global::Licensing.PositionTracker.GetAllSummaries() : "—";
            // Row 2 of the recon table is sized from the row grid's required height, with a
            // DPI-scaled 160 as the last argument. When ApplyRowHeight returns true, the trades
            // view is refreshed so it follows the new height.
            if (ApplyRowHeight(_reconList, _reconTable, 2, _reconRows.RequiredHeight(), _reconRows.Items().Count > 0, global::Licensing.Theme.ScaleForDpi(160))) { RefreshTradesView(_reconView); }
        } catch (System.Exception e) { global::App.AppLogger.LogTagged("ApplyReconciliation: " + e.Message); }
    }

    /// <summary>Reconciliation section state for diagnostics.</summary>
    public string ReconSummary() {
        // Every missing control reads as a dash. The pill's colour code is picked by IsSoftTint on
        // its background. The list's CRLF breaks become "|" so the report stays on one line, and a
        // failure is returned as text instead of being thrown.
        try {
            return "核对：状态=" + (_reconStatus == null ? "—" : _reconStatus.Text)
                + " ；徽标=" + (_reconPill == null ? "—" : _reconPill.Text) + " 色#"
                + (_reconPill != null && global::Licensing.Theme.IsSoftTint(_reconPill.BackColor) ? "1F9D55" : "C2410C")
                + " ；快照=" + (_reconSnapshot == null ? "—" : _reconSnapshot.Text)
                + " ；余单=" + CountNonBlankLines(_reconList) + " ；账户清单=" + (_reconList == null ? "—" : _reconList.Text.Replace("\r\n", "|"))
                + " ；网格列=" + DescribeRowState(_reconList, _reconTable, 2)
                + " ；指标=" + (_reconMetric == null ? "—" : _reconMetric.Describe()) + " ；数据列宽="
                + FindLabelText(_reconHelpRow, "数据列属性模型")
                + " ；审计回执已拆分"
                + " ；字体#" + global::Licensing.PositionTracker.BuildStatusReport() + " ；";
        } catch (System.Exception e) { return "读取失败: " + e.Message; }
    }

    /// <summary>
    /// Public entry point that forwards to the private refresh with the same optional relay state.
    /// </summary>
    public void RefreshReconPublic(bool? relayRunning = default) {
        this.RefreshRecon(relayRunning);
    }
    /// <summary>
    /// Builds a one-column, five-row grid: the head with pill, metric, status and settings button
    /// in row 0, guardrail limits in row 1, the alert list in row 2, action buttons in row 3 and a
    /// help block in row 4. The fields it assigns are the ones RefreshRiskStatus and the layout
    /// handler use, so it must run before them.
    /// </summary>
    private Control BuildRiskPanel() {
            var host = new Panel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0), Padding = new Padding(0) };
            var grid = global::Licensing.Theme.CreateDockedGrid(1, 5);
            grid.Dock = DockStyle.Top;
            grid.AutoSize = true; grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 2 starts at a fixed 92 pixels. RefreshRiskStatus later resets this row's height
            // through ApplyRowHeight with index 2.
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _riskStatus = global::Licensing.Theme.CreateWrappedProse("同步闸门待命", global::Licensing.Theme.MutedText());
            _riskStatus.Font = global::Licensing.Theme.BodyStrongFont();
            _riskList = new TextBox { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = global::Licensing.Theme.MonoFont(), BackColor = global::Licensing.Theme.Surface2(), BorderStyle = BorderStyle.FixedSingle, Text = "—" };
            var buttons = CreateWrappingPanel();
            // After the RiskGuard call, the handler refreshes both the risk and the reconciliation
            // sections. The button is enabled only while RiskGuard reports a pause (see
            // RefreshRiskStatus).
            _riskResume = global::Licensing.Theme.CreateButton("解除止损并恢复闸门", 76, (_, __) => { global::Licensing.RiskGuard.SettingsFilePath(); RefreshRiskStatus(); RefreshRecon(); });
            buttons.Controls.Add(_riskResume);
            buttons.Controls.Add(global::Licensing.Theme.CreateButton("看审计记录", 52, (_, __) => OpenPage("audit")));
            // First laid out as three columns: pill, stretching status, settings button. It is
            // widened to four columns below.
            var riskStatusRow = global::Licensing.Theme.CreateDockedGrid(3, 1);
            riskStatusRow.Name = "riskStatusRow";
            riskStatusRow.Dock = DockStyle.Top;
            riskStatusRow.AutoSize = true; riskStatusRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            riskStatusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            riskStatusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            riskStatusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _riskMetric = new global::App.MetricPanel("—", true);
            _riskPill = global::Licensing.Theme.CreatePillLabel("未接单", global::Licensing.Theme.StatusIdleSoft(), global::Licensing.Theme.StatusIdle());
            _riskPill.Anchor = AnchorStyles.Left;
            _riskPill.Margin = new Padding(0, 0, global::Licensing.Theme.ScaleForDpi(8), 0);
            riskStatusRow.Controls.Add(_riskPill, 0, 0);
            riskStatusRow.Controls.Add(_riskStatus, 1, 0);
            riskStatusRow.Controls.Add(global::Licensing.Theme.CreateButton("风控设置", 80, (_, __) => OpenPage("risk")), 2, 0);
            var riskHead = global::Licensing.Theme.CreateDockedGrid(1, 1);
            riskHead.Name = "riskHead";
            riskHead.Dock = DockStyle.Top;
            riskHead.AutoSize = true;
            riskHead.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            riskHead!.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            riskHead.Padding = new Padding(global::Licensing.Theme.ScaleForDpi(20));
            riskHead.Margin = new Padding(0);
            riskHead.BackColor = global::Licensing.Theme.Surface2();
            riskHead.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _riskMetric.Dock = DockStyle.Fill;
            // Adds a fourth column and inserts a fixed, DPI-scaled 138-pixel column at index 1 for
            // the metric. The settings button is fetched from cell (2,0) before anything moves.
            // Status and settings are then removed and re-added one column to the right, giving
            // the order pill, metric, status, settings.
            riskStatusRow!.ColumnCount = 4;
            riskStatusRow.ColumnStyles.Insert(1, new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(138)));
            var riskSettings = riskStatusRow.GetControlFromPosition(2, 0);
            riskSettings!.Margin = new Padding(0);
            riskStatusRow.Controls.Remove(_riskStatus);
            riskStatusRow.Controls.Remove(riskSettings);
            riskStatusRow.Controls.Add(_riskMetric, 1, 0);
            riskStatusRow.Controls.Add(_riskStatus, 2, 0);
            riskStatusRow.Controls.Add(riskSettings, 3, 0);
            _riskStatus.Anchor = AnchorStyles.Left;
            // Replaces the 8-pixel right margin set earlier, widening the gap before the metric.
            _riskPill.Margin = new Padding(0, 0, global::Licensing.Theme.ScaleForDpi(18), 0);
            riskStatusRow!.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            riskHead.Controls.Add(riskStatusRow, 0, 0);
            grid.Controls.Add(riskHead, 0, 0);
            _guardrailRows = new RiskLimitPanel("动态止损")
            {
                Margin = new Padding(0, global::Licensing.Theme.ScaleForDpi(21), 0, 0)
            };
            _guardrailRows.SetSettings(global::Licensing.RiskGuard.GetSettings());
            // Sets _fittingRiskRow before calling FitRowHeight, so a Layout event raised while
            // fitting does not start another fit. The handler also waits until _riskTable has been
            // assigned.
            riskHead.Layout += (_, __) => { if (_riskTable != null && !_fittingRiskRow) { _fittingRiskRow = true; FitRowHeight(_riskTable, CurrentPage()); } };
            grid.Controls.Add(_guardrailRows, 0, 1);
            grid.Controls.Add(_riskList, 0, 2);
            grid.Controls.Add(buttons, 0, 3);
            grid.Controls.Add(global::Licensing.Theme.CreateHelpBlock("读取顺序：当前交易日 UTC-H，未归档时追加 live；如不具备这两个文件，则直接选取最新归档。", "风控上下文页脚说明"), 0, 4);
            // Stored so the head's Layout handler and RefreshRiskStatus can resize this grid's
            // rows.
            _riskTable = grid;
            // Hands the help block in row 4 and the buttons panel to MoveHelpButton, together with
            // a resource text and false.
            MoveHelpButton(grid.GetControlFromPosition(0, 4), buttons, global::Resources.Messages.asi(), false);
            host.Controls.Add(grid);
            return host;
    }
    /// <summary>
    /// Guardrail settings are reloaded before the null check, so they update even when the card's
    /// status controls are missing. The pill follows a fixed precedence: paused first, then
    /// reporting off, then enforcing, otherwise read-only.
    /// </summary>
    private void RefreshRiskStatus() {
            _guardrailRows?.SetSettings(global::Licensing.RiskGuard.GetSettings());
            try {
                if (_riskCard == null || _riskStatus == null) { return; }
                // The expiry banner merges onto the status paragraph; strip its wording here—the pill carries state.
                string statusText = global::Licensing.RiskGuard.BuildStatusText();
                int gap = statusText.IndexOf('\u3000');
                if (gap > 0 && statusText.StartsWith("审计过期", StringComparison.Ordinal)) {
                    statusText = statusText.Substring(gap + 1).TrimStart('·', '\u3000', ' ');
                }
                // The diagnostic section is removed after the prefix strip, so both reductions
                // apply to the same text.
                statusText = StripMarkedSection(statusText);
                _riskStatus.Text = statusText;
                bool paused = global::Licensing.RiskGuard.IsPaused();
                // Bad colour while paused, warning colour while enforcing, muted otherwise. Unlike
                // the pill, the colour does not look at Report.
                _riskStatus.ForeColor = paused ? global::Licensing.Theme.StatusBad()
                    : global::Licensing.RiskGuard.GetSettings().Enforce ? global::Licensing.Theme.StatusWarn() : global::Licensing.Theme.MutedText();
                if (paused) { ApplyStatusStyle(_riskPill, "止损中", global::Licensing.Theme.StatusBad()); }
                else if (!global::Licensing.RiskGuard.GetSettings().Report) { ApplyStatusStyle(_riskPill, "未上报", global::Licensing.Theme.StatusIdle()); }
                else if (global::Licensing.RiskGuard.GetSettings().Enforce) { ApplyStatusStyle(_riskPill, "风控中", global::Licensing.Theme.StatusWarn()); }
                else { ApplyStatusStyle(_riskPill, "只读", global::Licensing.Theme.StatusIdle()); }
                // Resuming makes sense only in the paused state, so the button is disabled
                // otherwise.
                if (_riskResume != null) { _riskResume.Enabled = paused; }
                if (_riskMetric != null) {
                    // Shows the alert count in invariant digits. It is bad while paused, a warning
                    // when any alerts exist, and OK at zero.
                    int alertCount = global::Licensing.RiskGuard.AlertCount();
                    _riskMetric.SetValue(alertCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        paused ? global::Licensing.Theme.StatusBad() : alertCount > 0 ? global::Licensing.Theme.StatusWarn() : global::Licensing.Theme.StatusOk());
                }
                var text = new System.Text.StringBuilder();
                // Asks for at most 20 recent alerts and writes them one per line.
                var alerts = global::Licensing.RiskGuard.GetRecentAlerts(20);
                foreach (string alert in alerts) { text.AppendLine(alert); }
                _riskList.Text = text.ToString();
                // The list is hidden when there are no alerts, or when the only line starts with
                // "·", which is treated as a placeholder rather than an event.
                bool showList = alerts.Count > 0 && !(alerts.Count == 1 && alerts[0].StartsWith("·", StringComparison.Ordinal));
                _riskList.Visible = showList;
                // Row 2 gets a DPI-scaled 92 pixels, plus _riskFillExtra only while the list is
                // visible. When ApplyRowHeight returns true, the risk trades view is refreshed.
                if (ApplyRowHeight(_riskList, _riskTable, 2, global::Licensing.Theme.ScaleForDpi(92) + (showList ? _riskFillExtra : 0), showList, 0)) { RefreshTradesView(_riskView); }
            } catch (System.Exception e) { global::App.AppLogger.LogTagged("ApplyRiskStatus: " + e.Message); }
    }
    /// <summary>
    /// Removes everything from the diagnostic marker through the first full-width full stop after
    /// it, then joins the remaining parts with " · · ·   ". For example, "A · 执行诊断：x。 B" becomes "A
    /// · · ·   B". Null or empty input, a missing marker, a missing stop or any exception returns
    /// the input unchanged.
    /// </summary>
    internal static string StripMarkedSection(string text) {
            try {
                if (string.IsNullOrEmpty(text)) { return text; }
                string marker = "执行诊断：";
                int start = text.IndexOf(marker, StringComparison.Ordinal);
                if (start < 0) { return text; }
                // The search starts after the marker, so only a full stop that ends the section
                // counts.
                int end = text.IndexOf("。", start + marker.Length, StringComparison.Ordinal);
                if (end < 0) { return text; }
                end += "。".Length;
                string after = text.Substring(end).TrimStart('·', '\u3000', ' ');
                string before = text.Substring(0, start).TrimEnd('·', '\u3000', ' ');
                // When only one side remains, it is returned alone so no dangling separator
                // appears.
                if (before.Length == 0) { return after; }
                if (after.Length == 0) { return before; }
                return before + " · · ·   " + after;
            } catch { return text; }
    }
    /// <summary>
    /// For each row of _page, reports the smallest Top and largest Bottom of its controls, the type
    /// name of the last control found, and that row's size type and height. A row without a
    /// RowStyle reports "无". Entries are separated by a full-width semicolon, and failures return
    /// the exception type name.
    /// </summary>
    public string DescribeLayout2() {
            try {
                if (_page == null) { return "未初始化"; }
                var text = new System.Text.StringBuilder();
                for (int row = 0; row < _page.RowCount; row++) {
                    int top = int.MaxValue;
                    int bottom = 0;
                    string typeName = "无";
                    foreach (Control control in _page.Controls) {
                        if (_page.GetRow(control) != row) { continue; }
                        if (control.Top < top) { top = control.Top; }
                        if (control.Bottom > bottom) { bottom = control.Bottom; }
                        typeName = control.GetType().Name;
                    }
                    // int.MaxValue is only a sentinel, so a row with no controls is reported as
                    // 0~0 with "无".
                    if (top == int.MaxValue) { top = 0; }
                    text.Append(row == 0 ? "" : "；").Append("页行").Append(row).Append(" ")
                        .Append(top).Append("~").Append(bottom).Append(" ")
                        .Append(typeName).Append(" 尺寸类型=")
                        .Append(row < _page.RowStyles.Count ? _page.RowStyles[row].SizeType.ToString() : "无")
                        .Append(" 高=")
                        .Append(row < _page.RowStyles.Count ? _page.RowStyles[row].Height.ToString("0.##") : "无")
                        .Append(global::Resources.Messages.cg());
                }
                return text.ToString();
            } catch (System.Exception e) { return "读取失败: " + e.GetType().Name; }
    }
    /// <summary>
    /// Delegates to the hero control and returns a dash when it has not been created.
    /// </summary>
    public string HeroSummary() {
            try {
                return _hero == null ? "—" : _hero.DescribeLayout();
            } catch (System.Exception e) { return "读取失败: " + e.GetType().Name; }
    }
    /// <summary>
    /// The alert list's first non-blank line is included as a sample, or a dash when there is none.
    /// The rest mirrors ReconSummary, using the risk controls and RiskGuard diagnostics.
    /// </summary>
    public string RiskReport() {
            try {
                string firstLine = "—";
                if (_riskList != null) {
                    foreach (string line in _riskList.Lines) {
                        if (!string.IsNullOrWhiteSpace(line)) { firstLine = line; break; }
                    }
                }
                return "风控：状态=" + (_riskStatus == null ? "—" : _riskStatus.Text)
                    + " ；徽标=" + (_riskPill == null ? "—" : _riskPill.Text) + " 色#"
                    + (_riskPill != null && global::Licensing.Theme.IsSoftTint(_riskPill.BackColor) ? "1F9D55" : "C2410C")
                    + " ；解除按钮=" + (_riskResume == null ? "无" : _riskResume.Enabled.ToString())
                    + " ；止损事件=" + CountNonBlankLines(_riskList) + " 首条=" + firstLine + " 网格列="
                    + DescribeRowState(_riskList, _riskTable, 2) + " ；指标=" + (_riskMetric == null ? "—" : _riskMetric.Describe())
                    + " ；风控已独立上下文#"
                    + global::Licensing.RiskGuard.BuildDiagnostics() + " ；";
            } catch (System.Exception e) { return "读取失败: " + e.Message; }
    }
    /// <summary>
    /// Public entry point for refreshing the risk section from outside.
    /// </summary>
    public void RefreshRisk() {
            RefreshRiskStatus();
    }
    /// <summary>
    /// One row with three columns: a caption at a DPI-scaled 80, the mode strip at a DPI-scaled 260
    /// that ReflowAcceptCard replaces with the measured width, and the scope note filling the rest.
    /// Card and table have AutoSize off because ReflowAcceptCard sets their heights explicitly.
    /// Local accept state is loaded before the mode buttons are added.
    /// </summary>
    private Control BuildAcceptPanel() {
            var card = new Panel { Dock = DockStyle.Top, BackColor = global::Licensing.Theme.Background(), Margin = new Padding(0, 0, 0, global::Licensing.Theme.ScaleForDpi(12)), Name = "acceptStatusMatrix", AutoSize = false };
            var table = global::Licensing.Theme.CreateDockedGrid(3, 1);
            _acceptTable = table;
            table.Dock = DockStyle.Top; table.AutoSize = false; table.Margin = new Padding(0);
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(80)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, global::Licensing.Theme.ScaleForDpi(260)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Only one row is declared, and its height is set by ReflowAcceptCard.
            table.RowStyles.Add(new RowStyle(SizeType.Absolute));
            _acceptStatus = global::Licensing.Theme.CreateProseLabel("总闸关闭", global::Licensing.Theme.TextMuted2());
            _scopeNote = global::Licensing.Theme.CreateProseLabel("未进入模式范围", global::Licensing.Theme.TextMuted2());
            _scopeNote.AutoSize = false; _scopeNote.Dock = DockStyle.Fill; _scopeNote.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            _scopeNote.Margin = new Padding(global::Licensing.Theme.ScaleForDpi(12), 0, global::Licensing.Theme.ScaleForDpi(2), 0);
            LoadAcceptLocalState();
            _acceptModes = global::Licensing.Theme.CreateFlowPanel(FlowDirection.LeftToRight);
            _acceptModes.WrapContents = false; _acceptModes.AutoSize = false;
            _acceptModes.Margin = new Padding(0); _acceptModes.Anchor = AnchorStyles.Left;
            _acceptModes.Padding = new Padding(global::Licensing.Theme.ScaleForDpi(3)); _acceptModes.BackColor = global::Licensing.Theme.Surface2();
            _acceptModes.Paint += OnAcceptModesPaint;
            AddAcceptMode(global::Resources.Messages.dz(), "无头只审计");
            AddAcceptMode(global::Resources.Messages.ED(), "本机手动");
            var caption = global::Licensing.Theme.CreateProseLabel("接单模式", global::Licensing.Theme.TextMuted2());
            caption.AutoSize = false; caption.Dock = DockStyle.Fill; caption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            caption.Margin = new Padding(0);
            table.Controls.Add(caption, 0, 0);
            table.Controls.Add(_acceptModes, 1, 0);
            table.Controls.Add(_scopeNote, 2, 0);
            card.Controls.Add(table);
            // Width changes reach OnAcceptCardSizeChanged.
            card.SizeChanged += OnAcceptCardSizeChanged;
            return card;
    }
    /// <summary>
    /// The button is stored in _acceptModeRadios under its mode key, and clicking it applies that
    /// mode's preset.
    /// </summary>
    private void AddAcceptMode(string mode, string label) {
            var button = new SegmentButton(label, (_, __) => ApplyModePreset(mode));
            _acceptModeRadios[mode] = button;
            _acceptModes.Controls.Add(button);
    }
    /// <summary>
    /// Maps the two known mode keys to status-bar labels, and anything else to "未选择". The first
    /// label differs from that mode's button caption.
    /// </summary>
    private static string ModeLabel(string mode) {
            if (mode == global::Resources.Messages.dz()) { return "只审计"; }
            if (mode == global::Resources.Messages.ED()) { return "本机手动"; }
            return "未选择";
    }
    /// <summary>
    /// _fittingAcceptCard blocks re-entry while the sizes set here raise further size and layout
    /// events, and the finally block clears it even after a logged error. Each completed guard pass
    /// increments _acceptLocalReflows.
    /// </summary>
    private void ReflowAcceptCard() {
            if (_acceptCard == null || _acceptTable == null || _fittingAcceptCard) { return; }
            _acceptLocalReflows++;
            _fittingAcceptCard = true;
            try {
                _acceptTable.Width = Math.Max(1, _acceptCard.DisplayRectangle.Width);
                // The strip width is its horizontal padding plus each button's preferred width and
                // margins. Its height is the tallest button with margins, plus vertical padding.
                int modesWidth = _acceptModes.Padding.Horizontal;
                int modesHeight = 0;
                foreach (Control mode in _acceptModes.Controls) {
                    mode.Size = mode.GetPreferredSize(Size.Empty);
                    modesWidth += mode.Width + mode.Margin.Horizontal;
                    modesHeight = Math.Max(modesHeight, mode.Height + mode.Margin.Vertical);
                }
                modesHeight += _acceptModes.Padding.Vertical;
                _acceptTable.ColumnStyles[0].Width = global::Licensing.Theme.ScaleForDpi(80);
                _acceptTable.ColumnStyles[1].Width = modesWidth;
                // The note gets whatever width the caption and strip leave, minus its own margins,
                // and never less than 1. For example, a 600-pixel table, a caption of 80, a strip
                // of 200 and margins of 14 leave 306.
                int noteWidth = Math.Max(1, _acceptTable.Width - global::Licensing.Theme.ScaleForDpi(80) - modesWidth - _scopeNote.Margin.Horizontal);
                // Measures wrapped text at that width to find how tall the note needs to be.
                int noteHeight = TextRenderer.MeasureText(_scopeNote.Text, _scopeNote.Font,
                    new Size(noteWidth, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding).Height;
                // The row is as tall as the taller of the mode strip and the note with its
                // vertical margins.
                int rowHeight = Math.Max(modesHeight, noteHeight + _scopeNote.Margin.Vertical);
                _acceptTable.RowStyles[0].Height = rowHeight;
                _acceptTable.Height = rowHeight;
                // Buttons are stretched to the row height minus the strip padding, but never below
                // a DPI-scaled 26. Their margins are then cleared.
                int buttonHeight = Math.Max(global::Licensing.Theme.ScaleForDpi(26), rowHeight - _acceptModes.Padding.Vertical);
                foreach (Control mode in _acceptModes.Controls) { mode.Size = new Size(mode.Width, buttonHeight); mode.Margin = new Padding(0); }
                _acceptModes.Size = new Size(modesWidth, rowHeight);
                _acceptChrome = 0;
                // Card height is set directly to the row height, with no extra chrome, before
                // FitRowHeight runs on the card.
                _acceptCard.Height = rowHeight;
                FitRowHeight(_acceptCard, -1);
                // The table is laid out first, then the page, so the page sees the table's new
                // size.
                _acceptTable.PerformLayout();
                _page?.PerformLayout();
            } catch (System.Exception e) { global::App.AppLogger.LogTagged("FitAcceptLocal: " + e.Message); }
            finally { _fittingAcceptCard = false; }
    }
    /// <summary>
    /// Ignored while _acceptSyncing is set. A null preset from the relay returns with no change.
    /// Each target flag is written to _acceptLocal and sent to the relay only while it is running.
    /// The result is then persisted, the card redrawn and the owner's status text updated.
    /// </summary>
    private void ApplyModePreset(string mode) {
            if (_acceptSyncing) { return; }
            try {
                var preset = AtasBridgeRelay.Relay.ModePreset(mode);
                if (preset == null) { return; }
                foreach (var entry in preset) {
                    _acceptLocal[entry.Key] = entry.Value;
                    if (_relay != null && _relay.IsRunning) { _relay.SetTargetAcceptOrders(entry.Key, entry.Value); }
                }
                PersistAcceptOrders();
                RefreshAcceptCard();
                _ctx.Owner.SetStatusText("接单模式：" + ModeLabel(mode) + "\uFF08\u5DF2\u540C\u6B65\u672C\u673A\uFF09");
            } catch (System.Exception e) { global::App.AppLogger.LogTagged("ApplyAcceptMode: " + e.Message); }
    }
}
