namespace FiscalApp.Models.PosModels
{
    // TblPosDiscount.DiscountType (the POS report reads 1 as a percent)
    public enum PosDiscountType
    {
        Percent = 1,
        Percentage = Percent,
        Amount = 2,
    }
}
