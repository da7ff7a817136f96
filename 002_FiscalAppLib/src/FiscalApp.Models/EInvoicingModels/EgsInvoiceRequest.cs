/*
 * An invoice shaped for EGS submission: seller tax id, voucher number, time and TrId, currency and
 * tax currency codes with an optional exchange rate, invoice type and type code, payment code and
 * note, delivery dates, an optional reference voucher, the buyer's address and tax fields, and its
 * lines in invoiceDtls. Its property names, underscores and lower-case starts included, are what
 * any serialization by property name emits, so renaming one changes that output.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    public class EgsInvoiceRequest
    {
        /// <summary>
        /// Delivery dates are strings, while VchDateTime and Ref_VchDateTime are DateTime values.
        /// </summary>
        public string Actual_DeliveryDate { get; set; }
        public string ComputerUniqueId { get; set; }
        public string CurCode { get; set; }
        public string? CustomerBuilding_Num { get; set; }
        public string? CustomerCity { get; set; }
        public string CustomerCountry { get; set; }
        public string? CustomerId { get; set; }
        public string? CustomerPlotNum { get; set; }
        public string? CustomerPostalZone { get; set; }
        public string? CustomerRegistrationName { get; set; }
        public string? CustomerStreeName { get; set; }
        public string? CustomerSubDivision { get; set; }
        public string? CustomerTaxID { get; set; }
        public string? DeliveryDate { get; set; }
        public decimal? ExchangeRate { get; set; }
        public string FullVchNo { get; set; }
        public int InvoiceType { get; set; }
        public int InvoiceTypeCode { get; set; }
        public int PaymentCode { get; set; }
        public string PaymentNote { get; set; }
        public string? RefNo { get; set; }
        public DateTime? Ref_VchDateTime { get; set; }
        public string? Ref_VchNo { get; set; }
        public string SellerTaxId { get; set; }
        public string TaxCurCode { get; set; }
        public int TrId { get; set; }
        public DateTime VchDateTime { get; set; }
        public int VchNo { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is never null unless a caller sets it to null.
        /// </summary>
        public List<EgsInvoiceLine> invoiceDtls { get; set; } = new();
    }
}
