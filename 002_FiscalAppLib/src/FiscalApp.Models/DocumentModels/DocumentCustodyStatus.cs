namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentCustodyStatus
    {
        InCustody = 1,
        Released,
        TemporarilyOut,
    }
}
