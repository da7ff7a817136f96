namespace FiscalApp.Models.MasterModels
{
    public class TenantCurrency
    {
        public int CurrencyId { get; set; }
        public int ExchangeRate { get; set; }
        public int Id { get; set; }
        public bool IsBaseCurrency { get; set; }
    }
}
