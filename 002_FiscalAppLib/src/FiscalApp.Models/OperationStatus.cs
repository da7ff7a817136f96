namespace FiscalApp.Models
{
    public enum OperationStatus
    {
        NormalOperation = 1,
    }
}
