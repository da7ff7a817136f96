/*
 * Checks a UAE tax invoice or credit note before sending and collects every problem found rather
 * than stopping at the first. It covers the seller's identity and address, the buyer's TRN, Peppol
 * id, address and country, the lines' tax categories and quantities, the currency and advance
 * adjustments. For credit notes it also checks that the source invoice was accepted. An empty list
 * means ready, and Describe joins a non-empty list into one message.
 */
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Services.UaeAsp;

/// <summary>Pre-send validation of a UAE tax invoice / credit note (no HTTP). Returns an empty list when ready.</summary>
public static class UaeDocumentRules
{
    public static List<string> Check(UaeDocument d)
    {
        var problems = new List<string>();
        var s = d.Seller;
        if (!s.HasValidTrn) problems.Add("The company's VAT number (TRN) must be 15 digits. Set it in Company Settings.");
        if (string.IsNullOrWhiteSpace(s.Name)) problems.Add("The company's registered name is missing (Company Settings).");
        if (string.IsNullOrWhiteSpace(s.LicenseNo)) problems.Add("The company's trade licence number (registration number) is missing (Company Settings).");
        if (string.IsNullOrWhiteSpace(s.Street) || string.IsNullOrWhiteSpace(s.City)) problems.Add("The company's street and city are missing (Company Settings).");
        if (s.EmirateCode is null) problems.Add($"The company's emirate isn't known: set the emirate code on region '{s.RegionName ?? "(none)"}' (Settings › Regions).");

        var b = d.Buyer;
        var who = $"Customer {d.CustomerName}";
        if (!b.HasValidTrn) problems.Add($"{who} needs a 15-digit TRN.");
        if (b.EndpointId is null) problems.Add($"{who} has no Peppol id.");
        if (string.IsNullOrWhiteSpace(b.Street) || string.IsNullOrWhiteSpace(b.City)) problems.Add($"{who} needs a street and city.");
        // The buyer's emirate is only checked when the country is AE. A foreign buyer gets the
        // country message instead.
        if (!string.Equals(b.CountryCode, "AE", StringComparison.OrdinalIgnoreCase))
            problems.Add($"{who} is not in the UAE. Sending to customers abroad isn't supported yet.");
        else if (b.EmirateCode is null) problems.Add($"{who}'s emirate isn't known: set the emirate code on region '{b.RegionName ?? "(none)"}' (Settings › Regions).");

        if (!d.Lines.Any()) problems.Add("The document has no lines.");
        // Grouping by TaxName gives one message per tax. Three lines that all use an uncategorised
        // tax named "Standard" produce a single problem.
        foreach (var missing in d.Lines.Where(l => l.TaxCategory is null).GroupBy(l => l.TaxName))
            problems.Add($"Tax '{missing.Key}' has no UAE tax category. Set it in Settings › Tax.");
        foreach (var l in d.Lines.Where(l => l.Qty == 0)) problems.Add($"Line {l.LineNo} has no quantity.");
        // A null currency is treated as AED and passes.
        if (!string.Equals(d.CurrencyCode ?? "AED", "AED", StringComparison.OrdinalIgnoreCase))
            problems.Add($"Only invoices in AED can be sent for now (this one is in {d.CurrencyCode}).");
        if (d.TotalAdjustmentWithTax != 0m)
            problems.Add("Advance adjustments on an invoice can't be sent yet.");

        // A credit note needs the source invoice's UUID from the network. Other RefType values
        // skip this check.
        if (d.RefType == "CreditNote" && string.IsNullOrWhiteSpace(d.SourceAspUuid))
            problems.Add($"Invoice {d.SourceInvoiceNo} hasn't been accepted by the e-invoicing network yet. Send it first.");

        return problems;
    }

    public static string Describe(List<string> problems) => "Not ready for UAE e-invoicing: " + string.Join(" ", problems);
}
