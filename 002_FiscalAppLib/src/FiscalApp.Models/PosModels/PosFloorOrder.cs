/*
 * Holds one order as placed on the floor: its table, order number, guests, status, creation time,
 * waiter, the name of whoever holds its lock, and total.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosFloorOrder
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public int TableId { get; set; }
        public int Guests { get; set; }
        public PosOrderStatus Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? WaiterName { get; set; }
        public string? LockedByName { get; set; }
        public decimal Total { get; set; }
    }
}
