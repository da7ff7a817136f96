namespace FiscalApp.Models.CompanyModels
{
    public class SubscriptionAddOns
    {
        public int PlanBranches { get; set; }
        public string PlanEmployees { get; set; }
        public int PlanUsers { get; set; }
        public string PlanVans { get; set; }
        public int SubscriptionId { get; set; }
    }
}
