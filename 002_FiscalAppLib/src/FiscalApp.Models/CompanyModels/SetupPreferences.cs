/*
 * Company preferences chosen at setup: decimal places for amounts, quantities and rates, costing
 * method code, stock and backdating allowances, and switches for Arabic, multi-currency and
 * round-off.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupPreferences
    {
        public bool AllowBackdatedEntry { get; set; }
        public bool AllowNegativeStock { get; set; }
        public bool AllowSaleIfNoStock { get; set; }
        public int AmountDecimalPlaces { get; set; }
        public int CostingMethod { get; set; }
        public bool EnableArabicLanguage { get; set; }
        public bool EnableMultiCurrency { get; set; }
        public bool EnableRoundOff { get; set; }
        public int QtyDecimalPlaces { get; set; }
        public int RateDecimalPlaces { get; set; }
    }
}
