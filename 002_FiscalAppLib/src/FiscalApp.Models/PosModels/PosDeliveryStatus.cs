namespace FiscalApp.Models.PosModels
{
    // TblPosOrder.DeliveryStatus; NULL reads as New.
    public enum PosDeliveryStatus
    {
        New = 1,
        Preparing = 2,
        Ready = 3,
        OutForDelivery = 4,
        Delivered = 5,
    }
}
