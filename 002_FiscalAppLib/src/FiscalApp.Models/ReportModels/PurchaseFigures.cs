/*
 * Purchase totals for one row or period.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PurchaseFigures
    {
        public int Bills { get; set; }
        /// <summary>
        /// Computed on each read; purchases of 500 with returns of 40 give 460.
        /// </summary>
        public decimal NetPurchases => Purchases - Returns;
        public decimal Purchases { get; set; }
        public decimal Quantity { get; set; }
        public decimal Returns { get; set; }
        public int Vendors { get; set; }
    }
}
