namespace FiscalApp.Models.EInvoicingModels
{
    public static class UaeTaxCategories
    {
        // TODO method IsKnown: boolx1 | string
        // TODO method Resolve: stringx1 | string;decimal
    }
}
