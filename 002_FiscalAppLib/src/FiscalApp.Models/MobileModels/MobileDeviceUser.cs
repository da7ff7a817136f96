/*
 * Identifies a user by id, name and an optional email.
 */
namespace FiscalApp.Models.MobileModels
{
    public class MobileDeviceUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string? Email { get; set; }
    }
}
