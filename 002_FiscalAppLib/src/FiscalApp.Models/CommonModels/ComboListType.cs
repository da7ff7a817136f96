/*
 * Lookup list kinds numbered from 1 in declaration order; reordering changes their values.
 */
namespace FiscalApp.Models.CommonModels
{
    public enum ComboListType
    {
        CompanyActivity = 1,
        CountryCode,
        CurrencyCode,
        DiscountAllowedLine,
        Office,
        ProductType,
        TaxPayerPortalType,
        UnitOfMeasure,
        VatCode,
    }
}
