/*
 * A saved template that reopens as a copy of an invoice, bill, journal voucher or expense, with
 * the document held as JSON in PayloadJson. It can run on a schedule set by frequency, interval,
 * start and end dates, an occurrence limit and reminder days, and tracks occurrences done, overdue
 * count and next due date.
 */
namespace FiscalApp.Models.TransModels
{
    public class MemorizedTransaction
    {
        public int? BranchId { get; set; }
        public string? BranchName { get; set; }
        public int? DayOfMonth { get; set; }
        public int? DayOfWeek { get; set; }
        public decimal DisplayAmount { get; set; }
        public MemorizedDocType DocType { get; set; }
        /// <summary>
        /// Maps each named doc type to a label; any other value falls back to ToString, so an
        /// undefined (MemorizedDocType)9 gives "9".
        /// </summary>
        public static string DocTypeDisplay(MemorizedDocType docType) => docType switch
        {
            MemorizedDocType.Invoice => "Invoice",
            MemorizedDocType.Bill => "Bill",
            MemorizedDocType.JournalVoucher => "Journal Voucher",
            MemorizedDocType.Expense => "Expense",
            _ => docType.ToString()
        };
        /// <summary>
        /// Computed on each read from DocType, not stored.
        /// </summary>
        public string DocTypeName => DocTypeDisplay(DocType);
        public DateTime? EndDate { get; set; }
        public MemorizedFrequency? Frequency { get; set; }
        public int Id { get; set; }
        public int IntervalCount { get; set; }
        public bool IsActive { get; set; }
        public bool IsScheduled { get; set; }
        public DateTime? LastUsedAt { get; set; }
        public int? MaxOccurrences { get; set; }
        public string Name { get; set; }
        public DateTime? NextDueDate { get; set; }
        public string? Notes { get; set; }
        public int OccurrencesDone { get; set; }
        public int OverdueCount { get; set; }
        public int? PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PayloadJson { get; set; }
        public int RemindDaysBefore { get; set; }
        public DateTime? StartDate { get; set; }
        public int UserIdAdd { get; set; }
        public int UserIdModify { get; set; }
    }
}
