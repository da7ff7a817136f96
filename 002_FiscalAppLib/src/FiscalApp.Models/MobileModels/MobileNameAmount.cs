/*
 * Holds one named row for mobile lists, with amount, quantity, days, share percent and an optional
 * sub-label.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileNameAmount
    {
        public decimal Amount { get; set; }
        public int Days { get; set; }
        public int Id { get; set; }
        public string? Name { get; set; }
        public int Qty { get; set; }
        public decimal SharePercent { get; set; }
        public string? SubLabel { get; set; }
    }
}
