/*
 * Tax template pricing modes: None 0, Exclusive 1, Inclusive 2, with alias names sharing those
 * values.
 */
namespace FiscalApp.Models
{
    // TblTaxTemplate.Type
    public enum TaxType
    {
        None = 0,
        Exclusive = 1,
        ExclusiveTax = Exclusive,
        Inclusive = 2,
        InclusiveTax = Inclusive,
        VatInclusive = Inclusive,
    }
}
