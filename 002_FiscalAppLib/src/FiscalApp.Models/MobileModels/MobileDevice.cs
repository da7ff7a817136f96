/*
 * Describes a paired mobile device: its user, name and app version, and who created it and when.
 * PairedAt, LastSeenAt and RevokedAt are nullable, unlike CreatedAt, and there is an optional name
 * for whoever revoked it.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileDevice
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? UserName { get; set; }
        public string? DeviceName { get; set; }
        public string? AppVersion { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedByName { get; set; }
        public DateTime? PairedAt { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public DateTime? RevokedAt { get; set; }
        public string? RevokedByName { get; set; }
    }
}
