namespace FiscalApp.Models.CommonModels
{
    public class BooksClosingInfo
    {
        public string ClosedUpTo { get; set; }
        public string Unlocked { get; set; }
    }
}
