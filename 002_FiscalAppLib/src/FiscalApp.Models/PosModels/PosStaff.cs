/*
 * A staff member's POS profile: role, branch and terminal access, email, name, PIN and flags.
 * HasPin and Pin are separate fields, so the flag can be set while Pin stays null; BranchIds and
 * TerminalIds start empty.
 */
namespace FiscalApp.Models.PosModels
{
    public class PosStaff
    {
        public List<int> BranchIds { get; set; } = new();
        public string Email { get; set; }
        public bool HasAllBranchAccess { get; set; }
        public bool HasPin { get; set; }
        public bool IsActive { get; set; }
        public bool IsPosOnly { get; set; }
        public string? Name { get; set; }
        public string? Pin { get; set; }
        public int RoleId { get; set; }
        public string? RoleName { get; set; }
        public List<int> TerminalIds { get; set; } = new();
        public string? TerminalNames { get; set; }
        public int UserId { get; set; }
    }
}
