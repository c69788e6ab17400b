namespace Licensing
{
    /// <summary>
    /// One self-check result.
    /// </summary>
    public sealed class CheckResult
    {
        public string Name { get; set; }
        public bool Pass { get; set; }
        public string Reason { get; set; }
        public long Ms { get; set; }
    }
}
