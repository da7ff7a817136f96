/*
 * One stock movement line with its document, item, warehouse and batch, quantity in and out,
 * running balance, unit cost and a stock status code.
 */
namespace FiscalApp.Models.ReportModels
{
    public class StockMovementRow
    {
        public decimal Balance { get; set; }
        public string? BatchNumber { get; set; }
        public string DocumentNo { get; set; }
        /// <summary>
        /// Id is a long here, while StockLedgerReportRow uses an int Id.
        /// </summary>
        public long Id { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public int StockStatus { get; set; }
        public DateTime TranDate { get; set; }
        public decimal UnitCost { get; set; }
        public string? WarehouseName { get; set; }
    }
}
