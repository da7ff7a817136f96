namespace FiscalApp.Models.ReportModels
{
    public class TaxDetailRow
    {
        public string Category { get; set; }
        public int TaxId { get; set; }
        public string TaxName { get; set; }
        public decimal TaxRate { get; set; }
    }
}
