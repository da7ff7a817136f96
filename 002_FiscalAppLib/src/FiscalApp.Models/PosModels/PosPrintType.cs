namespace FiscalApp.Models.PosModels
{
    public enum PosPrintType
    {
        Bar = 1,
        Bill,
        Delivery,
        DeliverySlip,
        Kitchen,
        KitchenVoid,
        Receipt,
        ShiftReport,
        XZReport,
    }
}
