using System.Data.Common;

namespace FiscalApp.Models.CompanyModels
{
    // A tenant database's MySQL connection, as the setup form shows it and as the company's connection string stores it.
    public class DatabaseConnectionInfo
    {
        public string? Database { get; set; }
        public string? Password { get; set; }
        public int Port { get; set; } = 3306;
        public string? Server { get; set; }
        public string? User { get; set; }

        // Reads a saved connection string; a missing part is left empty.
        public static DatabaseConnectionInfo Parse(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? "" };

            string Get(params string[] keys) =>
                keys.Select(k => builder.TryGetValue(k, out var v) ? v?.ToString() : null).FirstOrDefault(v => v != null) ?? "";

            return new DatabaseConnectionInfo
            {
                Server = Get("Server", "Host", "Data Source", "DataSource", "Address"),
                Port = int.TryParse(Get("Port"), out var port) ? port : 3306,
                Database = Get("Database", "Initial Catalog"),
                User = Get("Uid", "User", "User Id", "UserID", "Username", "User name"),
                Password = Get("Pwd", "Password"),
            };
        }

        public string ToConnectionString() =>
            $"Server={Server?.Trim()};Port={Port};Database={Database?.Trim()};Uid={User?.Trim()};Pwd={Password};AllowUserVariables=True;";
    }
}
