namespace Licensing;

/// <summary>Outcome of a test order.</summary>
public enum Verdict
{
    Ok,
    Rejected,
    Ignored,
    NoAck,
    NotConnected,
    Error,
    RelayDown,
    NoSymbol
}
