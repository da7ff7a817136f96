namespace FiscalApp.Models.PosModels
{
    public enum PosDiscountType
    {
        Amount = 1,
        Percent = 2,
        Percentage = Percent,
    }
}
