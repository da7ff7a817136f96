namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// The kinds of starting data a new company can import: the key the screen and the API use, the title
    /// it is shown under, and whether it is dated (balances and stock are as at the starting date, in a branch).
    /// </summary>
    public static class StartingDataKinds
    {
        public static readonly IReadOnlyList<(string Key, string Title, bool IsDated)> All =
        [
            ("customers", "Customers", false),
            ("vendors", "Vendors", false),
            ("items", "Items", false),
            ("customer-balances", "Customer opening balances", true),
            ("vendor-balances", "Vendor opening balances", true),
            ("opening-stock", "Opening stock", true),
            ("account-balances", "Account balances", true),
        ];

        public static bool IsDated(string kind) => All.Any(k => k.Key == kind && k.IsDated);

        public static string TitleOf(string kind) => All.FirstOrDefault(k => k.Key == kind).Title ?? kind;
    }
}
