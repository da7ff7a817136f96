/*
 * Optional closing date plus unlocked ranges; the list starts empty.
 */
namespace FiscalApp.Models.CommonModels
{
    public class BooksClosingInfo
    {
        public DateTime? ClosedUpTo { get; set; }
        public List<BooksUnlockRange> Unlocked { get; set; } = new();
    }
}
