/*
 * Asks to unlock a date range for a number of hours, optionally for another user, with a reason.
 */
namespace FiscalApp.Models.CommonModels
{
    public class OpenBooksUnlockRequest
    {
        public int? ForUserId { get; set; }
        public DateTime FromDate { get; set; }
        public int Hours { get; set; }
        public string Reason { get; set; }
        public DateTime ToDate { get; set; }
        public int UserId { get; set; }
    }
}
