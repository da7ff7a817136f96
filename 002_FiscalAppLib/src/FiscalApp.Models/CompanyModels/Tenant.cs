namespace FiscalApp.Models.CompanyModels
{
    public static class Tenant
    {
        public static string ConnectionString { get; set; }
    }
}
