namespace FiscalApp.Models
{
    // TblAssetAdjustment.Mode: how a cost correction treats depreciation already posted.
    // DepRevision (retrospective) redoes the posted months as if the corrected cost had always applied;
    // CatchUp (prospective) leaves them and posts the difference in the first open month.
    public enum AssetCorrectionMode
    {
        None = 0,
        CatchUp = 2,
        Prospective = CatchUp,
        DepRevision = 3,
        Retrospective = DepRevision,
        Adjust = DepRevision,
    }
}
