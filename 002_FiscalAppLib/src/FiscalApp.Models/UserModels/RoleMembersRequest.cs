/*
 * Users to attach to or detach from a role, and an optional role to move users to.
 */
namespace FiscalApp.Models.UserModels
{
    public class RoleMembersRequest
    {
        public List<int>? AttachUserIds { get; set; }
        public List<int>? DetachUserIds { get; set; }
        public int? MoveToRoleId { get; set; }
    }
}
