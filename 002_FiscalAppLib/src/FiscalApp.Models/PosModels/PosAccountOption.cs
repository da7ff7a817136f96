namespace FiscalApp.Models.PosModels
{
    public class PosAccountOption
    {

    }
}
