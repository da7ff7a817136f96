/*
 * Gives the mobile app the company's names, tax id, currency code and decimal places, along with
 * the user id and a branch list.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileProfile
    {
        public List<MobileBranch> Branches { get; set; }
        public string CompanyName { get; set; }
        public string? CompanyRegionalName { get; set; }
        public string? CompanyTaxId { get; set; }
        public string? CurrencyCode { get; set; }
        public int DecimalPlaces { get; set; }
        public int UserId { get; set; }
    }
}
