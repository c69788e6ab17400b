using System.Drawing;
using LayoutAudit;

namespace App;

internal sealed partial class ActivationForm {

    /// <summary>
    /// Shows the licence status and its colour on the dot, and the machine code in the detail row.
    /// </summary>
    private void RefreshStatus() {
        global::Licensing.LicenseManager license = global::Licensing.LicenseManager.Instance();
        TripleRecord status = license.GetStatus();
        _status.Text = license.j();
        _dotColor = status == TripleRecord.Licensed || status == TripleRecord.Trial ? global::Licensing.Theme.StatusOk()
            : status == TripleRecord.Unlicensed ? global::Licensing.Theme.StatusIdle() : global::Licensing.Theme.StatusBad();
        _dot.Invalidate();
        _detail.Text = license.GetHostIdentity();
    }
}
