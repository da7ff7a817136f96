/*
 * Closing date with its history and unlocks; unlike BooksClosingInfo, both lists start null.
 */
namespace FiscalApp.Models.CommonModels
{
    public class BooksClosingStatus
    {
        public DateTime? ClosedUpTo { get; set; }
        public List<BooksClosingLog> History { get; set; }
        public List<BooksUnlock> Unlocks { get; set; }
    }
}
