namespace FiscalApp.Models.PosModels
{
    public class PosCashMovementRequest
    {
        public int Amount { get; set; }
        public int ContraAccId { get; set; }
        public PosCashMovementType MovementType { get; set; }
        public string? Note { get; set; }
        public int? ReasonId { get; set; }
    }
}
