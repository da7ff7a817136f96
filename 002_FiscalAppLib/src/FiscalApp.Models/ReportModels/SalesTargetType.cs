namespace FiscalApp.Models.ReportModels
{
    public enum SalesTargetType
    {
        Branch = 1,
        Company,
        Monthly,
        Salesman,
    }
}
