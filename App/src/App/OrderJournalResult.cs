namespace App;

/// <summary>Outcome of one order chain; None (0) is an order without any outcome yet.</summary>
public enum OrderJournalResult
{
    None,
    Pending,
    Accepted,
    Protected,
    Closed,
    Cancelled,
    Rejected,
    Ignored
}
