/*
 * Gives Confirmed the integer value of BillStatus.Open, so the two compare equal once both are
 * cast to int.
 */
namespace FiscalApp.Models.NonDBModels
{
    public enum PurchaseBillStatus
    {
        Confirmed = (int)BillStatus.Open,
    }
}
