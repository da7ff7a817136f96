/*
 * Records a currency enabled for the tenant, with its exchange rate and a base-currency flag. It
 * also holds the currency's code, name and symbol for display and nullable timestamps.
 */
namespace FiscalApp.Models.MasterModels
{
    public class TenantCurrency
    {
        public int Id { get; set; }
        public int CurrencyId { get; set; }
        public decimal ExchangeRate { get; set; }
        public bool IsBaseCurrency { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public string CurrencySymbol { get; set; }
    }
}
