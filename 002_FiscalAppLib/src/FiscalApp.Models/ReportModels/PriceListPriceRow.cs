/*
 * Sets an item's standard price beside its price-list price, with the list's name and active flag,
 * a Mode code and a percent value. Nothing here applies PercentValue to StandardPrice.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PriceListPriceRow
    {
        public string? CategoryName { get; set; }
        public string? ItemCode { get; set; }
        public int ItemId { get; set; }
        public string ItemName { get; set; }
        public decimal ListPrice { get; set; }
        public int Mode { get; set; }
        public decimal PercentValue { get; set; }
        public bool PriceListActive { get; set; }
        public string? PriceListName { get; set; }
        public decimal StandardPrice { get; set; }
        public string? UnitCode { get; set; }
    }
}
