/*
 * One allocation line in a group customer receipt, tying a payment to an invoice or opening
 * balance with pay and write-off amounts and customer display fields.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class GroupReceiptLine
    {
        public string? CustomerCode { get; set; }
        public string? CustomerHeaderRow { get; set; }
        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerSubtotalRow { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal InvoiceAmount { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string? InvoiceFullVchNo { get; set; }
        /// <summary>
        /// Nullable like OpeningBalanceId, so a line can point at either one.
        /// </summary>
        public int? InvoiceId { get; set; }
        public int? OpeningBalanceId { get; set; }
        /// <summary>
        /// Computed on each read, not stored: PayAmount 100 with WriteOffAmount 10 gives PaidAmount
        /// 90.
        /// </summary>
        public decimal PaidAmount => PayAmount - WriteOffAmount;
        public decimal PayAmount { get; set; }
        public string? PaymentFullVchNo { get; set; }
        public int PaymentId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
