namespace FiscalApp.Models.HrModels
{
    public class PayslipDocument
    {
        public string? BankName { get; set; }
        public string BranchName { get; set; }
        public string CurrencyCode { get; set; }
        public string DepartmentName { get; set; }
        public string DesignationName { get; set; }
        public string Details { get; set; }
        public ClosedXML.Excel.XLCellValue EmployeeCode { get; set; }
        public ClosedXML.Excel.XLCellValue EmployeeName { get; set; }
        public string EmployeeRegionalName { get; set; }
        public decimal EmployerContribution { get; set; }
        public string FullVchNo { get; set; }
        public string? Iban { get; set; }
        public string IdNumber { get; set; }
        public DateTime? JoinDate { get; set; }
        public string NationalityName { get; set; }
        public ClosedXML.Excel.XLCellValue NetPay { get; set; }
        public string Note { get; set; }
        public decimal OvertimeHours { get; set; }
        public int PaidDays { get; set; }
        public DateTime PayDate { get; set; }
        public ClosedXML.Excel.XLCellValue PaymentMethodName { get; set; }
        public int PeriodDays { get; set; }
        public DateTime PeriodEnd { get; set; }
        public string PeriodName { get; set; }
        public string PeriodNameAr { get; set; }
        public DateTime PeriodStart { get; set; }
        public decimal TotalDeductions { get; set; }
        public decimal TotalEarnings { get; set; }
        public int UnpaidDays { get; set; }
    }
}
