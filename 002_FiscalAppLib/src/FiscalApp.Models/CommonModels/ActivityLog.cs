/*
 * One logged action with its time, an optional description, the acting user, and an optional
 * reference type and id for the record it concerns.
 */
namespace FiscalApp.Models.CommonModels
{
    public class ActivityLog
    {
        public string Action { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? Description { get; set; }
        public int Id { get; set; }
        public int? RefTrId { get; set; }
        public string? RefType { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
    }
}
