/*
 * Report periods 1 to 4; a default zero matches none.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public enum SalesReportPeriod
    {
        Day = 1,
        Week = 2,
        Quarter = 3,
        Year = 4,
    }
}
