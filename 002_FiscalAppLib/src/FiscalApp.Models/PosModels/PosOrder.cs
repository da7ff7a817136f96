/*
 * An order with its header fields, its lines and its discounts. OrderType uses PosOrderMode while
 * ServiceType is a separate dine-in or take-away value, so the two are set independently. Lines,
 * Discounts and SettledChecks start as empty lists, not null.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOrder
    {
        public int Id { get; set; }
        public int? TerminalId { get; set; }
        public int OrderNo { get; set; }
        public PosOrderMode OrderType { get; set; }
        public PosServiceType ServiceType { get; set; }
        public int? TableId { get; set; }
        public string? TableName { get; set; }
        public int Guests { get; set; }
        public int? CustomerId { get; set; }
        public string? WaiterName { get; set; }
        public PosOrderStatus Status { get; set; }
        public string? Note { get; set; }
        public string? DeliveryPhone { get; set; }
        public string? DeliveryAddress { get; set; }
        public string? LockedByName { get; set; }
        /// <summary>
        /// PosOrderSaveResult carries a RowVersion of the same int type.
        /// </summary>
        public int RowVersion { get; set; }
        public int? SettleCheckNo { get; set; }
        public List<int> SettledChecks { get; set; } = new();
        public List<PosOrderLine> Lines { get; set; } = new();
        public List<PosOrderDiscount> Discounts { get; set; } = new();
    }
}
