/*
 * How a component's amount is found; PercentOfBasic is an alias of Percent (2).
 */
namespace FiscalApp.Models.HrModels
{
    // TblPayComponent.CalcType
    public enum PayCalcType
    {
        Fixed = 1,
        Percent = 2,
        PercentOfBasic = Percent,
        EnteredInPayroll = 3,
    }
}
