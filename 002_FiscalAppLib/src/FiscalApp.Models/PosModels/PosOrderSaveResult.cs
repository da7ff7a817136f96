/*
 * Returned after an order is saved: its id and number, the round, its RowVersion and an optional
 * print warning.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosOrderSaveResult
    {
        public int OrderId { get; set; }
        public int OrderNo { get; set; }
        public string? PrintWarning { get; set; }
        public int Round { get; set; }
        public int RowVersion { get; set; }
    }
}
