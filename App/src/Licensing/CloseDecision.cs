namespace Licensing
{
    /// <summary>
    /// What ActionStorage.ResolveCloseAction decided. Close (the default) lets the window close
    /// normally; Ask shows the close dialog. LayoutAudit.Q named the same thing.
    /// </summary>
    internal enum CloseDecision
    {
        Close,
        Ask,
        Tray,
        Exit
    }
}
