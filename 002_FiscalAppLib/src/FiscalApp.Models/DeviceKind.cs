/*
 * One member tied to PosDeviceKind.Counter's number, so the two stay equal.
 */
namespace FiscalApp.Models
{
    public enum DeviceKind
    {
        Counter = (int)PosModels.PosDeviceKind.Counter,
    }
}
