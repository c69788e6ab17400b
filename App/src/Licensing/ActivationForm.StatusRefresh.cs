namespace Licensing
{
internal sealed partial class ActivationForm
{
    /// <summary>
    /// Shows the status (the diagnostic one when the form was made with one), its colour on the
    /// dot, and the machine code. Nothing is loaded here; the callers load first.
    /// </summary>
    private void RefreshStatus()
    {
        LicenseManager license = LicenseManager.Instance();
        LayoutAudit.TripleRecord status = _diagStatus ?? license.GetStatus();
        _status.Text = _diagStatus.HasValue ? status.ToString() : license.j();
        _dot.BackColor = status == LayoutAudit.TripleRecord.Licensed || status == LayoutAudit.TripleRecord.Trial ? Theme.StatusOk()
            : status == LayoutAudit.TripleRecord.Unlicensed ? Theme.StatusIdle() : Theme.StatusBad();
        _machine.Text = license.GetHostIdentity();
    }
}
}
