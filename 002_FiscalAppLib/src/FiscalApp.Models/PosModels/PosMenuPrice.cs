namespace FiscalApp.Models.PosModels
{
    public class PosMenuPrice
    {

    }
}
