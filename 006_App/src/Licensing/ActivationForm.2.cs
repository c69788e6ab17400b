using LayoutAudit;
using Messages = Resources.Messages;

namespace Licensing;

internal sealed partial class ActivationForm
{
    /// <summary>
    /// Shows the licence heading and the machine code; the dot is green while Licensed or Trial.
    /// A status given for diagnostics replaces the manager's.
    /// </summary>
    private void RefreshStatus()
    {
        LicenseManager license = LicenseManager.Instance();
        TripleRecord status = _diagStatus ?? license.GetStatus();
        _status.Text = string.IsNullOrEmpty(license.j()) ? Messages.TH() : license.j();
        _machine.Text = license.GetHostIdentity();
        _dot.BackColor = status == TripleRecord.Licensed || status == TripleRecord.Trial ? Theme.StatusOk() : Theme.StatusBad();
    }
}
