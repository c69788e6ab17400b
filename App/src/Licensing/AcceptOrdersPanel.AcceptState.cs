/*
 * Tracks, shows and saves which relay targets accept orders, and lays out the card, mirror list
 * and recent-activity block that report it. The accept flag for each target comes from the running
 * relay when there is one, and otherwise from a local map filled from the accept-orders file,
 * where every known key starts as accepting. Changing a flag updates the local map, then the
 * running relay, then the file, then the card. RefreshAcceptCard is the central refresh. It
 * rebuilds the session list, resets the mode radios, rewrites the status and scope texts,
 * refreshes the mirror, and reflows the card only when its text signature changes or the card is
 * squeezed. The rest are diagnostic accessors, timing probes and row-fitting helpers for the page
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App;
using AtasBridgeRelay;
using DeployUi;
using LayoutAudit;

namespace Licensing;

internal sealed partial class AcceptOrdersPanel : UserControl
{
    /// <summary>
    /// Rebuilds _acceptLocal from scratch. Every key in Relay.TargetKeys starts as accepting, then
    /// the pairs parsed from the accept-orders file overwrite them, and file keys not in TargetKeys
    /// are added as well. If reading or parsing throws, the map keeps whatever it held at that
    /// point and only a log line is written.
    /// </summary>
    private void LoadAcceptLocalState()
    {
        _acceptLocal.Clear();
        foreach (string key in Relay.TargetKeys)
        {
            _acceptLocal[key] = true;
        }

        try
        {
            foreach (KeyValuePair<string, bool> kv in Relay.ParseAcceptOrders(Relay.ReadAcceptOrdersFile(Relay.AcceptOrdersPath)))
            {
                _acceptLocal[kv.Key] = kv.Value;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.asR() + ex.Message);
        }
    }

    /// <summary>
    /// A running relay's answer takes precedence. If the relay throws, the exception is swallowed
    /// and the local map answers instead. A key with no local entry counts as accepting, so an
    /// unknown key gives true and a key stored as false gives false.
    /// </summary>
    private bool IsTargetAccepting(string key)
    {
        try
        {
            if (_relay is not null && _relay.IsRunning)
            {
                return _relay.TargetAcceptsOrders(key);
            }
        }
        catch
        {
        }

        return !_acceptLocal.TryGetValue(key, out bool local) || local;
    }

    /// <summary>
    /// Writes the file only when Relay.PersistAcceptOrders is set. It reads each flag through
    /// IsTargetAccepting, so while the relay runs the relay's view is what gets saved. A false
    /// return from the write shows a status message on the owner, and exceptions are only logged.
    /// </summary>
    private void PersistAcceptOrders()
    {
        try
        {
            if (!Relay.PersistAcceptOrders)
            {
                return;
            }

            // One line per target key in TargetKeys order. For example, keys A (accepting) and B
            // (not accepting) give "A=1\nB=0\n".
            StringBuilder file = new StringBuilder();
            foreach (string key in Relay.TargetKeys)
            {
                file.Append(key).Append('=').Append(IsTargetAccepting(key) ? '1' : '0').Append('\n');
            }

            if (!Relay.WriteAcceptOrdersFile(Relay.AcceptOrdersPath, file.ToString()))
            {
                _ctx.Owner.SetStatusText(Resources.Messages.asr());
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.asS() + ex.Message);
        }
    }

    /// <summary>
    /// The local map is set first so that, with no running relay, the IsTargetAccepting calls
    /// inside PersistAcceptOrders and the refresh already see the new value. With a running relay,
    /// the relay is updated before persisting because persisting reads back from it.
    /// </summary>
    private void SetTargetAccepting(string key, bool on)
    {
        try
        {
            _acceptLocal[key] = on;
            if (_relay is not null && _relay.IsRunning)
            {
                _relay.SetTargetAcceptOrders(key, on);
            }

            PersistAcceptOrders();
            RefreshAcceptCard();
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.ass() + key + Resources.Messages.asT() + ex.Message);
        }
    }

    /// <summary>
    /// Recomputes everything the accept card shows from the current flags and relay state.
    /// Exceptions from any step, including those thrown by RefreshMirrorAndStatus, are caught here
    /// and logged, so the card may be left partly updated.
    /// </summary>
    private void RefreshAcceptCard()
    {
        try
        {
            if (_acceptCard is null)
            {
                return;
            }

            bool running = _relay is not null && _relay.IsRunning;
            List<RelayTargetInfo> infos = null;
            // A failure to read target infos is treated as having none, so the session list ends
            // up empty instead of aborting the refresh.
            if (running)
            {
                try
                {
                    infos = _relay.TargetInfos();
                }
                catch
                {
                    infos = null;
                }
            }

            _acceptSessions.Clear();
            // _acceptSessions must be refilled before UpdateAcceptStatus and RefreshScopeNote run,
            // because both read this list.
            _acceptSessions.AddRange(DescribeSessions(infos));

            // The flag is raised only while the radios' Enabled and Checked values are written,
            // and the finally clears it even if that throws.
            _acceptSyncing = true;
            StringBuilder sig = new StringBuilder();
            string presetKey;
            try
            {
                _acceptOnlineKeys.Clear();
                // Only non-null entries that are both online and accepting are collected. When the
                // relay is stopped or its infos could not be read, the set stays empty.
                if (running && infos is not null)
                {
                    foreach (RelayTargetInfo info in infos)
                    {
                        if (info is not null && info.Online && info.AcceptOrders)
                        {
                            _acceptOnlineKeys.Add(info.Key);
                        }
                    }
                }

                string preset = CurrentAcceptMode();
                foreach (KeyValuePair<string, RadioButton> pair in _acceptModeRadios)
                {
                    if (pair.Value is null)
                    {
                        continue;
                    }

                    // Radios are disabled while the relay runs. The radio whose key equals the
                    // current mode, compared case-insensitively, is checked and all others are
                    // cleared, so if the mode matches no radio key, none is checked.
                    pair.Value.Enabled = !running;
                    pair.Value.Checked = string.Equals(pair.Key, preset, StringComparison.OrdinalIgnoreCase);
                }

                sig.Append(Resources.Messages.ast()).Append(preset).Append('|');
            }
            finally
            {
                _acceptSyncing = false;
            }

            UpdateAcceptStatus();
            RefreshMirrorAndStatus();
            // The signature joins the mode and the final status text. Two refreshes with the same
            // mode and text, on a card at least as tall as its table, reflow only once.
            sig.Append(_acceptStatus is null ? Resources.Messages.c() : _acceptStatus.Text);
            presetKey = sig.ToString();
            // Counts as squeezed only when both heights are positive and the card is shorter than
            // its table, so a control not yet laid out (height 0) never forces a reflow.
            bool squeezed = _acceptCard is not null && _acceptTable is not null && _acceptCard.Height > 0 && _acceptTable.Height > 0 && _acceptCard.Height < _acceptTable.Height;
            if (presetKey != _acceptTextSig || squeezed)
            {
                _acceptTextSig = presetKey;
                ReflowAcceptCard();
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.asU() + ex.Message);
        }
    }

    /// <summary>
    /// Tries the modes in AcceptModes order and returns the first whose preset agrees with
    /// IsTargetAccepting on every key it lists. Modes with a null preset are skipped, and an empty
    /// preset matches at once. For example, preset {A:true, B:false} with both targets accepting
    /// fails at B and the next mode is tried. With no match it returns Resources.Messages.c().
    /// </summary>
    private string CurrentAcceptMode()
    {
        foreach (string m in AcceptModes)
        {
            Dictionary<string, bool> preset = Relay.ModePreset(m);
            if (preset is null)
            {
                continue;
            }

            bool match = true;
            foreach (KeyValuePair<string, bool> kv in preset)
            {
                if (IsTargetAccepting(kv.Key) != kv.Value)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return m;
            }
        }

        return Resources.Messages.c();
    }

    /// <summary>
    /// Counts the accepting targets. `only` ends as the last accepting key in TargetKeys order,
    /// which BuildStatusLine uses only when exactly one target is on.
    /// </summary>
    private void UpdateAcceptStatus()
    {
        if (_acceptStatus is null)
        {
            return;
        }

        bool running = _relay is not null && _relay.IsRunning;
        int on = 0;
        string only = Resources.Messages.c();
        foreach (string key in Relay.TargetKeys)
        {
            if (!IsTargetAccepting(key))
            {
                continue;
            }

            on++;
            only = key;
        }

        StatusLine status = BuildStatusLine(running, on, only, _acceptSessions, CurrentAcceptMode());
        _acceptStatus.Text = status.Text;
        _acceptStatus.ForeColor = status.Color;
        RefreshScopeNote(running, on);
    }

    /// <summary>
    /// Static and driven only by its arguments, so the text and colour can be worked out apart from
    /// the panel. A stopped relay with at least one accepting target returns early with muted text.
    /// Zero accepting targets gives the bad colour. One accepting target reports its own sessions.
    /// Two or more gives the warning colour. A null or empty preset adds a prefix in every branch,
    /// because the early return applies the same prefix itself.
    /// </summary>
    internal static StatusLine BuildStatusLine(bool running, int on, string only, List<AcceptSession> sessions, string preset)
    {
        StatusLine display = new StatusLine();
        string st = running ? Resources.Messages.c() : Resources.Messages.asu();
        sessions ??= new List<AcceptSession>();
        // Three labels: one for preset dz, one for preset ED, and a third for anything else,
        // including the no-match result.
        string modeLabel = string.Equals(preset, Resources.Messages.dz(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.EA() : string.Equals(preset, Resources.Messages.ED(), StringComparison.OrdinalIgnoreCase) ? Resources.Messages.bc() : Resources.Messages.asV();

        if (!running && on > 0)
        {
            display.Text = Resources.Messages.asv() + modeLabel + Resources.Messages.asW();
            display.Color = Theme.MutedText();
            if (string.IsNullOrEmpty(preset))
            {
                display.Text = Resources.Messages.asw() + display.Text;
            }

            return display;
        }

        if (on == 0)
        {
            display.Text = Resources.Messages.asX() + st;
            display.Color = Theme.StatusBad();
        }
        else if (on == 1)
        {
            // Only sessions whose key equals `only`, compared case-insensitively, are counted. For
            // example, with only="A" and sessions A (channel bg), A (other channel) and B, count
            // is 2 and workbenchCount is 1. That makes live true but the colour the warning one,
            // since the OK colour needs exactly one session.
            int count = 0;
            int workbenchCount = 0;
            foreach (AcceptSession s in sessions)
            {
                if (!string.Equals(s.Key, only, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                count++;
                if (s.Channel == Resources.Messages.bg())
                {
                    workbenchCount++;
                }
            }

            bool live = running && count > 0;
            string wb = Resources.Messages.c();
            if (live)
            {
                wb = Resources.Messages.asx() + count.ToString() + Resources.Messages.Lj() + (workbenchCount > 0 ? Resources.Messages.asY() : Resources.Messages.c()) + Resources.Messages.jB();
            }

            display.Text = (running && !live ? Resources.Messages.aOe() : running ? Resources.Messages.Rg() : Resources.Messages.c()) + Resources.Messages.asv() + modeLabel + Resources.Messages.jB() + wb + (running && !live ? Resources.Messages.asy() : Resources.Messages.c()) + (count > 1 ? Resources.Messages.asZ() : Resources.Messages.c()) + st;
            display.Color = running ? live && count == 1 ? Theme.StatusOk() : Theme.StatusWarn() : Theme.MutedText();
        }
        else
        {
            // Here all sessions are counted, not just those of one key, and the longer text is
            // used only when the relay runs and at least one session exists.
            if (running && sessions.Count > 0)
            {
                int workbenchCount = 0;
                foreach (AcceptSession s in sessions)
                {
                    if (s.Channel == Resources.Messages.bg())
                    {
                        workbenchCount++;
                    }
                }

                display.Text = Resources.Messages.asz() + modeLabel + Resources.Messages.aTA() + sessions.Count.ToString() + Resources.Messages.Lj() + (workbenchCount > 0 ? Resources.Messages.aTa() : Resources.Messages.c()) + Resources.Messages.jB() + st + (sessions.Count > 1 ? Resources.Messages.aTB() : Resources.Messages.c());
            }
            else
            {
                display.Text = Resources.Messages.asz() + modeLabel + Resources.Messages.aTb() + st;
            }

            display.Color = Theme.StatusWarn();
        }

        if (string.IsNullOrEmpty(preset))
        {
            display.Text = Resources.Messages.asw() + display.Text;
        }

        return display;
    }

    /// <summary>
    /// Re-reads the file into the local map and then refreshes. While a relay runs, the shown flags
    /// still come from the relay.
    /// </summary>
    public void ReloadAcceptOrders()
    {
        LoadAcceptLocalState();
        RefreshAcceptCard();
    }

    /// <summary>
    /// Returns false when there is no relay, and otherwise whatever the relay's tick reports.
    /// </summary>
    public bool PollAcceptReload()
    {
        return _relay is not null && _relay.TickAcceptOrdersReload();
    }

    /// <summary>
    /// Builds a relay only once; a later call returns early while _relay is set. A null config
    /// falls back to a default RelayConfig. If LoadAcceptOrdersFromFile throws, the error is logged
    /// and _relay stays assigned.
    /// </summary>
    public void StartRelay(RelayConfig config)
    {
        try
        {
            if (_relay is not null)
            {
                return;
            }

            RelayConfig rc = config ?? new RelayConfig();
            _relay = new Relay(rc);
            _relay.LoadAcceptOrdersFromFile();
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.aTC() + ex.Message);
        }
    }

    public Relay GetRelay()
    {
        return _relay;
    }

    /// <summary>
    /// Preset ED forces acceptance and preset dz forbids it. Any other preset defers to the
    /// workbench target's own flag. These comparisons use ordinal, case-sensitive equality.
    /// </summary>
    internal static bool ResolveAcceptMode(string preset, bool workbenchAccepts)
    {
        if (preset == Resources.Messages.ED())
        {
            return true;
        }

        if (preset == Resources.Messages.dz())
        {
            return false;
        }

        return workbenchAccepts;
    }

    /// <summary>
    /// The workbench flag passed in is the accepting state of the key returned by
    /// Resources.Messages.hy().
    /// </summary>
    private bool ShouldAccept()
    {
        return ResolveAcceptMode(CurrentAcceptMode(), IsTargetAccepting(Resources.Messages.hy()));
    }

    /// <summary>
    /// Any exception counts as not accepting.
    /// </summary>
    internal bool TryShouldAccept()
    {
        try
        {
            return ShouldAccept();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the reference only when a relay exists and has stopped, so the next StartRelay builds
    /// a new one. A running relay is kept.
    /// </summary>
    public void ReleaseRelayIfStopped()
    {
        try
        {
            if (_relay is null)
            {
                return;
            }

            if (_relay.IsRunning)
            {
                return;
            }

            _relay = null;
        }
        catch
        {
        }
    }

    public void RefreshOrdersView()
    {
        RefreshStatus();
    }

    /// <summary>
    /// DateTime.MinValue stands for "no relay" here.
    /// </summary>
    public DateTime GetAcceptOrdersReloadStamp()
    {
        return _relay?.AcceptOrdersReloadStamp ?? DateTime.MinValue;
    }

    /// <summary>
    /// Builds a one-line diagnostic string. It holds the status text, the current mode, each
    /// radio's checked state, enabled radios out of the total, each key's flag, the running state,
    /// the accepting count, a session count and summary, the two relayout counters, and the card
    /// height (-1 when there is no card). Any exception becomes returned text rather than being
    /// thrown.
    /// </summary>
    public string DescribeState2()
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.Messages.aeS()).Append(_acceptStatus is null ? Resources.Messages.Eq() : _acceptStatus.Text).Append(Resources.Messages.cd());
            sb.Append(Resources.Messages.aTc()).Append(CurrentAcceptMode());
            foreach (KeyValuePair<string, RadioButton> pair in _acceptModeRadios)
            {
                sb.Append(Resources.Messages.aTD()).Append(pair.Key).Append(Resources.Messages.aHj()).Append(pair.Value is not null && pair.Value.Checked ? Resources.Messages.EX() : Resources.Messages.aO());
            }

            int enabledCount = 0;
            foreach (KeyValuePair<string, RadioButton> pair in _acceptModeRadios)
            {
                if (pair.Value is not null && pair.Value.Enabled)
                {
                    enabledCount++;
                }
            }

            sb.Append(Resources.Messages.aTd()).Append(enabledCount).Append('/').Append(_acceptModeRadios.Count);
            foreach (string key in Relay.TargetKeys)
            {
                sb.Append(' ').Append(key).Append('=').Append(IsTargetAccepting(key) ? Resources.Messages.EX() : Resources.Messages.aO());
            }

            sb.Append(Resources.Messages.aTE()).Append(_relay is not null && _relay.IsRunning);
            int onCount = 0;
            foreach (string key in Relay.TargetKeys)
            {
                if (IsTargetAccepting(key))
                {
                    onCount++;
                }
            }

            sb.Append(Resources.Messages.aTe()).Append(onCount);
            sb.Append(Resources.Messages.aTF()).Append(_acceptSessions.Count);
            sb.Append(Resources.Messages.aTf()).Append(DescribeSessions(_acceptSessions));
            sb.Append(Resources.Messages.aTG()).Append(_acceptSyncRelayouts);
            sb.Append(Resources.Messages.aTg()).Append(_acceptLocalReflows);
            sb.Append(Resources.Messages.aTH()).Append(_acceptCard is null ? -1 : _acceptCard.Height);
            return sb.ToString();
        }
        catch (Exception ex)
        {
            return Resources.Messages.mJ() + ex.Message;
        }
    }

    public int AcceptSyncRelayoutCount()
    {
        return _acceptSyncRelayouts;
    }

    /// <summary>
    /// Keeps only non-null infos that are online and accepting. A null list gives an empty list,
    /// and a null channel is replaced so later channel comparisons never see null.
    /// </summary>
    internal static List<AcceptSession> DescribeSessions(List<RelayTargetInfo> infos)
    {
        List<AcceptSession> sessions = new List<AcceptSession>();
        if (infos is null)
        {
            return sessions;
        }

        foreach (RelayTargetInfo info in infos)
        {
            if (info is null || !info.Online || !info.AcceptOrders)
            {
                continue;
            }

            sessions.Add(new AcceptSession
            {
                Key = info.Key,
                Label = Relay.TargetDisplayName(info.Key),
                Channel = info.Channel ?? Resources.Messages.c()
            });
        }

        return sessions;
    }

    /// <summary>
    /// Groups sessions by label in first-seen order, with a count for each. For example, labels X,
    /// Y, X give two parts, X with 2 and Y with 1, joined by a separator. Any exception, such as a
    /// null list, returns the fallback text.
    /// </summary>
    private static string DescribeSessions(List<AcceptSession> sessions)
    {
        try
        {
            List<string> order = new List<string>();
            List<int> counts = new List<int>();
            foreach (AcceptSession session in sessions)
            {
                int pos = order.IndexOf(session.Label);
                if (pos < 0)
                {
                    order.Add(session.Label);
                    counts.Add(1);
                }
                else
                {
                    counts[pos] = counts[pos] + 1;
                }
            }

            List<string> parts = new List<string>();
            for (int i = 0; i < order.Count; i++)
            {
                parts.Add(order[i] + Resources.Messages.CK() + counts[i].ToString() + Resources.Messages.Lj());
            }

            return string.Join(Resources.Messages.IA(), parts.ToArray());
        }
        catch
        {
            return Resources.Messages.c();
        }
    }

    public int AcceptLocalReflowCount()
    {
        return _acceptLocalReflows;
    }

    public int AcceptCardCheckBoxCount()
    {
        try
        {
            if (_acceptCard is null)
            {
                return -1;
            }

            return CountCheckBoxes(_acceptCard);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Counts the control itself and all descendants that are CheckBox. RadioButton does not derive
    /// from CheckBox in Windows Forms, so the mode radios are not counted.
    /// </summary>
    private static int CountCheckBoxes(Control ctl)
    {
        if (ctl is null)
        {
            return 0;
        }

        int n = ctl is CheckBox ? 1 : 0;
        foreach (Control child in ctl.Controls)
        {
            n += CountCheckBoxes(child);
        }

        return n;
    }

    public int AcceptCardHeight()
    {
        return _acceptCard is not null ? _acceptCard.Height : -1;
    }

    public int AcceptTableHeight()
    {
        return _acceptTable is not null ? _acceptTable.Height : -1;
    }

    /// <summary>
    /// Each step is wrapped on its own, so a failure in the relayout still lets the reflow run.
    /// Both failures are swallowed.
    /// </summary>
    public void RefreshAcceptLayout()
    {
        try
        {
            RelayoutAndRefresh();
        }
        catch
        {
        }

        try
        {
            ReflowAcceptCard();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the same squeezed test as RefreshAcceptCard: both heights positive and the card shorter
    /// than the table.
    /// </summary>
    public bool IsAcceptCardShorterThanTable()
    {
        return _acceptCard is not null && _acceptTable is not null && _acceptCard.Height > 0 && _acceptTable.Height > 0 && _acceptCard.Height < _acceptTable.Height;
    }

    /// <summary>
    /// Inspects the visible, non-zero-height children of the mode container. It records the
    /// smallest height, how many lie on screen inside every ancestor's client area up to this
    /// panel, and how many intersect an earlier child. Each pair is counted once, so rows A, B and
    /// C, where C touches both A and B, give an overlap of 2.
    /// </summary>
    public string DescribeLayout()
    {
        if (_acceptModes is null)
        {
            return Resources.Messages.aTh();
        }

        int visibleCount = 0;
        int minRowH = int.MaxValue;
        int insideClient = 0;
        int overlap = 0;
        List<Rectangle> rects = new List<Rectangle>();
        foreach (Control c in _acceptModes.Controls)
        {
            if (c is null || !c.Visible || c.Height <= 0)
            {
                continue;
            }

            visibleCount++;
            if (c.Height < minRowH)
            {
                minRowH = c.Height;
            }

            Rectangle r = c.RectangleToScreen(c.ClientRectangle);
            bool contained = true;
            // Any single ancestor whose client rectangle does not contain the row marks it
            // outside. The walk stops at this panel, so the panel's own bounds are not tested.
            for (Control p = c.Parent; p is not null && p != this; p = p.Parent)
            {
                Rectangle bounds = p.RectangleToScreen(p.ClientRectangle);
                if (!bounds.Contains(r))
                {
                    contained = false;
                }
            }

            if (contained)
            {
                insideClient++;
            }

            foreach (Rectangle prior in rects)
            {
                if (prior.IntersectsWith(r))
                {
                    overlap++;
                }
            }

            rects.Add(r);
        }

        // With no visible rows, the minimum is reported as 0 instead of int.MaxValue.
        if (minRowH == int.MaxValue)
        {
            minRowH = 0;
        }

        int wantTable = 0;
        try
        {
            wantTable = _acceptTable is null ? 0 : _acceptTable.PreferredSize.Height;
        }
        catch
        {
        }

        return Resources.Messages.ri() + _acceptModes.Height.ToString() + Resources.Messages.au() + visibleCount.ToString() + Resources.Messages.aTI() + minRowH.ToString() + Resources.Messages.aTi() + wantTable.ToString() + Resources.Messages.aTJ() + _acceptChrome.ToString() + Resources.Messages.aTj() + insideClient.ToString() + Resources.Messages.aTK() + overlap.ToString();
    }

    /// <summary>
    /// Returns the fastest of five runs, which damps one-off pauses. Exceptions from
    /// RelayoutAndRefresh are not caught here.
    /// </summary>
    public int MeasureRefreshMilliseconds()
    {
        int best = int.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            Stopwatch sw = Stopwatch.StartNew();
            RelayoutAndRefresh();
            sw.Stop();
            best = Math.Min(best, (int)sw.ElapsedMilliseconds);
        }

        return best == int.MaxValue ? -1 : best;
    }

    /// <summary>
    /// Forces layout on the card, the table and the page in that order, keeping the fastest of five
    /// passes. An exception ends that pass early, but its time still counts.
    /// </summary>
    public int MeasureLayoutMilliseconds()
    {
        int best = int.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                if (_acceptCard is not null)
                {
                    _acceptCard.PerformLayout();
                }

                _acceptTable?.PerformLayout();
                _page?.PerformLayout();
            }
            catch
            {
            }

            sw.Stop();
            best = Math.Min(best, (int)sw.ElapsedMilliseconds);
        }

        return best == int.MaxValue ? -1 : best;
    }

    public int AcceptCardMeasure()
    {
        try
        {
            return _acceptCard is null ? -1 : Theme.MeasureContentHeight(_acceptCard);
        }
        catch
        {
            return -1;
        }
    }

    public void SetAcceptOrders(string key, bool on)
    {
        SetTargetAccepting(key, on);
    }

    /// <summary>
    /// An unknown mode or a null radio does nothing. RefreshAcceptCard then resets every radio's
    /// Checked from CurrentAcceptMode, so what stays selected is decided by the target flags, not
    /// by this call alone.
    /// </summary>
    public void SelectAcceptMode(string m)
    {
        try
        {
            if (!_acceptModeRadios.TryGetValue(m, out RadioButton btn) || btn is null)
            {
                return;
            }

            btn.Checked = true;
            RefreshAcceptCard();
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Resources.Messages.aTk() + ex.Message);
        }
    }

    private void LogDebug(string m)
    {
        AppLogger.LogWarning(Resources.Messages.aTL() + m);
    }

    internal void RequestRender()
    {
        ShowRuntimeDialog();
    }

    /// <summary>
    /// The first true condition picks the text: no target accepting, no matching preset, relay
    /// stopped, no sessions, any session on channel bg, or else a count of sessions. While running,
    /// a suffix is appended. The colour is the warning one when nothing accepts, or when the relay
    /// runs with a session count other than one.
    /// </summary>
    private void RefreshScopeNote(bool running, int on)
    {
        if (_scopeNote is null)
        {
            return;
        }

        string preset = CurrentAcceptMode();
        _scopeNote.Text = on == 0 ? Resources.Messages.aTo() : string.IsNullOrEmpty(preset) ? Resources.Messages.aTO() : !running ? Resources.Messages.aTn() : _acceptSessions.Count == 0 ? Resources.Messages.aTN() : _acceptSessions.Any(x => x.Channel == Resources.Messages.bg()) ? Resources.Messages.aTm() : Resources.Messages.aTl() + _acceptSessions.Count.ToString() + Resources.Messages.aTM();
        if (running)
        {
            _scopeNote.Text += Resources.Messages.aTP();
        }

        _scopeNote.ForeColor = on == 0 || running && _acceptSessions.Count != 1 ? Theme.StatusWarn() : Theme.TextMuted2();
    }

    /// <summary>
    /// Both OnAccountSelected and ApplyAccountSnapshots are registered for an account request, in
    /// that order. Resizing the list refits its row height.
    /// </summary>
    private Control BuildMirrorPanel()
    {
        _mirror = new ChannelListPanel();
        _mirror.AddAccountRequested(OnAccountSelected);
        _mirror.AddAccountRequested(ApplyAccountSnapshots);
        _mirror.AddMappingRequested(ShowModeThree);
        _mirror.AddReconRequested(ShowModeOne);
        _mirror.AddRiskRequested(ShowModeTwo);
        _mirror.SizeChanged += FitMirrorRowHeight;
        return _mirror;
    }

    /// <summary>
    /// Always switches the owner to section 1. It then climbs from the trades view's parent to the
    /// first TabbedPanel and clicks segment `range`. With no trades view or no such ancestor, only
    /// the section switch happens.
    /// </summary>
    private void ShowTab(int range)
    {
        _ctx.Owner.ShowSection(1);
        Control p = _tradesView is not null ? _tradesView.Parent : null;
        while (p is not null && p is not TabbedPanel)
        {
            p = p.Parent;
        }

        if (p is TabbedPanel pg)
        {
            pg.ClickSegment(range);
        }
    }

    /// <summary>
    /// One column with two absolute rows: a header of title and ghost button on row 0, and the
    /// activity panel on row 1. AutoSize is off because FitRecentWorkbenchRows sets each row's
    /// height and the block's height by hand.
    /// </summary>
    private Control BuildRecentWorkbench()
    {
        TableLayoutPanel outer = Theme.CreateDockedGrid(1, 2);
        _recentWorkbenchBlock = outer;
        outer.AutoSize = false;
        outer.Dock = DockStyle.Top;
        outer.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(8));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int row = 0; row < 2; row++)
        {
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute));
        }

        TableLayoutPanel header = Theme.CreateDockedGrid(2, 1);
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label title = Theme.CreateWrappedProse(Resources.Messages.aTp(), Theme.Text2());
        title.Font = Theme.BodyStrongFont();
        header.Controls.Add(title, 0, 0);
        header.Controls.Add(Theme.CreateGhostButton(Resources.Messages.aTQ(), OnRecentWorkbenchHeaderClicked), 1, 0);
        outer.Controls.Add(header, 0, 0);
        _recentWorkbench = new ActivityPanel();
        _recentWorkbench.AddActivityRequested(ResetMode);
        _recentWorkbench.AddIssueRequested(ShowModeFour);
        _recentWorkbench.AddContentChanged(ReleaseAndNotifyOwner);
        outer.Controls.Add(_recentWorkbench, 0, 1);
        Theme.MarkMustFit(outer);
        outer.SizeChanged += OnRecentWorkbenchResized;
        return outer;
    }

    /// <summary>
    /// _fittingWorkbenchRows makes a nested call during sizing return at once. Each child gets the
    /// client width minus padding and its own margins, at least 1, and a height from FitFlowHeight
    /// or its preferred size. For example, width 400 with horizontal padding 10 gives 390. Child
    /// heights 30 and 30 with margin 8 each and vertical padding 4 give rows of 38 and a total of
    /// 80.
    /// </summary>
    private void FitRecentWorkbenchRows()
    {
        if (_fittingWorkbenchRows || _recentWorkbenchBlock is null)
        {
            return;
        }

        _fittingWorkbenchRows = true;
        try
        {
            int total = _recentWorkbenchBlock.Padding.Vertical;
            foreach (Control child in _recentWorkbenchBlock.Controls)
            {
                int width = Math.Max(1, _recentWorkbenchBlock.ClientSize.Width - _recentWorkbenchBlock.Padding.Horizontal - child.Margin.Horizontal);
                child.Width = width;
                int height;
                if (child is FlowLayoutPanel flow)
                {
                    Theme.FitFlowHeight(flow);
                    height = flow.Height;
                }
                else
                {
                    height = child.GetPreferredSize(new Size(width, 0)).Height;
                }

                child.Height = height;
                int row = height + child.Margin.Vertical;
                _recentWorkbenchBlock.RowStyles[_recentWorkbenchBlock.GetRow(child)].Height = row;
                total += row;
            }

            FitRowHeight(_recentWorkbenchBlock, total);
            _recentWorkbenchBlock.Height = total;
        }
        finally
        {
            _fittingWorkbenchRows = false;
        }
    }

    /// <summary>
    /// Acts only on a direct child of _page with a valid row index. It switches that row to
    /// absolute size at the given height, or the control's own height when the argument is
    /// negative, plus vertical margins. For example, height 120 and margins 8 give 128.
    /// </summary>
    private void FitRowHeight(Control ctl, int height = -1)
    {
        if (_page is null || ctl.Parent != _page)
        {
            return;
        }

        int row = _page.GetRow(ctl);
        if (row < 0 || row >= _page.RowStyles.Count)
        {
            return;
        }

        RowStyle style = _page.RowStyles[row];
        style.SizeType = SizeType.Absolute;
        style.Height = (height < 0 ? ctl.Height : height) + ctl.Margin.Vertical;
    }

    /// <summary>
    /// Builds snapshots from the relay's target infos, the current mode, the UTC time and the
    /// running state. Here an exception from TargetInfos propagates to the caller. An Unlicensed,
    /// Expired, Revoked or Invalid license marks the list read-only. Pending trades count only
    /// while running. The owner's title follows the first true case: read-only, stopped, no pending
    /// trades, no snapshots at all, or else. The recent block then gets today's journal records.
    /// </summary>
    private void RefreshMirrorAndStatus()
    {
        if (_mirror is null)
        {
            return;
        }

        bool isRun = IsRelayRunning();
        List<AccountSnapshot> outbox = _accountSnapshots.BuildStatuses(_relay is null ? null : _relay.TargetInfos(), CurrentAcceptMode(), DateTime.UtcNow, isRun);
        TripleRecord mode = LicenseManager.Instance().GetStatus();
        bool isRead = mode is TripleRecord.Unlicensed or TripleRecord.Expired or TripleRecord.Revoked or TripleRecord.Invalid;
        _mirror.ApplyRows(outbox, isRun, GetPendingTradeCount() > 0 && isRun, isRead);
        string preset = CurrentAcceptMode();
        string presetLabel = preset == Resources.Messages.dz() ? Resources.Messages.EA() : preset == Resources.Messages.ED() ? Resources.Messages.bc() : Resources.Messages.asV();
        // Snapshots are split by whether their channel equals bg, compared case-insensitively. The
        // workbench count and the remaining "others" choose the subtitle suffix.
        int workbenchCount = outbox.Count(x => string.Equals(x.Channel, Resources.Messages.bg(), StringComparison.OrdinalIgnoreCase));
        List<AccountSnapshot> others = outbox.Where(x => !string.Equals(x.Channel, Resources.Messages.bg(), StringComparison.OrdinalIgnoreCase)).ToList();
        // Adds nothing when every snapshot is on the workbench channel. When any other snapshot is
        // Outside, a part built from the first non-workbench snapshot is inserted.
        string scopeMirror = others.Count == 0 ? Resources.Messages.c() : Resources.Messages.aTq() + (others.Any(x => x.Outside) ? Resources.Messages.If() + others[0].B() + Resources.Messages.bl() : Resources.Messages.c()) + Resources.Messages.aTR();
        _ctx.Owner.SetWorkbenchTitles(isRead ? Resources.Messages.aTT() : !isRun ? Resources.Messages.SY() : GetPendingTradeCount() == 0 ? Resources.Messages.aTs() : workbenchCount == 0 && others.Count == 0 ? Resources.Messages.aTS() : Resources.Messages.aTr(), Resources.Messages.aTt() + presetLabel + (isRead ? Resources.Messages.aTV() : !isRun ? Resources.Messages.aTu() : workbenchCount > 0 ? Resources.Messages.IA() + workbenchCount.ToString() + Resources.Messages.We() + (others.Count > 0 ? Resources.Messages.aTU() : Resources.Messages.c()) : scopeMirror));
        _recentWorkbench?.UpdateRows(TradeJournal.GetTodayRecords(), isRun);
    }

    /// <summary>
    /// Each call starts a new generation and subscribes a handler that tags every observed snapshot
    /// with the generation captured at that moment. As a result, snapshots from an earlier
    /// subscription carry an older generation number.
    /// </summary>
    private void ObserveRelayState(Relay relay)
    {
        long generation = _accountSnapshots.BeginSession();
        relay.StateObserved += snapshot => _accountSnapshots.StoreSnapshot(generation, snapshot);
    }

    internal ChannelListPanel GetMirror() => _mirror;

    internal void RefreshMirror()
    {
        RefreshMirrorAndStatus();
    }

    /// <summary>
    /// Refreshes first so the titles match the current state. With no mirror it returns an empty
    /// array.
    /// </summary>
    internal string[] MirrorSelectionKeys()
    {
        RefreshMirrorAndStatus();
        return _mirror?.GetLineTitles() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Uses the fixed mode Resources.Messages.hY() in place of CurrentAcceptMode, while the running
    /// flag still comes from IsRelayRunning.
    /// </summary>
    private List<AccountSnapshot> LoadAccountSnapshots()
    {
        return _accountSnapshots.BuildStatuses(_relay is null ? null : _relay.TargetInfos(), Resources.Messages.hY(), DateTime.UtcNow, IsRelayRunning());
    }

    private void ApplyAccountSnapshots()
    {
        DescribeSessions(LoadAccountSnapshots());
    }
}
