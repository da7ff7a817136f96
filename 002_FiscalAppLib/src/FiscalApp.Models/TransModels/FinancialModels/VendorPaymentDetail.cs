/*
 * One vendor payment allocation to a bill or opening balance, with PayAmount and WriteOffAmount
 * stored separately.
 */
namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class VendorPaymentDetail
    {
        public int? BillId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public decimal PayAmount { get; set; }
        public long? PaymentId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
