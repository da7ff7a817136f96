namespace FiscalApp.Models.CustomerModels
{
    public class RoleTemplate
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Rights { get; set; }
    }
}
