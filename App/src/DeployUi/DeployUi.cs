using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Licensing;

namespace DeployUi
{
    internal sealed partial class SetupPanel : UserControl, Theme.IKeyboardAware, IDeployHost
    {
        private void HandleLayoutChanged(object s, LayoutEventArgs e)
        {
            // Each layout pass refits the summary height to the new size.
            FitSummaryHeight();
        }

        /// <summary>
        /// The flag is cleared before the disposed check, so a later layout request can queue again
        /// even when this pass is skipped.
        /// </summary>
        private void ProcessQueuedLayout()
        {
            _nameColumnQueued = false;
            if (_rows.IsDisposed)
                return;
            // The name column width is set first, so the guarded layout pass measures rows with
            // the final column width.
            ApplyNameColumnWidth();
            RunLayoutGuarded();
        }

        private void BuildLayout(TableLayoutPanel section)
        {
            section.Margin = new Padding(0, Theme.ScaleForDpi(4), Theme.ScaleForDpi(4), Theme.ScaleForDpi(6));
            _ctTable = section;
            AddTextRow(section, Resources.Messages.BYy(), Resources.Messages.BYZ());

            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 4, RowCount = 4, Margin = new Padding(0, 4, 0, 2) };
            // The label column has a DPI-scaled floor of 140 and grows to the widest caption plus
            // 8 scaled pixels. For example, a caption measuring 150 with a pad of 8 gives 158,
            // while a 100-wide caption keeps the floor.
            int lw = Theme.ScaleForDpi(140);
            foreach (string caption in new[] { Resources.Messages.BYr(), Resources.Messages.BYS(), Resources.Messages.BYs(), Resources.Messages.aPp(), Resources.Messages.Bdr(), Resources.Messages.BYT(), Resources.Messages.BYt() })
                lw = Math.Max(lw, Theme.MeasureTextWidth(caption, Theme.BodyFont()) + Theme.ScaleForDpi(8));
            // Both label columns share one width so the two caption columns line up, and each
            // input column takes half of the remaining space.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, lw));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, lw));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // All four rows are a fixed 30 pixels. Row 3 only uses the right-hand pair, so columns
            // 0 and 1 stay empty there.
            for (int row = 0; row < 4; row++) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            _ctHost   = AddFieldRow(fields, 0, 0, Resources.Messages.BYr());
            _ctPort   = AddFieldRow(fields, 0, 2, Resources.Messages.BYS());
            _ctUser   = AddFieldRow(fields, 1, 0, Resources.Messages.BYs());
            _ctPass   = AddFieldRow(fields, 1, 2, Resources.Messages.aPp()); _ctPass.UseSystemPasswordChar = true;
            _ctSender = AddFieldRow(fields, 2, 0, Resources.Messages.Bdr());
            _ctTargetId = AddFieldRow(fields, 2, 2, Resources.Messages.BYT());
            _ctSub    = Theme.CreateDropdown(ProtocolMessages.SubIds, Resources.Messages.D(), 120);
            _ctSub.Dock = DockStyle.Fill; _ctSub.Margin = new Padding(4, 2, 4, 2);
            fields.Controls.Add(MakeFieldLabel(Resources.Messages.BYt()), 2, 3);
            fields.Controls.Add(_ctSub, 3, 3);
            fields.Name = Resources.Messages.amp();
            AddRow(section, fields);

            var buttons = Theme.CreateWrapRow();
            buttons.Name = Resources.Messages.amq();
            buttons.Padding = new Padding(0);
            buttons.Margin = new Padding(0);
            buttons.Tag = Resources.Messages.anp();
            _ctSave  = Theme.CreateButton(Resources.Messages.BEB(), 110, delegate { SaveConnection(); });
            _ctTest  = Theme.CreateButton(Resources.Messages.CY(), 110, delegate { TestConnection(); });
            _ctStart = Theme.CreatePrimaryButton(Resources.Messages.BYz(), 90, delegate { ConnectSession(); });
            _ctStop  = Theme.CreateGhostButton(Resources.Messages.aPl(), delegate { ShowConfigPath(); });
            _ctOpenLog = Theme.CreateLinkButton(Resources.Messages.Cy(), delegate { OpenConfigFile(); });
            _ctSave.Visible = false;
            _ctStart.Visible = false;
            _ctStop.Visible = false;
            buttons.Controls.Add(_ctTest);
            buttons.Controls.Add(_ctOpenLog);
            // The height is fitted after the buttons are added, so it reflects the wrapped
            // content.
            Theme.FitFlowHeight(buttons);

            var statusRow = Theme.CreateDockedGrid(2, 1);
            statusRow.Name = Resources.Messages.BQD();
            statusRow.Dock = DockStyle.Top;
            statusRow.AutoSize = true;
            statusRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The pill column sizes to its text and the status line fills the rest of the row.
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _ctPill = Theme.CreatePillLabel(Resources.Messages.fL(), Theme.StatusIdleSoft(), Theme.StatusIdle());
            _ctPill.Anchor = AnchorStyles.Left;
            _ctPill.Margin = new Padding(0, 0, Theme.ScaleForDpi(8), 0);
            _ctStatus = MakeNameLabel(Resources.Messages.amQ());
            _ctStatus.Dock = DockStyle.Fill;
            statusRow.Controls.Add(_ctPill, 0, 0);
            statusRow.Controls.Add(_ctStatus, 1, 0);
            // Rows appear in the order they are added, so the status row sits above the buttons
            // even though the buttons are built first.
            AddRow(section, statusRow);
            AddRow(section, buttons);
            _ctFunds = MakeHeaderLabel(Resources.Messages.BQS());
            _ctFunds.Text = Resources.Messages.ahh();
            _ctFunds.ForeColor = Theme.MutedText();
            AddRow(section, _ctFunds);
            _ctError = MakeHeaderLabel(Resources.Messages.BQs());
            _ctError.ForeColor = Theme.MutedText();
            AddRow(section, _ctError);
        }

        private void StartConnectionTest(TestResult info, string rawErr)
        {
            // If the outcome cannot be posted to the UI thread, ShowTestOutcome never runs, so the
            // testing flag is cleared here and does not stay set.
            if (!TryInvokeOnUi(() => ShowTestOutcome(info, rawErr)))
                _ctTesting = false;
        }

        private void ResetView()
        {
            RefreshControls();
        }

        private sealed class AdapterRow
        {
            public InstallTarget Target;
            public PlatformGroup Group;
            public TableLayoutPanel Row;
            public CheckBox Select;
            public Label Name;
            public Label Path;
            public Label State;
            public FlowLayoutPanel ButtonRow;
            public Button Install;
            public Button Open;
            public bool ShowPath;
        }

        /// <summary>
        /// One collapsible platform section. Rows holds its adapter rows, and the list reference
        /// never changes.
        /// </summary>
        private sealed class PlatformGroup
        {
            public string Key;
            public string Title;
            public TableLayoutPanel Root;
            public TableLayoutPanel Header;
            public Label Summary;
            public Label State;
            public CheckBox Select;
            public Label Mark;
            public Button Install;
            public Button Toggle;
            public bool Expanded;
            public bool SyncingSelection;
            public FlowLayoutPanel Items;
            public string StateBaseText = Resources.Messages.c();
            public readonly List<AdapterRow> Rows = new List<AdapterRow>();
        }

        /// <summary>
        /// Plain values read from the panel, with string fields starting from the same default
        /// message.
        /// </summary>
        internal sealed class PanelSnapshot
        {
            public bool PillSoft;
            public int FieldCount;
            public int InputCount;
            public int SubIdItems;
            public int ButtonCount;
            public bool PasswordMasked;
            public bool StartEnabled;
            public bool StopEnabled;
            public bool TestEnabled;
            public bool AdapterPresent;
            public bool Running;
            public string StatusText = Resources.Messages.c();
            public string FundsText = Resources.Messages.c();
            public string ErrorText = Resources.Messages.c();
            public string PillText = Resources.Messages.c();
            public Color PillPainted = Color.Empty;
            public Color PillBack = Color.Empty;
            public string PasswordText = Resources.Messages.c();
            public string AdapterPath = Resources.Messages.c();
            public string ConfPath = Resources.Messages.c();
            public string ButtonTexts = Resources.Messages.c();
        }
    }
}

namespace LayoutAudit
{
    internal sealed class ExportRequest
    {
        public string Entry;
        public string SourcePath;
        public string Content;
        public bool Redact;
        public bool OnlyBridgeLines = false;
    }
}
