/*
 * Just a from date and a to date for one unlocked range.
 */
namespace FiscalApp.Models.CommonModels
{
    public class BooksUnlockRange
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
