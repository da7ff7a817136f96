namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum EstimateStatus
    {
        Accepted = 1,
        Converted,
        Declined,
        Draft,
        FullyConverted,
        Sent,
    }
}
