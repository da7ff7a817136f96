namespace FiscalApp.Models.HrModels
{
    public class SalaryPayment
    {
        public int AccId { get; set; }
        public int BranchId { get; set; }
        public string FullVchNo { get; set; }
        public List<SalaryPaymentDetail> Lines { get; set; } = new();
        public string? Note { get; set; }
        public DateTime PaymentDate { get; set; }
        public string? RefNumber { get; set; }
        public int RunId { get; set; }
        public SalaryPaymentStatus Status { get; set; }
    }
}
