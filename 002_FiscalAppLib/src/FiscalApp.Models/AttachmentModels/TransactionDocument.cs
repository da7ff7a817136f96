namespace FiscalApp.Models.AttachmentModels
{
    public class TransactionDocument
    {

    }
}
