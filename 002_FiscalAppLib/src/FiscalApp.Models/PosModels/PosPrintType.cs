/*
 * Bar shares value 4 with KitchenVoid, Delivery shares value 5 with DeliverySlip, and XZReport
 * shares value 6 with ShiftReport.
 */
namespace FiscalApp.Models.PosModels
{
    public enum PosPrintType
    {
        Receipt = 1,
        Bill = 2,
        Kitchen = 3,
        KitchenVoid = 4,
        Bar = KitchenVoid,
        DeliverySlip = 5,
        Delivery = DeliverySlip,
        ShiftReport = 6,
        XZReport = ShiftReport,
    }
}
