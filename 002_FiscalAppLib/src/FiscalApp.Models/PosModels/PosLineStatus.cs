namespace FiscalApp.Models.PosModels
{
    public enum PosLineStatus
    {
        Voided = 1,
    }
}
