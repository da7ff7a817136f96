/*
 * Only ByLineAmount, valued 1, exists; a default zero matches no member.
 */
namespace FiscalApp.Models.TransModels.PurchaseModels
{
    public enum LandedCostDistributionMethod
    {
        ByLineAmount = 1,
    }
}
