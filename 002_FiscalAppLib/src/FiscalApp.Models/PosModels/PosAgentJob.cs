namespace FiscalApp.Models.PosModels
{
    public class PosAgentJob
    {

    }
}
