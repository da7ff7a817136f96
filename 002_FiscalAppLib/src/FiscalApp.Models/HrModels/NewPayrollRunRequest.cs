/*
 * Starts a payroll run for a branch and a month of a year, with an optional note and posting date.
 */
namespace FiscalApp.Models.HrModels
{
    public class NewPayrollRunRequest
    {
        public int BranchId { get; set; }
        public string? Note { get; set; }
        public int PeriodMonth { get; set; }
        public int PeriodYear { get; set; }
        public DateTime? PostingDate { get; set; }
    }
}
