namespace FiscalApp.Models.HrModels
{
    public enum HrContractType
    {
        OpenEnded = 1,
    }
}
