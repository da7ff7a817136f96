namespace FiscalApp.Models.EInvoicingModels
{
    public static class UaeAspCodes
    {
        // TODO method IsKnown: boolx1 | string
        // TODO method NameOf: STRINGY:x2 | string
        public static string Partners { get; set; }
    }
}
