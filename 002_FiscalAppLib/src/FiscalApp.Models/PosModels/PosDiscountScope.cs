namespace FiscalApp.Models.PosModels
{
    public enum PosDiscountScope
    {
        Document = 1,
        Items,
        PosGroup,
    }
}
