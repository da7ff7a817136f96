/*
 * One member whose number is borrowed from PosDeliveryStatus.New, so the two stay equal.
 */
namespace FiscalApp.Models
{
    public enum DeliveryStatus
    {
        New = (int)PosModels.PosDeliveryStatus.New,
    }
}
