/*
 * Per-party tax totals: a document count, taxable and tax amounts, return amounts kept apart, and
 * net figures, keyed by PartyId.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxPartyRow
    {
        public int DocumentCount { get; set; }
        /// <summary>
        /// Net fields are stored, not computed here, so whoever fills the row sets the gross,
        /// return and net fields itself.
        /// </summary>
        public decimal NetTaxAmount { get; set; }
        public decimal NetTaxableAmount { get; set; }
        public string? PartyCode { get; set; }
        public int PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PartyVatNo { get; set; }
        public decimal ReturnTaxAmount { get; set; }
        public decimal ReturnTaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxableAmount { get; set; }
    }
}
