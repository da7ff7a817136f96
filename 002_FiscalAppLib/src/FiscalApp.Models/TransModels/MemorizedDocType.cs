namespace FiscalApp.Models.TransModels
{
    public class MemorizedDocType
    {

    }
}
