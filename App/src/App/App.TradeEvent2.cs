/*
 * One trade event for display and logging: a journal row, links to a parent event and to child
 * events, a result, and the text fields that ToLogLine joins.
 */
using Licensing;
using Resources;

namespace App;

internal sealed class TradeEvent2
{
    public TradeJournal.TradeRecord Row;
    public TradeEvent2 Parent;
    /// <summary>
    /// Child, Parent and Children are set independently, and nothing in this class keeps them
    /// consistent.
    /// </summary>
    public bool Child;
    public OrderJournalResult Result;
    public bool IsRejected()
    {
        return Result == OrderJournalResult.Rejected;
    }
    public bool IsFinal()
    {
        // Accepted, Protected, Closed and Cancelled count as final; Rejected does not, and
        // IsRejected checks it separately.
        return Result == OrderJournalResult.Accepted || Result == OrderJournalResult.Protected || Result == OrderJournalResult.Closed || Result == OrderJournalResult.Cancelled;
    }
    internal string ResultText()
    {
        return OrderChainBuilder.ResultText(Result);
    }
    internal string ToLogLine()
    {
        // Joins the fields in a fixed order with Messages.he() and Messages.CK() between them, and
        // ends with the result text.
        return Time + Messages.he() + EventText + Messages.CK() + OrderIdText + Messages.he() + Symbol + Messages.CK() + Direction + Messages.CK() + Volume + Messages.he() + Target + Messages.he() + this.ResultText();
    }
    public readonly System.Collections.Generic.List<TradeEvent2> Children = new System.Collections.Generic.List<TradeEvent2>();
    public string Time = Messages.c();
    public string EventText = Messages.c();
    public string OrderIdText = Messages.c();
    public string Symbol = Messages.c();
    public string Direction = Messages.c();
    public string Volume = Messages.c();
    public string Target = Messages.c();
}
