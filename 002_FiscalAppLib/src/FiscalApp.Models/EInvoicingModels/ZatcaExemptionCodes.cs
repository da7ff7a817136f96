/*
 * Maps each ZATCA exemption reason code to its reason text, and answers whether a code is listed
 * and what its default text is.
 */
namespace FiscalApp.Models.EInvoicingModels
{
    // ZATCA's reason codes for a zero-rated, exempt or out-of-scope line (KSA-10), with the reason text
    // (BT-120) ZATCA gives for each.
    public static class ZatcaExemptionCodes
    {
        /// <summary>
        /// Keys use the dictionary's default comparer, so lookups are case-sensitive; only
        /// surrounding whitespace is forgiven, by the Trim calls below.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["VATEX-SA-29"] = "Financial services mentioned in Article 29 of the VAT Regulations",
            ["VATEX-SA-29-7"] = "Life insurance services mentioned in Article 29 of the VAT Regulations",
            ["VATEX-SA-30"] = "Real estate transactions mentioned in Article 30 of the VAT Regulations",
            ["VATEX-SA-32"] = "Export of goods",
            ["VATEX-SA-33"] = "Export of services",
            ["VATEX-SA-34-1"] = "The international transport of Goods",
            ["VATEX-SA-34-2"] = "International transport of passengers",
            ["VATEX-SA-34-3"] = "Services directly connected and incidental to a Supply of international passenger transport",
            ["VATEX-SA-34-4"] = "Supply of a qualifying means of transport",
            ["VATEX-SA-34-5"] = "Any services relating to Goods or passenger transportation, as defined in article twenty five of these Regulations",
            ["VATEX-SA-35"] = "Medicines and medical equipment",
            ["VATEX-SA-36"] = "Qualifying metals",
            ["VATEX-SA-EDU"] = "Private education to citizen",
            ["VATEX-SA-HEA"] = "Private healthcare to citizen",
            ["VATEX-SA-MLTRY"] = "Supply of qualified military goods",
            ["VATEX-SA-OOS"] = "Not subject to VAT",
        };

        /// <summary>
        /// A null code gives false rather than throwing; " VATEX-SA-32 " is known after trimming,
        /// but "vatex-sa-32" is not.
        /// </summary>
        public static bool IsKnown(string? code) => code != null && Texts.ContainsKey(code.Trim());

        /// <summary>
        /// Returns the listed text, or null for a null or unlisted code; for example "VATEX-SA-32"
        /// yields "Export of goods".
        /// </summary>
        public static string? DefaultText(string? code) =>
            code != null && Texts.TryGetValue(code.Trim(), out var text) ? text : null;
    }
}
