/*
 * One document in a van's activity: its kind as the RefType string, id, voucher number, time,
 * optional customer and amount.
 */
namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorDocument
    {
        public string RefType { get; set; }
        public int Id { get; set; }
        public string? FullVchNo { get; set; }
        public DateTime CreatedAt { get; set; }
        public int? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public decimal Amount { get; set; }
    }
}
