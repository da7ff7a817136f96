using System;
using System.Collections.Generic;
using System.Linq;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;

namespace FiscalApp.Lib.Helpers;

/// <summary>
/// Checks that decide whether a document can be sent under ZATCA Phase 2.
/// </summary>
public static class ZatcaPhase2Rules
{
    /// <summary>
    /// Kept here so rule callers needn't reference ZatcaCustomerKind.
    /// </summary>
    public static bool IsValidSaudiVat(string? vat) => ZatcaCustomerKind.IsValidSaudiVat(vat);

    /// <summary>Problems that stop a document from being sent to ZATCA; empty means it's sendable.</summary>
    public static List<string> Check(EgsDocument d)
    {
        var problems = new List<string>();

        // B2B documents need the customer's VAT number and full address; B2C ones skip this.
        if (d.IsStandard)
        {
            var missing = ZatcaCustomerKind.MissingForB2B(d.CustomerVat, d.CustomerCountryCode, d.CustomerStreet,
                d.CustomerBuilding, d.CustomerDistrict, d.CustomerCity, d.CustomerPostalCode);
            if (missing.Any())
            {
                var noun = d.RefType == "CreditNote" ? "credit note (its invoice was B2B)" : "invoice";
                problems.Add($"This {noun} is B2B (standard tax invoice), but customer {d.CustomerName} is missing: {string.Join(", ", missing)}. " +
                    (d.RefType == "CreditNote" ? "Complete the customer." : "Complete the customer, or set the invoice's e-invoice type to B2C."));
            }
        }

        // A 0% tax has to carry a ZATCA exemption code; the tax templates hold it.
        foreach (var missingCode in d.Lines.Where(l => l.TaxRate == 0m).GroupBy(l => l.TaxName).Select(g => g.First()))
        {
            // Lines are grouped by TaxName and only the first of each group is checked, so a tax
            // gets one message however many lines use it.
            if (!ZatcaExemptionCodes.IsKnown(missingCode.ZatcaExemptionCode))
                problems.Add($"Tax '{missingCode.TaxName}' is 0% but has no ZATCA exemption code. Set it in Settings › Tax.");
        }

        // Round-off and advance adjustments can't be sent to ZATCA.
        if (d.RoundOffAmount != 0)
            problems.Add("Round-off can't be sent to ZATCA. Clear the round-off on this document (or turn round-off off in Preferences).");
        if (d.TotalAdjustmentWithTax != 0)
            problems.Add("Advance adjustments on an invoice can't be sent to ZATCA yet.");

        // A null currency counts as SAR and the match ignores case. Any other currency needs a
        // rate above zero.
        if (!string.Equals(d.CurrencyCode ?? "SAR", "SAR", StringComparison.OrdinalIgnoreCase) && d.ExchangeRate <= 0)
            problems.Add($"An invoice in {d.CurrencyCode} needs its exchange rate to SAR.");

        if (!d.Lines.Any())
            problems.Add("The document has no lines.");

        return problems;
    }

    /// <summary>
    /// Problems are joined with single spaces after one prefix.
    /// </summary>
    public static string Describe(List<string> problems)
        => "Not ready for ZATCA Phase 2: " + string.Join(" ", problems);
}
