using Licensing;
using LayoutAudit;

namespace App;

internal sealed partial class ActivationForm
{
    /// <summary>
    /// Shows the licence heading (as the main window's licence block does), the machine code, and
    /// the status colour on the dot.
    /// </summary>
    private void RefreshStatus()
    {
        LicenseManager license = LicenseManager.Instance();
        TripleRecord status = license.GetStatus();
        _status.Text = string.IsNullOrEmpty(license.j()) ? Resources.Messages.TH() : license.j();
        _detail.Text = license.GetHostIdentity();
        _dotColor = status == TripleRecord.Ok ? Theme.StatusOk()
            : status == TripleRecord.ExpiringSoon ? Theme.StatusWarn()
            : status == TripleRecord.Expired || status == TripleRecord.Invalid ? Theme.StatusBad() : Theme.StatusIdle();
        _dot.Invalidate();
    }
}
