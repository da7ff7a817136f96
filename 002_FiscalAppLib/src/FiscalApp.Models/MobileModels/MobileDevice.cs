namespace FiscalApp.Models.MobileModels
{
    public class MobileDevice
    {

    }
}
