namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// The columns an opening balance sheet can map, by the field key ClientImportRepository reads; the
    /// labels are the headings of the opening balance template it builds.
    /// </summary>
    public static class OpeningBalanceImportFields
    {
        public static List<(string Key, string Label, bool IsRequired)> GetFields() =>
        [
            ("ClientCode", "Client Code", false),
            ("ClientName", "Client Name", false),
            ("Amount", "Opening Balance Amount", true),
            ("Date", "Opening Balance Date", false),
            ("BranchName", "Branch", false),
            ("ExchangeRate", "Exchange Rate", false),
            ("Note", "Note", false),
        ];
    }
}
