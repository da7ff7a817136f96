/*
 * One stock ledger entry: item, warehouse, batch, ManBatchNumber, expiry, source reference and
 * date, with quantity, Pack, base quantity and an optional unit cost.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StockLedgerReportRow
    {
        public decimal BaseQty { get; set; }
        public string? BatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Flow is a plain integer code, and this class defines none of its values.
        /// </summary>
        public int Flow { get; set; }
        public int Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? ManBatchNumber { get; set; }
        public decimal Pack { get; set; }
        public decimal Qty { get; set; }
        public int RefTrId { get; set; }
        public string? RefType { get; set; }
        public DateTime TranDate { get; set; }
        public string? UnitCode { get; set; }
        /// <summary>
        /// Nullable here, while StockMovementRow.UnitCost is not.
        /// </summary>
        public decimal? UnitCost { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
    }
}
