/*
 * One allocation line of a customer payment. InvoiceId and OpeningBalanceId are both nullable, so
 * a line can point at either one. Each line carries its own pay amount and write-off amount.
 */
namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CustomerPaymentDetail
    {
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal InvoiceAmount { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public string InvoiceFullVchNo { get; set; }
        public int? InvoiceId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public decimal PayAmount { get; set; }
        public long? PaymentId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
