namespace FiscalApp.Models.CompanyModels
{
    public static class NumberedDocumentTypes
    {
        public static string All { get; set; }
        // TODO method NameOf: stringx1 | int
    }
}
