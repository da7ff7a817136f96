/*
 * Holds an account id, a Balance and its ValueIncreaseBy text.
 */
namespace FiscalApp.Models.MasterModels
{
    public class AccountDrCrBalance
    {
        public int AccId { get; set; }
        public string ValueIncreaseBy { get; set; }
        public decimal Balance { get; set; }
    }
}
