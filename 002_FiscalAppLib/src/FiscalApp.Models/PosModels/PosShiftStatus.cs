namespace FiscalApp.Models.PosModels
{
    public enum PosShiftStatus
    {
        Closed = 1,
        Open,
    }
}
