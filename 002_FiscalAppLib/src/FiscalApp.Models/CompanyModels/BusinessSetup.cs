namespace FiscalApp.Models.CompanyModels
{
    public class BusinessSetup
    {
        public string BranchAddress { get; set; }
        public int BranchCityId { get; set; }
        public string BranchCode { get; set; }
        public string BranchName { get; set; }
        public int BranchRegionId { get; set; }
        public string SeedTaxes { get; set; }
        public string WarehouseAddress { get; set; }
        public string WarehouseCode { get; set; }
        public string WarehouseName { get; set; }
    }
}
