namespace FiscalApp.Models
{
    public enum PriceEntryMode
    {
        Manual = 1,
        PercentageDifference,
    }
}
