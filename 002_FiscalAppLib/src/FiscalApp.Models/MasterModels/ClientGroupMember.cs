namespace FiscalApp.Models.MasterModels
{
    public class ClientGroupMember
    {

    }
}
