namespace FiscalApp.Models.ReportModels
{
    public class SalesByGroupRow
    {
        public string GroupCode { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string NetSales { get; set; }
        public string Returns { get; set; }
        public string Sales { get; set; }
        public decimal SharePercent { get; set; }
    }
}
