/*
 * Records a cash movement of Amount, in or out per MovementType, against a contra account, with an
 * optional reason and note.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosCashMovementRequest
    {
        public decimal Amount { get; set; }
        public int ContraAccId { get; set; }
        public PosCashMovementType MovementType { get; set; }
        public string? Note { get; set; }
        public int? ReasonId { get; set; }
    }
}
