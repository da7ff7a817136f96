namespace FiscalApp.Models.PosModels
{
    public class PosDevice
    {

    }
}
