/*
 * Column value kinds for exports, numbered from 1 for Date to 5 for Qty.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum ReportColumnKind
    {
        Date = 1,
        FxRate,
        Money,
        Percent,
        Qty,
    }
}
