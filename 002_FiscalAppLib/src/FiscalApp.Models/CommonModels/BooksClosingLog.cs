/*
 * One history entry for books closing: the action, nullable old and new closing dates, nullable
 * unlock id, range and user name, a reason, the acting user and the time.
 */
namespace FiscalApp.Models.CommonModels
{
    public class BooksClosingLog
    {
        public int Id { get; set; }
        public BooksClosingAction Action { get; set; }
        public DateTime? OldDate { get; set; }
        public DateTime? NewDate { get; set; }
        public int? UnlockId { get; set; }
        public DateTime? UnlockFromDate { get; set; }
        public DateTime? UnlockToDate { get; set; }
        public string? UnlockUserName { get; set; }
        public string? Reason { get; set; }
        public int? UserIdAdd { get; set; }
        public string? UserName { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
