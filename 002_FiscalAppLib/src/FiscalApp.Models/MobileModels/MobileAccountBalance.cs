/*
 * Gives one account's balance for the mobile view, with its names and a flag marking bank
 * accounts.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileAccountBalance
    {
        public int AccId { get; set; }
        public string? AccName { get; set; }
        public string? RegionalName { get; set; }
        public bool IsBank { get; set; }
        public decimal Balance { get; set; }
    }
}
