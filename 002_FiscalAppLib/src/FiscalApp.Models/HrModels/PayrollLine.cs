/*
 * One line of a payroll employee: its type, amount, optional component and account, optional
 * quantity, description and optional regional name.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollLine
    {
        public int? AccId { get; set; }
        public decimal Amount { get; set; }
        public int? ComponentId { get; set; }
        public string Description { get; set; }
        public PayrollLineType LineType { get; set; }
        public int PayrollEmployeeId { get; set; }
        public decimal? Quantity { get; set; }
        public string? RegionalName { get; set; }
    }
}
