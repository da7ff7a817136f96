/*
 * Sums up printing: whether the agent is online, whether a receipt printer exists, and each
 * printer's status.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrintStatus
    {
        public bool AgentOnline { get; set; }
        public bool HasReceiptPrinter { get; set; }
        public List<PosPrinterStatus> Printers { get; set; } = new();
    }
}
