namespace FiscalApp.Models.PosModels
{
    public class PosAgentPrinter
    {

    }
}
