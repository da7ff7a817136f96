namespace FiscalApp.Models.AttachmentModels
{
    public class ClientDocument
    {

    }
}
