namespace FiscalApp.Models.MobileModels
{
    public class MobileAccountBalance
    {
        public decimal Balance { get; set; }
    }
}
