namespace FiscalApp.Models.TransModels.SalesModels
{
    public class CustomerPaymentDetail
    {
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public int? InvoiceId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public decimal PayAmount { get; set; }
        public long? PaymentId { get; set; }
        public decimal WriteOffAmount { get; set; }
    }
}
