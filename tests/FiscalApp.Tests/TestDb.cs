/*
 * Builds connection strings from FISCALAPP_DB_* environment variables, falling back to local
 * defaults. Create and Drop add or remove uniquely named test databases through a server-level
 * connection.
 */
using MySqlConnector;

namespace FiscalApp.Tests
{
    // The MariaDB that scripts/start-mariadb.sh starts; FISCALAPP_DB_* override it.
    public static class TestDb
    {
        public static string Server => Environment.GetEnvironmentVariable("FISCALAPP_DB_HOST") ?? "127.0.0.1";
        /// <summary>
        /// If FISCALAPP_DB_PORT is not a whole number, uint.Parse throws each time the port is
        /// read.
        /// </summary>
        public static uint Port => uint.Parse(Environment.GetEnvironmentVariable("FISCALAPP_DB_PORT") ?? "3306");
        public static string User => Environment.GetEnvironmentVariable("FISCALAPP_DB_USER") ?? "fiscal";
        public static string Password => Environment.GetEnvironmentVariable("FISCALAPP_DB_PASSWORD") ?? "fiscal";

        public static string ConnectionString(string? database = null) => new MySqlConnectionStringBuilder
        {
            Server = Server,
            Port = Port,
            UserID = User,
            Password = Password,
            Database = database ?? "",
            AllowUserVariables = true,
        }.ConnectionString;

        /// <summary>
        /// Keeps the prefix, the underscore and twelve hex digits of a new GUID. For example,
        /// "fa_master" (9 characters) gives a 22-character name.
        /// </summary>
        public static string NewName(string prefix) => $"{prefix}_{Guid.NewGuid():N}".Substring(0, prefix.Length + 13);

        /// <summary>
        /// The name goes between backticks as given, so it must not contain a backtick.
        /// </summary>
        public static void Create(string database) => Exec($"CREATE DATABASE `{database}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci");

        public static void Drop(string database) => Exec($"DROP DATABASE IF EXISTS `{database}`");

        /// <summary>
        /// A fresh server-level connection is opened per statement, and the using declarations
        /// close it when the method returns.
        /// </summary>
        private static void Exec(string sql)
        {
            using var cn = new MySqlConnection(ConnectionString());
            cn.Open();
            using var cmd = new MySqlCommand(sql, cn);
            cmd.ExecuteNonQuery();
        }
    }
}
