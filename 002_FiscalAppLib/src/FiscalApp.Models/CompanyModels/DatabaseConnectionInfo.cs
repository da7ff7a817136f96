namespace FiscalApp.Models.CompanyModels
{
    public class DatabaseConnectionInfo
    {
        public string? Database { get; set; }
        // TODO method Parse:  | string
        public string? Password { get; set; }
        public string Port { get; set; }
        public string? Server { get; set; }
        // TODO method ToConnectionString: stringx1 | 
        public string? User { get; set; }
    }
}
