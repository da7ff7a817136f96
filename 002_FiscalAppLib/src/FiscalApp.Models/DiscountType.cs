/*
 * Discount kind: 1 percent, 2 amount, which Fixed and Value also name.
 */
namespace FiscalApp.Models
{
    // DocumentDiscountType
    public enum DiscountType
    {
        Percent = 1,
        Amount = 2,
        Fixed = Amount,
        Value = Amount,
    }
}
