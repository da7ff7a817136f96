namespace FiscalApp.Models.EInvoicingModels
{
    // The UAE e-invoicing service providers (ASPs) by the code stored in TblPreference.UaeAspCode: Fenrezo
    // itself, or a partner ASP with its own connector.
    public static class UaeAspCodes
    {
        public static readonly IReadOnlyList<(string, string)> Partners =
        [
            ("ZALRARO", "Zalraro"),
            ("CLEARTAX", "ClearTax"),
        ];

        public static bool IsKnown(string code) => code == "FENREZO" || Partners.Any(p => p.Item1 == code);

        public static string NameOf(string code) => code == "FENREZO"
            ? "Fenrezo"
            : Partners.FirstOrDefault(p => p.Item1 == code).Item2 ?? code;
    }
}
