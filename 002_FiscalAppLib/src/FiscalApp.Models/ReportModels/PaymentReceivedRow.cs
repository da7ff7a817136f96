/*
 * One received payment with its voucher, customer, branch, deposit account, payment mode and
 * currency. The received amount sits next to the part applied and the unused remainder, and all
 * three are stored rather than computed.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PaymentReceivedRow
    {
        public decimal AmountApplied { get; set; }
        public decimal AmountReceived { get; set; }
        public string BranchName { get; set; }
        public string? CurrencyCode { get; set; }
        public string CustomerName { get; set; }
        public string? DepositAccName { get; set; }
        public string FullVchNo { get; set; }
        public string? Note { get; set; }
        public int PaymentId { get; set; }
        public string? PayModeName { get; set; }
        public decimal Unused { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
