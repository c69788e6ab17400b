/*
 * Hosts a logs view and a diagnostics view stacked in the same area, with a segment bar on top
 * whose buttons choose which one is visible. `_diagFront` records the visible view and drives
 * button colours, underlines and the preferred-height calculation. Each switch suspends layout,
 * toggles visibility, restyles the buttons, sizes the shown view to the panel width, then asks a
 * hosting `MainForm` to resync its section layout. The section-switcher members map index 1 to
 * diagnostics and every other index to logs. A third bar button exports a diagnostic bundle.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LayoutAudit;
using Licensing;
using Resources;
namespace App.Cards
{
    internal sealed class LogDiagnosticsPanel : UserControl, IDeployHost, ISectionSwitcher
    {
        private readonly LogViewPanel _logs;
        private readonly DiagnosticsPanel _diag;
        private readonly DeployPlanner _ctx;
        private Button _segLogs;
        private Button _segDiag;
        private Button _segBundle;
        private Control _segBar;
        private bool _diagFront;
        private bool _prewarmed;
        /// <summary>
        /// Two sections: index 1 is diagnostics and every other index is logs, as the methods below
        /// show.
        /// </summary>
        int ISectionSwitcher.SectionCount()
        {
            return 2;
        }
        string ISectionSwitcher.GetSectionTitle(int i)
        {
            // Any index other than 1, including negative or out-of-range values, falls back to the
            // logs title.
            if (i != 1)
            {
                return Messages.aPm();
            }
            return Messages.Bth();
        }
        Control ISectionSwitcher.GetSectionHost(int i)
        {
            if (i != 1)
            {
                return _logs;
            }
            return _diag;
        }
        /// <summary>
        /// Same switch as ShowSection, but an exception from the switch is turned into a false
        /// result instead of propagating.
        /// </summary>
        bool ISectionSwitcher.TryShowSection(int i)
        {
            try
            {
                if (i == 1)
                {
                    ShowDiagnostics();
                }
                else
                {
                    ShowLogs();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        void ISectionSwitcher.ShowSection(int i)
        {
            if (i == 1)
            {
                ShowDiagnostics();
            }
            else
            {
                ShowLogs();
            }
        }
        internal Control GetSegmentBar()
        {
            return _segBar;
        }
        public LogDiagnosticsPanel(DeployPlanner context)
        {
            _ctx = context;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background();
            _logs = new LogViewPanel(context);
            _diag = new DiagnosticsPanel(context);
            // Both views fill the client area and start hidden; the ShowLogs call at the end of
            // the constructor decides which one appears first.
            foreach (Control control in new Control[]
            {
                _logs,
                _diag,
            })
            {
                control.Dock = DockStyle.Fill;
                control.Visible = false;
            }
            Control bar = BuildSegmentBar();
            // The bar is added last because WinForms docks the last control in the collection
            // first; the Top-docked bar then claims its strip and the Fill views take only the
            // area below it.
            Controls.Add(_logs);
            Controls.Add(_diag);
            Controls.Add(bar);
            ShowLogs();
        }
        private Control BuildSegmentBar()
        {
            // Three columns: the auto-sized left cell holds the Logs/Diagnostics buttons, the 100%
            // middle column absorbs spare width, and the auto-sized right cell holds the bundle
            // button, which is pushed to the far edge.
            TableLayoutPanel bar = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 3,
                RowCount = 1,
                Height = Theme.ScaleForDpi(46),
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.Transparent
            };
            bar.Name = Messages.BtI();
            bar.ColumnStyles.Add ( new ColumnStyle ( SizeType.AutoSize ) );
            bar.ColumnStyles.Add ( new ColumnStyle ( SizeType.Percent, 100f ) );
            bar.ColumnStyles.Add ( new ColumnStyle ( SizeType.AutoSize ) );
            bar.RowStyles.Add ( new RowStyle ( SizeType.Percent, 100f ) );
            FlowLayoutPanel left = Theme.CreateWrapRow ( );
            left.Name = Messages.ann();
            left.AutoSize = true;
            left.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            left.Dock = DockStyle.Fill;
            left.WrapContents = false;
            _segLogs = Theme.CreateGhostButton(Messages.aPm(), OnLogsClick);
            _segDiag = Theme.CreateGhostButton(Messages.Bth(), OnDiagnosticsClick);
            // The extra Paint handlers draw the underline on top of the ghost button's own
            // painting. The underline marks the active segment.
            _segLogs.Paint += new PaintEventHandler(OnLogsPaint);
            _segDiag.Paint += new PaintEventHandler(OnDiagnosticsPaint);
            left.Controls.Add(_segLogs);
            left.Controls.Add(_segDiag);
            bar.Controls.Add(left, 0, 0);
            _segBundle = Theme.CreateGhostButton(Messages.Bti(), OnBundleClick);
            // The 24-pixel left margin keeps the bundle button apart from the middle column when
            // the bar is narrow.
            _segBundle.Margin = new Padding(24, 2, 3, 2);
            _segBundle.Anchor = AnchorStyles.Right;
            // Kept so GetSegmentBar and GetPreferredHeight can read the real bar height later.
            _segBar = bar;
            bar.Controls.Add(_segBundle, 2, 0);
            return bar;
        }
        /// <summary>
        /// Builds the environment report, saves it through the bundle dialog, and then offers to
        /// open the saved location. If building the report throws, the bundle is still saved,
        /// holding a message with the exception type name.
        /// </summary>
        private void ExportBundle()
        {
            string diagnostic;
            try
            {
                diagnostic = DiagnosticsPanel.BuildEnvironmentReport(_ctx);
            }
            catch (Exception ex)
            {
                diagnostic = Messages.BtJ() + ex.GetType().Name + Messages.bl();
            }
            string path = DiagnosticBundle.SaveBundleAs(this, diagnostic);
            // A null or empty path means nothing was saved, for example a cancelled dialog, so the
            // method ends without any prompt.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The prompt shows the saved path and a support contact link. Only a Yes answer
            // launches a process whose arguments wrap the path; a failed launch is reported with
            // the exception message and not rethrown.
            if (MessageBox.Show(this, Messages.Btj() + path + Messages.BtK() + SupportContact.WeChatWebLink() + Messages.Btk(), Messages.BtL(), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                try
                {
                    Process.Start(Messages.SD(), Messages.Btl() + path + Messages.Io());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, Messages.BtM() + ex.Message, Messages.HX());
                }
            }
        }
        /// <summary>
        /// Layout is suspended while visibility and width change so the panel is not laid out in a
        /// half-switched state. The finally block guarantees ResumeLayout runs even if a step
        /// throws. Sources are reloaded on every switch to logs, and a reload failure does not stop
        /// the switch.
        /// </summary>
        public void ShowLogs()
        {
            SuspendLayout();
            try
            {
                _diagFront = false;
                _logs.Visible = true;
                _diag.Visible = false;
                UpdateSegmentStyles();
                MatchWidth(_logs);
                try
                {
                    _logs.ReloadSources();
                }
                catch
                {
                }
            }
            finally
            {
                // ResumeLayout(false) does not force an immediate layout pass; RelayoutHost below
                // lets the host form lay everything out once.
                ResumeLayout(false);
            }
            RelayoutHost();
        }
        /// <summary>
        /// Mirrors ShowLogs for the diagnostics view. Instead of reloading data, it forces a layout
        /// pass after the width has been matched.
        /// </summary>
        public void ShowDiagnostics()
        {
            SuspendLayout();
            try
            {
                _diagFront = true;
                _logs.Visible = false;
                _diag.Visible = true;
                UpdateSegmentStyles();
                MatchWidth(_diag);
                try
                {
                    _diag.PerformLayout();
                }
                catch
                {
                }
            }
            finally
            {
                ResumeLayout(false);
            }
            RelayoutHost();
        }
        /// <summary>
        /// One-shot: lays out whichever view is currently hidden at the panel's width so the first
        /// switch to it has less to do. It does nothing before a handle exists or while the width
        /// is zero. `_prewarmed` is set before the work, so a failure is not retried.
        /// </summary>
        internal void PrewarmLayout()
        {
            try
            {
                if (_prewarmed || IsDisposed || !IsHandleCreated || ClientSize.Width <= 0)
                {
                    return;
                }
                _prewarmed = true;
                Control hidden = _diagFront ? _logs : _diag;
                MatchWidth(hidden);
                try
                {
                    hidden.PerformLayout();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Sets a child's width to the panel's client width and forces its layout, but only when
        /// they differ. A zero or negative panel width, as before the first layout, leaves the
        /// child untouched.
        /// </summary>
        private void MatchWidth(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }
                int width = ClientSize.Width;
                if (width <= 0)
                {
                    return;
                }
                if (control.Width != width)
                {
                    control.Width = width;
                    control.PerformLayout();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs the diagnostics view's self-test; any exception from it is swallowed.
        /// </summary>
        public void ClearDiagnostics()
        {
            try
            {
                _diag.RunSelfTest();
            }
            catch
            {
            }
        }
        public void RefreshLogs()
        {
            try
            {
                _logs.ReloadSources();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns a fallback message when the diagnostics view is null. If building the report
        /// throws, it returns a message followed by the exception type name.
        /// </summary>
        internal string GetDiagnosticsText()
        {
            try
            {
                return _diag == null ? Messages.Eq() : _diag.BuildDiagnosticsReport();
            }
            catch (Exception ex)
            {
                return Messages.mJ() + ex.GetType().Name;
            }
        }
        /// <summary>
        /// Forwards the count to the diagnostics view's WriteSampleLines; exceptions are swallowed.
        /// </summary>
        internal void SetDiagnosticsView(int count)
        {
            try
            {
                if (_diag != null)
                {
                    _diag.WriteSampleLines(count);
                }
            }
            catch
            {
            }
        }
        internal void RefreshDiagnostics()
        {
            try
            {
                if (_diag != null)
                {
                    _diag.ReloadOutput();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Any failure yields the same value used for a missing view, so callers never see an
        /// exception.
        /// </summary>
        internal string GetDiagnosticsReport()
        {
            try
            {
                return _diag == null ? Messages.c() : _diag.GetOutputText();
            }
            catch
            {
                return Messages.c();
            }
        }
        /// <summary>
        /// On failure this returns a fixed message rather than the exception type, unlike
        /// GetDiagnosticsText.
        /// </summary>
        internal string GetLogsText()
        {
            try
            {
                return _logs == null ? Messages.Eq() : _logs.BuildReport();
            }
            catch
            {
                return Messages.SJ();
            }
        }
        internal bool IsDiagnosticsFront()
        {
            return _diagFront;
        }
        private void UpdateSegmentStyles()
        {
            // Exactly one segment is styled active, according to `_diagFront`.
            StyleSegment(_segLogs, !_diagFront);
            StyleSegment(_segDiag, _diagFront);
        }
        /// <summary>
        /// The active segment gets the stronger text colour and an inactive one the muted colour.
        /// Invalidate triggers a repaint so the Paint handlers redraw the underline to match.
        /// </summary>
        private static void StyleSegment(Button button, bool active)
        {
            if (button == null)
            {
                return;
            }
            try
            {
                button.BackColor = Theme.Background();
                button.ForeColor = active ? Theme.Text2() : Theme.TextMuted2();
                button.Font = Theme.BodySmallFont();
                button.Invalidate();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Draws a full-width line two scaled units above the button's bottom edge. When the
        /// segment is active the line is thicker (two scaled units) and in the accent colour;
        /// otherwise it is a 1-pixel border-coloured line.
        /// </summary>
        private static void DrawSegmentUnderline(Button button, bool active, Graphics graphics)
        {
            using Pen pen = new Pen(active ? Theme.Accent2() : Theme.Border2(), active ? Theme.ScaleForDpi(2) : 1);
            graphics.DrawLine(pen, 0, button.Height - Theme.ScaleForDpi(2), button.Width, button.Height - Theme.ScaleForDpi(2));
        }
        /// <summary>
        /// Only a `MainForm` host is asked to resync; under any other form, or with no form,
        /// nothing happens.
        /// </summary>
        private void RelayoutHost()
        {
            try
            {
                if (FindForm() is MainForm host)
                {
                    host.SyncSectionLayout();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Height is the front view's preferred height plus chrome, which is the bar height plus 8.
        /// Example: a 46-pixel bar and a logs view reporting 0 give 300 + 54 = 354. Before the bar
        /// exists, the scaled 46 stands in for it, and any exception returns 0.
        /// </summary>
        public int GetPreferredHeight()
        {
            try
            {
                int chrome = (_segBar == null ? Theme.ScaleForDpi(46) : _segBar.Height) + 8;
                int natural = _diagFront ? _diag.GetPreferredHeight() : _logs.GetPreferredHeight();
                if (natural <= 0)
                {
                    natural = _diagFront ? 360 : 300;
                }
                return natural + chrome;
            }
            catch
            {
                return 0;
            }
        }
        private void OnLogsClick(object sender, EventArgs args)
        {
            ShowLogs();
        }
        private void OnDiagnosticsClick(object sender, EventArgs args)
        {
            ShowDiagnostics();
        }
        /// <summary>
        /// Each paint handler passes its own active state so only the front segment draws the
        /// accent underline.
        /// </summary>
        private void OnLogsPaint(object sender, PaintEventArgs e)
        {
            DrawSegmentUnderline(_segLogs, !_diagFront, e.Graphics);
        }
        private void OnDiagnosticsPaint(object sender, PaintEventArgs e)
        {
            DrawSegmentUnderline(_segDiag, _diagFront, e.Graphics);
        }
        private void OnBundleClick(object sender, EventArgs args)
        {
            ExportBundle();
        }
    }
}
