/*
 * One account in a chart of accounts list, with parent id, name and number, tree level and group
 * flag. Balance and OwnBalance are kept as separate values. Postings counts entries, and IsActive,
 * IsFreeze and IsLocked flag its state, with master type and type name.
 */
namespace FiscalApp.Models.ReportModels
{
    public class AccountListRow
    {
        public string AccName { get; set; }
        public string AccNumber { get; set; }
        public decimal Balance { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsFreeze { get; set; }
        public bool IsGroup { get; set; }
        public bool IsLocked { get; set; }
        public int Level { get; set; }
        public int MasterType { get; set; }
        public decimal OwnBalance { get; set; }
        public int ParentId { get; set; }
        public string? ParentName { get; set; }
        public string? ParentNumber { get; set; }
        public int Postings { get; set; }
        public string? RegionalName { get; set; }
        public string TypeName { get; set; }
    }
}
