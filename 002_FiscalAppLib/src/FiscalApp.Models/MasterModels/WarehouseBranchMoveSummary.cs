namespace FiscalApp.Models.MasterModels
{
    public class WarehouseBranchMoveSummary
    {
        public string Blockers { get; set; }
        public bool CanMove { get; set; }
        public int JournalRows { get; set; }
        public bool Moved { get; set; }
        public string SourceBranchName { get; set; }
        public string Tables { get; set; }
        public string? TargetBranchName { get; set; }
        public string TotalRows { get; set; }
        public string WarehouseName { get; set; }
        public string Warnings { get; set; }
    }
}
