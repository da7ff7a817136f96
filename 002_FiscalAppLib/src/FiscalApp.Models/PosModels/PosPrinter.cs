/*
 * A printer with its connection, address, paper width, drawer flag and health. HasError is worked
 * out from the two timestamps: an error at 10:05 after a last good print at 10:00 gives true, a
 * later good print at 10:10 makes it false again, and no error time gives false. PendingJobs and
 * OldestPendingAt describe its waiting queue.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosPrinter
    {
        public string Address { get; set; }
        public int BranchId { get; set; }
        public bool CanOpenDrawer { get; set; }
        public PosPrinterConnection ConnectionType { get; set; }
        // an error reported after the printer's last good print
        public bool HasError => LastErrorAt != null && (LastOkAt == null || LastErrorAt > LastOkAt);
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string? LastError { get; set; }
        public DateTime? LastErrorAt { get; set; }
        public DateTime? LastOkAt { get; set; }
        public string Name { get; set; }
        public DateTime? OldestPendingAt { get; set; }
        public int PaperWidthMm { get; set; }
        public int PendingJobs { get; set; }
    }
}
