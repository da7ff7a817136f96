namespace FiscalApp.Models.PosModels
{
    public enum PosDeliveryStatus
    {
        Delivered = 1,
        New,
    }
}
