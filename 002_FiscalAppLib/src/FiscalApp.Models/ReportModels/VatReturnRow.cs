/*
 * One VAT return line, placed by Section and Box; IsTotal marks total lines, and a nullable
 * TaxableAmount lets a line carry tax only.
 */
namespace FiscalApp.Models.ReportModels
{
    public class VatReturnRow
    {
        public string Box { get; set; }
        public string Description { get; set; }
        public bool IsTotal { get; set; }
        public string Section { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal? TaxableAmount { get; set; }
    }
}
