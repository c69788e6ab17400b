using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using App;

namespace Licensing
{
    /// <summary>
    /// Key/value rows: either one row per target with its position-sync summary (BuildRows), or
    /// the risk limits in force (SetSettings).
    /// </summary>
    internal sealed class RiskLimitPanel : Control
    {
        private readonly TableLayoutPanel _table;
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        public RiskLimitPanel(string name)
        {
            Name = name ?? string.Empty;
            BackColor = Theme.Surface2();
            _table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Theme.ScaleForDpi(160)));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(_table);
        }

        private int RowHeight() { return Theme.ScaleForDpi(40); }

        /// <summary>The rows shown, key and value.</summary>
        public List<KeyValuePair<string, string>> Items() { return _items; }

        /// <summary>Height the rows need.</summary>
        public int RequiredHeight() { return Padding.Vertical + _items.Count * RowHeight(); }

        private void Show(List<(string, string, Color)> rows)
        {
            _items.Clear();
            _table.SuspendLayout();
            foreach (Control c in _table.Controls.OfType<Control>()) c.Dispose();
            _table.Controls.Clear();
            _table.RowStyles.Clear();
            _table.RowCount = rows.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                _items.Add(new KeyValuePair<string, string>(rows[i].Item1, rows[i].Item2));
                _table.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight()));
                _table.Controls.Add(new Label { Text = rows[i].Item1 ?? string.Empty, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.BodyStrongFont(), ForeColor = Theme.Text2(), UseMnemonic = false, Margin = new Padding(0) }, 0, i);
                _table.Controls.Add(new Label { Text = rows[i].Item2 ?? string.Empty, Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.BodyFont(), ForeColor = rows[i].Item3, UseMnemonic = false, Margin = new Padding(0) }, 1, i);
            }
            _table.ResumeLayout(true);
            Height = Math.Max(Height, RequiredHeight());
        }

        /// <summary>
        /// One row per target; with none, the latest status alone (when there is one). Targets out
        /// of sync show in the warning colour while the relay runs.
        /// </summary>
        public void BuildRows(List<KeyValuePair<string, PositionSyncStatus>> byTarget, PositionSyncStatus latest, bool running)
        {
            var rows = new List<(string, string, Color)>();
            var source = byTarget ?? new List<KeyValuePair<string, PositionSyncStatus>>();
            if (source.Count == 0 && latest != null) source = new List<KeyValuePair<string, PositionSyncStatus>> { new KeyValuePair<string, PositionSyncStatus>(latest.TargetName, latest) };
            foreach (var pair in source)
            {
                PositionSyncStatus s = pair.Value;
                Color ink = s == null || !running ? Theme.TextMuted2() : s.HasSnapshot && s.MismatchCount > 0 ? Theme.StatusWarn() : Theme.Text2();
                rows.Add((pair.Key, s == null ? string.Empty : s.BuildSummary(), ink));
            }
            Show(rows);
        }

        /// <summary>The limits in force, with the settings page's captions.</summary>
        public void SetSettings(OrderThrottleSettings s)
        {
            if (s == null) { Show(new List<(string, string, Color)>()); return; }
            Color ink = Theme.Text2();
            CultureInfo inv = CultureInfo.InvariantCulture;
            Show(new List<(string, string, Color)>
            {
                (Resources.Messages.BKm(), s.Report.ToString(), ink),
                (Resources.Messages.BKN(), s.Enforce.ToString(), ink),
                (Resources.Messages.BKn(), s.MaxDailyLoss.ToString(inv), ink),
                (Resources.Messages.BKo(), s.MaxLot.ToString(inv), ink),
                (Resources.Messages.BKp(), s.MaxOrdersPerDay.ToString(inv), ink),
                (Resources.Messages.BKq(), s.BurstCount.ToString(inv), ink),
                (Resources.Messages.BKr(), s.BurstSeconds.ToString(inv), ink),
            });
        }
    }
}
