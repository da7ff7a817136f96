namespace FiscalApp.Models.InventoryModels
{
    public class InventoryCostRepostResult
    {
        public int BillsReposted { get; set; }
        public int CancelledDocumentsReversed { get; set; }
        public bool Committed { get; set; }
        public string Corrections { get; set; }
        public int DocumentsCorrected { get; set; }
        public string GoodsReceiptsReposted { get; set; }
        public string Notes { get; set; }
        public int OrphanBalanceRowsRemoved { get; set; }
        public int StockRowsRecosted { get; set; }
        public int StockRowsScanned { get; set; }
        public decimal TotalInventoryAdjustment { get; set; }
    }
}
