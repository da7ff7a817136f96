namespace FiscalApp.Models.NonDBModels
{
    public class TrialBalanceRowBasic
    {

    }
}
