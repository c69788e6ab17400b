namespace LayoutAudit;

/// <summary>
/// One account/channel row of the account mirror, built by RelayStateCache from the latest EA
/// snapshot of a target. The row's fields go by several names across the callers: the short
/// accessor methods, the fixture names of the checks and the derived names of the channel list
/// all read and write the same fields below.
/// </summary>
public sealed class AccountSnapshot
{
    public string Target { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Channel { get; set; } = "";
    public bool Online { get; set; }
    public bool AcceptOrders { get; set; }
    public bool HasSnapshot { get; set; }
    public bool Stale { get; set; }
    public bool SenderPlaceholder { get; set; }
    /// <summary>A native (shared-source) channel row rather than one account.</summary>
    public bool ChannelOff { get; set; }
    public DateTime? LastUtc { get; set; }
    public long? Login { get; set; }
    public string Server { get; set; } = "";
    public string Company { get; set; } = "";
    public string Currency { get; set; } = "";
    public bool FundsAvailable { get; set; }
    public double? Balance { get; set; }
    public double? Equity { get; set; }
    public double? MarginFree { get; set; }
    public bool? TradeBlocked { get; set; }
    public string TradeBlockedReason { get; set; } = "";
    public bool? DryRun { get; set; }

    // Names the checks' fixtures use for the same fields.
    public string StickySignature { get => Target; set => Target = value; }
    public string DisplayName { get => Sender; set => Sender = value; }
    public string EvaluationState { get => Channel; set => Channel = value; }
    public bool DisplayEnabled { get => Online; set => Online = value; }
    public bool RouteSelected { get => AcceptOrders; set => AcceptOrders = value; }
    public bool PostedCapital { get => HasSnapshot; set => HasSnapshot = value; }
    public bool AccountSelectable { get => ChannelOff; set => ChannelOff = value; }
    public bool AccountActionable { get => SenderPlaceholder; set => SenderPlaceholder = value; }
    public DateTime? VerifiedAtUtc { get => LastUtc; set => LastUtc = value; }
    public long? AccountNumber { get => Login; set => Login = value; }
    public string AccountTypeText { get => Server; set => Server = value; }
    public string DealableRiskText { get => Company; set => Company = value; }
    public string ChannelId { get => Currency; set => Currency = value; }
    public bool IsFunding { get => FundsAvailable; set => FundsAvailable = value; }
    public double? EquityCal { get => Balance; set => Balance = value; }
    public double? TotalEquityCal { get => Equity; set => Equity = value; }
    public double? FloatingPlCal { get => MarginFree; set => MarginFree = value; }

    // Names the channel list derives from the fields.
    public string Id => Target;
    public string Account => Sender;
    public string Platform => Channel;
    public string LastReason => TradeBlockedReason;
    public string RiskAuthority => Company;
    public DateTime? LastSeenAt => LastUtc;
    public bool HasSharedSource => ChannelOff;
    public bool Outside => ChannelOff;
    public bool Assigned => !string.IsNullOrEmpty(Channel);
    public bool Ready => Online && HasSnapshot && !Stale;
    public bool RecoveryRequested => AcceptOrders;
    public bool Quarantined => TradeBlocked == true;
    public bool ProofPending => Online && !HasSnapshot;
    public bool Placeholder => SenderPlaceholder && !Online;
    public bool? Open => null;

    // Short accessors.
    public string A() => Target;
    public void A(string value) => Target = value;
    public string a() => Sender;
    public void a(string value) => Sender = value;
    public void A(bool value) => Online = value;
    public void a(bool value) => AcceptOrders = value;
    public void A(long? value) => Login = value;
    public void C(string value) => Server = value;
    public void b(string value) => Company = value;
    public void c(string value) => Currency = value;
    public void B(bool value) => HasSnapshot = value;
    public void A(DateTime? value) => LastUtc = value;
    public void c(bool value) => ChannelOff = value;
    public void D(bool value) => FundsAvailable = value;
    public void A(double? value) => Balance = value;
    public void a(double? value) => Equity = value;
    public void B(double? value) => MarginFree = value;
    public string B() => Channel;
    public bool b() => AcceptOrders;
    public bool C() => Online;
    public bool D() => Stale;
    public bool d() => Placeholder;
    public bool E() => ChannelOff;
    public long? F() => Login;
    public string G() => Server;
    public string f() => Company;
    public string g() => Currency;
    public bool H() => FundsAvailable;
    public double? h() => Balance;
    public double? I() => Equity;
    public double? i() => MarginFree;
    public bool? J() => TradeBlocked;
    public string j() => TradeBlockedReason;
    public bool? K() => DryRun;
}
