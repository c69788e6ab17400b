/*
 * Builds and maintains collapsible per-platform groups for the setup panel, plus the details and
 * address dialogs and the busy-state layout switch. Each group has a header (select-all checkbox,
 * rounded badge, title with summary, state label, expand toggle, install button) above a top-down
 * flow panel for its adapter rows. CreatePlatformGroup registers each group in _platformGroups and
 * adds its root to _rows, and GetGroupKey with FindGroup maps a target to a group by key.
 * RefreshGroup recounts row states to set the summary, checkbox tri-state, install enablement and
 * state text, and SetGroupExpanded shows or hides rows and relayouts. RefreshGroup and the
 * checkbox handler share the SyncingSelection flag so that state set by code is not pushed back
 * into the rows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;
using Messages = Resources.Messages;

namespace DeployUi;

internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
{
    /// <summary>
    /// The key is appended to every control name so that controls of different groups get distinct
    /// names. The group is added to both _platformGroups and _rows before it is returned.
    /// </summary>
    private PlatformGroup CreatePlatformGroup(string key, string title)
    {
        PlatformGroup group = new() { Key = key, Title = title };
        // Root has one column and two rows: row 0 autosizes to the header, and row 1 holds Items
        // at an absolute height of 0, so the items area takes no space until that row style is
        // changed.
        group.Root = Theme.CreateDockedGrid(1, 2);
        group.Root.Name = Messages.BQg() + key;
        group.Root.Dock = DockStyle.None;
        group.Root.AutoSize = false;
        group.Root.Margin = new Padding(0);
        group.Root.Padding = new Padding(0);
        group.Root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        group.Root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        group.Root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));

        group.Header = Theme.CreateDockedGrid(5, 1);
        group.Header.Name = Messages.BQI() + key;
        group.Header.Dock = DockStyle.Top;
        group.Header.AutoSize = true;
        group.Header.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        group.Header.Margin = new Padding(0);
        group.Header.Padding = new Padding(0, Theme.ScaleForDpi(20), 0, Theme.ScaleForDpi(20));
        group.Header.BackColor = Theme.Background();
        // Column widths: 32 for the checkbox, 51 for the badge, the remaining width for the title
        // block, 132 for the state label, then autosize columns for the toggle and the install
        // button.
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(32)));
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(51)));
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(132)));
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        group.Header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        group.Header.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        group.Select = Theme.CreateCheckBox(Messages.c(), false, null);
        group.Select.Name = Messages.BQi() + key;
        group.Select.AutoSize = false;
        group.Select.Size = new Size(Theme.ScaleForDpi(24), Theme.ScaleForDpi(32));
        group.Select.Anchor = AnchorStyles.Left;
        group.Select.ThreeState = false;
        group.Select.AccessibleName = Messages.BwK() + title + Messages.Bwk();
        group.Select.Margin = new Padding(0);
        // Only a checked or unchecked state set by the user is pushed to the rows. With ThreeState
        // false, Indeterminate can only come from RefreshGroup, and SyncingSelection is set while
        // RefreshGroup writes the state. Without these guards, a refresh would overwrite the
        // per-row choices.
        group.Select.CheckStateChanged += (_, _) =>
        {
            if (group.SyncingSelection || group.Select.CheckState == CheckState.Indeterminate)
                return;
            bool selectAll = group.Select.CheckState == CheckState.Checked;
            // Rows whose target is unavailable are left untouched, which matches RefreshGroup
            // counting only available rows as eligible for the Checked state.
            foreach (AdapterRow row in group.Rows)
                if (row.Select != null && row.Target.Available)
                    row.Select.Checked = selectAll;
        };

        // One key gets a fixed badge text, and every other key is shown upper-cased.
        string markText = key == Messages.DE() ? Messages.BwL() : key.ToUpperInvariant();
        group.Mark = Theme.CreateInlineLabel(markText, false);
        group.Mark.Name = Messages.BQJ() + key;
        group.Mark.AutoSize = false;
        group.Mark.Size = new Size(Theme.ScaleForDpi(37), Theme.ScaleForDpi(37));
        group.Mark.Anchor = AnchorStyles.Left;
        group.Mark.TextAlign = ContentAlignment.MiddleCenter;
        group.Mark.BackColor = Theme.SurfaceAlt2();
        group.Mark.ForeColor = Theme.TextMuted2();
        group.Mark.Margin = new Padding(0);
        Theme.MarkMustFit(group.Mark);
        // Draws a rounded 1px outline over the badge. The radius is one third of the smaller side,
        // with a floor of ScaleForDpi(4). For a 37×37 badge that gives radius 12.33 and arc
        // diameter 24.67. The bounds are inset by half a pixel and shrunk by one so that the pen
        // stays inside the control.
        group.Mark.Paint += (_, e) =>
        {
            // At zero size the arcs would be degenerate, so nothing is drawn.
            if (group.Mark.Width <= 0 || group.Mark.Height <= 0)
                return;
            float radius = Math.Min(Math.Max(Theme.ScaleForDpi(4), group.Mark.Width / 3F), Math.Max(Theme.ScaleForDpi(4), group.Mark.Height / 3F));
            RectangleF bounds = new(0.5F, 0.5F, group.Mark.Width - 1F, group.Mark.Height - 1F);
            float diameter = radius * 2F;
            using GraphicsPath path = new();
            // The four corner arcs run clockwise from the top-left, 90° each, and CloseFigure adds
            // the straight edges between them.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
            path.CloseFigure();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using Pen pen = new(Theme.Border2());
            e.Graphics.DrawPath(pen, path);
        };

        TableLayoutPanel titleGrid = Theme.CreateDockedGrid(2, 2);
        titleGrid.AutoSize = true;
        titleGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        titleGrid.Dock = DockStyle.Top;
        titleGrid.Margin = new Padding(0);
        titleGrid.Padding = new Padding(0);
        titleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        titleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        titleGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        titleGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label titleLabel = Theme.CreateLabel(title, true);
        titleLabel.Name = Messages.BpS() + key;
        titleLabel.Font = Theme.SectionTitleFont();
        titleLabel.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(5));

        group.Summary = Theme.CreateInlineLabel(Messages.c(), false);
        group.Summary.Name = Messages.BQh() + key;
        group.Summary.Font = Theme.BodyFont();
        group.Summary.ForeColor = Theme.TextFaint2();
        group.Summary.Margin = new Padding(0);

        titleGrid.Controls.Add(titleLabel, 0, 0);
        // The summary spans both columns so it can use the full width under the title.
        titleGrid.Controls.Add(group.Summary, 0, 1);
        titleGrid.SetColumnSpan(group.Summary, 2);

        group.State = Theme.CreateInlineLabel(Messages.Bwl(), false);
        group.State.Name = Messages.BQH() + key;
        // The toggle flips Expanded and applies it through SetGroupExpanded, which also refreshes
        // the toggle caption via UpdateStateLabel.
        group.Toggle = Theme.CreateGhostButton(Messages.KF(), (sender, e) =>
        {
            group.Expanded = !group.Expanded;
            SetGroupExpanded(group, group.Expanded);
        });
        group.Toggle.Name = Messages.@do() + key;
        group.State.AutoSize = false;
        group.State.Dock = DockStyle.Fill;
        group.State.TextAlign = ContentAlignment.MiddleLeft;
        group.State.Cursor = Cursors.Default;
        group.State.Margin = new Padding(Theme.ScaleForDpi(8), 0, Theme.ScaleForDpi(12), 0);

        // This handler does not filter to this group; it passes whatever CollectSelected returns
        // to RunSelected.
        group.Install = Theme.CreateButton(Messages.BwM(), (sender, e) => RunSelected(true, CollectSelected()));
        group.Install.Name = Messages.BQj() + key;
        group.Install.Anchor = AnchorStyles.Right;
        group.Install.Margin = new Padding(0);

        group.Header.Controls.Add(group.Select, 0, 0);
        group.Header.Controls.Add(group.Mark, 1, 0);
        group.Header.Controls.Add(titleGrid, 2, 0);
        // ColumnCount goes from 5 to 6 before columns 3 to 5 are filled, so the install button
        // gets the sixth column that matches the sixth style.
        group.Header.ColumnCount = 6;
        group.Header.Controls.Add(group.State, 3, 0);
        group.Header.Controls.Add(group.Toggle, 4, 0);
        group.Header.Controls.Add(group.Install, 5, 0);
        // Draws a 1px separator along the header's bottom edge.
        group.Header.Paint += (_, e) =>
        {
            using Pen pen = new(Theme.Border2());
            e.Graphics.DrawLine(pen, 0, group.Header.Height - 1, group.Header.Width, group.Header.Height - 1);
        };
        group.Root.Controls.Add(group.Header, 0, 0);

        // Items starts visible only when a details toggle exists and is checked. Its space still
        // comes from the root's row 1 height.
        group.Items = new FlowLayoutPanel
        {
            Name = Messages.BQG() + key,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = false,
            Margin = new Padding(0),
            Padding = new Padding(0),
            Visible = _detailsToggle != null && _detailsToggle.Checked
        };
        group.Root.Controls.Add(group.Items, 0, 1);
        group.Root.RowStyles[1].SizeType = SizeType.Absolute;
        group.Root.RowStyles[1].Height = 0F;

        _platformGroups.Add(group);
        _rows.Controls.Add(group.Root);
        return group;
    }

    /// <summary>
    /// Three target kinds share one key. A null target and any unlisted kind get the same fallback
    /// key, so FindGroup finds a group for them only if one was created with that key.
    /// </summary>
    private static string GetGroupKey(InstallTarget target)
    {
        if (target == null)
            return Messages.c();
        switch (target.Kind)
        {
            case TargetKind.AtasIndicator:
            case TargetKind.AtasBridge:
            case TargetKind.AtasXIndicator:
                return Messages.DE();
            case TargetKind.MT5:
                return Messages.De();
            case TargetKind.MT4:
                return Messages.DF();
            default:
                return Messages.c();
        }
    }

    /// <summary>
    /// Linear search where the first match wins; a later group with a duplicate key is never
    /// returned.
    /// </summary>
    private PlatformGroup FindGroup(InstallTarget target)
    {
        string key = GetGroupKey(target);
        foreach (PlatformGroup group in _platformGroups)
        {
            if (group.Key == key)
                return group;
        }
        return null;
    }

    /// <summary>Refresh summary and aggregate install state for one platform.</summary>
    private void RefreshGroup(PlatformGroup group)
    {
        if (group == null)
            return;
        // A row with an unavailable target still has its package state queried, so it can also
        // count as up-to-date or outdated. Only checked rows that are also available count as
        // selected.
        int upToDate = 0;
        int outdated = 0;
        int unavailable = 0;
        int selectedAvailable = 0;
        foreach (AdapterRow row in group.Rows)
        {
            if (row.Select != null && row.Select.Checked && row.Target != null && row.Target.Available)
                selectedAvailable++;
            if (row.Target == null || !row.Target.Available)
                unavailable++;
            InstallState state = ArtifactInstaller.GetPackageState(row.Target, out _);
            if (state == InstallState.UpToDate)
                upToDate++;
            else if (state == InstallState.Outdated)
                outdated++;
        }
        int total = group.Rows.Count;
        string summary = group.Key == Messages.DE() ? Messages.BwN() : Messages.Bwm();
        group.Summary.Text = total == 0 ? Messages.Bwn()
            : summary;
        // SyncingSelection makes the select-all handler ignore the CheckState write below. The
        // finally block clears the flag even if a property set throws.
        group.SyncingSelection = true;
        try
        {
            int eligible = total - unavailable;
            group.Select.Enabled = eligible > 0 && !_busyOn;
            // Example: three rows, one unavailable and unchecked, two available and both checked.
            // Then eligible = 2 and selectedAvailable = 2, so the checkbox shows Checked. With one
            // of the two checked, it shows Indeterminate.
            group.Select.CheckState = selectedAvailable == 0 ? CheckState.Unchecked
                : selectedAvailable == eligible ? CheckState.Checked
                : CheckState.Indeterminate;
            // Both the checkbox and the install button stay disabled while _busyOn is set.
            group.Install.Enabled = selectedAvailable > 0 && !_busyOn;
        }
        finally
        {
            group.SyncingSelection = false;
        }
        string stateSuffix;
        Color stateColor;
        // The branch order sets priority. No rows or all unavailable gives idle. All up-to-date
        // with none unavailable gives ok. Any unavailable gives bad, ahead of outdated. Any
        // outdated gives warn. Otherwise rows are neither up-to-date nor outdated, which gives
        // warn if some are up-to-date and idle if not. In the three-row example with two
        // up-to-date rows, the third branch applies.
        if (total == 0 || unavailable == total)
        {
            stateSuffix = total == 0 ? Messages.lF() : Messages.lj();
            stateColor = Theme.StatusIdle();
        }
        else if (upToDate == total && unavailable == 0)
        {
            stateSuffix = Messages.ack();
            stateColor = Theme.StatusOk();
        }
        else if (unavailable > 0)
        {
            stateSuffix = Messages.BwQ();
            stateColor = Theme.StatusBad();
        }
        else if (outdated > 0)
        {
            stateSuffix = upToDate > 0
                ? Messages.Bwp()
                : Messages.BwP();
            stateColor = Theme.StatusWarn();
        }
        else
        {
            stateSuffix = upToDate > 0
                ? Messages.Bwo()
                : Messages.BwO();
            stateColor = upToDate > 0 ? Theme.StatusWarn() : Theme.StatusIdle();
        }
        // StateBaseText keeps the text so that UpdateStateLabel can rewrite the label and toggle
        // caption later, for example from SetGroupExpanded.
        group.StateBaseText = Messages.Bwq() + stateSuffix;
        UpdateStateLabel(group);
        group.State.ForeColor = stateColor;
    }

    /// <summary>Shows or hides a platform's rows.</summary>
    private void SetGroupExpanded(PlatformGroup group, bool expanded)
    {
        if (group == null)
            return;
        // Expanded is assigned here too, so callers other than the toggle can set the state
        // directly.
        group.Expanded = expanded;
        UpdateStateLabel(group);
        LogDiagnostic(() => group.StateBaseText);
        group.Root.SuspendLayout();
        group.Header.SuspendLayout();
        try
        {
            // Rows with no Row control are skipped. Path and Open are hidden with the row, and
            // ShowPath follows the same flag.
            foreach (AdapterRow row in group.Rows)
            {
                if (row == null || row.Row == null)
                    continue;
                row.Row.Visible = expanded;
                row.ShowPath = expanded;
                if (row.Path != null)
                    row.Path.Visible = expanded;
                if (row.Open != null)
                    row.Open.Visible = expanded;
            }

            // _laying is cleared before each pass. If it is still set after the first pass,
            // exactly one more pass runs.
            _laying = false;
            RunLayoutGuarded();
            if (_laying)
            {
                _laying = false;
                RunLayoutGuarded();
            }

            // Scroll failures are swallowed so the expand or collapse still completes and the
            // layouts are resumed. The scroll bars are hidden, and on expand the group is scrolled
            // into view.
            try
            {
                ScrollBarHidingPanel scrollHost = FindScrollAncestor();
                if (scrollHost != null)
                {
                    scrollHost.HideScrollBarsNow();
                    if (expanded)
                        ScrollControlIntoView(scrollHost, group.Root);
                }
            }
            catch { }
        }
        finally
        {
            // Resumed in the reverse order of suspension. false skips an immediate layout, since
            // RunLayoutGuarded has already run.
            group.Header.ResumeLayout(false);
            group.Root.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Scrolls only downward; a control that sits above the view leaves the position unchanged.
    /// AutoScrollPosition.Y is negative when scrolled, hence the negation. Example: viewTop 100 and
    /// client height 300 give viewBottom 400. A control spanning 350–500 gives keep = 108 with an
    /// 8px margin, so the new top is 208 and the control's bottom sits 8px above the new view
    /// bottom.
    /// </summary>
    private static void ScrollControlIntoView(ScrollBarHidingPanel host, Control control)
    {
        try
        {
            if (host == null || control == null || !control.IsHandleCreated)
                return;
            int viewTop = Math.Max(0, -host.AutoScrollPosition.Y);
            int viewBottom = viewTop + host.ClientSize.Height;
            int top = control.Top;
            int bottom = control.Top + control.Height;
            if (bottom <= viewBottom && top >= viewTop)
                return;
            if (bottom > viewBottom)
            {
                int keep = bottom - viewBottom + Theme.ScaleForDpi(8);
                host.AutoScrollPosition = new Point(0, viewTop + keep);
            }
        }
        catch { }
    }

    /// <summary>
    /// Walks up from this panel's parent and returns the nearest ScrollBarHidingPanel, or null if
    /// there is none.
    /// </summary>
    private ScrollBarHidingPanel FindScrollAncestor()
    {
        Control current = Parent;
        while (current != null)
        {
            if (current is ScrollBarHidingPanel host)
                return host;
            current = current.Parent;
        }

        return null;
    }

    private static void UpdateStateLabel(PlatformGroup group)
    {
        if (group == null || group.State == null)
            return;
        string text = group.StateBaseText;
        // Before RefreshGroup first sets StateBaseText, the label keeps its initial text and the
        // toggle keeps its caption and visibility.
        if (string.IsNullOrEmpty(text))
            return;
        bool hasRows = group.Rows != null && group.Rows.Count > 0;
        group.State.Text = text;
        if (group.Toggle != null)
        {
            group.Toggle.Text = group.Expanded ? Messages.Bwr() : Messages.BwR();
            // The toggle is hidden when the group has no rows.
            group.Toggle.Visible = hasRows;
        }
    }

    /// <summary>Opens the details dialog when the details view is switched on.</summary>
    private void OnDetailsVisibilityChanged(bool visible)
    {
        if (visible && _detailsPanel != null)
            ShowDetailsDialog();
    }

    /// <summary>Presents the details view as its own modal dialog.</summary>
    private void ShowDetailsDialog()
    {
        try
        {
            // In diagnostic quiet mode, this returns before any form is built.
            if (Theme.QuietDialogsForDiagnostics) return;
            Form owner = FindForm();
            // The dialog is centred on the owning form when there is one, and on the screen
            // otherwise. It is resizable down to the minimum size.
            Form dlg = new()
            {
                Text = Messages.BSS(),
                Font = Theme.BodyFont(),
                BackColor = Theme.Background(),
                ForeColor = Theme.Text2(),
                StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoScroll = true,
                ClientSize = new Size(Theme.ScaleForDpi(880), Theme.ScaleForDpi(620)),
                MinimumSize = new Size(Theme.ScaleForDpi(520), Theme.ScaleForDpi(340))
            };
            try
            {
                // Sections are stacked in order: note, URL section, a labelled three-column deploy
                // grid (72 / fill / 130), then settings.
                TableLayoutPanel sections = Theme.CreateScrollGrid(dlg, 1);
                Theme.AddRow(sections, BuildNoteSection());
                BuildUrlSection(sections);

                TableLayoutPanel atasGrid = Theme.CreateGrid(3, 1);
                atasGrid.Name = Messages.BwS();
                atasGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(72)));
                atasGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                atasGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(130)));
                BuildDeployRows(atasGrid, _presetPathLabels);
                Theme.AddRow(sections, Theme.AddLabeledRow(sections, Messages.Bws(), atasGrid));

                Theme.AddRow(sections, BuildSettingsSection());
                Theme.ApplyThemeRecursive(dlg);
                // ShowDialog blocks until the dialog closes. The finally block disposes the form,
                // and the outer catch swallows any failure so that opening details never throws to
                // the caller.
                if (owner != null) dlg.ShowDialog(owner); else dlg.ShowDialog();
            }
            finally
            {
                dlg?.Dispose();
            }
        }
        catch { }
    }

    private void ShowPlatformDialog()
    {
        using Form f = CreateAddressDialog(_ctx.Owner);
        f.ShowDialog(_ctx.Owner);
    }

    /// <summary>Shows the bridge address with a one-click copy button.</summary>
    internal static Form CreateAddressDialog(IWin32Window owner)
    {
        Form dlg = new Form
        {
            Text = Messages.BRX(),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(Theme.ScaleForDpi(600), Theme.ScaleForDpi(150)),
            Font = Theme.BodyFont()
        };
        TableLayoutPanel root = Theme.CreateScrollGrid(dlg, 1);
        Theme.AddRow(root, Theme.CreateWrappedProse(Messages.BwT(), Theme.TextMuted2()));

        TableLayoutPanel addrRow = Theme.CreateDockedGrid(2, 1);
        addrRow.Dock = DockStyle.Top;
        addrRow.Margin = new Padding(0);
        addrRow.AutoSize = false;
        // The row height is the larger of 34 scaled pixels and the mono line height plus 12. For
        // example, a 16px line gives 28, so 34 is used. The same value sets the row style, the
        // panel height and the button size so they line up.
        int addrRowH = Math.Max(Theme.ScaleForDpi(34), Theme.MeasureLineHeight(Theme.MonoFont()) + Theme.ScaleForDpi(12));
        addrRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        addrRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(88)));
        addrRow.RowStyles.Add(new RowStyle(SizeType.Absolute, addrRowH));
        addrRow.Height = addrRowH;
        TextBox addr = new TextBox
        {
            Text = Messages.BQd(),
            ReadOnly = true,
            Font = Theme.MonoFont(),
            BackColor = Theme.SurfaceAlt2()
        };
        Theme.ApplyTextBoxInset(addr);
        addr.TabStop = false;
        // Once the handle exists, the caret moves to the start with no text selected.
        addr.HandleCreated += (_, _) => addr.SelectionStart = addr.SelectionLength = 0;
        Theme.InputFrame addrSlot = new Theme.InputFrame(addr, 10)
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0)
        };
        Button copyBtn = Theme.CreateButton(Messages.rz(), 0, delegate
        {
            // Copies the same Messages.BQd() value that the read-only box displays.
            Clipboard.SetText(Messages.BQd());
        });
        copyBtn.AutoSize = false;
        copyBtn.Dock = DockStyle.Fill;
        copyBtn.MinimumSize = new Size(Theme.ScaleForDpi(88), addrRowH);
        copyBtn.Size = new Size(Theme.ScaleForDpi(88), addrRowH);
        copyBtn.Margin = new Padding(0);
        addrRow.Controls.Add(addrSlot, 0, 0);
        addrRow.Controls.Add(copyBtn, 1, 0);
        Theme.AddRow(root, addrRow);
        Theme.RelayoutSection(root);

        Theme.ApplyThemeRecursive(dlg);
        return dlg;
    }

    /// <summary>
    /// When busy, the details panel and log rows are shown and the log height is fitted; when not
    /// busy, both rows collapse. All failures are swallowed.
    /// </summary>
    private void ApplyBusyState(bool busy)
    {
        try
        {
            // Batch all layout work so it lands in one paint pass instead of two.
            _batchingBusy = true;
            // Both layouts are suspended and then resumed in reverse order. _batchingBusy is set
            // for the duration and cleared in the finally block even if a step throws.
            _page?.SuspendLayout();
            _rows.SuspendLayout();
            try
            {
                SetRowVisibility(_page, _detailsPanel, busy);
                SetRowVisibility(_page, _logBox, busy);
                if (busy)
                    FitLogHeight();
                UpdateSummary();
            }
            finally
            {
                _batchingBusy = false;
                _rows.ResumeLayout(false);
                _page?.ResumeLayout(false);
            }
            // The final Relayout runs only once a handle exists and _page is set.
            if (!IsHandleCreated || _page == null)
                return;
            Relayout();
        }
        catch { }
    }

    private void RequestSettingsRefresh()
    {
        // Does nothing unless the containing form is a MainForm.
        if (FindForm() is MainForm form)
            form.SyncSectionLayout();
    }

    /// <summary>
    /// A control that is not in the table makes GetRow return -1, so the row styles are left alone
    /// but Visible is still set.
    /// </summary>
    private static void SetRowVisibility(TableLayoutPanel table, Control control, bool visible)
    {
        if (table == null || control == null)
            return;
        int row = table.GetRow(control);
        if (row >= 0 && row < table.RowStyles.Count)
        {
            if (visible)
            {
                // When shown, the row becomes AutoSize, and its stored Height never shrinks. It is
                // the larger of the old height and the preferred height at the table's width
                // (minimum 1) plus the vertical margin. Example: old height 0, preferred 120,
                // margins 3+3 gives 126.
                table.RowStyles[row].SizeType = SizeType.AutoSize;
                table.RowStyles[row].Height = Math.Max(table.RowStyles[row].Height,
 (float)(control.GetPreferredSize(new Size(Math.Max(1, table.ClientSize.Width), 0)).Height + control.Margin.Vertical));
            }
            else
            {
                // When hidden, the row is pinned to an absolute height of 0 so it takes no space.
                table.RowStyles[row].SizeType = SizeType.Absolute;
                table.RowStyles[row].Height = 0F;
            }
        }

        control.Visible = visible;
    }
}
