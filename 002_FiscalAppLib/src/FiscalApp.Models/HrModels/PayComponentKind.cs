namespace FiscalApp.Models.HrModels
{
    // TblPayComponent.Kind
    public enum PayComponentKind
    {
        Earning = 1,
    }
}
