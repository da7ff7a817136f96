/*
 * One receipt or payment document with its kind and label, account, party, mode, branch, user,
 * status and reference. Amounts appear twice, with Amount and Charges beside DocAmount and
 * DocCharges, together with currency, exchange rate and an IsForeign flag. Net is stored, not
 * computed here.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ReceiptPaymentRow
    {
        public int? AccountId { get; set; }
        public string? AccountName { get; set; }
        public decimal Amount { get; set; }
        public string? BranchName { get; set; }
        public decimal Charges { get; set; }
        public string? CurrencyCode { get; set; }
        public decimal DocAmount { get; set; }
        public decimal DocCharges { get; set; }
        public string? DocumentNo { get; set; }
        /// <summary>
        /// No property here converts DocAmount using ExchangeRate; each figure is set on its own.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public bool IsForeign { get; set; }
        public string Kind { get; set; }
        public string KindLabel { get; set; }
        public decimal Net { get; set; }
        public string? PartyName { get; set; }
        public int? PayModeId { get; set; }
        public string? PayModeName { get; set; }
        public string? Reference { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public string? StatusText { get; set; }
        public string? UserName { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
