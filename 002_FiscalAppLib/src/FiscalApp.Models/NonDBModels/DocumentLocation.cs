namespace FiscalApp.Models.NonDBModels
{
    public class DocumentLocation
    {

    }
}
