namespace FiscalApp.Models.NonDBModels
{
    public class ItemImportFields
    {
        public static string Fields { get; set; }
    }
}
