namespace FiscalApp.Models.HrModels
{
    public enum PayComponentRole
    {
        Basic = 1,
        BasicSalary,
        Housing,
        None,
        Overtime,
        UnpaidAbsence,
    }
}
