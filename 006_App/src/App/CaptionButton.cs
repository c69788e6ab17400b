namespace App
{
    /// <summary>
    /// The caption button under a point of the custom title bar (TitleBar.HitTest); None when the
    /// point is on no button. In the App namespace this name hides the framework's
    /// System.Windows.Forms.CaptionButton, which has no None.
    /// </summary>
    internal enum CaptionButton
    {
        None,
        Minimize,
        Maximize,
        Close
    }
}
