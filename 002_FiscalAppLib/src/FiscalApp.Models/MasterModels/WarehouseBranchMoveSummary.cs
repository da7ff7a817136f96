/*
 * Reports moving a warehouse to another branch: the affected tables, blockers, warnings, journal
 * row count and whether it moved.
 */
namespace FiscalApp.Models.MasterModels
{
    public class WarehouseBranchMoveSummary
    {
        public string WarehouseName { get; set; }
        public string SourceBranchName { get; set; }
        public string? TargetBranchName { get; set; }
        public List<WarehouseBranchMoveTableCount> Tables { get; set; } = new();
        public List<string> Blockers { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// The move can go ahead only while Blockers is empty.
        /// </summary>
        public bool CanMove => Blockers.Count == 0;
        /// <summary>
        /// Sums Rows over Tables; JournalRows is kept separately and is not added in.
        /// </summary>
        public int TotalRows => Tables.Sum(t => t.Rows);
        public int JournalRows { get; set; }
        public bool Moved { get; set; }
    }
}
