/*
 * A WinForms control that shows account snapshots as clickable rows on a painted canvas, each
 * wired to a source block on the left, with reconciliation and risk summaries in a second area.
 * ApplyRows chooses which snapshots to show, reuses or rebuilds the ChannelRow buttons, fills in
 * their text and colours, updates the summary labels from the rows and from RiskGuard, and then
 * lays out. LayoutForCurrentWidth places every child for the current width, stacking or splitting
 * the two areas, and sets the control's own Height. It also stores _bodyTop, _bodyHeight and
 * _wireX, which Canvas_Paint reads to draw the connector lines, so layout has to run before those
 * lines land in the right place. Clicks on rows and link buttons are passed on through events.
 */
using LayoutAudit;
using Licensing;
using Resources;

namespace App;

internal sealed class ChannelListPanel : UserControl
{
    /// <summary>
    /// Inner panel that holds the heading, counts, policy text, two link buttons, source labels,
    /// chips and rows. Layout sizes it to contentWidth by canvasBottom, and its Paint handler draws
    /// the rounded background and connectors.
    /// </summary>
    private readonly Panel _canvas;
    private readonly Label _heading;
    private readonly Label _counts;
    private readonly Label _policy;
    private readonly Label _recon;
    private readonly Label _risk;
    private readonly Label _sourceEyebrow;
    private readonly Label _sourceName;
    private readonly Label _sourceKind;
    private readonly Label _sourceState;
    private readonly Label _reconHeading;
    private readonly Label _riskHeading;
    /// <summary>
    /// Four chips built in the constructor and placed in a two-by-two grid under the source labels.
    /// </summary>
    private readonly OperationChip[] _operationChips;
    /// <summary>
    /// Row buttons currently on _canvas, in the same order as the rows last shown, so _lines[i]
    /// pairs with rows[i] inside ApplyRows and with rowHeights[i] in layout.
    /// </summary>
    private readonly List<ChannelRow> _lines = [];
    private readonly Button _all;
    private readonly Button _mapping;
    private readonly Button _reconLink;
    private readonly Button _riskLink;
    /// <summary>
    /// Written only in Canvas_Paint, so it stays Color.Empty until the canvas first paints and
    /// reflects the last paint rather than the last ApplyRows.
    /// </summary>
    private Color _metricAccent = Color.Empty;
    /// <summary>
    /// Incremented only when ApplyRows rebuilds the row set, not on plain text refreshes.
    /// </summary>
    private int _metricInkVersion;
    private bool _metricAccentRunning;
    /// <summary>
    /// Shared-source rows left out in the last ApplyRows. It is empty when there were none, or when
    /// one was promoted because no local rows existed. It only decides whether counts gets the
    /// extra note.
    /// </summary>
    private List<AccountSnapshot> _sharedChannels = [];
    private bool _running;
    private bool _sourceOnline;
    /// <summary>
    /// Reentrancy guard: SetBounds and the Height change inside layout can raise OnResize or
    /// OnLayout, which would call LayoutForCurrentWidth again.
    /// </summary>
    private bool _laying;
    /// <summary>
    /// Body band and wire position produced by layout and read by Canvas_Paint to place the rail
    /// and branches.
    /// </summary>
    private int _bodyTop;
    private int _bodyHeight;
    private int _wireX;
    private int _sourceWidth;

    internal event Action<AccountSnapshot>? AccountRequested;
    internal event Action? AllConnectionsRequested;
    internal event Action? MappingRequested;
    internal event Action? ReconRequested;
    internal event Action? RiskRequested;
    /// <summary>
    /// The Action&lt;AccountSnapshot&gt; overload joins row clicks. The parameterless overload
    /// joins AllConnectionsRequested, so the handler's type decides which event is subscribed.
    /// </summary>
    internal void AddAccountRequested(Action<AccountSnapshot> handler) => AccountRequested += handler;
    internal void AddAccountRequested(Action handler) => AllConnectionsRequested += handler;
    internal void AddMappingRequested(Action handler) => MappingRequested += handler;
    internal void AddReconRequested(Action handler) => ReconRequested += handler;
    internal void AddRiskRequested(Action handler) => RiskRequested += handler;

    /// <summary>
    /// Builds a detached row with the given texts. It is not added to _canvas or _lines, has no
    /// click handler, and leaves StateInk at its default.
    /// </summary>
    internal static Button CreateRow(AccountSnapshot channel, string title, string detail, string stamp, string state) =>
        new ChannelRow { Data = channel, TitleText = title, DetailText = detail, StampText = stamp, StateText = state };

    internal Color GetStateColor() => _metricAccent;

    internal int GetRevision() => _metricInkVersion;

    /// <summary>
    /// Returns -1 when _canvas is not yet assigned.
    /// </summary>
    internal int GetCanvasHeight() => _canvas?.Height ?? -1;

    internal int GetLineCount() => _lines?.Count ?? 0;

    internal bool GetLastRunning() => _metricAccentRunning;

    /// <summary>
    /// Source labels, chips and link buttons go into _canvas, while the recon and risk columns sit
    /// directly on this control. No layout runs here; calls made before _heading is set return
    /// early.
    /// </summary>
    internal ChannelListPanel()
    {
        Name = Messages.AtasSession;
        AccessibleName = Messages.ATASdesk;
        Dock = DockStyle.Top;
        Margin = new Padding(0, Theme.ScaleForDpi(8), 0, Theme.ScaleForDpi(24));
        BackColor = Theme.Background();
        Theme.EnableDoubleBuffering(this);
        _canvas = new Panel { BackColor = Theme.Surface2(), Margin = Padding.Empty };
        Theme.EnableDoubleBuffering(_canvas);
        _canvas.Paint += Canvas_Paint;
        Controls.Add(_canvas);
        _heading = Label(Messages.ATASconnectionsActual, Theme.SectionTitleFont(), Theme.Text2());
        _counts = Label(Messages.Blank, Theme.CaptionFont(), Theme.TextMuted2());
        _policy = Label(Messages.BridgeRunningatAtasUsingOne, Theme.CaptionFont(), Theme.TextMuted2());
        _sourceEyebrow = Label(Messages.ATAS, Theme.CaptionFont(), Theme.TextFaint2());
        _sourceName = Label(Messages.SourceName, Theme.HeroFont(), Theme.Text2());
        _sourceKind = Label(Messages.exchangeSessionLoggedIntoTheATAS, Theme.BodyFont(), Theme.TextMuted2());
        _sourceState = Label(Messages.Stage, Theme.CaptionFont(), Theme.TextMuted2());
        // Array order fixes grid position: indexes 0 and 1 form the first chip row, and 2 and 3
        // the second.
        _operationChips = new[] { Messages.mt5, Messages.fix, Messages.api(), Messages.ws }
            .Select((text, index) => Chip(text, index))
            .ToArray();
        _reconHeading = Label(Messages.ProofValidation, Theme.BodySmallBoldFont(), Theme.Text2());
        _reconHeading.Name = Messages.ReconciliationPanel;
        _riskHeading = Label(Messages.READINESS, Theme.BodySmallBoldFont(), Theme.Text2());
        _riskHeading.Name = Messages.ReadinessPanel;
        _recon = Label(Messages.Blank, Theme.BodyFont(), Theme.TextMuted2());
        _risk = Label(Messages.Blank, Theme.BodyFont(), Theme.TextMuted2());
        _all = Theme.CreateLinkButton(Messages.ATASconnections, AllButton_Click);
        _mapping = Theme.CreateLinkButton(Messages.ATASacctMapping, MappingButton_Click);
        _reconLink = Theme.CreateLinkButton(Messages.exec, ReconButton_Click);
        _riskLink = Theme.CreateLinkButton(Messages.PretradeProjection, RiskButton_Click);
        _reconLink.TextAlign = _riskLink.TextAlign = ContentAlignment.MiddleLeft;
        _reconLink.Margin = _riskLink.Margin = Padding.Empty;
        _canvas.Controls.AddRange([
            _heading, _counts, _policy, _all, _mapping,
            _sourceEyebrow, _sourceName, _sourceKind, _sourceState]);
        Controls.AddRange([
            _reconHeading, _riskHeading, _recon, _risk, _reconLink, _riskLink]);
    }

    /// <summary>
    /// AutoSize is off because layout sets every size explicitly. UseMnemonic is false so an
    /// ampersand in the text is shown literally.
    /// </summary>
    private static Label Label(string text, Font font, Color color) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        BackColor = Theme.Surface2(),
        AutoSize = false,
        UseMnemonic = false,
        Margin = Padding.Empty,
        TextAlign = ContentAlignment.TopLeft,
    };

    /// <summary>
    /// Returns each snapshot's Account field, not the composed TitleText.
    /// </summary>
    internal string[] GetLineTitles() => [.. _lines.Select(static row => row.Data.Account)];
    internal string[] GetLineDetails() => [.. _lines.Select(static row => row.Data.Account + Messages.FieldSeparator() + row.StateText + Messages.FieldSeparator() + row.DetailText)];

    /// <summary>
    /// Refreshes the panel from a new snapshot list. running and sourceOnline are kept for
    /// painting, and metricInkRunning only affects row state text and colour.
    /// </summary>
    internal void ApplyRows(
        List<AccountSnapshot> rows,
        bool running,
        bool sourceOnline,
        bool metricInkRunning)
    {
        _running = running;
        _sourceOnline = sourceOnline;
        // A null list is handled as empty, which yields zero rows and the fallback summaries.
        rows ??= [];
        var sharedRows = rows.Where(static row => row.HasSharedSource).ToList();
        var localRows = rows.Where(static row => !row.HasSharedSource).ToList();
        // With no local rows, the single shared row with the newest LastSeenAt is shown, with null
        // ranking as MinValue. Nothing then counts as excluded. Example: shared A seen at 10:00
        // and shared B never seen, with no local rows, shows only A.
        if (localRows.Count == 0 && sharedRows.Count > 0)
        {
            var compatible = sharedRows
                .OrderByDescending(static row => row.LastSeenAt ?? DateTime.MinValue)
                .First();
            localRows = [compatible];
            _sharedChannels = [];
        }
        else
        {
            // Otherwise every shared row is hidden and recorded, including the case where there
            // are none.
            _sharedChannels = sharedRows;
        }

        // From here on, rows means only the rows that will be displayed.
        rows = localRows;
        // Rebuild when the count changes or any Id differs at the same index. The || short-circuit
        // means the indexed check only runs when both lists are the same length, so rows[index]
        // stays in range.
        var rebuild = _lines.Count != rows.Count || _lines.Where((row, index) => row.Data.Id != rows[index].Id).Any();
        // Batches control adds and removes; layout is run explicitly below because
        // ResumeLayout(false) performs none.
        SuspendLayout();
        try
        {
            if (rebuild)
            {
                _metricInkVersion++;
                // Grows by appending. New buttons start hidden and become visible only after their
                // text is filled in below.
                while (_lines.Count < rows.Count)
                {
                    var line = new ChannelRow { Data = rows[_lines.Count] };
                    // The handler reads line.Data at click time, so a reused button reports the
                    // snapshot assigned on the latest refresh.
                    line.Click += (_, _) => AccountRequested?.Invoke(line.Data);
                    line.Visible = false;
                    _canvas.Controls.Add(line);
                    _lines.Add(line);
                }

                // Shrinks from the end, removing and disposing surplus buttons. When only the Ids
                // change and the count stays the same, neither loop runs and the existing buttons
                // are reassigned below.
                while (_lines.Count > rows.Count)
                {
                    var line = _lines[^1];
                    _lines.RemoveAt(_lines.Count - 1);
                    _canvas.Controls.Remove(line);
                    line.Dispose();
                }
            }

            for (var index = 0; index < _lines.Count; index++)
            {
                var line = _lines[index];
                // Data is reassigned on every call, whether or not a rebuild happened.
                line.Data = rows[index];
                var row = line.Data;
                // Title is the account followed by the last four digits of F(), or the pending
                // text when F() has no value.
                line.TitleText = $"{row.Account}{Messages.SessionRow}{(row.F().HasValue ? FormatChannelId(row.F().Value) : Messages.PENDING)}";
                // Joins only the non-blank values among platform, server and last reason.
                line.DetailText = string.Join(Messages.VersusCenter, new[] { row.Platform, row.Server, row.LastReason }.Where(static text => !string.IsNullOrWhiteSpace(text)));
                // The risk-authority suffix is added only when some detail exists; an empty detail
                // falls through to the placeholder below instead.
                if (row.HasSharedSource && line.DetailText.Length > 0)
                    line.DetailText += $"{Messages.VersusCenter}{(string.IsNullOrEmpty(row.RiskAuthority) ? Messages.DefaultRiskAuthority : row.RiskAuthority)}{Messages.ScopeThresholdActive}";
                if (line.DetailText.Length == 0)
                    line.DetailText = row.Account == Messages.SharedSourceAccount ? Messages.ConnectionReadyWaitingForReconciliation : Messages.WaitingForConnectionReadiness;
                line.StampText = FormatLastSeen(row);
                // First match wins: not ready, then shared source, then no recovery requested,
                // then metricInkRunning, then Open == true, else Flat. Example: a ready local row
                // with recovery requested, metricInkRunning false and Open null gets Flat.
                line.StateText = !row.Ready ? Messages.Registered
                    : row.HasSharedSource ? Messages.RestraintReported + (string.IsNullOrEmpty(row.RiskAuthority) ? Messages.DefaultRiskAuthority : row.RiskAuthority) + Messages.Visibility
                    : !row.RecoveryRequested ? Messages.SOURCEAttest
                    : metricInkRunning ? Messages.STLrest
                    : row.Open == true ? Messages.PositionOpen
                    : Messages.Flat;
                // The warning colour is checked first, so even an unregistered row is shown in
                // warning colour while metricInkRunning is true. Otherwise the row is muted when
                // not ready or without recovery, and OK in every other case.
                line.StateInk = metricInkRunning || row.Open == true ? Theme.StatusWarn() : !row.Ready || !row.RecoveryRequested ? Theme.TextMuted2() : Theme.StatusOk();
                line.AccessibleName = $"{Messages.ATASaccts}{line.TitleText}{Messages.RowSuffix}";
                line.AccessibleDescription = $"{line.DetailText}{Messages.PeriodSpace}{line.StateText}{Messages.PeriodSpace}{line.StampText}";
                if (!line.Visible) line.Visible = true;
                line.Invalidate();
            }

            // Counts displayed rows that are ready, not assigned and not shared-source.
            var sharedSources = rows.Count(static row => row.Ready && !row.Assigned && !row.HasSharedSource);
            _sourceState.Text = sourceOnline ? Messages.EndOfFate : running ? Messages.MonitoringAwait : Messages.Stage;
            // With no such rows, the text depends on whether any shared-source row is ready.
            _counts.Text = sharedSources > 0
                ? $"{sharedSources}{Messages.SourceAwaitingChannelAssignment}"
                : rows.Any(static row => row.HasSharedSource && row.Ready)
                    ? Messages.SourceConfirmedAwaitingChannelEvidence
                    : Messages.NoCompleteSourceChannelRun;
            _counts.Text += _sharedChannels.Count == 0 ? Messages.Blank : Messages.SharedChannelsExcludedFromAttribution;
            // Quarantine takes priority over pending proof for the recon summary.
            _recon.Text = rows.Any(static row => row.Quarantined) ? Messages.ReconciledInThisRun : rows.Any(static row => row.ProofPending) ? Messages.ExecAwaitingProof : Messages.ExecProofFromReality;
            // Risk text comes from RiskGuard's global state, not from the rows. Paused is checked
            // before the Report and Enforce flags.
            var policy = RiskGuard.GetSettings();
            _risk.Text = RiskGuard.IsPaused() ? Messages.RiskPaused
                : !policy.Report ? Messages.RiskReportingOff
                : policy.Enforce ? Messages.RiskEnforced : Messages.RiskObserving;
            // The alert count is formatted with the invariant culture so its digits do not vary
            // with locale.
            _risk.Text += Messages.AlertCountLabel + RiskGuard.AlertCount().ToString(System.Globalization.CultureInfo.InvariantCulture) + Messages.AlertCountSuffix;
            LayoutForCurrentWidth();
        }
        finally { ResumeLayout(performLayout: false); }
        // Repaints connectors for the new row positions and the new _running and _sourceOnline
        // values.
        _canvas.Invalidate();
    }

    /// <summary>
    /// Keeps at most the last four characters of the invariant text. Example: 123456 gives 3456, 42
    /// stays 42, and -12345 gives 2345.
    /// </summary>
    internal static string FormatChannelId(long account)
    {
        var value = account.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Messages.Account + (value.Length > 4 ? value[^4..] : value);
    }

    internal static string FormatLastSeen(AccountSnapshot channel)
    {
        if (!channel.LastSeenAt.HasValue)
            return Messages.NOSNAPSHOT;
        // Age is measured against DateTime.UtcNow and clamped at zero, so a timestamp in the
        // future shows 0.
        var seconds = Math.Max(0, (int)(DateTime.UtcNow - channel.LastSeenAt.Value).TotalSeconds);
        // Rows that are not ready or are quarantined show a clock time converted with ToLocalTime
        // instead of an age. The not-ready suffix wins when both conditions hold.
        if (!channel.Ready || channel.Quarantined)
            return Messages.LastSeenPrefix + channel.LastSeenAt.Value.ToLocalTime().ToString(Messages.ClockFormat) + (!channel.Ready ? Messages.UnregisteredSuffix : Messages.QuarantinedSuffix);
        // Example: last seen 90 seconds ago gives the age prefix, 90, and the age suffix.
        return Messages.AgePrefix + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + Messages.AgeSuffix;
    }

    private static int MeasuredHeight(Label label, int width) => MeasuredHeight(label.Text, label.Font, width);

    /// <summary>
    /// Wrapped height at the given width, never less than one line of the font. Empty text is
    /// measured with a probe string so it still takes a line, and width is clamped to at least 1.
    /// </summary>
    private static int MeasuredHeight(string? text, Font font, int width) =>
        Math.Max(Theme.MeasureLineHeight(font), TextRenderer.MeasureText(
            string.IsNullOrEmpty(text) ? Messages.MeasureProbe : text,
            font,
            new Size(Math.Max(1, width), int.MaxValue),
            TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height);

    /// <summary>
    /// Resize and layout both relayout; the _laying guard absorbs the calls that the layout itself
    /// triggers.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutForCurrentWidth();
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        LayoutForCurrentWidth();
    }

    private void LayoutForCurrentWidth()
    {
        // Skips while construction is unfinished, during a nested call, or below a scaled width of
        // 240, in which case the previous bounds stay.
        if (_heading == null || _laying || ClientSize.Width < Theme.ScaleForDpi(240)) return;
        _laying = true;
        try
        {
            var pad = Theme.ScaleForDpi(20);
            var gap = Theme.ScaleForDpi(8);
            var width = ClientSize.Width;
            // At a scaled width of 800 or more, recon and risk move to a 206-wide right column.
            // Below that they stack under the canvas in two columns.
            var split = width >= Theme.ScaleForDpi(800);
            var accountsValue = split ? Theme.ScaleForDpi(206) : 0;
            // Example at 100% scale and width 1000: split, contentWidth is 1000 - 230 = 770 and
            // inner is 730.
            var contentWidth = width - (split ? accountsValue + Theme.ScaleForDpi(24) : 0);
            var inner = contentWidth - pad * 2;
            var sessionHeadingHeight = Theme.MeasureLineHeight(_heading.Font) + gap;
            // Heading takes the left half and counts the right. counts gets inner - inner / 2, so
            // an odd pixel goes to it.
            _heading.SetBounds(pad, pad, inner / 2, sessionHeadingHeight);
            _counts.SetBounds(pad + inner / 2, pad, inner - inner / 2, sessionHeadingHeight);
            _counts.TextAlign = ContentAlignment.TopRight;
            // Source column fits the widest single-line source label, with state including its dot
            // indent, plus 2, and is at least 124 wide.
            _sourceWidth = Math.Max(Theme.ScaleForDpi(124), new[]
            {
                _sourceEyebrow, _sourceName, _sourceKind, _sourceState
            }.Max(MeasuredSourceWidth) + Theme.ScaleForDpi(2));
            // _wireX is the right edge of the source column, where the connector starts; rows
            // begin 40 further right.
            _wireX = pad + _sourceWidth;
            var accountLeft = _wireX + Theme.ScaleForDpi(40);
            var accountWidth = Math.Max(Theme.ScaleForDpi(140), inner - _sourceWidth - Theme.ScaleForDpi(40));
            // Row heights depend on the text ApplyRows has already set, so rows must be filled
            // before this pass.
            var rowHeights = _lines.Select(line => line.MeasureHeight(accountWidth)).ToArray();
            _bodyTop = pad + sessionHeadingHeight + gap;
            var chipHeight = _operationChips.Max(static chip => Theme.MeasureLineHeight(chip.Font)) + Theme.ScaleForDpi(6);
            var sourceHeight = new[] { _sourceEyebrow, _sourceName, _sourceKind, _sourceState }
                .Sum(static label => Theme.MeasureLineHeight(label.Font)) + chipHeight * 2 + Theme.ScaleForDpi(28);
            // Body height is the largest of 194, the source block and the total row heights; the
            // source block is then centred vertically in it.
            _bodyHeight = Math.Max(Math.Max(Theme.ScaleForDpi(194), sourceHeight), rowHeights.Sum());
            var sourceY = _bodyTop + (_bodyHeight - sourceHeight) / 2;
            foreach (var label in new[] { _sourceEyebrow, _sourceName, _sourceKind, _sourceState })
            {
                // State is indented 14 so the status dot painted by Canvas_Paint fits on its left.
                var indent = ReferenceEquals(label, _sourceState) ? Theme.ScaleForDpi(14) : 0;
                label.SetBounds(pad + indent, sourceY, _sourceWidth - indent, Theme.MeasureLineHeight(label.Font));
                // After the kind label the gap is 8, otherwise 4. After the loop, sourceY is where
                // the chip grid starts.
                sourceY = label.Bottom + Theme.ScaleForDpi(ReferenceEquals(label, _sourceKind) ? 8 : 4);
            }
            // Example: index 3 goes to column 3 % 2 = 1 (x = pad + 46) and row 3 / 2 = 1.
            for (var index = 0; index < _operationChips.Length; index++)
                _operationChips[index].SetBounds(
                    pad + (index % 2) * Theme.ScaleForDpi(46),
                    sourceY + (index / 2) * (chipHeight + Theme.ScaleForDpi(4)),
                    Theme.ScaleForDpi(42),
                    chipHeight);

            var y = _bodyTop;
            for (var index = 0; index < _lines.Count; index++)
            {
                var line = _lines[index];
                // Spare body height is shared evenly with integer division. Example: body 300 with
                // rows of 84 and 84 adds 132 / 2 = 66 to each, making 150 apiece. Max(1, ...)
                // avoids dividing by zero when there are no rows.
                var height = rowHeights[index] + (_bodyHeight - rowHeights.Sum()) / Math.Max(1, _lines.Count);
                line.SetBounds(accountLeft, y, accountWidth, height);
                y += height;
            }
            var actionTop = _bodyTop + _bodyHeight + gap;
            // Action strip: policy text on the left, with the two link buttons right-aligned.
            // Policy wraps into whatever width the buttons leave, at least 1.
            var buttonsWidth = _all.PreferredSize.Width + _mapping.PreferredSize.Width + gap;
            var policyHeight = Math.Max(_all.PreferredSize.Height, MeasuredHeight(_policy, Math.Max(1, inner - buttonsWidth - gap)));
            _policy.SetBounds(pad, actionTop, Math.Max(1, inner - buttonsWidth - gap), policyHeight);
            _all.SetBounds(pad + inner - buttonsWidth, actionTop, _all.PreferredSize.Width, policyHeight);
            _mapping.SetBounds(_all.Right + gap, actionTop, _mapping.PreferredSize.Width, policyHeight);
            var canvasBottom = actionTop + policyHeight + pad;
            _canvas.SetBounds(0, 0, contentWidth, canvasBottom);
            // Split: x is contentWidth + 46, top is 0 and width is 184. Stacked: two equal columns
            // start 24 below the canvas.
            var left = split ? contentWidth + Theme.ScaleForDpi(46) : pad;
            var secondTop = split ? 0 : _canvas.Bottom + Theme.ScaleForDpi(24);
            var columnWidth = split ? accountsValue - Theme.ScaleForDpi(22) : (width - pad * 2 - gap) / 2;
            _reconHeading.SetBounds(left, secondTop, columnWidth, Theme.MeasureLineHeight(_reconHeading.Font));
            _recon.SetBounds(left, _reconHeading.Bottom + Theme.ScaleForDpi(12), columnWidth, MeasuredHeight(_recon, columnWidth));
            _reconLink.SetBounds(left, _recon.Bottom + gap, columnWidth, Math.Max(Theme.ScaleForDpi(28), _reconLink.PreferredSize.Height));
            // In split mode the risk block sits under recon; when stacked it sits beside it.
            var second = split ? left : left + columnWidth + gap;
            var secondY = split ? _reconLink.Bottom + Theme.ScaleForDpi(32) : secondTop;
            _riskHeading.SetBounds(second, secondY, columnWidth, Theme.MeasureLineHeight(_riskHeading.Font));
            _risk.SetBounds(second, _riskHeading.Bottom + Theme.ScaleForDpi(12), columnWidth, MeasuredHeight(_risk, columnWidth));
            _riskLink.SetBounds(second, _risk.Bottom + gap, columnWidth, Math.Max(Theme.ScaleForDpi(28), _riskLink.PreferredSize.Height));
            // Own height follows the lowest child plus pad. The resize this raises is ignored
            // because _laying is still set.
            var sectionHeight = split
                ? Math.Max(actionTop + policyHeight, _riskLink.Bottom)
                : Math.Max(_riskLink.Bottom, _reconLink.Bottom);
            Height = sectionHeight + pad;
            // Repaints this control so OnPaint redraws the divider rules for the new arrangement.
            Invalidate();
        }
        finally { _laying = false; }
    }

    private void Canvas_Paint(object? sender, PaintEventArgs e)
    {
        if (_heading == null) return;
        var pad = Theme.ScaleForDpi(20);
        var gap = Theme.ScaleForDpi(8);
        var railY = _bodyTop + _bodyHeight / 2;
        var graphics = e.Graphics;
        // Clearing to the page background first lets the rounded corners of the surface fill show
        // that colour.
        graphics.Clear(Theme.Background());
        using (var paper = new SolidBrush(Theme.Surface2()))
        using (var bounds = ItemTile.MakeRoundedPath(_canvas.ClientRectangle, Theme.ScaleForDpi(8)))
            graphics.FillPath(paper, bounds);
        // Status dot beside the state label, OK colour when the source is online and idle colour
        // otherwise.
        using (var indicator = new SolidBrush(_sourceOnline ? Theme.StatusOk() : Theme.StatusIdle()))
            graphics.FillEllipse(indicator, pad + Theme.ScaleForDpi(2), _sourceState.Top + (_sourceState.Height - Theme.ScaleForDpi(6)) / 2, Theme.ScaleForDpi(6), Theme.ScaleForDpi(6));
        using (var rule = new Pen(Theme.Border2()))
            graphics.DrawLine(rule, pad, _policy.Top - gap, _canvas.Width - pad, _policy.Top - gap);
        // The rail colour depends on _running and is recorded for GetStateColor and
        // GetLastRunning.
        var accent = Theme.BlendColors(_running ? Theme.Accent2() : Theme.TextFaint2(),
            Theme.Surface2(), _running ? 0.4f : 0.5f);
        _metricAccent = accent;
        _metricAccentRunning = _running;
        var joinAccent = Theme.BlendColors(accent, Theme.Surface2(), 0.25f);
        using var emphasis = new Pen(accent, 1);
        using var join = new Pen(joinAccent, 1);
        // A short stub runs from _wireX to branchX at the body's mid-height. Each row then gets a
        // vertical from the rail to its middle and a horizontal ending gap pixels before the row.
        // Without rows only the background is drawn.
        var branchX = _wireX + gap;
        if (_lines.Count > 0)
            graphics.DrawLine(join, _wireX, railY, branchX, railY);
        foreach (var line in _lines)
        {
            var y = line.Top + line.Height / 2;
            graphics.DrawLine(emphasis, branchX, railY, branchX, y);
            graphics.DrawLine(join, branchX, y, line.Left - gap, y);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Guards paints that arrive before the constructor has assigned these controls.
        if (_reconHeading == null || _riskHeading == null || _canvas == null) return;
        using var rule = new Pen(Theme.Border2());
        // A recon heading to the right of the canvas means split layout: a vertical rule 24 right
        // of the canvas and a horizontal one above risk. Otherwise a single rule is drawn above
        // the stacked columns.
        if (_reconHeading.Left > _canvas.Right)
        {
            var x = _canvas.Right + Theme.ScaleForDpi(24);
            e.Graphics.DrawLine(rule, x, 0, x, _canvas.Bottom);
            e.Graphics.DrawLine(rule, _reconHeading.Left, _riskHeading.Top - Theme.ScaleForDpi(16), Width, _riskHeading.Top - Theme.ScaleForDpi(16));
        }
        else e.Graphics.DrawLine(rule, Theme.ScaleForDpi(20), _reconHeading.Top - Theme.ScaleForDpi(12), Width - Theme.ScaleForDpi(20), _reconHeading.Top - Theme.ScaleForDpi(12));
    }

    /// <summary>
    /// Single-line width, with the state label adding the same 14 indent used in layout.
    /// </summary>
    private int MeasuredSourceWidth(Label label) =>
        TextRenderer.MeasureText(
            label.Text,
            label.Font,
            Size.Empty,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + (ReferenceEquals(label, _sourceState) ? Theme.ScaleForDpi(14) : 0);

    private OperationChip Chip(string text, int index)
    {
        // Adds itself to _canvas, so _canvas must exist before the chips are built.
        var chip = new OperationChip(text) { Name = Messages.OperationChip + index.ToString() };
        _canvas.Controls.Add(chip);
        return chip;
    }

    /// <summary>
    /// Each link forwards to its event and does nothing when there are no subscribers.
    /// </summary>
    private void AllButton_Click(object? sender, EventArgs e) => AllConnectionsRequested?.Invoke();
    private void MappingButton_Click(object? sender, EventArgs e) => MappingRequested?.Invoke();
    private void ReconButton_Click(object? sender, EventArgs e) => ReconRequested?.Invoke();
    private void RiskButton_Click(object? sender, EventArgs e) => RiskRequested?.Invoke();

    /// <summary>
    /// Owner-drawn button. The panel sets its public fields and then invalidates it; it has no text
    /// of its own.
    /// </summary>
    private sealed class ChannelRow : Button
    {
        internal AccountSnapshot Data = default!;
        internal string TitleText = default!;
        internal string DetailText = default!;
        internal string StampText = default!;
        internal string StateText = default!;
        internal Color StateInk;
        private bool _hover;

        internal ChannelRow()
        {
            AutoSize = false;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Margin = Padding.Empty;
            Font = Theme.BodySmallBoldFont();
            Cursor = Cursors.Hand;
            UseVisualStyleBackColor = false;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Text column width: row width minus 188, at least 100, leaving 42 for the badge on the
        /// left and a state column on the right.
        /// </summary>
        private int DataWidth => Math.Max(Theme.ScaleForDpi(100), Width - Theme.ScaleForDpi(188));

        internal int MeasureHeight(int width)
        {
            // Same formula as DataWidth, but from a given width, so layout can predict height
            // before bounds are set.
            var dataWidth = Math.Max(Theme.ScaleForDpi(100), width - Theme.ScaleForDpi(188));
            // Three wrapped text blocks plus 32, with a floor of 84.
            return Math.Max(Theme.ScaleForDpi(84), ChannelListPanel.MeasuredHeight(TitleText, Font, dataWidth)
                + ChannelListPanel.MeasuredHeight(DetailText, Theme.CaptionFont(), dataWidth)
                + ChannelListPanel.MeasuredHeight(StampText, Theme.CaptionFont(), dataWidth) + Theme.ScaleForDpi(32));
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // Forces a bold font at least as large as the theme's; setting Font raises this again,
            // and the second pass then reaches base.
            if (!Font.Bold || Font.SizeInPoints < Theme.BodySmallBoldFont().SizeInPoints)
                Font = Theme.BodySmallBoldFont();
            else base.OnFontChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.Clear(_hover ? Theme.SurfaceAlt2() : Theme.Surface2());
            var pad = Theme.ScaleForDpi(12);
            var valueWidth = Theme.ScaleForDpi(30);
            var valueHeight = Theme.ScaleForDpi(33);
            var left = Theme.ScaleForDpi(42);
            // A 30 by 33 badge, centred vertically at the left edge.
            var bounds = new Rectangle(0, Height / 2 - valueHeight / 2, valueWidth, valueHeight);
            using (var paper = new SolidBrush(Theme.SurfaceAlt2()))
            using (var rectBounds = ItemTile.MakeRoundedPath(bounds, Theme.ScaleForDpi(5)))
                graphics.FillPath(paper, rectBounds);
            // The shared-source account shows a badge text in place of its account value.
            Draw(Data.Account == Messages.SharedSourceAccount ? Messages.SharedSourceBadge : Data.Account, Theme.CaptionFont(), bounds, Theme.TextMuted2(),
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            // Total text height here adds 8, not the 32 used by MeasureHeight; the block is
            // centred but kept at least pad from the top.
            var textHeight = ChannelListPanel.MeasuredHeight(TitleText, Font, DataWidth)
                + ChannelListPanel.MeasuredHeight(DetailText, Theme.CaptionFont(), DataWidth)
                + ChannelListPanel.MeasuredHeight(StampText, Theme.CaptionFont(), DataWidth) + Theme.ScaleForDpi(8);
            var y = Math.Max(pad, (Height - textHeight) / 2);
            var titleHeight = ChannelListPanel.MeasuredHeight(TitleText, Font, DataWidth);
            var account = Data.Account ?? Messages.Blank;
            // When the title starts with the account, the remainder is drawn as a smaller muted
            // suffix beside the bold account. Otherwise the whole title becomes the suffix.
            var suffix = TitleText != null && TitleText.StartsWith(account, StringComparison.Ordinal)
                ? TitleText[account.Length..].Trim()
                : TitleText;
            var accountWidth = TextRenderer.MeasureText(
                account,
                Font,
                Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            Draw(account, Font, new Rectangle(left, y, Math.Max(1, accountWidth + Theme.ScaleForDpi(4)), titleHeight), Theme.Text2(),
                TextFormatFlags.SingleLine);
            // The suffix uses a 9-point regular font at this control's DPI and starts 8 past the
            // account's measured width.
            if (!string.IsNullOrEmpty(suffix))
                Draw(suffix, Theme.GetFontAtDpi(9f, Compat.DeviceDpi(this), FontStyle.Regular), new Rectangle(
                        left + accountWidth + Theme.ScaleForDpi(8),
                        y,
                        Math.Max(1, DataWidth - accountWidth - Theme.ScaleForDpi(8)),
                        titleHeight),
                    Theme.TextMuted2(), TextFormatFlags.SingleLine);
            y += titleHeight + Theme.ScaleForDpi(4);
            var detailHeight = ChannelListPanel.MeasuredHeight(DetailText, Theme.CaptionFont(), DataWidth);
            Draw(DetailText, Theme.CaptionFont(), new Rectangle(left, y, DataWidth, detailHeight), Theme.TextMuted2());
            y += detailHeight + Theme.ScaleForDpi(4);
            // The stamp turns to the warning colour for quarantined snapshots.
            Draw(StampText, Theme.CaptionFont(), new Rectangle(left, y, DataWidth, ChannelListPanel.MeasuredHeight(StampText, Theme.CaptionFont(), DataWidth)), Data.Quarantined ? Theme.StatusWarn() : Theme.TextFaint2());
            // Example at 100% scale, width 500: DataWidth is 312, stateX is 42 + 312 + 12 = 366
            // and stateWidth is 134.
            var stateX = left + DataWidth + Theme.ScaleForDpi(12);
            var stateWidth = Width - stateX;
            var measuredStateHeight = ChannelListPanel.MeasuredHeight(StateText, Theme.CaptionFont(), stateWidth);
            var stateBlockHeight = measuredStateHeight + Theme.ScaleForDpi(4) + Theme.MeasureLineHeight(Theme.CaptionFont());
            var stateY = Math.Max(pad, (Height - stateBlockHeight) / 2);
            Draw(StateText, Theme.CaptionFont(), new Rectangle(stateX, stateY, stateWidth, measuredStateHeight), StateInk, TextFormatFlags.WordBreak | TextFormatFlags.Right);
            // A second right-aligned line under the state, chosen by readiness and by whether this
            // is the shared-source account, with a fixed text appended.
            Draw((Data.Ready ? Data.Account == Messages.SharedSourceAccount ? Messages.EvidenceParticipationNotYetSeen : Messages.PresenceIsParticipationMayStillLack : Messages.RegistrationDoesNotAdmitTraffic) + Messages.BindingBlockingProofRowGoverns, Theme.CaptionFont(),
                new Rectangle(stateX, stateY + measuredStateHeight + Theme.ScaleForDpi(4), stateWidth, Theme.MeasureLineHeight(Theme.CaptionFont())),
                Theme.TextFaint2(), TextFormatFlags.WordBreak | TextFormatFlags.Right);
            using (var rule = new Pen(Theme.Border2())) graphics.DrawLine(rule, left, Height - 1, Width, Height - 1);
            // The focus rectangle is drawn only when the control is focused and keyboard cues are
            // on.
            if (Focused && ShowFocusCues)
            {
                var focus = ClientRectangle;
                focus.Inflate(-Theme.ScaleForDpi(2), -Theme.ScaleForDpi(2));
                ControlPaint.DrawFocusRectangle(graphics, focus, Theme.Accent2(), Theme.Surface2());
            }

            // Every text draw adds NoPadding, NoPrefix and TextBoxControl and wraps by default;
            // null text is drawn as blank.
            void Draw(string? text, Font font, Rectangle area, Color color,
                TextFormatFlags flags = TextFormatFlags.WordBreak)
            { TextRenderer.DrawText(graphics, text ?? Messages.Blank, font, area, color, flags | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl); }
        }

        /// <summary>
        /// Hover only changes the background colour, so a repaint is enough.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        { base.OnMouseEnter(e); _hover = true; Invalidate(); }

        protected override void OnMouseLeave(EventArgs e)
        { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        /// <summary>
        /// Focus changes repaint to show or hide the focus rectangle.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }

    /// <summary>
    /// Small outlined label drawn as a rounded rectangle.
    /// </summary>
    private sealed class OperationChip : Control
    {
        internal OperationChip(string text)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Text = text;
            Font = Theme.CaptionFont();
            BackColor = Theme.Surface2();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            var container = Parent;
            var appearance = Theme.Surface2();
            // Uses the nearest ancestor with a non-transparent BackColor, falling back to
            // Surface2, so the area outside the rounded corners matches what is behind the chip.
            while (container != null)
            {
                if (container.BackColor.A != 0)
                {
                    appearance = container.BackColor;
                    break;
                }
                container = container.Parent;
            }
            using (var parent = new SolidBrush(appearance))
                graphics.FillRectangle(parent, ClientRectangle);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the one-pixel outline inside the client area; Max(1,
            // ...) covers zero-size chips.
            using (var bounds = ItemTile.MakeRoundedPath(new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Theme.ScaleForDpi(3)))
            using (var rule = new Pen(Theme.Border2())) graphics.DrawPath(rule, bounds);
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, Theme.TextMuted2(),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix);
        }
    }
}
