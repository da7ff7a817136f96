namespace FiscalApp.Models
{
    public enum DeviceKind
    {
        Counter = 1,
    }
}
