namespace FiscalApp.Models.HrModels
{
    public class PayrollRun
    {
        public bool AbsenceFromAttendance { get; set; }
        public int BranchId { get; set; }
        public string BranchName { get; set; }
        public int EmployeeCount { get; set; }
        public List<PayrollEmployee> Employees { get; set; }
        public string FullVchNo { get; set; }
        public long? Id { get; set; }
        public bool OvertimeFromAttendance { get; set; }
        public List<SalaryPayment> Payments { get; set; }
        public DateTime PeriodEnd { get; set; }
        public int PeriodMonth { get; set; }
        public string PeriodName { get; set; }
        public DateTime PeriodStart { get; set; }
        public int PeriodYear { get; set; }
        public DateTime PostingDate { get; set; }
        public int Status { get; set; }
    }
}
