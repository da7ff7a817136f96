/*
 * Holds one client for a master list: code and names, contact details, location, group, salesman,
 * currency, price list and payment term, VAT registration number, credit limit and whether credit
 * invoices are allowed, active flag and creation time. Lookups are held as nullable display names
 * rather than ids.
 */
namespace FiscalApp.Models.ReportModels
{
    public class ClientListRow
    {
        public bool AllowCreditInvoice { get; set; }
        public string? CityName { get; set; }
        public string? ClientCode { get; set; }
        public string ClientName { get; set; }
        public string? ContactPerson { get; set; }
        public string? CountryName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public decimal CreditLimit { get; set; }
        public string? CurrencyCode { get; set; }
        public string? Email { get; set; }
        public string? GroupName { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string? PaymentTermName { get; set; }
        public string? PhoneNo { get; set; }
        public string? PriceListName { get; set; }
        public string? RegionalName { get; set; }
        public string? SalesmanName { get; set; }
        public string? VatRegNo { get; set; }
    }
}
