namespace FiscalApp.Models.NonDBModels
{
    public enum AccountTypeMasterEnum
    {
        Asset = 1,
    }
}
