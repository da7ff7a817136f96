// Stand-in for the UAE Peppol network behind the ASPs (ClearTaxAsp.cs, ZalraroAsp.cs): the participants a document
// can be delivered to (scheme 0235 endpoint ids), and the checks every UAE ASP applies to a tax invoice or credit note
// before it accepts it (PINT AE: parties, TRNs, emirates, AED, the 5% standard rate and the totals that must add up).
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace EInvoiceStandIn
{
    public sealed class PeppolNetwork
    {
        private readonly ConcurrentDictionary<string, byte> _participants = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a receiver (its Peppol endpoint id) on the network.</summary>
        public void Register(string endpointId) => _participants[endpointId.Trim()] = 0;

        /// <summary>Delivers to a receiver: null when delivered, else why not.</summary>
        internal string? Deliver(string? endpointId) =>
            !string.IsNullOrWhiteSpace(endpointId) && _participants.ContainsKey(endpointId.Trim())
                ? null
                : $"Receiver 0235:{endpointId} is not registered on the Peppol network.";
    }

    // One document as either ASP's payload carries it.
    internal sealed class UaeInvoice
    {
        public string? Number { get; set; }
        public string? TypeCode { get; set; }
        public string? Currency { get; set; }
        public string? BillingReference { get; set; }
        public UaeInvoiceParty Seller { get; set; } = new();
        public UaeInvoiceParty Buyer { get; set; } = new();
        public List<UaeInvoiceLine> Lines { get; set; } = new();
        public List<(string Category, decimal Percent, decimal Taxable, decimal Tax)> Subtotals { get; set; } = new();
        public decimal TaxAmount { get; set; }
        public decimal LineExtensionAmount { get; set; }
        public decimal TaxExclusiveAmount { get; set; }
        public decimal TaxInclusiveAmount { get; set; }
        public decimal RoundingAmount { get; set; }
        public decimal PayableAmount { get; set; }
    }

    internal sealed class UaeInvoiceParty
    {
        public string? Name { get; set; }
        public string? Trn { get; set; }
        public string? EndpointId { get; set; }
        public string? Street { get; set; }
        public string? City { get; set; }
        public string? Emirate { get; set; }
        public string? Country { get; set; }
    }

    internal sealed class UaeInvoiceLine
    {
        public string? Id { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        public decimal Tax { get; set; }
        public string? Category { get; set; }
        public decimal Percent { get; set; }
    }

    internal static class PintAeRules
    {
        private static readonly HashSet<string> Emirates = new() { "AUH", "DXB", "SHJ", "AJM", "UAQ", "RAK", "FUJ" };
        private static readonly Regex Trn = new(@"^\d{15}$");

        /// <summary>(code, message, path) for each rule the document breaks; empty when it can be accepted.</summary>
        public static List<(string Code, string Message, string Path)> Check(UaeInvoice d)
        {
            var errors = new List<(string, string, string)>();
            if (string.IsNullOrWhiteSpace(d.Number)) errors.Add(("BR-02", "An invoice shall have an invoice number.", "ID"));
            if (d.TypeCode is not ("380" or "381")) errors.Add(("BR-04", $"Invoice type code {d.TypeCode} is not a tax invoice (380) or credit note (381).", "InvoiceTypeCode"));
            if (d.Currency != "AED") errors.Add(("BR-05", $"Document currency {d.Currency} must be AED.", "DocumentCurrencyCode"));
            if (d.TypeCode == "381" && string.IsNullOrWhiteSpace(d.BillingReference))
                errors.Add(("BR-55", "A credit note shall reference the invoice it corrects.", "BillingReference"));

            foreach (var (party, path) in new[] { (d.Seller, "AccountingSupplierParty"), (d.Buyer, "AccountingCustomerParty") })
            {
                if (string.IsNullOrWhiteSpace(party.Name)) errors.Add(("AE-01", "The party's registration name is missing.", path + ".RegistrationName"));
                if (!Trn.IsMatch(party.Trn ?? "")) errors.Add(("AE-02", $"TRN '{party.Trn}' must be 15 digits.", path + ".TRN"));
                if (string.IsNullOrWhiteSpace(party.EndpointId)) errors.Add(("AE-03", "The party's Peppol endpoint id (scheme 0235) is missing.", path + ".EndpointID"));
                if (string.IsNullOrWhiteSpace(party.Street) || string.IsNullOrWhiteSpace(party.City))
                    errors.Add(("AE-04", "The party's street and city are required.", path + ".PostalAddress"));
                if (party.Country == "AE" && !Emirates.Contains(party.Emirate ?? ""))
                    errors.Add(("AE-05", $"Emirate '{party.Emirate}' is not a UAE emirate code.", path + ".PostalAddress.CountrySubentity"));
            }

            if (d.Lines.Count == 0) errors.Add(("BR-16", "An invoice shall have at least one invoice line.", "InvoiceLine"));
            foreach (var l in d.Lines)
            {
                if (l.Quantity == 0) errors.Add(("BR-22", $"Line {l.Id} has no quantity.", "InvoiceLine.InvoicedQuantity"));
                if (l.Category == "S" && (l.Percent != 5m || Math.Abs(l.Tax - Math.Round(l.Amount * 0.05m, 2)) > 0.01m))
                    errors.Add(("AE-06", $"Line {l.Id} is standard rated: its VAT must be 5% of {l.Amount:0.00}.", "InvoiceLine.TaxAmount"));
                if (l.Category != "S" && l.Tax != 0)
                    errors.Add(("AE-07", $"Line {l.Id} is in category {l.Category}, which carries no VAT.", "InvoiceLine.TaxAmount"));
            }

            var lines = d.Lines.Sum(l => l.Amount);
            if (lines != d.LineExtensionAmount)
                errors.Add(("BR-CO-10", $"Sum of line net amounts {lines:0.00} differs from {d.LineExtensionAmount:0.00}.", "LegalMonetaryTotal.LineExtensionAmount"));
            if (d.TaxExclusiveAmount != d.LineExtensionAmount)
                errors.Add(("BR-CO-13", $"Amount without VAT {d.TaxExclusiveAmount:0.00} differs from {d.LineExtensionAmount:0.00}.", "LegalMonetaryTotal.TaxExclusiveAmount"));
            var subtotals = d.Subtotals.Sum(s => s.Tax);
            if (subtotals != d.TaxAmount || d.Lines.Sum(l => l.Tax) != d.TaxAmount)
                errors.Add(("BR-CO-14", $"Invoice VAT {d.TaxAmount:0.00} differs from the VAT of its categories and lines.", "TaxTotal.TaxAmount"));
            if (d.TaxInclusiveAmount != d.TaxExclusiveAmount + d.TaxAmount)
                errors.Add(("BR-CO-15", $"Amount with VAT {d.TaxInclusiveAmount:0.00} differs from {d.TaxExclusiveAmount + d.TaxAmount:0.00}.", "LegalMonetaryTotal.TaxInclusiveAmount"));
            if (d.PayableAmount != d.TaxInclusiveAmount + d.RoundingAmount)
                errors.Add(("BR-CO-16", $"Amount due {d.PayableAmount:0.00} differs from {d.TaxInclusiveAmount + d.RoundingAmount:0.00}.", "LegalMonetaryTotal.PayableAmount"));
            return errors;
        }
    }
}
