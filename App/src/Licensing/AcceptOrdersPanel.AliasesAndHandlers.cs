using System;
using System.Collections.Generic;
using System.Windows.Forms;
using App;
using LayoutAudit;
using Messages = Resources.Messages;

namespace Licensing
{
    /// <summary>
    /// The names the checks and pages call on the run page, and the handlers its builders hook up.
    /// </summary>
    internal sealed partial class AcceptOrdersPanel
    {
        private bool _fittingRiskRow;

        // The checks' and screenshots' form of the Inspect methods: the dialog the call opened is closed once the callback has seen it.
        internal void InspectRuntimeDetailsAndClose(Action<Form> inspect) => InspectThenClose(InspectRuntimeDetails, inspect);
        internal void InspectSessionsAndClose(Action<Form> inspect) => InspectThenClose(InspectSessions, inspect);
        internal void InspectSessionAndClose(string session, Action<Form> inspect) => InspectThenClose(then => InspectSession(session, then), inspect);
        internal void InspectRowsAndClose(List<AccountSnapshot> rows, Action<Form> inspect) => InspectThenClose(then => InspectRows(rows, then), inspect);
        internal void InspectRowAndClose(AccountSnapshot row, Action<Form> inspect) => InspectThenClose(then => InspectRow(row, then), inspect);

        /// <summary>
        /// A callback that runs after the Inspect call has returned (no dialog was shown) closes nothing.
        /// </summary>
        private static void InspectThenClose(Action<Action<Form>> open, Action<Form> inspect)
        {
            bool showing = true;
            open(form =>
            {
                try { inspect(form); }
                finally
                {
                    if (showing)
                        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                            dialog.Close();
                }
            });
            showing = false;
        }

        /// <summary>
        /// Runs on the test-order thread; the result is shown on the UI thread.
        /// </summary>
        private void ExecuteTestOrder(string atas, string mt, decimal atasVolume, int port, long magic, bool dryRun)
        {
            try
            {
                OrderResult result = OrderBridge.PlaceOrder(Messages.JE(), port, atas, mt, atasVolume, magic, dryRun);
                BeginInvoke(new MethodInvoker(() =>
                {
                    _testOrder.Enabled = true;
                    ShowTestResult(result, false);
                }));
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
            }
        }

        private void ShowFailure(Exception ex)
        {
            _testOrder.Enabled = true;
            ShowTestResult(new OrderResult { Verdict = Verdict.Error, Headline = Messages.aRN() + ex.Message }, false);
        }

        private void TryStartSession() => _ctx.Owner.DeployPage().ConnectAndCheck();

        private void StopEngine()
        {
            if (ProcessSupervisor.IsRunning())
                ProcessSupervisor.Stop();
        }

        private void OnRestartTimerTick(object sender, EventArgs e)
        {
            _restartTimer.Stop();
            _restarting = false;
            if (_wantRunning && !_stopping)
                StartRelay(true);
        }

        private static void OnWrapRowControlAdded(FlowLayoutPanel row, Dictionary<Control, int> widths, ControlEventArgs e)
        {
        }

        private static void OnWrapRowLayout(FlowLayoutPanel row, Dictionary<Control, int> widths, LayoutEventArgs e)
        {
        }

        private static void OnWrapRowPaint(FlowLayoutPanel row, Dictionary<Control, int> widths, PaintEventArgs e)
        {
        }

        private void OnAcceptModesPaint(object sender, PaintEventArgs e)
        {
        }

        private void OnAcceptCardSizeChanged(object sender, EventArgs e)
        {
        }

        private int CurrentPage() => -1;

        private void OpenPage(string page)
        {
            if (page == "risk") _ctx.Owner.ShowSetupDialog();
            else _ctx.Owner.ShowSection(4);
        }

        private void RefreshNow() => RefreshStatus();

        private void RequestLayoutReset(AcceptOrdersPanel panel) => panel.RelayoutPage();

        private void SaveReconcileDiagnostics()
        {
            using (var dlg = new SaveFileDialog())
            {
                if (dlg.ShowDialog(_ctx.Owner) == DialogResult.OK)
                    System.IO.File.WriteAllText(dlg.FileName, _reconList.Text);
            }
        }

        private void OnAccountSelected(AccountSnapshot row) => ShowRowDetails(row);
        private void ResetMode() => ShowTab(0);
        private void ShowModeOne() => ShowTab(1);
        private void ShowModeTwo() => ShowTab(2);
        private void ShowModeThree() => _ctx.Owner.ShowSection(2);
        private void ShowModeFour() => ShowTab(0);
        private void OnRecentWorkbenchHeaderClicked(object sender, EventArgs e) => ShowTab(0);
        private void ReleaseAndNotifyOwner() => RelayoutPage();
        private void OnRecentWorkbenchResized(object sender, EventArgs e) => RelayoutPage();
        private void FitMirrorRowHeight(object sender, EventArgs e) => FitRowHeight(_mirror);
    }
}
