/*
 * Names voucher type ids as enum values; only InventoryUsage (26) is defined.
 */
namespace FiscalApp.Models
{
    // TblVoucherType.Id
    public enum Vch
    {
        InventoryUsage = 26,
    }
}
