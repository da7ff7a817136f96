/*
 * A registered attendance device with its serial, optional branch, and last contact and last punch
 * times; new instances start active with connection type 1.
 */
namespace FiscalApp.Models.HrModels
{
    public class AttendanceDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ConnectionType { get; set; } = 1;
        public string? SerialNo { get; set; }
        public int? BranchId { get; set; }
        public string? BranchName { get; set; }
        public DateTime? LastContactAt { get; set; }
        public DateTime? LastPunchAt { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
    }
}
