/*
 * One transaction in a party's history: date, document, branch, narration and amount, with a
 * running balance and a cash-sale flag.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyTransactionRow
    {
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public string BranchName { get; set; }
        public string DocumentNo { get; set; }
        public bool IsCashSale { get; set; }
        public string Narration { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        public DateTime TranDate { get; set; }
    }
}
