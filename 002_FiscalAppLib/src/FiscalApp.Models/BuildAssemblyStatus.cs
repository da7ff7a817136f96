namespace FiscalApp.Models
{
    public enum BuildAssemblyStatus
    {
        Assembled = 1,
        Cancelled,
        Complete,
        Draft,
    }
}
