namespace FiscalApp.Models.PosModels
{
    public enum PosPrinterConnection
    {
        Network = 1,
        WindowsQueue,
    }
}
