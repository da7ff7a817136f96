using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// A line that moves stock: item, unit and quantity, its value (for a stock-in) and its batches.
    /// </summary>
    public interface IStockPostingLine
    {
        int Id { get; set; }
        int ItemId { get; set; }
        string ItemName { get; set; }
        int UnitId { get; set; }
        decimal Qty { get; set; }
        /// <summary>
        /// This carries the stock-in value. Invoice accounting does not use it for cost; it reads
        /// the stock-out cost back from the posted ledger rows.
        /// </summary>
        decimal LineTaxableAmount { get; set; }
        Item SelectedItem { get; set; }
        ItemUnit SelectedUnit { get; set; }
        List<BatchAllocation> BatchAllocations { get; set; }
    }
}
