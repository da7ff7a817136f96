namespace FiscalApp.Models
{
    public enum AssetCorrectionMode
    {
        Adjust = 1,
        CatchUp,
        DepRevision,
        None,
        Prospective,
        Retrospective,
    }
}
