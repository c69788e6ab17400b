namespace Licensing;

/// <summary>The verdicts the run page sets itself before or instead of sending a test order.</summary>
public static class CheckVerdict
{
    public const Verdict Error = Verdict.Error;
    public const Verdict NoSymbol = Verdict.NoSymbol;
    public const Verdict RelayDown = Verdict.RelayDown;
}
