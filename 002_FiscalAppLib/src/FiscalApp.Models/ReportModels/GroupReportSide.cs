/*
 * Names the side a group report covers; only Payable is declared.
 */
namespace FiscalApp.Models.ReportModels
{
    public enum GroupReportSide
    {
        Payable = 1,
    }
}
