/*
 * A PDC receipt: a customer cheque with number, drawee bank and cheque date, its amount and
 * currency, its allocations to invoices or opening balances, and the fields recording clearing or
 * bounce.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCReceiptMaster
    {
        /// <summary>
        /// Not initialised, so null until assigned; each entry points back by PDCReceiptId.
        /// </summary>
        public List<PDCReceiptDetail> Allocations { get; set; }
        public decimal Amount { get; set; }
        public string? BounceReason { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public DateTime ChequeDate { get; set; }
        public string? ChequeNumber { get; set; }
        /// <summary>
        /// Nullable, like ClearedToAccId and BounceReason, holding the clearing date and account or
        /// a bounce reason when set.
        /// </summary>
        public DateTime? ClearedDate { get; set; }
        public int? ClearedToAccId { get; set; }
        public string? ClearedToAccName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? CurrencyCode { get; set; }
        public int CurrencyId { get; set; }
        public string? CustomerCode { get; set; }
        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string DraweeBankName { get; set; }
        /// <summary>
        /// Kept with CurrencyId and CurrencyCode; this class converts no amounts.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int Id { get; set; }
        public string Note { get; set; }
        public PDCReceiptStatus Status { get; set; }
        public int UserIdAdd { get; set; }
        public int? UserIdModify { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        public int VchTypeId { get; set; }
    }
}
