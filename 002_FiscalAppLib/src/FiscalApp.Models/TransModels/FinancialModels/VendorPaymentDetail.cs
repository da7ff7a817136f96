namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class VendorPaymentDetail
    {
        public int BillId { get; set; }
        public int OpeningBalanceId { get; set; }
        public int PayAmount { get; set; }
        public long? PaymentId { get; set; }
        public int WriteOffAmount { get; set; }
    }
}
