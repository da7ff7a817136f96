namespace FiscalApp.Models.HrModels
{
    public class PayrollEmployee
    {
        public decimal Deductions { get; set; }
        public string DepartmentName { get; set; }
        public string DesignationName { get; set; }
        public decimal Earnings { get; set; }
        public ClosedXML.Excel.XLCellValue EmployeeCode { get; set; }
        public decimal EmployeeContribution { get; set; }
        public int EmployeeId { get; set; }
        public ClosedXML.Excel.XLCellValue EmployeeName { get; set; }
        public decimal EmployerContribution { get; set; }
        public string Iban { get; set; }
        public int? Id { get; set; }
        public List<PayrollLine> Lines { get; set; }
        public ClosedXML.Excel.XLCellValue Net { get; set; }
        public string Note { get; set; }
        public decimal OvertimeHours { get; set; }
        public int PaidDays { get; set; }
        public SalaryPaymentMethod PaymentMethod { get; set; }
        public int PeriodDays { get; set; }
        public decimal RestDayOvertimeHours { get; set; }
        public int UnpaidDays { get; set; }
    }
}
