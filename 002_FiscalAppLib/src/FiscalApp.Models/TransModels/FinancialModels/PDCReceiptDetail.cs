namespace FiscalApp.Models.TransModels.FinancialModels
{
    public class PDCReceiptDetail
    {
        public int? InvoiceId { get; set; }
        public int? OpeningBalanceId { get; set; }
        public int PDCReceiptId { get; set; }
        public decimal PayAmount { get; set; }
    }
}
