/*
 * Holds the result of a gate check: Pass allows with no code or reason, while Block denies and
 * records both.
 */
namespace AtasBridgeRelay
{
    public sealed class GateDecision
    {
        public bool Allow;
        public string Code;
        public string Reason;

        public static GateDecision Pass() => new GateDecision { Allow = true };
        public static GateDecision Block(string code, string reason) => new GateDecision { Allow = false, Code = code, Reason = reason };
    }
}
