/*
 * An amount entered by hand for one component, with optional description.
 */
namespace FiscalApp.Models.HrModels
{
    public class PayrollEnteredLine
    {
        public int ComponentId { get; set; }
        public string? Description { get; set; }
        public decimal Amount { get; set; }
    }
}
