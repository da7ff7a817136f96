/*
 * Holds one check within a bill: its number, receipt lines, and the taxable, tax, round-off and
 * total amounts that PosBill adds up.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosBillCheck
    {
        public int CheckNo { get; set; }
        public List<PosReceiptLine> Lines { get; set; } = new();
        public decimal RoundOffAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TotalAmount { get; set; }
    }
}
