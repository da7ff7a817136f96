namespace FiscalApp.Models.HrModels
{
    public class PayrollEmployeeUpdate
    {
        public string Entered { get; set; }
        public string? Note { get; set; }
        public int OvertimeHours { get; set; }
        public int RestDayOvertimeHours { get; set; }
        public int UnpaidDays { get; set; }
    }
}
