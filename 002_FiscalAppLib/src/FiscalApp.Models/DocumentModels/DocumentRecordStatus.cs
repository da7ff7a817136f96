namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentRecordStatus
    {
        Active = 1,
    }
}
