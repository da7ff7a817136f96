/*
 * Role right levels, stored as 1 for Entry and 2 for Full.
 */
namespace FiscalApp.Models
{
    public enum RoleRightLevel
    {
        Entry = 1,
        Full = 2,
    }
}
