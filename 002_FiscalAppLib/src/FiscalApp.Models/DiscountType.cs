namespace FiscalApp.Models
{
    public enum DiscountType
    {
        Amount = 1,
        Fixed,
        Percent,
        Value,
    }
}
