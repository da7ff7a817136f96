/*
 * One stock ledger movement: item, warehouse, unit and quantity, a Flow sign for direction, batch
 * and expiry data, and a link to its source document and line.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class StockLedgerEntry
    {
        public long Id { get; set; }
        public DateTime? AlertDate { get; set; }
        /// <summary>
        /// Stored beside Qty and UnitId; this class does no unit conversion.
        /// </summary>
        public decimal BaseQty { get; set; }
        public string? BatchNumber { get; set; }
        public DateTime? BestBeforeDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// +1 for In and -1 for Out, per StockFlow.
        /// </summary>
        public StockFlow Flow { get; set; }
        public bool IsRootBatch { get; set; }
        public int ItemId { get; set; }
        public string? ManBatchNumber { get; set; }
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public int? RefDtlId { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public StockStatus StockStatus { get; set; }
        public DateTime TranDate { get; set; }
        /// <summary>
        /// Nullable, so a movement can be recorded without a cost.
        /// </summary>
        public decimal? UnitCost { get; set; }
        public int UnitId { get; set; }
        public int WarehouseId { get; set; }
    }
}
