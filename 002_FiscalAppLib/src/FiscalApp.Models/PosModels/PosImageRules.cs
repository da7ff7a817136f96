namespace FiscalApp.Models.PosModels
{
    public class PosImageRules
    {
        public static string ContentTypes { get; set; }
    }
}
