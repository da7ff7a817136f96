namespace FiscalApp.Models.PosModels
{
    public enum ShiftStatus
    {
        Open = 1,
    }
}
