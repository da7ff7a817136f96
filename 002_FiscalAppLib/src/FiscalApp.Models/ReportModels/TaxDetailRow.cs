/*
 * One document-level line of a tax detail report: the source document by RefType and RefTrId with
 * its numbers and date, the party and its VAT number, and the tax with taxable, tax and total
 * amounts.
 */
namespace FiscalApp.Models.ReportModels
{
    public class TaxDetailRow
    {
        public string? BranchName { get; set; }
        public string Category { get; set; }
        public string? CurrencyCode { get; set; }
        public string? DocumentNo { get; set; }
        /// <summary>
        /// Carried with CurrencyCode; this class converts no amounts.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        /// <summary>
        /// Nullable, so a row can have no party.
        /// </summary>
        public int? PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PartyVatNo { get; set; }
        public string? RefNumber { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public decimal TaxableAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public int TaxId { get; set; }
        public string TaxName { get; set; }
        public decimal TaxRate { get; set; }
        public decimal TotalAmount { get; set; }
        public DateTime VchDateTime { get; set; }
    }
}
