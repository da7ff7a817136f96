namespace FiscalApp.Models.MobileModels
{
    public class MobileDeviceUser
    {

    }
}
