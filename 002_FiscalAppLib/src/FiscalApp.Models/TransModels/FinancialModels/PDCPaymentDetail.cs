/*
 * Allocates part of a PDC payment, by PDCPaymentId, to a bill or an opening balance, with
 * PayAmount and that target's voucher number.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCPaymentDetail
    {
        public string? BillFullVchNo { get; set; }
        public int? BillId { get; set; }
        public int Id { get; set; }
        public string? OpeningBalanceFullVchNo { get; set; }
        public int? OpeningBalanceId { get; set; }
        public int PDCPaymentId { get; set; }
        public decimal PayAmount { get; set; }
    }
}
