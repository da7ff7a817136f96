/*
 * One journal line with account id, number and name, debit and credit amounts, date and narration.
 */
namespace FiscalApp.Models.AssetModels
{
    public class JournalEntryRow
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public string AccNumber { get; set; }
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public string Narration { get; set; }
        public DateTime TranDate { get; set; }
    }
}
