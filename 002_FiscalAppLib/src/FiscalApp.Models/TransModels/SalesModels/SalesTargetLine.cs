/*
 * A named target line whose two arrays start non-null, each with twelve zero slots.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class SalesTargetLine
    {
        public decimal[] GrossProfit { get; set; } = new decimal[12];
        public string Name { get; set; }
        public decimal[] NetSales { get; set; } = new decimal[12];
        public int RefId { get; set; }
    }
}
