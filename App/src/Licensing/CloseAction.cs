namespace Licensing
{
    /// <summary>
    /// What closing the main window does. Ask is the default (an unknown or missing setting).
    /// LayoutAudit.p and App.StartupAction named the same thing.
    /// </summary>
    internal enum CloseAction
    {
        Ask,
        Tray,
        Exit
    }
}
