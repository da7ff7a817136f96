using System.Text.RegularExpressions;
using FiscalApp.Models;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    // Whether a ZATCA document is B2B (standard, cleared) or B2C (simplified, reported). The invoice's
    // own e-invoice type wins; otherwise a customer marked B2B, or one with a valid Saudi VAT number, is B2B.
    public static class ZatcaCustomerKind
    {
        private static readonly Regex SaudiVat = new(@"^3\d{13}3$", RegexOptions.Compiled);

        // 15 digits, starting and ending with 3.
        public static bool IsValidSaudiVat(string? vat) => vat != null && SaudiVat.IsMatch(vat.Trim());

        public static bool IsB2B(eInvoiceType? invoiceType, eInvoiceType customerType, string? customerVat) => invoiceType switch
        {
            eInvoiceType.B2B => true,
            eInvoiceType.B2C => false,
            _ => customerType == eInvoiceType.B2B || IsValidSaudiVat(customerVat)
        };

        // The same test in SQL, for an invoice aliased as given and its customer aliased as c
        // (TblInvoiceMaster.EInvoiceType: 1 = B2B, 2 = B2C, NULL = decided by the customer).
        public static string IsB2BInvoiceSql(string invoiceAlias) =>
            $"(CASE {invoiceAlias}.`EInvoiceType` WHEN 1 THEN 1 WHEN 2 THEN 0 " +
            "ELSE (c.`eInvoiceType` = 1 OR COALESCE(TRIM(c.`VatRegNo`), '') REGEXP '^3[0-9]{13}3$') END)";

        // What a B2B buyer still lacks for a standard tax invoice; a Saudi buyer needs a valid VAT number.
        public static List<string> MissingForB2B(string? vat, string? countryCode, string? street, string? building,
            string? district, string? city, string? postalCode)
        {
            var missing = new List<string>();
            bool saudi = string.IsNullOrWhiteSpace(countryCode) || string.Equals(countryCode.Trim(), "SA", StringComparison.OrdinalIgnoreCase);
            if (saudi && !IsValidSaudiVat(vat)) missing.Add("a valid VAT number (15 digits, starting and ending with 3)");
            if (string.IsNullOrWhiteSpace(street)) missing.Add("street");
            if (string.IsNullOrWhiteSpace(building)) missing.Add("building number");
            if (string.IsNullOrWhiteSpace(district)) missing.Add("district");
            if (string.IsNullOrWhiteSpace(city)) missing.Add("city");
            if (string.IsNullOrWhiteSpace(postalCode)) missing.Add("postal code");
            return missing;
        }
    }
}
