/*
 * A user to create during setup: name, email, password, role key, all-branches flag and Arabic
 * flag.
 */
namespace FiscalApp.Models.CompanyModels
{
    public class SetupUser
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string RoleKey { get; set; }
        public bool AllBranches { get; set; }
        public bool Arabic { get; set; }
    }
}
