/*
 * Holds one delivery order as a card: order number, delivery and order status, customer name,
 * phone and address, creation time, the name of whoever holds its lock, and total.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDeliveryCard
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public PosDeliveryStatus DeliveryStatus { get; set; }
        public PosOrderStatus Status { get; set; }
        public string? CustomerName { get; set; }
        public string? DeliveryPhone { get; set; }
        public string? DeliveryAddress { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? LockedByName { get; set; }
        public decimal Total { get; set; }
    }
}
