using System;
using System.Windows.Forms;

namespace Licensing
{
    /// <summary>
    /// The names the checks and pages call on the run page.
    /// </summary>
    internal sealed partial class AcceptOrdersPanel
    {
        internal void A(Action<Form> inspect) => InspectRuntimeDetails(inspect);
        internal void a(Action<Form> inspect) => InspectSessions(inspect);
        internal void A(string session, Action<Form> inspect) => InspectSession(session, inspect);
        internal Control e() => GetTradesView();
    }
}
