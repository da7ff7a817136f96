/*
 * One line of a bank deposit, sourced from an invoice or a customer payment as SourceType says,
 * with its amount, source references and customer name.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class BankDepositDetail
    {
        public decimal Amount { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPaymentFullVchNo { get; set; }
        public int? CustomerPaymentId { get; set; }
        public int DepositId { get; set; }
        public int Id { get; set; }
        public string? InvoiceFullVchNo { get; set; }
        public int? InvoiceId { get; set; }
        /// <summary>
        /// Orders the line within the deposit given by DepositId.
        /// </summary>
        public int LineNo { get; set; }
        public BankDepositSourceType SourceType { get; set; }
    }
}
