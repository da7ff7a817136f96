namespace FiscalApp.Models.CommonModels
{
    public class BooksUnlockRange
    {

    }
}
