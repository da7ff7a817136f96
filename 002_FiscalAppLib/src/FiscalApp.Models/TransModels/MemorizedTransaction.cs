namespace FiscalApp.Models.TransModels
{
    public class MemorizedTransaction
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public int DayOfMonth { get; set; }
        public int? DayOfWeek { get; set; }
        public decimal DisplayAmount { get; set; }
        public MemorizedDocType DocType { get; set; }
        // TODO method DocTypeDisplay: STRINGY:x1 | global::FiscalApp.Models.TransModels.MemorizedDocType
        public string DocTypeName { get; set; }
        public DateTime EndDate { get; set; }
        public int Frequency { get; set; }
        public int Id { get; set; }
        public int IntervalCount { get; set; }
        public bool IsActive { get; set; }
        public bool IsScheduled { get; set; }
        public int MaxOccurrences { get; set; }
        public string Name { get; set; }
        public DateTime NextDueDate { get; set; }
        public string? Notes { get; set; }
        public int OccurrencesDone { get; set; }
        public int OverdueCount { get; set; }
        public int PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PayloadJson { get; set; }
        public int RemindDaysBefore { get; set; }
        public DateTime StartDate { get; set; }
        public int UserIdAdd { get; set; }
        public int UserIdModify { get; set; }
    }
}
