/*
 * Lists where a discount applies: the whole document, listed items, or POS groups.
 */
namespace FiscalApp.Models.PosModels
{
    // TblPosDiscount.Scope
    public enum PosDiscountScope
    {
        Document = 1,
        Items = 2,
        PosGroup = 3,
    }
}
