namespace FiscalApp.Models.PosModels
{
    public enum PosOrderStatus
    {
        Abandoned = 1,
        Merged,
        Open,
        Served,
        Settled,
        Voided,
    }
}
