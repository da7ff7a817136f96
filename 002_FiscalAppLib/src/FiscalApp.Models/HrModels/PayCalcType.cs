namespace FiscalApp.Models.HrModels
{
    public enum PayCalcType
    {
        EnteredInPayroll = 1,
        Fixed,
        Percent,
        PercentOfBasic,
    }
}
