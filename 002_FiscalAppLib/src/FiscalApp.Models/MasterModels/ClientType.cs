namespace FiscalApp.Models.MasterModels
{
    public class ClientType
    {

    }
}
