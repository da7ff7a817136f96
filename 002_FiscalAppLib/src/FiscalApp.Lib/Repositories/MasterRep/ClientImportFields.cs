namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// The columns a customer or vendor sheet can map, by the field key ClientImportRepository reads, with
    /// the opening balance a row may carry. A row is matched by its code or name; a new client needs the name.
    /// </summary>
    public static class ClientImportFields
    {
        public static List<(string Key, string Label, bool IsRequired)> GetFields() =>
        [
            ("ClientCode", "Client Code", false),
            ("ClientName", "Client Name", true),
            ("CompanyName", "Company Name", false),
            ("ContactPerson", "Contact Person", false),
            ("PhoneNo", "Phone No", false),
            ("Email", "Email", false),
            ("BillAddress", "Billing Address", false),
            ("ShipAddress", "Shipping Address", false),
            ("VatRegNo", "VAT Number", false),
            ("CountryName", "Country", false),
            ("CityName", "City", false),
            ("CurrencyCode", "Currency", false),
            ("PayTermName", "Payment Term", false),
            ("PayModeName", "Payment Mode", false),
            ("CreditLimit", "Credit Limit", false),
            ("OpeningBalanceAmount", "Opening Balance Amount", false),
            ("OpeningBalanceDate", "Opening Balance Date", false),
            ("OpeningBalanceBranchName", "Opening Balance Branch", false),
            ("OpeningBalanceExchangeRate", "Opening Balance Exchange Rate", false),
            ("Note", "Note", false),
        ];
    }
}
