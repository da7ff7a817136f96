namespace FiscalApp.Models.MobileModels
{
    public class MobilePdc
    {

    }
}
