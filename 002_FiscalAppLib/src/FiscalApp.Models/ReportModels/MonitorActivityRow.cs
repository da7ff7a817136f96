/*
 * Holds one activity-log entry: creation time, action, description, the user and branch involved,
 * and the referenced document's type, transaction id, number and date, most of them nullable.
 */
namespace FiscalApp.Models.ReportModels
{
    public class MonitorActivityRow
    {
        public string Action { get; set; }
        public int? BranchId { get; set; }
        public string? BranchName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? Description { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string? DocumentNo { get; set; }
        public int Id { get; set; }
        public int? RefTrId { get; set; }
        public string? RefType { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
    }
}
