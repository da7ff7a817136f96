namespace FiscalApp.Models.ReportModels
{
    public class WarehouseListRow
    {
        public int Id { get; set; }
        public int UserCount { get; set; }
    }
}
