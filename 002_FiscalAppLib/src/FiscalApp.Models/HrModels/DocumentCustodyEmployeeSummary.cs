/*
 * Per-employee counts of HR documents by custody state; Held is derived as InCustody plus
 * TemporarilyOut, so 3 in custody and 1 temporarily out gives 4.
 */
namespace FiscalApp.Models.HrModels
{
    public class DocumentCustodyEmployeeSummary
    {
        public string? BranchName { get; set; }
        public string? EmployeeCode { get; set; }
        public int EmployeeId { get; set; }
        public string? EmployeeName { get; set; }
        public int Held => InCustody + TemporarilyOut;
        public int InCustody { get; set; }
        public DateTime? LeftDate { get; set; }
        public int Overdue { get; set; }
        public int Released { get; set; }
        public int TemporarilyOut { get; set; }
    }
}
