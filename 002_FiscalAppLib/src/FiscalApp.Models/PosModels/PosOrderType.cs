/*
 * Mirrors two PosOrderMode values, 1 and 3; table service has no member here.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosOrderType
    {
        QuickService = PosOrderMode.QuickService,
        Delivery = PosOrderMode.Delivery,
    }
}
