/*
 * Builds a fixed-size modal settings dialog with five pages (appearance, notifications, risk
 * limits, updates, help), switched by a row of tab buttons above a shared content host. The
 * constructor builds every page up front. Each Build*Page method assembles its controls inside a
 * throwaway group box and passes it to AddPage, which moves the group's first child into a page
 * stack. AddPage also records the page's nav title, tip and icon in parallel lists that share one
 * index per page. ShowPage leaves only the chosen page visible and tracks the fewest visible pages
 * seen during switches. Most controls save their change at once through the settings services they
 * belong to, rather than when the dialog closes.
 */
namespace Licensing;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Resources;

/// <summary>
/// 设置窗口：外观、通知、风控、更新与帮助五个分页。
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Main window that owns this dialog; it is used to apply the theme, run update checks and open
    /// folders, and the code checks it for null before each use.
    /// </summary>
    private readonly MainForm _owner;
    private ComboPanel _themeChoice = null!;
    private ComboPanel _closeChoice = null!;
    private TextBox _notifyUrlBox = null!;
    private Button _notifyTestBtn = null!;
    private Label _notifyTestState = null!;
    /// <summary>
    /// True while SyncThemeChoice writes the theme dropdown, so OnThemeSelected ignores that change
    /// instead of pushing it back to the owner.
    /// </summary>
    private bool _syncing;
    private TableLayoutPanel _rootLayout = null!;
    /// <summary>
    /// Reentrancy guard for FitContent: a nested call returns at once while a fit is in progress.
    /// </summary>
    private bool _fitting;
    /// <summary>
    /// Makes the deferred layout pass in OnShown run only on the first show.
    /// </summary>
    private bool _primed;
    private const int SettingsPages = 5;
    private List<Button> _navItems = null!;
    private Panel _contentHost = null!;
    /// <summary>
    /// Page indices. AddPage appends pages in the order BuildLayout calls the Build*Page methods,
    /// so that call order is what gives these constants their meaning.
    /// </summary>
    private const int PageLook = 0;
    private const int PageNotify = 1;
    private const int PageRisk = 2;
    private const int PageUpdate = 3;
    private const int PageHelp = 4;
    /// <summary>
    /// These five lists are parallel: AddPage appends to all of them together, so index i in each
    /// one refers to the same page.
    /// </summary>
    private readonly List<Panel> _pages = [];
    private readonly List<TableLayoutPanel> _pageStacks = [];
    private readonly List<string> _pageNavTitles = [];
    private readonly List<string> _pageTips = [];
    private readonly List<IconPainter.IconKind> _pageIcons = [];
    /// <summary>
    /// Smallest number of visible pages observed during ShowPage since the last reset; int.MaxValue
    /// means nothing has been observed yet.
    /// </summary>
    private int VisibleCountMin = int.MaxValue;
    /// <summary>
    /// -1 means no page has been shown yet; ShowPage's same-page check and each tab's underline
    /// painting compare against this value.
    /// </summary>
    private int _curPage = -1;

    public SettingsForm(MainForm owner)
    {
        _owner = owner;
        Text = Messages.sU();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // 620 x 330 logical pixels, scaled for the current DPI; the help page derives its label
        // widths from this client width.
        ClientSize = new Size(Theme.ScaleForDpi(620), Theme.ScaleForDpi(330));
        ShowInTaskbar = false;
        Font = Theme.BodyFont();
        // BuildLayout must run first because SyncThemeChoice writes to _themeChoice, which
        // BuildLookPage creates.
        BuildLayout();
        SyncThemeChoice();
    }

    private void BuildLayout()
    {
        // Root grid with three rows: a title, the tab strip, and the content host, which takes the
        // remaining height through the 100 percent row.
        TableLayoutPanel Grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Background(),
            Padding = new Padding(Theme.ScaleForDpi(24)),
            Margin = new Padding(0)
        };
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Label title = Theme.CreateLabel(Messages.sU(), true);
        title.Font = Theme.GetSystemScaledFont(7.5f, FontStyle.Bold);
        title.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(24));
        Grid.Controls.Add(title, 0, 0);

        FlowLayoutPanel tabs = new FlowLayoutPanel
        {
            Name = Messages.Bjz(),
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Theme.Background(),
            Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(20)),
            Padding = new Padding(0),
        };
        // Draws a one-pixel separator along the bottom edge of the tab strip, at Height - 1 so it
        // stays inside the control.
        tabs.Paint += (s, e) =>
        {
            using Pen line = new Pen(Theme.Border2());
            e.Graphics.DrawLine(line, 0, tabs.Height - 1, tabs.Width, tabs.Height - 1);
        };
        _contentHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background(),
            Margin = new Padding(0)
        };
        // The order of these calls fixes each page's index and must match the Page* constants.
        BuildLookPage();
        BuildNotifyPage();
        BuildRiskPage();
        BuildUpdatePage();
        BuildHelpPage();
        _navItems = new List<Button>();
        for (int i = 0; i < _pages.Count; i++)
        {
            // Copies the loop variable so each tab's click and paint handlers capture their own
            // page index rather than the shared counter.
            int idx = i;
            Button item = Theme.CreateGhostButton(_pageNavTitles[i], new EventHandler((_, _) => ShowPage(idx)));
            item.Margin = new Padding(0, 0, Theme.ScaleForDpi(16), Theme.ScaleForDpi(2));
            item.Font = Theme.BodySmallFont();
            // Only the selected tab draws its accent underline; ShowPage invalidates every tab so
            // the underline moves when the page changes.
            item.Paint += (_, e) =>
            {
                if (_curPage != idx)
                {
                    return;
                }
                using Pen linePen = new Pen(Theme.Accent2(), Theme.ScaleForDpi(2));
                e.Graphics.DrawLine(
                    linePen,
                    Theme.ScaleForDpi(2),
                    item.Height - Theme.ScaleForDpi(1),
                    item.Width - Theme.ScaleForDpi(2),
                    item.Height - Theme.ScaleForDpi(1));
            };
            _navItems.Add(item);
            tabs.Controls.Add(item);
        }
        Grid.Controls.Add(tabs, 0, 1);
        Grid.Controls.Add(_contentHost, 0, 2);
        _rootLayout = Grid;
        Controls.Add(Grid);
        // Runs before the form is visible, so FitContent is skipped inside ShowPage; the Shown
        // handler below performs the first fit.
        ShowPage(0);
        Shown += (_, _) => FitContent();
        // Applied after every page exists so the recursive theming reaches the controls on hidden
        // pages too.
        Theme.ApplyThemeRecursive(this);
    }

    /// <summary>
    /// On the first show only, starts a 120 ms WinForms timer whose first tick stops and disposes
    /// the timer and then lays out every page, hidden ones included. Failures at each step are
    /// ignored.
    /// </summary>
    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        if (_primed)
        {
            return;
        }
        _primed = true;
        try
        {
            var t = new System.Windows.Forms.Timer { Interval = 120 };
            t.Tick += (_, _) =>
            {
                try
                {
                    t.Stop();
                    t.Dispose();
                }
                catch
                {
                    // ignore
                }
                try
                {
                    foreach (Panel p in _pages)
                    {
                        p.PerformLayout();
                    }
                }
                catch
                {
                    // ignore
                }
            };
            t.Start();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Wraps a page in a hidden scroll panel holding a two-row stack: an intro paragraph on top and
    /// the group's first child below it. The group box itself is discarded. The nav title, tip and
    /// icon are appended to the parallel lists in the same call, which keeps their indices aligned
    /// with _pages.
    /// </summary>
    private void AddPage(string navTitle, string title, string intro, Control group, IconPainter.IconKind icon, string tip)
    {
        ScrollBarHidingPanel page = new ScrollBarHidingPanel { Visible = false };
        TableLayoutPanel Stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        Stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label head = Theme.CreateWrappedProse(intro, Theme.MutedText());
        head.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(12));
        Stack.Controls.Add(head, 0, 0);
        // The group must contain at least one child, or this indexer throws; only that first child
        // is kept.
        Control body = group.Controls[0];
        group.Controls.Remove(body);
        body.Margin = new Padding(0);
        Stack.Controls.Add(body, 0, 1);
        // Disposed only after the body is detached, so disposing the group does not also dispose
        // the body.
        group.Dispose();
        page.Controls.Add(Stack);
        _contentHost.Controls.Add(page);
        _pages.Add(page);
        _pageStacks.Add(Stack);
        _pageNavTitles.Add(navTitle);
        _pageTips.Add(tip);
        _pageIcons.Add(icon);
    }

    /// <summary>
    /// Out-of-range indices and the current page are ignored. Otherwise the method suspends layout
    /// on the target page's subtree, shows the target, hides every other page, repaints the tabs
    /// and fits the content. It then resumes layout and forces one layout of the new page.
    /// </summary>
    private void ShowPage(int index)
    {
        if (index < 0 || index >= _pages.Count)
        {
            return;
        }
        if (index == _curPage)
        {
            return;
        }
        int oldIndex = _curPage;
        _curPage = index;
        List<Control> pending = [];
        // SuspendTree walks the tree parent-first and suspends only controls that have children;
        // the finally block resumes them in reverse, so children resume before their parents.
        SuspendTree(_pages[index]);
        try
        {
            _contentHost?.SuspendLayout();
            // If the previous page was still visible at the switch, the recorded minimum drops to
            // at most 1. For example, switching from page 0 to page 2 records 1 here, then 2 once
            // page 2 is shown, then 1 again after page 0 is hidden.
            if (oldIndex >= 0 && oldIndex < _pages.Count && _pages[oldIndex].Visible)
            {
                VisibleCountMin = Math.Min(VisibleCountMin, 1);
            }
            _pages[index].Visible = true;
            _pages[index].BringToFront();
            VisibleCountMin = Math.Min(VisibleCountMin, CountVisiblePages());
            for (int i = 0; i < _pages.Count; i++)
            {
                if (i != index && _pages[i].Visible)
                {
                    _pages[i].Visible = false;
                }
                // Recounts after each hide step, so the minimum reflects every intermediate state
                // of the switch.
                VisibleCountMin = Math.Min(VisibleCountMin, CountVisiblePages());
                if (_navItems is not null && i < _navItems.Count)
                {
                    _navItems[i].Invalidate();
                }
            }
            // Fitting needs real sizes, so it only runs once the form is on screen.
            if (Visible)
            {
                FitContent();
            }
        }
        finally
        {
            // ResumeLayout(false) avoids one layout pass per control; the host's
            // ResumeLayout(true) and the PerformLayout below do the actual layout once.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                pending[i].ResumeLayout(false);
            }
            try
            {
                _contentHost?.ResumeLayout(true);
            }
            catch
            {
                // ignore
            }
        }
        try
        {
            _pages[index].PerformLayout();
        }
        catch
        {
            // ignore
        }

        void SuspendTree(Control control)
        {
            if (!control.HasChildren)
            {
                return;
            }
            control.SuspendLayout();
            pending.Add(control);
            foreach (Control child in control.Controls)
            {
                SuspendTree(child);
            }
        }
    }

    /// <summary>
    /// Exposes the minimum visible-page count; it reads int.MaxValue until a ShowPage call has run
    /// after construction or after ResetVisibleCount.
    /// </summary>
    internal int VisibleCount => VisibleCountMin;

    internal void ResetVisibleCount() => VisibleCountMin = int.MaxValue;

    /// <summary>
    /// Each page's Visible read is wrapped separately, so one failing page does not stop the count.
    /// </summary>
    private int CountVisiblePages()
    {
        int n = 0;
        for (int i = 0; i < _pages.Count; i++)
        {
            try
            {
                if (_pages[i].Visible)
                {
                    n++;
                }
            }
            catch
            {
                // ignore
            }
        }
        return n;
    }

    /// <summary>
    /// 按内容区宽度重新排布当前可见页。
    /// </summary>
    private void FitContent()
    {
        // Skips the fit until a page is selected and the content host has a positive width.
        if (_curPage < 0 || _contentHost.ClientSize.Width <= 0)
        {
            return;
        }
        if (_fitting)
        {
            return;
        }
        _fitting = true;
        try
        {
            // Measures the current page's stack at the host's width with unlimited height. Chrome
            // is the form's client height minus the host's height. The result is clamped to
            // between 300 and 620 scaled pixels, with 8 pixels of slack. At 100 percent DPI,
            // wanted 200 and chrome 150 give 358; wanted 600 gives 758, which clamps to 620.
            TableLayoutPanel body = _pageStacks[_curPage];
            body.PerformLayout();
            int chrome = ClientSize.Height - _contentHost.Height;
            Size pref = body.GetPreferredSize(new Size(_contentHost.ClientSize.Width, 0));
            int wanted = pref.Height;
            int height = Math.Min(Theme.ScaleForDpi(620), Math.Max(Theme.ScaleForDpi(300), wanted + chrome + Theme.ScaleForDpi(8)));
            _rootLayout?.PerformLayout();
            _contentHost.PerformLayout();
            body.PerformLayout();
        }
        finally
        {
            _fitting = false;
        }
    }

    /// <summary>
    /// Builds one labelled field row: a fixed 144-pixel label column, a field that fills the rest,
    /// and a fixed 38-pixel row height.
    /// </summary>
    private static TableLayoutPanel CreateFieldRow(string text, Control field)
    {
        TableLayoutPanel row = Theme.CreateDockedGrid(2, 1);
        row.Dock = DockStyle.Top;
        row.AutoSize = true;
        row.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        row.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(12));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(144)));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(38)));
        Label label = Theme.CreateLabel(text, false);
        label.Anchor = AnchorStyles.Left;
        label.Margin = new Padding(0);
        field.Dock = DockStyle.Fill;
        field.Margin = new Padding(0);
        // TextBox auto-sizing pins the box to its single-line font height; turning it off lets the
        // docked box fill the 38-pixel row.
        if (field is TextBox box)
        {
            box.AutoSize = false;
        }
        row.Controls.Add(label, 0, 0);
        row.Controls.Add(field, 1, 0);
        return row;
    }

    /// <summary>
    /// Single full-width column; callers append controls one after another into its rows.
    /// </summary>
    private static TableLayoutPanel CreateStack()
    {
        TableLayoutPanel stack = Theme.CreateGrid(1, 0);
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return stack;
    }

    /// <summary>
    /// Escape closes the dialog from any focused control; returning true stops the key from
    /// reaching that control.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// SelectPage and GoToPage both defer to ShowPage, so they share its bounds check and its no-op
    /// behavior for the current page.
    /// </summary>
    internal void SelectPage(int index) => ShowPage(index);

    internal void GoToPage(int index) => ShowPage(index);

    internal int PageCount()
        => _pages.Count;

    /// <summary>
    /// Returns null for an out-of-range index, even though the declared type is non-nullable.
    /// </summary>
    internal Control GetPage(int index)
    {
        if (index < 0 || index >= _pages.Count)
        {
            return null!;
        }
        return _pages[index];
    }

    /// <summary>
    /// Index 0 means dark and 1 means light. Unlike SyncThemeChoice, this does not set _syncing, so
    /// a change event raised by the dropdown goes on to apply the theme to the owner as well.
    /// </summary>
    internal void ApplyThemeSetting(bool dark) => _themeChoice.SelectedIndex = dark ? 0 : 1;

    /// <summary>
    /// An out-of-range index returns a fallback resource string instead of throwing.
    /// </summary>
    internal string GetPageNavTitle(int index)
    {
        if (index < 0 || index >= _pageNavTitles.Count)
        {
            return Messages.IG();
        }
        return _pageNavTitles[index];
    }

    private void BuildLookPage()
    {
        GroupBox box = Theme.CreateCardGroup(Messages.BKA());
        TableLayoutPanel grid = Theme.CreateDockedGrid(2, 2);
        grid.Dock = DockStyle.Top;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(144)));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(52)));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Theme.ScaleForDpi(52)));
        grid.Controls.Add(Theme.CreateLabel(Messages.TO(), false), 0, 0);
        // Option order is dark then light; OnThemeChoiceChanged and SyncThemeChoice depend on the
        // same index order.
        _themeChoice = Theme.CreateDropdown(new [] { Messages.acs(), Messages.acS() },
            Theme.IsDarkMode() ? Messages.acs() : Messages.acS(), 260);
        _themeChoice.AccessibleName = Messages.TO();
        _themeChoice.AddSelectedIndexChanged(new EventHandler(OnThemeChoiceChanged));
        _themeChoice.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _themeChoice.Margin = new Padding(0, 0, 0, Theme.ScaleForDpi(12));
        grid.Controls.Add(_themeChoice, 1, 0);
        CloseAction action = ActionStorage.LoadAction(null!);
        grid.Controls.Add(Theme.CreateLabel(Messages.BKa(), false), 0, 1);
        string[] closeOptions = new [] { Messages.BKB(), Messages.IY(), Messages.Iy() };
        // Maps the stored close action to a dropdown index: Exit gives 2, Tray gives 1, and any
        // other value gives 0. OnCloseChoiceChanged applies the reverse mapping.
        int closeIndex = action switch
        {
            CloseAction.Exit => 2,
            CloseAction.Tray => 1,
            _ => 0
        };
        _closeChoice = Theme.CreateDropdown(closeOptions, closeOptions[closeIndex], 260);
        _closeChoice.AccessibleName = Messages.BKa();
        _closeChoice.AddSelectedIndexChanged(new EventHandler(OnCloseChoiceChanged));
        _closeChoice.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _closeChoice.Margin = _themeChoice.Margin;
        grid.Controls.Add(_closeChoice, 1, 1);
        box.Controls.Add(grid);
        AddPage(Messages.BKA(), Messages.BKA(), Messages.BKb(), box, IconPainter.IconKind.Gear, Messages.BKC());
    }

    /// <summary>
    /// Ignores changes while syncing or when nothing is selected (index -1); index 0 saves
    /// default(CloseAction).
    /// </summary>
    private void OnCloseChoiceChanged(object? sender, EventArgs e)
    {
        if (_syncing || _closeChoice is null || _closeChoice.SelectedIndex < 0)
        {
            return;
        }
        ActionStorage.SaveAction(
            _closeChoice.SelectedIndex == 1 ? CloseAction.Tray : _closeChoice.SelectedIndex == 2 ? CloseAction.Exit : default(CloseAction),
            null!);
    }

    /// <summary>
    /// Loads the notifier settings once. Every handler edits that same instance through
    /// SaveNotifier, which saves the whole object, so values set by other handlers are saved again
    /// each time. The controls are first placed in grid rows, then moved into a flat stack with
    /// replacement texts, and the emptied grid is disposed.
    /// </summary>
    private void BuildNotifyPage()
    {
        GroupBox box = Theme.CreateCardGroup(Messages.BKc());
        TableLayoutPanel grid = Theme.CreateDockedGrid(1, 6);
        grid.Dock = DockStyle.Top;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        NotifierSettings nSettings = AlertDispatcher.GetSettings();
        FlowLayoutPanel toggleRow = Theme.CreateWrapRow();
        toggleRow.AutoSize = true;
        toggleRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The variable is assigned only after CreateCheckBox returns, so the handler checks it for
        // null in case it fires before then.
        CheckBox cbBalloon = null!;
        cbBalloon = Theme.CreateCheckBox(Messages.BKD(), nSettings.Balloon, (_, _) =>
        {
            if (cbBalloon is not null)
            {
                SaveNotifier(nSettings, balloon: cbBalloon.Checked);
            }
        });
        CheckBox cbRestart = null!;
        cbRestart = Theme.CreateCheckBox(Messages.BKd(), nSettings.AutoRestartRelay, (_, _) =>
        {
            if (cbRestart is not null)
            {
                SaveNotifier(nSettings, autoRestart: cbRestart.Checked);
            }
        });
        CheckBox cbBoot = null!;
        cbBoot = Theme.CreateCheckBox(Messages.BKE(), StartupRegistry.IsRegistered(), (_, _) =>
        {
            if (cbBoot is null)
            {
                return;
            }
            // If registration fails, the checkbox is flipped back to its previous state and a
            // warning shows the returned error text.
            if (!StartupRegistry.SetRegistration(cbBoot.Checked, out string error))
            {
                cbBoot.Checked = !cbBoot.Checked;
                try
                {
                    MessageBox.Show(this, Messages.BuZ() + error + Messages.Buz(), Messages.HX(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch
                {
                    // ignore
                }
            }
        });
        toggleRow.Controls.Add(cbBalloon);
        toggleRow.Controls.Add(cbRestart);
        toggleRow.Controls.Add(cbBoot);
        FlowLayoutPanel webhookRow = Theme.CreateWrapRow();
        webhookRow.AutoSize = true;
        webhookRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        CheckBox cbWebhook = null!;
        cbWebhook = Theme.CreateCheckBox(Messages.BKe(), nSettings.Webhook, (_, _) =>
        {
            if (cbWebhook is not null)
            {
                SaveNotifier(nSettings, webhook: cbWebhook.Checked);
            }
        });
        webhookRow.Controls.Add(cbWebhook);
        // The URL is saved on Validated, when focus leaves the box, and again when the form
        // closes, so an edit is kept even if focus never leaves the box.
        TextBox urlBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = nSettings.Url ?? Messages.c(),
            Font = Theme.BodyFont(),
            Margin = new Padding(0, 3, 0, 3)
        };
        Theme.ApplyTextBoxInset(urlBox);
        _notifyUrlBox = urlBox;
        urlBox.Validated += (_, _) => SaveNotifier(nSettings, url: urlBox.Text);
        FormClosed += (_, _) =>
        {
            try
            {
                SaveNotifier(nSettings, url: urlBox.Text);
            }
            catch
            {
                // ignore
            }
        };
        ComboBox shapeBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 210,
            Font = Theme.BodyFont()
        };
        Theme.StyleComboBox(shapeBox);
        shapeBox.Items.Add(Messages.BKF());
        shapeBox.Items.Add(Messages.BKf());
        // Index 1 maps to NotifyShape.ServerChan and any other stored shape maps to index 0; the
        // change handler and the test button apply the reverse mapping, where index 0 gives
        // default(NotifyShape).
        shapeBox.SelectedIndex = nSettings.Shape == NotifyShape.ServerChan ? 1 : 0;
        shapeBox.SelectedIndexChanged += (_, _) =>
            SaveNotifier(nSettings, shape: shapeBox.SelectedIndex == 1 ? NotifyShape.ServerChan : default(NotifyShape));
        CheckBox cbProxy = null!;
        cbProxy = Theme.CreateCheckBox(Messages.BKG(), nSettings.UseProxy, (_, _) =>
        {
            if (cbProxy is not null)
            {
                SaveNotifier(nSettings, useProxy: cbProxy.Checked);
            }
        });
        Label testState = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ForeColor = Theme.MutedText(),
            UseMnemonic = false,
            Text = Messages.c()
        };
        _notifyTestState = testState;
        FlowLayoutPanel testRow = Theme.CreateWrapRow();
        testRow.AutoSize = true;
        testRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        testRow.Controls.Add(shapeBox);
        // Sends a test with the values currently on screen, not the saved ones. DoEvents lets the
        // pending message paint before the blocking SendTest call, and the result or error text
        // then replaces it.
        Button testBtn = Theme.CreateTintedButton(Messages.BKg(), 130, (_, _) =>
        {
            testState.ForeColor = Theme.MutedText();
            testState.Text = Messages.BVA();
            Application.DoEvents();
            bool ok = AlertDispatcher.SendTest(
                urlBox.Text,
                shapeBox.SelectedIndex == 1 ? NotifyShape.ServerChan : default(NotifyShape),
                cbProxy is not null && cbProxy.Checked,
                out string error);
            testState.ForeColor = ok ? Theme.StatusOk() : Theme.StatusBad();
            testState.Text = ok ? Messages.BVB() : Messages.BVa() + error;
        });
        _notifyTestBtn = testBtn;
        testRow.Controls.Add(testBtn);
        testRow.Controls.Add(testState);
        FlowLayoutPanel proxyRow = Theme.CreateWrapRow();
        proxyRow.AutoSize = true;
        proxyRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        proxyRow.Controls.Add(cbProxy);
        grid.Controls.Add(toggleRow, 0, 0);
        grid.Controls.Add(webhookRow, 0, 1);
        grid.Controls.Add(urlBox, 0, 2);
        grid.Controls.Add(testRow, 0, 3);
        grid.Controls.Add(proxyRow, 0, 4);
        grid.Controls.Add(Theme.CreateWrappedProse(Messages.BKH(), Theme.MutedText()), 0, 5);
        // Adding these controls to the stack moves them out of their grid rows, because a control
        // can have only one parent.
        TableLayoutPanel stack = CreateStack();
        cbBalloon.Text = Messages.BKh();
        cbBoot.Text = Messages.BKI();
        cbWebhook.Text = Messages.BKi();
        cbProxy.Text = Messages.BKJ();
        stack.Controls.Add(cbBalloon);
        stack.Controls.Add(cbRestart);
        stack.Controls.Add(cbBoot);
        stack.Controls.Add(cbWebhook);
        stack.Controls.Add(CreateFieldRow(Messages.BKj(), urlBox));
        stack.Controls.Add(CreateFieldRow(Messages.BKK(), shapeBox));
        stack.Controls.Add(cbProxy);
        FlowLayoutPanel buttonRow = Theme.CreateWrapRow();
        buttonRow.Controls.Add(testBtn);
        stack.Controls.Add(buttonRow);
        testState.Dock = DockStyle.Top;
        // With AutoSize on, a width limit of 540 scaled pixels makes long test results wrap
        // instead of widening the page.
        testState.MaximumSize = new Size(Theme.ScaleForDpi(540), 0);
        stack.Controls.Add(testState);
        stack.Controls.Add(Theme.CreateWrappedProse(Messages.BKk(), Theme.MutedText()));
        // The grid now holds only the emptied row panels and its prose label, which are disposed
        // along with it.
        grid.Dispose();
        box.Controls.Add(stack);
        AddPage(Messages.BKL(), Messages.BKc(), Messages.BKl(), box, IconPainter.IconKind.Doc, Messages.BKM());
    }

    private void BuildRiskPage()
    {
        GroupBox box = Theme.CreateCardGroup(Messages.so());
        TableLayoutPanel grid = Theme.CreateDockedGrid(1, 4);
        grid.Dock = DockStyle.Top;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Snapshot used only to fill the initial values; the handlers re-read the current settings
        // before they save.
        OrderThrottleSettings settings = RiskGuard.GetSettings();
        FlowLayoutPanel modeRow = Theme.CreateWrapRow();
        CheckBox cbReport = null!;
        // Rebuilds the whole settings object with only Report changed, reading each other field
        // from a fresh GetSettings call.
        cbReport = Theme.CreateCheckBox(Messages.BKm(), settings.Report, (_, _) =>
        {
            if (cbReport is null)
            {
                return;
            }
            RiskGuard.ApplySettings(new OrderThrottleSettings
            {
                Report = cbReport.Checked,
                Enforce = RiskGuard.GetSettings().Enforce,
                MaxDailyLoss = RiskGuard.GetSettings().MaxDailyLoss,
                MaxLot = RiskGuard.GetSettings().MaxLot,
                MaxOrdersPerDay = RiskGuard.GetSettings().MaxOrdersPerDay,
                BurstCount = RiskGuard.GetSettings().BurstCount,
                BurstSeconds = RiskGuard.GetSettings().BurstSeconds
            });
        });
        CheckBox cbEnforce = null!;
        // Same as the report toggle, but it copies every field other than Enforce from a single
        // snapshot.
        cbEnforce = Theme.CreateCheckBox(Messages.BKN(), settings.Enforce, (_, _) =>
        {
            if (cbEnforce is null)
            {
                return;
            }
            OrderThrottleSettings current = RiskGuard.GetSettings();
            RiskGuard.ApplySettings(new OrderThrottleSettings
            {
                Report = current.Report,
                Enforce = cbEnforce.Checked,
                MaxDailyLoss = current.MaxDailyLoss,
                MaxLot = current.MaxLot,
                MaxOrdersPerDay = current.MaxOrdersPerDay,
                BurstCount = current.BurstCount,
                BurstSeconds = current.BurstSeconds
            });
        });
        modeRow.Controls.Add(cbReport);
        modeRow.Controls.Add(cbEnforce);
        Label riskNote = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            ForeColor = Theme.MutedText(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        // Risk text boxes keyed by the same resource strings that GetRiskLimit compares against;
        // SaveRiskLimits reads all five boxes through these keys.
        Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
        FlowLayoutPanel limitRow = Theme.CreateWrapRow();
        AddRiskBox(Messages.BKn(), Messages.BKO(), settings.MaxDailyLoss, 90, limitRow);
        AddRiskBox(Messages.BKo(), Messages.BKP(), settings.MaxLot, 80, limitRow);
        FlowLayoutPanel burstRow = Theme.CreateWrapRow();
        AddRiskBox(Messages.BKp(), Messages.BKQ(), settings.MaxOrdersPerDay, 80, burstRow);
        AddRiskBox(Messages.BKq(), Messages.BKR(), settings.BurstCount, 60, burstRow);
        AddRiskBox(Messages.BKr(), Messages.BKS(), settings.BurstSeconds, 60, burstRow);
        grid.Controls.Add(modeRow, 0, 0);
        grid.Controls.Add(limitRow, 0, 1);
        grid.Controls.Add(burstRow, 0, 2);
        FlowLayoutPanel noteRow = Theme.CreateVerticalFlow();
        noteRow.AutoSize = true;
        noteRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        noteRow.Controls.Add(riskNote);
        noteRow.Controls.Add(Theme.CreateWrappedProse(Messages.BKs(), Theme.MutedText()));
        grid.Controls.Add(noteRow, 0, 3);
        TableLayoutPanel stack = CreateStack();
        cbReport.Text = Messages.BKT();
        cbEnforce.Text = Messages.BKt();
        stack.Controls.Add(cbReport);
        stack.Controls.Add(cbEnforce);
        stack.Controls.Add(CreateFieldRow(Messages.BKU(), boxes[Messages.BKn()]));
        stack.Controls.Add(CreateFieldRow(Messages.BKu(), boxes[Messages.BKo()]));
        stack.Controls.Add(CreateFieldRow(Messages.BKV(), boxes[Messages.BKp()]));
        stack.Controls.Add(CreateFieldRow(Messages.BKv(), boxes[Messages.BKq()]));
        stack.Controls.Add(CreateFieldRow(Messages.BKW(), boxes[Messages.BKr()]));
        riskNote.Dock = DockStyle.Top;
        riskNote.Height = Theme.ScaleForDpi(24);
        stack.Controls.Add(riskNote);
        stack.Controls.Add(Theme.CreateWrappedProse(Messages.BKw(), Theme.MutedText()));
        grid.Dispose();
        box.Controls.Add(stack);
        AddPage(Messages.BKX(), Messages.so(), Messages.BKx(), box, IconPainter.IconKind.Shield, Messages.BKY());

        // Adds a label and a numeric box to a flow row and registers the box under its key. When
        // focus leaves, text that fails to parse, or is negative, is replaced with the stored
        // limit and a warning shows. A valid value is rewritten in the standard format, all five
        // limits are saved together, and a success note shows.
        TextBox AddRiskBox(string key, string label, double value, int width, FlowLayoutPanel row)
        {
            row.Controls.Add(Theme.CreateLabel(label, false));
            TextBox field = new TextBox
            {
                Width = width,
                Font = Theme.BodyFont(),
                Text = value.ToString(Messages.aPF(), CultureInfo.InvariantCulture),
                Margin = new Padding(0, 3, 4, 3)
            };
            Theme.ApplyTextBoxInset(field);
            field.Validated += (_, _) =>
            {
                // Parsing uses the invariant culture with float styles, so a comma decimal
                // separator fails here and the box reverts to the stored limit.
                if (!double.TryParse(field.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v < 0)
                {
                    field.Text = GetRiskLimit(key).ToString(Messages.aPF(), CultureInfo.InvariantCulture);
                    riskNote.ForeColor = Theme.StatusWarn();
                    riskNote.Text = Messages.aeC() + label + Messages.BVb();
                    return;
                }
                boxes[key].Text = v.ToString(Messages.aPF(), CultureInfo.InvariantCulture);
                SaveRiskLimits();
                riskNote.ForeColor = Theme.StatusOk();
                riskNote.Text = Messages.BVC();
            };
            boxes[key] = field;
            row.Controls.Add(field);
            return field;
        }

        // Parses all five boxes and saves them with the current Report and Enforce flags. Text
        // that fails to parse becomes 0, because TryParse sets its out value to 0 on failure. The
        // three count fields are truncated toward zero by the int casts, so 2.9 is saved as 2.
        void SaveRiskLimits()
        {
            double.TryParse(boxes[Messages.BKn()].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double maxDailyLoss);
            double.TryParse(boxes[Messages.BKo()].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double maxLot);
            double.TryParse(boxes[Messages.BKp()].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double maxOrders);
            double.TryParse(boxes[Messages.BKq()].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double burstCount);
            double.TryParse(boxes[Messages.BKr()].Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double burstSeconds);
            OrderThrottleSettings current = RiskGuard.GetSettings();
            RiskGuard.ApplySettings(new OrderThrottleSettings
            {
                Report = current.Report,
                Enforce = current.Enforce,
                MaxDailyLoss = maxDailyLoss,
                MaxLot = maxLot,
                MaxOrdersPerDay = (int)maxOrders,
                BurstCount = (int)burstCount,
                BurstSeconds = (int)burstSeconds
            });
        }
    }

    /// <summary>
    /// Builds the update page. The check button prompts for an already pending update when there is
    /// one; otherwise it starts a check, unless one is already running. The local checking flag
    /// blocks overlapping checks until OnUpdateStatus clears it. While the dialog is open, the
    /// owner's progress messages are routed into the status label through ShowUpdateState.
    /// </summary>
    private void BuildUpdatePage()
    {
        GroupBox box = Theme.CreateCardGroup(Messages.aCQ());
        TableLayoutPanel grid = Theme.CreateDockedGrid(1, 4);
        grid.Dock = DockStyle.Top;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label note = new Label
        {
            Text = string.Concat(Messages.BKy(), PortableMode.GetDataFolder(), Messages.bl()),
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        Label updState = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(4, 0, 0, 0)
        };
        bool checking = false;
        Button checkBtn = null!;
        FlowLayoutPanel updateRow = Theme.CreateWrapRow();
        checkBtn = Theme.CreateTintedButton(Messages.BKZ(), 150, (_, _) =>
        {
            if (_owner is null)
                return;
            if (_owner.HasPendingUpdate())
            {
                _owner.PromptUpdate();
                return;
            }
            if (checking)
                return;
            checking = true;
            updState.ForeColor = Theme.MutedText();
            _owner.CheckForUpdatesWithReport(OnUpdateStatus);
        });
        if (_owner is not null)
        {
            _owner.SetUpdateProgressSink(ShowUpdateState);
            // Unregisters the progress sink on close so the owner stops writing into this dialog's
            // label after it is gone.
            FormClosed += (_, _) =>
            {
                try
                {
                    _owner?.SetUpdateProgressSink(null!);
                }
                catch
                {
                    // ignore
                }
            };
        }
        updateRow.Controls.Add(checkBtn);
        updateRow.Controls.Add(updState);
        CheckBox cbAuto = null!;
        // The automatic-update checkbox writes its flag the moment it is toggled.
        cbAuto = Theme.CreateCheckBox(Messages.BKz(), ArtifactSync.IsEnabled(), (_, _) =>
        {
            if (cbAuto is not null)
                ArtifactSync.WriteEnabledFlag(cbAuto.Checked);
        });
        grid.Controls.Add(note, 0, 0);
        grid.Controls.Add(updateRow, 0, 1);
        grid.Controls.Add(cbAuto, 0, 2);
        grid.Controls.Add(Theme.CreateWrappedProse(Messages.BkA(), Theme.MutedText()), 0, 3);
        box.Controls.Add(grid);
        AddPage(Messages.aCQ(), Messages.aCQ(), Messages.Bka(), box, IconPainter.IconKind.Deploy, Messages.BkB());

        // Final result of a check: clears the busy flag and colors the status by its prefix. The
        // ready prefix gives the accent color and renames the button, the warning prefix gives the
        // warning color, and anything else counts as OK.
        void OnUpdateStatus(string status)
        {
            checking = false;
            updState.Text = status;
            bool ready = status.StartsWith(Messages.BVc(), StringComparison.Ordinal);
            updState.ForeColor = ready ? Theme.AccentOnSoft2()
                : status.StartsWith(Messages.BVD(), StringComparison.Ordinal) ? Theme.StatusWarn() : Theme.StatusOk();
            if (ready)
                checkBtn.Text = Messages.BVd();
        }

        // Progress messages from the owner only update the text and always use the muted color;
        // failures are ignored.
        void ShowUpdateState(string status)
        {
            try
            {
                updState.Text = status;
                updState.ForeColor = Theme.MutedText();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Builds the help page: a note, a row of folder and help buttons, help text, and a contact
    /// row. The label width limits come from the dialog's client width at build time, minus 24
    /// pixels of padding on each side, with a floor of 320.
    /// </summary>
    private void BuildHelpPage()
    {
        GroupBox box = Theme.CreateCardGroup(Messages.Bkb());
        TableLayoutPanel grid = Theme.CreateDockedGrid(1, 4);
        grid.Dock = DockStyle.Top;
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Label helpNote = new Label
        {
            Text = HelpActions.HelpNote(),
            Dock = DockStyle.Fill,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            ForeColor = Theme.TextMuted2(),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0)
        };
        FlowLayoutPanel actionRow = Theme.CreateWrapRow();
        actionRow.AutoSize = true;
        actionRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        actionRow.Controls.Add(Theme.CreatePrimaryButton(Messages.BkC(), 150, OnHelpPrimaryClick));
        actionRow.Controls.Add(Theme.CreateButton(Messages.Bkc(), 130, OnOpenInstallFolderClick));
        actionRow.Controls.Add(Theme.CreateButton(Messages.aSN(), 120, OnOpenLogFolderClick));
        actionRow.Controls.Add(Theme.CreateButton(Messages.BkD(), 160, OnOpenCacheFolderClick));
        actionRow.Controls.Add(Theme.CreateButton(Messages.Bkd(), 150, OnHelpSecondaryClick));
        // At 100 percent DPI, width is 620 - 48 = 572. The help text is then capped at 572 - 48 =
        // 524 and the contact label at 572 - 222 = 350.
        int width = ClientSize.Width - 2 * Theme.ScaleForDpi(24);
        Label helpText = new Label
        {
            Text = Messages.BkE(),
            AutoSize = true,
            MaximumSize = new Size(Math.Max(320, width - 32 - 16), 0),
            ForeColor = Theme.TextMuted2(),
            UseMnemonic = false,
            Margin = new Padding(0, 6, 0, 0)
        };
        FlowLayoutPanel contactRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 6, 0, 0)
        };
        contactRow.Controls.Add(new Label
        {
            Text = SupportContact.WeChatDeepLink(),
            AutoSize = true,
            MaximumSize = new Size(Math.Max(320, width - 32 - 190), 0),
            ForeColor = Theme.Text2(),
            UseMnemonic = false,
            Margin = new Padding(0, 10, 10, 0)
        });
        contactRow.Controls.Add(Theme.CreateButton(Messages.Bke(), 110, OnContactClick));
        // Each control is placed in an explicit cell, so adding the contact row before the others
        // does not change the visual order.
        grid.Controls.Add(contactRow, 0, 3);
        grid.Controls.Add(helpNote, 0, 0);
        grid.Controls.Add(actionRow, 0, 1);
        grid.Controls.Add(helpText, 0, 2);
        box.Controls.Add(grid);
        AddPage(Messages.Bkb(), Messages.Bkb(), Messages.BkF(), box, IconPainter.IconKind.Book, Messages.Bkf());
    }

    /// <summary>
    /// Reading this property switches the dialog to the notification page before returning the test
    /// button.
    /// </summary>
    internal Button NotifyTestButton
    {
        get
        {
            SelectPage(1);
            return _notifyTestBtn;
        }
    }

    internal Label NotifyTestState => _notifyTestState;

    internal TextBox NotifyUrlBox => _notifyUrlBox;

    /// <summary>
    /// Only arguments that are not null overwrite fields on the shared settings instance, then the
    /// whole object is saved. Exceptions are logged with a tag and not rethrown, so a failed save
    /// leaves the UI as it was.
    /// </summary>
    private void SaveNotifier(
        NotifierSettings settings,
        bool? balloon = null,
        bool? webhook = null,
        string? url = null,
        NotifyShape? shape = null,
        bool? autoRestart = null,
        bool? useProxy = null)
    {
        try
        {
            if (settings is null)
            {
                return;
            }
            if (balloon.HasValue)
            {
                settings.Balloon = balloon.Value;
            }
            if (webhook.HasValue)
            {
                settings.Webhook = webhook.Value;
            }
            if (url is not null)
            {
                settings.Url = url;
            }
            if (shape.HasValue)
            {
                settings.Shape = shape.Value;
            }
            if (autoRestart.HasValue)
            {
                settings.AutoRestartRelay = autoRestart.Value;
            }
            if (useProxy.HasValue)
            {
                settings.UseProxy = useProxy.Value;
            }
            AlertDispatcher.SaveSettings(settings);
        }
        catch (Exception ex)
        {
            AppLogger.LogTagged(Messages.BkG() + ex.Message);
        }
    }

    /// <summary>
    /// Uses the owner's folder opener while the owner exists and is not disposed. Otherwise it
    /// starts a shell process with the path wrapped in the same resource string on both sides.
    /// Failures are ignored.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            if (_owner is not null && !_owner.IsDisposed)
            {
                _owner.OpenFolder(path);
                return;
            }
            Process.Start(new ProcessStartInfo(Messages.SD(), Messages.Io() + path + Messages.Io()) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Sets the dropdown to match the current theme while _syncing is true, so the resulting change
    /// event does not re-apply the theme.
    /// </summary>
    private void SyncThemeChoice()
    {
        _syncing = true;
        try
        {
            _themeChoice.SelectedIndex = Theme.IsDarkMode() ? 0 : 1;
        }
        catch
        {
            // ignore
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Applies the choice to the owner, then re-themes this dialog and repaints it; any exception
    /// is ignored.
    /// </summary>
    private void OnThemeSelected(bool dark)
    {
        try
        {
            if (_syncing)
            {
                return;
            }
            _owner?.ApplyTheme(dark);
            Theme.ApplyThemeRecursive(this);
            Refresh();
        }
        catch
        {
            // ignore
        }
    }

    private void OnThemeChoiceChanged(object? sender, EventArgs e)
    {
        OnThemeSelected(_themeChoice.SelectedIndex == 0);
    }

    /// <summary>
    /// Returns the stored limit for a risk box key; any key that matches none of the first four
    /// falls through to BurstSeconds.
    /// </summary>
    internal static double GetRiskLimit(string key)
    {
        OrderThrottleSettings settings = RiskGuard.GetSettings();
        if (key == Messages.BKn())
        {
            return settings.MaxDailyLoss;
        }
        if (key == Messages.BKo())
        {
            return settings.MaxLot;
        }
        if (key == Messages.BKp())
        {
            return settings.MaxOrdersPerDay;
        }
        if (key == Messages.BKq())
        {
            return settings.BurstCount;
        }
        return settings.BurstSeconds;
    }

    private void OnHelpPrimaryClick(object? sender, EventArgs e)
    {
        HelpActions.OpenAppFolder(this);
    }

    /// <summary>
    /// Opens the folder the running application was loaded from.
    /// </summary>
    private void OnOpenInstallFolderClick(object? sender, EventArgs e)
    {
        OpenFolder(System.AppContext.BaseDirectory);
    }

    private void OnOpenLogFolderClick(object? sender, EventArgs e)
    {
        OpenFolder(AppLogger.GetLogDirectory());
    }

    /// <summary>
    /// Opens the cache folder reported by the bridge environment.
    /// </summary>
    private void OnOpenCacheFolderClick(object? sender, EventArgs e)
    {
        OpenFolder(BridgeEnvironment.GetCacheDir());
    }

    private void OnHelpSecondaryClick(object? sender, EventArgs e)
    {
        HelpActions.OpenDataFolder(this);
    }

    /// <summary>
    /// Shows the support contact dialog with this form as its owner.
    /// </summary>
    private void OnContactClick(object? sender, EventArgs e)
    {
        SupportContact.ShowWeChatDialog(this);
    }
}
