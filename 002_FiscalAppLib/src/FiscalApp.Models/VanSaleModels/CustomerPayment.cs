namespace FiscalApp.Models.VanSaleModels
{
    public class CustomerPayment
    {
        public static string VanStatus { get; set; }
    }
}
