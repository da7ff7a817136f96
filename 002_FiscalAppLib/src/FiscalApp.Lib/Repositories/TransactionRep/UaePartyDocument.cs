/*
 * Holds the plain data shapes that the UAE repository queries fill, plus read-only properties that
 * derive e-invoicing values from them. UaeParty normalises a buyer or seller: it reduces the TRN
 * to digits, checks its length, builds a Peppol endpoint with a TRN fallback and resolves an
 * emirate code. UaeDocument carries the header, the flat customer columns, the seller and the
 * lines. Its Buyer property builds a new UaeParty from the customer columns, which IsB2B then uses
 * for the TRN check. UaeDocumentLine resolves its tax category and UN/ECE unit code from the
 * stored columns.
 */
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Un party (acheteur/vendeur) normalisé.
    /// </summary>
    public class UaeParty
    {
        public string Name { get; set; }
        public string TradeName { get; set; }
        public string Trn { get; set; }
        public string PeppolId { get; set; }
        public string LicenseNo { get; set; }
        public string Street { get; set; }
        public string Building { get; set; }
        public string District { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string RegionName { get; set; }
        public string Subdivision { get; set; }
        public string CountryCode { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Contact { get; set; }

        /// <summary>
        /// Recomputed on every read from the subdivision code and region name through
        /// UaeEmirates.Resolve.
        /// </summary>
        public string EmirateCode => UaeEmirates.Resolve(Subdivision, RegionName);
        /// <summary>
        /// Keeps only the digits, so "1001 2345-6789 012" becomes "100123456789012". Null or blank
        /// input gives null, while text with no digits gives an empty string.
        /// </summary>
        public string CleanTrn => string.IsNullOrWhiteSpace(Trn) ? null : new string(Trn.Where(char.IsDigit).ToArray());
        /// <summary>
        /// When CleanTrn is null, the lifted comparison null == 15 is false, so a missing TRN is
        /// never valid.
        /// </summary>
        public bool HasValidTrn => CleanTrn?.Length == 15;

        /// <summary>EndpointID Peppol : PeppolEndpointId, sinon les 10 premiers chiffres d'un TRN valide.</summary>
        public string EndpointId
        {
            get
            {
                // With no Peppol id, a valid TRN 100123456789012 gives "1001234567". An explicit
                // PeppolId is only trimmed and never checked against the TRN.
                if (string.IsNullOrWhiteSpace(PeppolId))
                    return HasValidTrn ? CleanTrn.Substring(0, 10) : null;
                return PeppolId.Trim();
            }
        }
    }

    /// <summary>
    /// Document normalisé (facture ou note de crédit) porté par les requêtes de création UAE.
    /// </summary>
    public class UaeDocument
    {
        public int Id { get; set; }
        public string RefType { get; set; } = "";
        public string FullVchNo { get; set; } = "";
        /// <summary>
        /// VchDateTime is the document date. On a credit note, SourceInvoiceDate separately carries
        /// the linked invoice's date.
        /// </summary>
        public DateTime VchDateTime { get; set; }
        public DateTime? DueDate { get; set; }
        public string RefNumber { get; set; }
        public string Note { get; set; }
        public decimal ExchangeRate { get; set; }
        public string CurrencyCode { get; set; }
        public bool IsPos { get; set; }
        public decimal RoundOffAmount { get; set; }
        /// <summary>
        /// Always 0 for credit notes, because the credit-note query selects a constant.
        /// </summary>
        public decimal TotalAdjustmentWithTax { get; set; }
        public decimal TotalTaxableAmount { get; set; }
        public decimal TotalTaxAmount { get; set; }
        public decimal TotalAmountWithTax { get; set; }

        /// <summary>Surcharge par facture (null = hérite du client).</summary>
        public eInvoiceType? InvoiceEInvoiceType { get; set; }
        public string UaeTransactionType { get; set; }

        /// <summary>Facture liée d'une note de crédit (null pour une facture).</summary>
        public int? SourceInvoiceId { get; set; }
        /// <summary>
        /// Like SourceInvoiceDate, SourceInvoiceNo is filled only by the credit-note loader and
        /// stays null for invoices.
        /// </summary>
        public string SourceInvoiceNo { get; set; }
        public DateTime? SourceInvoiceDate { get; set; }
        /// <summary>
        /// Null when the source invoice has no UAE record row yet, because the subquery then
        /// returns NULL.
        /// </summary>
        public EInvoiceStatus? SourceEInvoiceStatus { get; set; }
        public string SourceAspUuid { get; set; }

        // Client
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string CustomerCompanyName { get; set; }
        public string CustomerTrn { get; set; }
        public string CustomerPeppolId { get; set; }
        public string CustomerLicenseNo { get; set; }
        public eInvoiceType CustomerEInvoiceType { get; set; }
        public string CustomerStreet { get; set; }
        public string CustomerBuilding { get; set; }
        public string CustomerDistrict { get; set; }
        public string CustomerPostalCode { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerContact { get; set; }
        public string CustomerCity { get; set; }
        public string CustomerRegionName { get; set; }
        public string CustomerSubdivision { get; set; }
        public string CustomerCountryCode { get; set; }

        /// <summary>
        /// The default instance is replaced by LoadSellerAsync's result in both loaders.
        /// </summary>
        public UaeParty Seller { get; set; } = new();

        /// <summary>
        /// Starts empty, so a document whose lines were all dropped by the INNER JOINs still has a
        /// non-null list.
        /// </summary>
        public List<UaeDocumentLine> Lines { get; set; } = new();

        /// <summary>
        /// Profil d'une facture : la surcharge de la facture (B2B/B2C) prime ; sinon B2B si le client
        /// est de type B2B ou possède un TRN valide. Les ventes PoS sans surcharge sont B2C.
        /// </summary>
        public bool IsB2B => InvoiceEInvoiceType switch
        {
            eInvoiceType.B2B => true,
            eInvoiceType.B2C => false,
            _ => !IsPos && (CustomerEInvoiceType == eInvoiceType.B2B || Buyer.HasValidTrn)
        };

        /// <summary>
        /// A new UaeParty is built on every access, so changes made to the returned object are not
        /// kept. Name prefers the company name and falls back to the client name, while TradeName
        /// is always the client name.
        /// </summary>
        public UaeParty Buyer => new()
        {
            Name = string.IsNullOrWhiteSpace(CustomerCompanyName) ? CustomerName : CustomerCompanyName,
            TradeName = CustomerName,
            Trn = CustomerTrn,
            PeppolId = CustomerPeppolId,
            LicenseNo = CustomerLicenseNo,
            Street = CustomerStreet,
            Building = CustomerBuilding,
            District = CustomerDistrict,
            PostalCode = CustomerPostalCode,
            City = CustomerCity,
            RegionName = CustomerRegionName,
            Subdivision = CustomerSubdivision,
            CountryCode = CustomerCountryCode,
            Phone = CustomerPhone,
            Email = CustomerEmail,
            Contact = CustomerContact
        };
    }

    /// <summary>
    /// One row from the line query. The amounts are kept as stored and are not recomputed from Qty,
    /// Rate or TotalDiscount.
    /// </summary>
    public class UaeDocumentLine
    {
        public int Id { get; set; }
        public int LineNo { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public int ItemTypeId { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal LineTaxableAmount { get; set; }
        public decimal LineTaxAmount { get; set; }
        /// <summary>
        /// Read through Unit, which trims and upper-cases it, so " kgm " becomes "KGM".
        /// </summary>
        public string UneceCode { get; set; }
        public string UnitCode { get; set; }
        /// <summary>
        /// Mapped from the tax template's Type column.
        /// </summary>
        public TaxType TaxType { get; set; }
        public decimal TaxRate { get; set; }
        public string TaxName { get; set; }
        /// <summary>
        /// The explicit category from the tax template. TaxCategory passes it with TaxRate to
        /// UaeTaxCategories.Resolve.
        /// </summary>
        public string UaeTaxCategory { get; set; }

        /// <summary>Catégorie UAE de la ligne.</summary>
        public string TaxCategory => UaeTaxCategories.Resolve(UaeTaxCategory, TaxRate);

        /// <summary>
        /// True only when the item's TypeId equals the numeric value of ItemType.Service.
        /// </summary>
        public bool IsService => ItemTypeId == (int)ItemType.Service;

        /// <summary>Code unité UN/ECE Rec.20 (repli H87).</summary>
        public string Unit => string.IsNullOrWhiteSpace(UneceCode) ? "H87" : UneceCode.Trim().ToUpperInvariant();
    }
}
