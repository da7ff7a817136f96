namespace FiscalApp.Models.CompanyModels
{
    public class AdminRegion
    {
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public string Name { get; set; }
    }
}
