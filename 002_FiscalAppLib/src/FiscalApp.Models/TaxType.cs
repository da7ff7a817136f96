namespace FiscalApp.Models
{
    // TblTaxTemplate.Type
    public enum TaxType
    {
        None = 0,
        Exclusive = 1,
        // the credit note's recalculation names the two kinds by what it does to the line amount:
        // ExclusiveTax takes the tax out of a tax-inclusive price, InclusiveTax adds it on top
        InclusiveTax = Exclusive,
        Inclusive = 2,
        ExclusiveTax = Inclusive,
        VatInclusive = Inclusive,
    }
}
