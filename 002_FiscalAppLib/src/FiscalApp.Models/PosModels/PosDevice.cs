/*
 * Holds one paired POS device: its kind, optional terminal, and branch. It also records who paired
 * it and when, when it was last seen, its app version, and when and by whom it was revoked, with
 * names resolved for display.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosDevice
    {
        public int Id { get; set; }
        public PosDeviceKind DeviceKind { get; set; }
        public int? TerminalId { get; set; }
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string? DeviceName { get; set; }
        public int? PairedByUserId { get; set; }
        public string? PairedByName { get; set; }
        public DateTime PairedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public string? AppVersion { get; set; }
        public DateTime? RevokedAt { get; set; }
        public int? RevokedByUserId { get; set; }
    }
}
