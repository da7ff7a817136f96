/*
 * Holds one login attempt by a user: login time, whether it succeeded, IP address and user agent,
 * last-seen and logout times, and whether the session is online.
 */
namespace FiscalApp.Models.ReportModels
{
    public class LoginSessionRow
    {
        public long Id { get; set; }
        public string? IpAddress { get; set; }
        public bool IsOnline { get; set; }
        public DateTime? LastSeenAt { get; set; }
        public DateTime LoginAt { get; set; }
        public DateTime? LogoutAt { get; set; }
        public bool Succeeded { get; set; }
        public string? UserAgent { get; set; }
        public string? UserEmail { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
    }
}
