/*
 * One run of a memorized transaction, posted or skipped, with its due date, note, user, and
 * references to the document it produced.
 */
namespace FiscalApp.Models.TransModels
{
    public class MemorizedTransactionRun
    {
        public DateTime CreatedAt { get; set; }
        public DateTime? DueDate { get; set; }
        public int Id { get; set; }
        public int MemorizedTransactionId { get; set; }
        public string? Note { get; set; }
        public int? RefTrId { get; set; }
        public string? RefType { get; set; }
        public string? RefVchNo { get; set; }
        public MemorizedRunStatus Status { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
    }
}
