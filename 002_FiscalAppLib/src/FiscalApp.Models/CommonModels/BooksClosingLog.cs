namespace FiscalApp.Models.CommonModels
{
    public class BooksClosingLog
    {

    }
}
