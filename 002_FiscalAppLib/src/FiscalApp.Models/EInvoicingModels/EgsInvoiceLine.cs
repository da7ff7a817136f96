namespace FiscalApp.Models.EInvoicingModels
{
    public class EgsInvoiceLine
    {
        public decimal Discount { get; set; }
        public bool ExcludeVat { get; set; }
        public string ItemName { get; set; }
        public int Price { get; set; }
        public int Qty { get; set; }
        public string TaxExcemptReason { get; set; }
        public string TaxExcemptReasonCode { get; set; }
        public int TaxRate { get; set; }
        public int TrId { get; set; }
    }
}
