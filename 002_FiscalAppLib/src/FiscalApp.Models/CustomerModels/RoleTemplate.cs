namespace FiscalApp.Models.CustomerModels
{
    // A ready-made role the setup wizard can create: its rights, activity by activity.
    public class RoleTemplate
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<(AppActivity Activity, RoleRightLevel Right)> Rights { get; set; } = new();
    }
}
