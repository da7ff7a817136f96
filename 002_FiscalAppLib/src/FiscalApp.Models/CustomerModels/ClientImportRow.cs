/*
 * One parsed row of a client import. Only ClientName is a non-nullable string; code, contact,
 * addresses, phone, email, tax number, note, credit limit and the opening balance fields may each
 * be null. City, country, currency, pay mode, pay term and opening balance branch arrive as names
 * or codes, not ids. RowNumber matches the RowNumber of the row's ClientImportRowResult, and the
 * opening balance travels as a separate amount, branch name and date.
 */
namespace FiscalApp.Models.CustomerModels
{
    public class ClientImportRow
    {
        public string? BillAddress { get; set; }
        public string? CityName { get; set; }
        public string? ClientCode { get; set; }
        public string ClientName { get; set; }
        public string? CompanyName { get; set; }
        public string? ContactPerson { get; set; }
        public string? CountryName { get; set; }
        public decimal? CreditLimit { get; set; }
        public string? CurrencyCode { get; set; }
        public string? Email { get; set; }
        public string? Note { get; set; }
        public decimal? OpeningBalanceAmount { get; set; }
        public string? OpeningBalanceBranchName { get; set; }
        public DateTime? OpeningBalanceDate { get; set; }
        public string? PayModeName { get; set; }
        public string? PayTermName { get; set; }
        public string? PhoneNo { get; set; }
        public int RowNumber { get; set; }
        public string? ShipAddress { get; set; }
        public string? VatRegNo { get; set; }
    }
}
