/*
 * Implements IStockPostingLine as plain settable properties: line and item ids, name, Qty, Rate,
 * taxable amount, unit id, selected item and unit objects, and batch allocations.
 */
using FiscalApp.Models.MasterModels;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.InventoryModels
{
    public class StockPostingAdapterLine : IStockPostingLine
    {
        /// <summary>
        /// BatchAllocations, SelectedItem and SelectedUnit have no initializer and start null.
        /// </summary>
        public List<BatchAllocation> BatchAllocations { get; set; }
        public int Id { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public int LineNo { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public Item SelectedItem { get; set; }
        public ItemUnit SelectedUnit { get; set; }
        public int UnitId { get; set; }
    }
}
