/*
 * One expiring employee document: which document, its number, expiry date and days left, with the
 * employee's code, name and branch.
 */
namespace FiscalApp.Models.HrModels
{
    public class HrDocumentExpiry
    {
        public int EmployeeId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; }
        public string? BranchName { get; set; }
        public string Document { get; set; }
        public string? Number { get; set; }
        public int DaysLeft { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
