namespace FiscalApp.Models.ReportModels
{
    public class StockMovementRow
    {
        public decimal Balance { get; set; }
        public string DocumentNo { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string? ItemName { get; set; }
        public string QtyIn { get; set; }
        public string QtyOut { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
