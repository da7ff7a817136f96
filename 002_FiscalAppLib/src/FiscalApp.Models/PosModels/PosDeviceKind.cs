namespace FiscalApp.Models.PosModels
{
    // TblPosDevice.DeviceKind; a till pairs as 1
    public enum PosDeviceKind
    {
        PrintAgent = 2,
        Counter = 3,
    }
}
