namespace FiscalApp.Models
{
    public enum BillStatus
    {
        Approved = 1,
        Canceled,
        Cancelled,
        Confirmed,
        Draft,
        Open,
        Reversed,
        Void,
    }
}
