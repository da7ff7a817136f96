namespace FiscalApp.Models.HrModels
{
    public enum PayrollRunStatus
    {
        Approved = 1,
        Cancelled,
        Draft,
        Posted,
    }
}
