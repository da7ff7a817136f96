namespace FiscalApp.Models.CompanyModels
{
    public class ActiveSubscriptionDetail
    {
        public int SubscriptionId { get; set; }
    }
}
