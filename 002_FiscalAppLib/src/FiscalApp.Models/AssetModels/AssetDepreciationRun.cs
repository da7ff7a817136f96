/*
 * Summary of one depreciation run for a month and asset kind: how many assets it covered, the
 * total amount, its status and note, the creating user, and whether it can be undone.
 */
using FiscalApp.Models;

namespace FiscalApp.Models.AssetModels
{
    public class AssetDepreciationRun
    {
        public int AssetCount { get; set; }
        public bool CanUndo { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Id { get; set; }
        public AssetKind Kind { get; set; }
        public string? Note { get; set; }
        public DateTime RunMonth { get; set; }
        public AssetDepreciationRunStatus Status { get; set; }
        public decimal TotalAmount { get; set; }
        public int? UserIdAdd { get; set; }
        public string? UserName { get; set; }
    }
}
