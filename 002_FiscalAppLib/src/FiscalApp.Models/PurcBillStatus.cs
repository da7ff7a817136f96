namespace FiscalApp.Models
{
    public enum PurcBillStatus
    {
        Posted = 1,
    }
}
