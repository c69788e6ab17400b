using Licensing;

namespace App
{
    /// <summary>The answer of the close dialog (StartupDialog). LayoutAudit.q names the same thing.</summary>
    internal struct StartupChoice
    {
        public CloseAction Action { get; set; }
        public bool Remember { get; set; }
    }
}
