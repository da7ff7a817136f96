/*
 * Lists the dimensions analysis results can be grouped by; Salesperson is an alias for Salesman,
 * so both have value 4.
 */
namespace FiscalApp.Models.ReportModels
{
    // Time dimensions come last (AnalysisRepository.IsTime: d >= Day).
    public enum AnalysisDimension
    {
        Branch = 1,
        Customer = 2,
        CustomerGroup = 3,
        Salesman = 4,
        Salesperson = Salesman,
        User = 5,
        Item = 6,
        ItemCategory = 7,
        ItemBrand = 8,
        Day = 9,
        Week = 10,
        Month = 11,
        Quarter = 12,
        Year = 13,
    }
}
