namespace FiscalApp.Models.MasterModels
{
    public class ItemMergeSummary
    {
        public string Blockers { get; set; }
        public bool CanMerge { get; set; }
        public bool Merged { get; set; }
        public bool SourceDeleted { get; set; }
        public string SourceName { get; set; }
        public string Tables { get; set; }
        public string TargetName { get; set; }
        public string TotalRows { get; set; }
        public string Warnings { get; set; }
    }
}
