/*
 * Holds a stock transfer header from a source branch and warehouse to a destination pair, with
 * Status, note, VchNo fields, acceptance data, audit fields and detail lines.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.InventoryModels
{
    public class StockTransferMaster
    {
        /// <summary>
        /// AcceptedAt and AcceptedByUserId are nullable and default to null.
        /// </summary>
        public DateTime? AcceptedAt { get; set; }
        public int? AcceptedByUserId { get; set; }
        public string? CancelReason { get; set; }
        public DateTime CreatedAt { get; set; }
        public int DestBranchId { get; set; }
        public string? DestBranchName { get; set; }
        public int DestWarehouseId { get; set; }
        public string DestWarehouseName { get; set; }
        /// <summary>
        /// Details has no initializer and is null until set.
        /// </summary>
        public List<StockTransferDetail> Details { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public int SourceBranchId { get; set; }
        public string? SourceBranchName { get; set; }
        /// <summary>
        /// SourceRequestId is nullable, so a transfer can exist with no source request id.
        /// </summary>
        public int? SourceRequestId { get; set; }
        public int SourceWarehouseId { get; set; }
        public string SourceWarehouseName { get; set; }
        public StockTransferStatus Status { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
