namespace FiscalApp.Models.ReportModels
{
    public class PurchaseFigures
    {
        public int Bills { get; set; }
        public decimal NetPurchases { get; set; }
        public decimal Purchases { get; set; }
        public decimal Quantity { get; set; }
        public decimal Returns { get; set; }
        public int Vendors { get; set; }
    }
}
