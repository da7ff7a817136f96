/*
 * A flatter trial balance row: one account's total debit and credit, together with a numeric
 * MasterType and its type name.
 */
namespace FiscalApp.Models.NonDBModels
{
    public class TrialBalanceRowBasic
    {
        public int AccId { get; set; }
        public string AccName { get; set; }
        public string? AccNumber { get; set; }
        public int MasterType { get; set; }
        public decimal TotalCr { get; set; }
        public decimal TotalDr { get; set; }
        public string TypeName { get; set; }
    }
}
