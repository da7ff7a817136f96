/*
 * Holds one vendor ledger entry: date, reference type, voucher number, optional narration, debit
 * and credit amounts, and a running balance.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class VendorLedgerRow
    {
        public decimal CrAmount { get; set; }
        public decimal DrAmount { get; set; }
        public string FullVchNo { get; set; }
        public string? Narration { get; set; }
        public string RefType { get; set; }
        public decimal RunningBalance { get; set; }
        public DateTime TranDate { get; set; }
    }
}
