namespace FiscalApp.Models.PosModels
{
    public enum PosReasonType
    {
        Void = 1,
    }
}
