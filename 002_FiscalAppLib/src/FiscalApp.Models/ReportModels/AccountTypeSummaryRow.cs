/*
 * Debit, credit and net totals for one account type under its master type.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AccountTypeSummaryRow
    {
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public string MasterTypeName { get; set; }
        public decimal Net { get; set; }
        public string TypeName { get; set; }
    }
}
