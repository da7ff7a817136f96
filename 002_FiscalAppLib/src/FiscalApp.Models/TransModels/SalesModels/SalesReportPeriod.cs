namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesReportPeriod
    {
        Day = 1,
        Quarter,
        Week,
        Year,
    }
}
