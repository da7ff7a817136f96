/*
 * A company's current subscription summary: id, plan name, expiry date and status code.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class ActiveSubscriptionDetail
    {
        public int SubscriptionId { get; set; }
        public string PlanName { get; set; }
        public DateTime ExpiryDate { get; set; }
        public int Status { get; set; }
    }
}
