/*
 * One line of a party ledger, with debit, credit and a running balance with its side, plus the
 * referenced document and its narration.
 */
namespace FiscalApp.Models.ReportModels
{
    public class PartyLedgerRow
    {
        public decimal Balance { get; set; }
        public string BalanceSide { get; set; }
        public string BranchName { get; set; }
        public decimal Credit { get; set; }
        public decimal Debit { get; set; }
        public string DocumentNo { get; set; }
        public string Narration { get; set; }
        public string PartyCode { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; }
        public int RefTrId { get; set; }
        public string RefType { get; set; }
        /// <summary>
        /// Defaults to "Line", so any row created without setting RowType reads as "Line".
        /// </summary>
        public string RowType { get; set; } = "Line";
        public DateTime TranDate { get; set; }
    }
}
