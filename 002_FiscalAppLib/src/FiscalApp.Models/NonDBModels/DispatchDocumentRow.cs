/*
 * Summarises one source document for dispatch, keyed by RefType and RefTrId. It carries the
 * document's branch, warehouse, party, voucher number and date, a dispatch status, line counts,
 * and the time of the last dispatch.
 */
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;

namespace FiscalApp.Models.NonDBModels
{
    public class DispatchDocumentRow
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public int DispatchedLineCount { get; set; }
        public string? DocumentTypeName { get; set; }
        public string? FullVchNo { get; set; }
        /// <summary>
        /// History and Lines have no initializer, so a summary row leaves them null until they are
        /// filled.
        /// </summary>
        public List<DispatchHistoryRow> History { get; set; }
        public DateTime? LastDispatchedAt { get; set; }
        public int LineCount { get; set; }
        public List<DispatchLineRow> Lines { get; set; }
        public string? PartyName { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DispatchStatus Status { get; set; }
        public DateTime VchDateTime { get; set; }
        public int WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
    }
}
