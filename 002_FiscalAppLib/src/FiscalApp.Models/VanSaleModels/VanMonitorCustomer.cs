namespace FiscalApp.Models.VanSaleModels
{
    public class VanMonitorCustomer
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public decimal ReceivedAmount { get; set; }
        public decimal SalesAmount { get; set; }
        public int VisitOrder { get; set; }
        public bool Visited { get; set; }
    }
}
