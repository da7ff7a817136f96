/*
 * Describes one party credit with its source document, its branch, and its amount split into used
 * and remaining parts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyCreditRow
    {
        public decimal Amount { get; set; }
        public string BranchName { get; set; }
        public int CreditId { get; set; }
        public string PartyName { get; set; }
        public decimal Remaining { get; set; }
        /// <summary>
        /// Source date and number are nullable, unlike SourceTrId and SourceType, which default to
        /// zero.
        /// </summary>
        public DateTime? SourceDate { get; set; }
        public string? SourceNo { get; set; }
        public int SourceTrId { get; set; }
        public int SourceType { get; set; }
        public string SourceTypeText { get; set; }
        public decimal Used { get; set; }
    }
}
