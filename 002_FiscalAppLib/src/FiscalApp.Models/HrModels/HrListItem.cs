/*
 * A named HR lookup entry with its active flag and employee count.
 */
namespace FiscalApp.Models.HrModels
{
    public class HrListItem
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public string? RegionalName { get; set; }
        public int EmployeeCount { get; set; }
    }
}
