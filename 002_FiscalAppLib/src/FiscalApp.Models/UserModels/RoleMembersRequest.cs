namespace FiscalApp.Models.UserModels
{
    public class RoleMembersRequest
    {
        public string AttachUserIds { get; set; }
        public string DetachUserIds { get; set; }
        public int MoveToRoleId { get; set; }
    }
}
