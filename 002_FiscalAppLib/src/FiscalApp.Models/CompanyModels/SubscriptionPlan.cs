namespace FiscalApp.Models.CompanyModels
{
    public class SubscriptionPlan
    {
        public int ExtraBranchPrice { get; set; }
        public int ExtraEmployeePrice { get; set; }
        public int ExtraUserPrice { get; set; }
        public int ExtraVanPrice { get; set; }
        public int MaxBranchLimit { get; set; }
        public int MaxEmployeeLimit { get; set; }
        public int MaxUserLimit { get; set; }
        public int MaxVanLimit { get; set; }
    }
}
