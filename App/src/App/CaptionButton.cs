namespace App
{
    /// <summary>The caption buttons of the window's own title bar; None is the rest of the bar.</summary>
    internal enum CaptionButton
    {
        None,
        Minimize,
        Maximize,
        Close
    }
}
