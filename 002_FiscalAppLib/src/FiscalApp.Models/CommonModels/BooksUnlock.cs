namespace FiscalApp.Models.CommonModels
{
    public class BooksUnlock
    {
        public DateTime ClosedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsOpen { get; set; }
    }
}
