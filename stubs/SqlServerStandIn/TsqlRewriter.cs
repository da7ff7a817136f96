// Stand-in for Microsoft SQL Server: turns the T-SQL the migration tool sends to the old database into SQL
// that MariaDB runs under sql_mode=MSSQL (which already takes [bracketed] identifiers).
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class TsqlRewriter
    {
        /// <summary>
        /// sys.databases as a derived table over MariaDB's schemata: `master` is database 1 and every user
        /// database comes after the four system ids, so "database_id > 4" keeps the user databases.
        /// </summary>
        private const string SysDatabases =
            "(SELECT CAST('master' AS CHAR(128)) AS name, 1 AS database_id, 0 AS state UNION ALL " +
            "SELECT SCHEMA_NAME, 4 + ROW_NUMBER() OVER (ORDER BY SCHEMA_NAME), 0 FROM information_schema.SCHEMATA " +
            "WHERE SCHEMA_NAME NOT IN ('information_schema', 'mysql', 'performance_schema', 'sys'))";

        private static readonly (Regex Pattern, string Replacement)[] Rewrites =
        {
            // [dbo].[TblAccount], dbo.TblAccount: the schema prefix goes; the table is in the current database
            (new Regex(@"\[dbo\]\.|\bdbo\.", RegexOptions.IgnoreCase), ""),
            (new Regex(@"\bISNULL\s*\(", RegexOptions.IgnoreCase), "IFNULL("),
            (new Regex(@"\bAS\s+BIGINT\s*\)", RegexOptions.IgnoreCase), "AS SIGNED)"),
            // T-SQL FLOAT is double precision; MariaDB's CAST AS FLOAT is single. CAST AS DATE runs as it is.
            (new Regex(@"\bAS\s+FLOAT\s*\)", RegexOptions.IgnoreCase), "AS DOUBLE)")
        };

        private static readonly Regex SysDatabasesName = new(
            @"\bsys\.databases\b(?:\s+(?:AS\s+)?(?!(?:WHERE|ORDER|GROUP|JOIN|INNER|LEFT|CROSS|UNION|HAVING)\b)(\w+))?",
            RegexOptions.IgnoreCase);

        public static string Rewrite(string sql)
        {
            foreach (var (pattern, replacement) in Rewrites)
                sql = pattern.Replace(sql, replacement);
            return SysDatabasesName.Replace(sql, m => SysDatabases + " AS " + (m.Groups[1].Success ? m.Groups[1].Value : "[databases]"));
        }
    }
}
