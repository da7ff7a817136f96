namespace FiscalApp.Models
{
    public enum OrderType
    {
        DineIn = 1,
    }
}
