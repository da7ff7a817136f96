namespace FiscalApp.Models.EInvoicingModels
{
    public static class ZatcaExemptionCodes
    {
        // TODO method DefaultText: stringx1; NULLABLE:stringx1 | string | string?
        // TODO method IsKnown: boolx2 | string? | string
    }
}
