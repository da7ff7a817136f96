/*
 * Sales for one item with its category and unit: quantities sold, returned and net, values of
 * sales, returns and net, the average price and the share. No figure in this class is derived from
 * the others.
 */
namespace FiscalApp.Models.ReportModels
{
    public class SalesByItemRow
    {
        public decimal AveragePrice { get; set; }
        public string? BaseUnitCode { get; set; }
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal NetQty { get; set; }
        public decimal NetSales { get; set; }
        public decimal QtyReturned { get; set; }
        public decimal QtySold { get; set; }
        public decimal Returns { get; set; }
        public decimal Sales { get; set; }
        public decimal SharePercent { get; set; }
    }
}
