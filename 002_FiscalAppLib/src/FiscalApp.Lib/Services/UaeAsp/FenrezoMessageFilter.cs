using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Services.UaeAsp;

/// <summary>
/// Moves ZALRARO (ClearTax) error messages into the FENREZO world.
///
/// Our app is Fenrezo. The accredited partner that actually moves the invoices is
/// ZALRARO, and the error messages that come back from it still say
/// "ClearTax" / "Zalraro" / "zalrarotax.com". Those names must NEVER reach our
/// users as-is.
///
/// A message that names an account / plan / access problem is another company's
/// issue (ours with Zalraro), not the user's, so it is replaced by one general
/// account-setting notice.
/// </summary>
public static class FenrezoMessageFilter
{
    /// <summary>
    /// Longer names must stay ahead of the shorter names they contain. If "Zalraro" were replaced
    /// first, "Zalraro Techno Solutions FZCO" would come out as "Fenrezo Techno Solutions FZCO".
    /// </summary>
    private static readonly string[] Brands =
        { "Zalraro Techno Solutions FZCO", "Zalraro Techno Solutions", "zalrarotax.com", "Zalraro", "ClearTax", "Cleartax" };

    private static readonly Regex Url = new(@"https?://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AccountProblem = Rx(@"\bplan\b|\bexpired\b|usage limit|\bquota\b|utili[sz]ation|\bbao\b|permission|unauthori[sz]ed|invalid.*(token|client|credential)|sign-in|refused the api credentials|\bdisabled\b|not active yet");

    // (pattern on the ZALRARO text, what the FENREZO user is told instead)
    private static readonly (Regex Pattern, string Message)[] Known =
    {
        (Rx("customer.*(party identification|endpoint|peppol).*required|receiver.*not.*registered|participant.*not found|smp.*lookup"),
            "The customer isn't registered on the e-invoicing network with this TRN / Peppol id. Check the customer's TRN, or set its Peppol id on the customer."),
        (Rx(@"(supplier|seller).*(trn|tax).*(invalid|not active|not found)"),
            "The company's TRN was refused. Check the VAT number in Company Settings, or contact Fenrezo support."),
        (Rx("(customer|buyer).*(trn|tax).*(invalid|not active|15 digits)"),
            "The customer's TRN was refused: it must be the customer's 15-digit TRN, active with the FTA."),
        (Rx("duplicate|already (exists|submitted|processed)"),
            "This document number was already sent to the e-invoicing network."),
        (Rx(@"unit ?code|InvoicedUnit"),
            "A unit on this document has no valid UN/ECE code. Set the e-invoice unit code in Settings › Units."),
        (Rx("CountrySubentity|emirate"),
            "An address has no valid emirate. Set the emirate code on the region (Settings › Regions)."),
        (Rx("TaxCategory"),
            "A tax on this document has no valid UAE tax category. Set it in Settings › Tax."),
        (Rx(@"future date|issue ?date"),
            "The document date was refused (it can't be in the future)."),
        (Rx("BillingReference|referenced invoice"),
            "The credit note's source invoice isn't known on the e-invoicing network. Send the invoice first.")
    };

    public static string Filter(IEnumerable<string> messages)
    {
        var output = new List<string>();
        foreach (var raw in messages)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var text = raw.Trim();

            // This runs before the Known table, so a message that matches both gets only the
            // account notice.
            if (AccountProblem.IsMatch(text))
            {
                output.Add("The e-invoicing service couldn't take this document because of an account setting. Contact Fenrezo support; the document is kept and can be sent again.");
                continue;
            }

            // The first matching pattern wins, so the order of Known matters. With no match,
            // FirstOrDefault gives a default tuple whose Message is null, and the scrubbed text is
            // used instead.
            var known = Known.FirstOrDefault(k => k.Pattern.IsMatch(text));
            output.Add(known.Message ?? Scrub(text));
        }

        // Three account errors collapse into one notice. Null, blank or empty input gives the
        // generic refusal.
        var distinct = output.Distinct().ToList();
        return distinct.Count == 0 ? "Refused by the e-invoicing network." : string.Join(" ", distinct);
    }

    /// <summary>Never output a raw ZALRARO error message.</summary>
    public static string Scrub(string text)
    {
        // URLs are dropped before brands are replaced, so a link to zalrarotax.com vanishes rather
        // than turning into a Fenrezo link.
        var cleaned = Url.Replace(text, "");
        foreach (var brand in Brands)
            cleaned = Regex.Replace(cleaned, Regex.Escape(brand), "Fenrezo", RegexOptions.IgnoreCase);
        // Removed URLs leave runs of spaces; these are folded to one.
        return Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
    }

    private static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
