/*
 * A platform region as the admin sees it: id, name, active flag, creation time and company count.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class AdminRegion
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
        public DateTime? CreatedAt { get; set; }
        public int CompanyCount { get; set; }
    }
}
