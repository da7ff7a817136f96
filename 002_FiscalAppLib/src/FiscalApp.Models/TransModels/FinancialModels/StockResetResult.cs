namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetResult
    {
        public string AdjustmentNos { get; set; }
        public int DispatchLinesCleared { get; set; }
        public bool DispatchStartDateMoved { get; set; }
        public string LinesZeroed { get; set; }
        public int TransfersClosed { get; set; }
    }
}
