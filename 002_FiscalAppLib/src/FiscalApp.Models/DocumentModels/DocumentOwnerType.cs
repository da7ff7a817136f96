namespace FiscalApp.Models.DocumentModels
{
    public enum DocumentOwnerType
    {
        Company = 1,
        Employee,
        FixedAsset,
        Other,
    }
}
