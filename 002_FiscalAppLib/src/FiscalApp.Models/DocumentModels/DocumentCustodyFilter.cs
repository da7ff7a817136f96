/*
 * Filters for custody lists: branch, employee, status, search text, overdue only, and whether
 * released items are included.
 */
namespace FiscalApp.Models.DocumentModels
{
    public class DocumentCustodyFilter
    {
        public int? BranchId { get; set; }
        public int? EmployeeId { get; set; }
        public bool IncludeReleased { get; set; }
        public bool OverdueOnly { get; set; }
        public string Search { get; set; }
        public DocumentCustodyStatus? Status { get; set; }
    }
}
