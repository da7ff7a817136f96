/*
 * A role with a name, description and landing route, plus its rights list, which starts null; both
 * timestamps may be null.
 */
namespace FiscalApp.Models.UserModels
{
    public class Role
    {
        public string DefaultLandingRoute { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public List<RoleRight> Rights { get; set; }
        public string RoleName { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
