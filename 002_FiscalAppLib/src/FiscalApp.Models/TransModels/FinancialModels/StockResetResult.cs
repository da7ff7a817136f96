/*
 * Outcome of a stock reset: the AdjustmentNos created, counts of zeroed lines, closed transfers
 * and cleared dispatch lines, and whether the dispatch start date moved.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockResetResult
    {
        public List<string> AdjustmentNos { get; set; } = new();
        public int DispatchLinesCleared { get; set; }
        public bool DispatchStartDateMoved { get; set; }
        public int LinesZeroed { get; set; }
        public int TransfersClosed { get; set; }
    }
}
