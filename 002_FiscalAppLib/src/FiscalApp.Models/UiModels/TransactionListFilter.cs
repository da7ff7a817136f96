/*
 * Filter for listing transactions between FromDate and ToDate. Every other criterion is nullable,
 * so each can be left null.
 */
namespace FiscalApp.Models.UiModels
{
    public class TransactionListFilter
    {
        public List<int>? BranchIds { get; set; }
        public int? ClientId { get; set; }
        public DateTime FromDate { get; set; }
        public int? Limit { get; set; }
        public int? PayModeId { get; set; }
        public string? SearchText { get; set; }
        public int? Status { get; set; }
        public DateTime ToDate { get; set; }
        public int? WarehouseId { get; set; }
    }
}
