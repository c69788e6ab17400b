namespace Licensing
{
    /// <summary>Colour state of a StatusPill.</summary>
    internal enum PillState
    {
        Idle,
        Ok,
        Warn,
        Bad
    }
}
