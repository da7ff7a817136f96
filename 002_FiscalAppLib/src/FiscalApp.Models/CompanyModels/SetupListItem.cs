namespace FiscalApp.Models.CompanyModels
{
    public class SetupListItem
    {
        public string? Code { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public int ParentId { get; set; }
        public int id { get; set; }
        public string name { get; set; }
    }
}
