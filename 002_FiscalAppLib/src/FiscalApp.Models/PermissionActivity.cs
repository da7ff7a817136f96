namespace FiscalApp.Models
{
    public enum PermissionActivity
    {
        Pos = 1,
    }
}
