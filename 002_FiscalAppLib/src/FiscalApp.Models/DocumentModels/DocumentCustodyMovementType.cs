namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentCustodyMovementType
    {
        Released = 1,
        Returned,
        TemporarilyWithdrawn,
    }
}
