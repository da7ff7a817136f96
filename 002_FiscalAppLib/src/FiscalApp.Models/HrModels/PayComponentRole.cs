/*
 * Special role of a component; 0 means none, and BasicSalary is an alias of Basic.
 */
namespace FiscalApp.Models.HrModels
{
    // TblPayComponent.SystemRole
    public enum PayComponentRole
    {
        None = 0,
        Basic = 1,
        BasicSalary = Basic,
        Housing = 2,
        Overtime = 3,
        UnpaidAbsence = 4,
    }
}
