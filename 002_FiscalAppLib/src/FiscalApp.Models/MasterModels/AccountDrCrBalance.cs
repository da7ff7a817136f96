namespace FiscalApp.Models.MasterModels
{
    public class AccountDrCrBalance
    {

    }
}
