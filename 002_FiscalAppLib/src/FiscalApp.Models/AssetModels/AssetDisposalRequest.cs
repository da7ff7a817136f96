/*
 * Input for disposing of an asset on a date, as a sale or not, with a sale amount and an optional
 * receiving account.
 */
namespace FiscalApp.Models.AssetModels
{
    public class AssetDisposalRequest
    {
        public int AssetId { get; set; }
        public DateTime DisposalDate { get; set; }
        public bool IsSale { get; set; }
        public string? Note { get; set; }
        public int? ReceivedAccId { get; set; }
        public decimal SaleAmount { get; set; }
        public int UserId { get; set; }
    }
}
