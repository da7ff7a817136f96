/*
 * Edits one payroll employee: entered component amounts, overtime and rest-day overtime hours,
 * unpaid days, and a note.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollEmployeeUpdate
    {
        public List<PayrollEnteredLine> Entered { get; set; } = new();
        public string? Note { get; set; }
        public decimal OvertimeHours { get; set; }
        public decimal RestDayOvertimeHours { get; set; }
        public decimal UnpaidDays { get; set; }
    }
}
