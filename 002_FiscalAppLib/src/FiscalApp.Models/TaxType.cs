namespace FiscalApp.Models
{
    public enum TaxType
    {
        Exclusive = 1,
        ExclusiveTax,
        Inclusive,
        InclusiveTax,
        None,
        VatInclusive,
    }
}
