/*
 * Collects the outcome of a cost repost run: several int counters, a Committed flag and a
 * TotalInventoryAdjustment. The Corrections and Notes lists start empty, and the counters start at
 * 0.
 */
namespace FiscalApp.Models.InventoryModels
{
    public class InventoryCostRepostResult
    {
        public int BillsReposted { get; set; }
        public int CancelledDocumentsReversed { get; set; }
        public bool Committed { get; set; }
        public List<InventoryCostCorrection> Corrections { get; set; } = new();
        public int DocumentsCorrected { get; set; }
        public int GoodsReceiptsReposted { get; set; }
        public List<string> Notes { get; set; } = new();
        public int OrphanBalanceRowsRemoved { get; set; }
        public int StockRowsRecosted { get; set; }
        public int StockRowsScanned { get; set; }
        public decimal TotalInventoryAdjustment { get; set; }
    }
}
