namespace FiscalApp.Models.ReportModels
{
    public class WarehouseAccessRow
    {
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
    }
}
