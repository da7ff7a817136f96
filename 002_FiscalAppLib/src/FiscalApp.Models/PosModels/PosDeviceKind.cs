namespace FiscalApp.Models.PosModels
{
    public enum PosDeviceKind
    {
        Counter = 1,
        PrintAgent,
    }
}
