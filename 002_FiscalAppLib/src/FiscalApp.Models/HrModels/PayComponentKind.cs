namespace FiscalApp.Models.HrModels
{
    public enum PayComponentKind
    {
        Earning = 1,
    }
}
