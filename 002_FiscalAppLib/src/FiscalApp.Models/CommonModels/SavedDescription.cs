namespace FiscalApp.Models.CommonModels
{
    public class SavedDescription
    {

    }
}
