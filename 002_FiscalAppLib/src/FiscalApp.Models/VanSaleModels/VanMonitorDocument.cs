namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorDocument
    {
        public decimal Amount { get; set; }
        public int? CustomerId { get; set; }
        public string RefType { get; set; }
    }
}
