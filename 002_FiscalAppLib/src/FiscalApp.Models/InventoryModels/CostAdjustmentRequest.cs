/*
 * Holds a Commit flag, an optional FromDate and a UserId.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class CostAdjustmentRequest
    {
        public bool Commit { get; set; }
        public DateTime? FromDate { get; set; }
        public int UserId { get; set; }
    }
}
