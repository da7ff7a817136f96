namespace FiscalApp.Models.CompanyModels
{
    public class StartingDataInfo
    {
        public List<SetupListItem> Branches { get; set; }
        public string? CompanyName { get; set; }
        public string Counts { get; set; }
        public string Fields { get; set; }
        public List<SetupListItem> Warehouses { get; set; }
    }
}
