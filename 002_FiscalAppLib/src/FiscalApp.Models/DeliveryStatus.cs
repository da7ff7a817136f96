namespace FiscalApp.Models
{
    public enum DeliveryStatus
    {
        New = 1,
    }
}
