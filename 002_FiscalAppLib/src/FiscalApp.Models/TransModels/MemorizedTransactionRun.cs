namespace FiscalApp.Models.TransModels
{
    public class MemorizedTransactionRun
    {

    }
}
