namespace App;

/// <summary>Which order lines the blotter shows.</summary>
public enum OrderFilter
{
    All,
    NewOrders,
    Accepted,
    Rejected,
    Closes
}
