namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// The UAE emirate codes sent as CountrySubentity (AUH, DXB, SHJ, AJM, UAQ, RAK, FUJ).
    /// </summary>
    public static class UaeEmirates
    {
        /// <summary>
        /// Case-insensitive, and every code is also its own key, so a value that is already a code
        /// resolves to itself.
        /// </summary>
        private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AUH"] = "AUH", ["AE-AZ"] = "AUH", ["ABU DHABI"] = "AUH", ["ABUDHABI"] = "AUH",
            ["DXB"] = "DXB", ["AE-DU"] = "DXB", ["DUBAI"] = "DXB",
            ["SHJ"] = "SHJ", ["AE-SH"] = "SHJ", ["SHARJAH"] = "SHJ",
            ["AJM"] = "AJM", ["AE-AJ"] = "AJM", ["AJMAN"] = "AJM",
            ["UAQ"] = "UAQ", ["AE-UQ"] = "UAQ", ["UMM AL QUWAIN"] = "UAQ", ["UMM AL-QUWAIN"] = "UAQ",
            ["RAK"] = "RAK", ["AE-RK"] = "RAK", ["RAS AL KHAIMAH"] = "RAK", ["RAS AL-KHAIMAH"] = "RAK",
            ["FUJ"] = "FUJ", ["AE-FU"] = "FUJ", ["FUJAIRAH"] = "FUJ",
        };

        /// <summary>The region's emirate code, else the emirate its name spells out; null when neither is known.</summary>
        public static string Resolve(string subdivision, string regionName)
        {
            foreach (var text in new[] { subdivision, regionName })
            {
                // The subdivision is tried before the region name. Runs of spaces are collapsed
                // first, so "Abu   Dhabi" matches "ABU DHABI". Tabs are not collapsed.
                if (!string.IsNullOrWhiteSpace(text) && Codes.TryGetValue(string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries)), out var code))
                    return code;
            }
            // Reached when both inputs are blank or neither matches a known emirate.
            return null;
        }
    }
}
