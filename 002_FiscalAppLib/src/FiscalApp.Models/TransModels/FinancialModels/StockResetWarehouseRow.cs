namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetWarehouseRow
    {
        public int Lines { get; set; }
        public int NegativeLines { get; set; }
        public int WarehouseId { get; set; }
    }
}
