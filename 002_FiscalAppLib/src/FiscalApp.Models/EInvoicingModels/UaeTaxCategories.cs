namespace FiscalApp.Models.EInvoicingModels
{
    // The UAE (PINT AE) VAT category codes a tax carries: S standard rated (5%), Z zero rated, E exempt,
    // O out of scope, AE reverse charge.
    public static class UaeTaxCategories
    {
        private static readonly HashSet<string> Codes = new() { "S", "Z", "E", "O", "AE" };

        public static bool IsKnown(string code) => code != null && Codes.Contains(code.Trim().ToUpperInvariant());

        // The tax's own category; without one a 5% tax is standard rated, and a 0% tax can't be told apart.
        public static string Resolve(string category, decimal rate)
        {
            if (!string.IsNullOrWhiteSpace(category) && IsKnown(category))
                return category.Trim().ToUpperInvariant();
            return rate == 5m ? "S" : null;
        }
    }
}
