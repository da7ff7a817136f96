namespace FiscalApp.Models.PosModels
{
    public class PosOrder
    {
        public int CustomerId { get; set; }
        public string? DeliveryAddress { get; set; }
        public string? DeliveryPhone { get; set; }
        public List<PosOrderDiscount> Discounts { get; set; }
        public int Guests { get; set; }
        public int Id { get; set; }
        public List<PosOrderLine> Lines { get; set; }
        public string? LockedByName { get; set; }
        public string? Note { get; set; }
        public int OrderNo { get; set; }
        public PosOrderMode OrderType { get; set; }
        public int RowVersion { get; set; }
        public int ServiceType { get; set; }
        public int? SettleCheckNo { get; set; }
        public List<int> SettledChecks { get; set; }
        public int Status { get; set; }
        public int? TableId { get; set; }
        public string? TableName { get; set; }
        public int? TerminalId { get; set; }
        public string? WaiterName { get; set; }
    }
}
