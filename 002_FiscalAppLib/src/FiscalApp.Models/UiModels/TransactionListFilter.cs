namespace FiscalApp.Models.UiModels
{
    public class TransactionListFilter
    {
        public string BranchIds { get; set; }
        public int ClientId { get; set; }
        public DateTime FromDate { get; set; }
        public string Limit { get; set; }
        public int PayModeId { get; set; }
        public string? SearchText { get; set; }
        public int Status { get; set; }
        public DateTime ToDate { get; set; }
        public int WarehouseId { get; set; }
    }
}
