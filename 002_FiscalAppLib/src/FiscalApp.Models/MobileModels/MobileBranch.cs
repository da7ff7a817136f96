namespace FiscalApp.Models.MobileModels
{
    public class MobileBranch
    {

    }
}
