/*
 * One pay component amount for an employee, effective from a date; Kind is a plain int.
 */
namespace FiscalApp.Models.HrModels
{
    public class EmployeePayLine
    {
        public decimal Amount { get; set; }
        public int ComponentId { get; set; }
        public string ComponentName { get; set; }
        public DateTime EffectiveFrom { get; set; }
        public int Kind { get; set; }
    }
}
