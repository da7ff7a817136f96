namespace FiscalApp.Models
{
    public enum AssetCorrectionMode
    {
        None = 0,
        Adjust = 1,
        CatchUp = 2,
        DepRevision = 3,
        Prospective = 4,
        Retrospective = 5,
    }
}
