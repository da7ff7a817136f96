/*
 * Reports an item merge: the source and target names, per-table row counts, blockers, warnings and
 * flags for whether the merge ran and the source was deleted.
 */
namespace FiscalApp.Models.MasterModels
{
    public class ItemMergeSummary
    {
        public string SourceName { get; set; }
        public string TargetName { get; set; }
        public List<ItemMergeTableCount> Tables { get; set; } = new();
        public List<string> Blockers { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Any blocker stops the merge; an empty Blockers list allows it.
        /// </summary>
        public bool CanMerge => Blockers.Count == 0;
        /// <summary>
        /// Sums Rows over Tables, so counts of 3 and 5 give 8; it is zero when Tables is empty.
        /// </summary>
        public int TotalRows => Tables.Sum(t => t.Rows);
        public bool Merged { get; set; }
        public bool SourceDeleted { get; set; }
    }
}
