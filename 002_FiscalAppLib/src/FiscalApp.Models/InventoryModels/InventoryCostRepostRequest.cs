/*
 * Holds a Commit flag, an optional PostingDate and a UserId.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryCostRepostRequest
    {
        public bool Commit { get; set; }
        public DateTime? PostingDate { get; set; }
        public int UserId { get; set; }
    }
}
