namespace App
{
    /// <summary>A page that reports the height it wants in its section.</summary>
    internal interface IDeployHost
    {
        int GetPreferredHeight();
    }
}
