/*
 * One printer's entry in PosPrintStatus: offline flag, pending job count and an optional problem
 * text.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrinterStatus
    {
        public bool IsOffline { get; set; }
        public string Name { get; set; }
        public int PendingJobs { get; set; }
        public int PrinterId { get; set; }
        public string? Problem { get; set; }
    }
}
