/*
 * One PDC entry with its party, branch, cheque and drawee details, a status code and its text, and
 * the clearing or bounce details.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PdcRow
    {
        public decimal Amount { get; set; }
        public string? BounceReason { get; set; }
        public string BranchName { get; set; }
        public DateTime ChequeDate { get; set; }
        public string? ChequeNumber { get; set; }
        public string? ClearedAccName { get; set; }
        /// <summary>
        /// ClearedDate and ClearedAccName are nullable, while ChequeDate is always present.
        /// </summary>
        public DateTime? ClearedDate { get; set; }
        public string? CurrencyCode { get; set; }
        /// <summary>
        /// DaysToMaturity and MaturityBucket are plain stored values; nothing here computes them
        /// from ChequeDate.
        /// </summary>
        public int DaysToMaturity { get; set; }
        public string? DraweeBankName { get; set; }
        /// <summary>
        /// Amount, OriginalAmount and ExchangeRate are set independently; no property here converts
        /// between them.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public string MaturityBucket { get; set; }
        public string? Note { get; set; }
        public decimal OriginalAmount { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public int PdcId { get; set; }
        public int Status { get; set; }
        public string StatusText { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
