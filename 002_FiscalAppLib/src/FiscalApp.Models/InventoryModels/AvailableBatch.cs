/*
 * Holds a batch number, its optional expiry date and the quantity remaining.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class AvailableBatch
    {
        public string BatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal RemainingQty { get; set; }
    }
}
