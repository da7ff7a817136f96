/*
 * Pos carries the integer value of AppActivity.PosSale, so the two line up when cast.
 */
namespace FiscalApp.Models
{
    public enum PermissionActivity
    {
        Pos = (int)AppActivity.PosSale,
    }
}
