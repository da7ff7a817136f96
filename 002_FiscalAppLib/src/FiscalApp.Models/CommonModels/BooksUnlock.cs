/*
 * One unlock of a closed date range, for an optional user, with optional expiry and reason, who
 * added it, and when and by whom it was closed; IsOpen is stored rather than worked out from
 * ClosedAt or ExpiresAt.
 */
namespace FiscalApp.Models.CommonModels
{
    public class BooksUnlock
    {
        public int Id { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string? Reason { get; set; }
        public DateTime? ClosedAt { get; set; }
        public int? UserIdClosed { get; set; }
        public string? ClosedByName { get; set; }
        public int? UserIdAdd { get; set; }
        public string? AddedByName { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsOpen { get; set; }
    }
}
