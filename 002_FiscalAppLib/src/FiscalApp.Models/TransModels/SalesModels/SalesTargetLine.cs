namespace FiscalApp.Models.TransModels.SalesModels
{
    public class SalesTargetLine
    {
        public string GrossProfit { get; set; }
        public string Name { get; set; }
        public string NetSales { get; set; }
        public int RefId { get; set; }
    }
}
