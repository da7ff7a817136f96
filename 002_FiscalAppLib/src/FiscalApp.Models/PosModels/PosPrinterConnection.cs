/*
 * How a printer is reached: a network address or a Windows print queue.
 */
namespace FiscalApp.Models.PosModels
{
    // TblPosPrinter.ConnectionType
    public enum PosPrinterConnection
    {
        Network = 1,
        WindowsQueue = 2,
    }
}
