namespace FiscalApp.Models.VanSaleModels
{
    public class CreditNote
    {
        public static string VanStatus { get; set; }
    }
}
