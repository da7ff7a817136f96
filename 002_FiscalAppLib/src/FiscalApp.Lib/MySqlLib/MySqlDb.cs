using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using MySqlConnector;
using System.Data;

namespace FiscalApp.Lib.MySqlLib
{
    /// <summary>
    /// Database contains multiple methods for handling MySql Queries.
    /// </summary>
    public partial class Database : MySqlDb
    {
    }

    /// <summary>
    /// Hardens connection strings before they reach MySQL.
    /// </summary>
    /// <remarks>
    /// Connection strings passed through <see cref="Secure"/> get their SslMode
    /// raised to at least <see cref="MinimumSslMode"/>. Without this, a string
    /// that omits SslMode falls back to MySqlConnector's default
    /// SslMode=Preferred, which silently accepts a plaintext connection.
    /// </remarks>
    public static class DbConnectionSecurity
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _cache = new();

        /// <summary>
        /// The SslMode floor applied to every secured MySQL connection string. Defaults
        /// to <see cref="MySqlSslMode.Required"/>; an app may raise it to
        /// <see cref="MySqlSslMode.VerifyCA"/>/<see cref="MySqlSslMode.VerifyFull"/>
        /// once it holds a CA bundle.
        /// </summary>
        public static MySqlSslMode MinimumSslMode { get; set; } = MySqlSslMode.Required;

        /// <summary>
        /// Returns the connection string with SslMode raised to at least
        /// <see cref="MinimumSslMode"/>. Never lowers an existing stronger mode,
        /// so a string already pinned to VerifyCA/VerifyFull is left untouched.
        /// </summary>
        public static string Secure(string connectionString)
        {
            // Null or blank input is returned as is and never cached; the MySqlDb callers reject
            // it before calling.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return connectionString;
            }

            // Read the floor once so the cache key and the builder use the same value even if
            // another thread changes MinimumSslMode meanwhile.
            var floor = MinimumSslMode;
            // The floor is part of the key, so raising MinimumSslMode later produces a new entry
            // instead of returning a string secured to the old floor.
            var key = connectionString + "\u0001" + floor;

            // Under contention the factory may run more than once for one key; it depends only on
            // its inputs, so whichever result is stored is the same.
            return _cache.GetOrAdd(key, _ =>
            {
                var builder = new MySqlConnectionStringBuilder(connectionString);
                // Modes not listed in Strength rank 0, so they are always replaced by the floor.
                if (Strength(builder.SslMode) < Strength(floor))
                {
                    builder.SslMode = floor;
                }

                // The builder rebuilds the string from its parsed keys, so the result may differ
                // in form from the input even when SslMode is unchanged.
                return builder.ConnectionString;
            });
        }

        /// <summary>
        /// Rank of a MySqlSslMode: how hard it verifies the server. Anything
        /// weaker than the configured floor is raised to it.
        /// </summary>
        private static int Strength(MySqlSslMode mode) => mode switch
        {
            MySqlSslMode.None => 0,
            MySqlSslMode.Preferred => 1,   // MySqlConnector's default; no cert check
            MySqlSslMode.Required => 2,    // encrypted, but no server cert check
            MySqlSslMode.VerifyCA => 3,    // server cert chain verified
            MySqlSslMode.VerifyFull => 4,  // chain + hostname verified
            _ => 0
        };
    }

    /// <summary>
    /// MySqlDb contains multiple methods for handling MySql Queries
    /// </summary>
	public class MySqlDb
    {
        /// <summary>
        /// Dapper takes commandTimeout in seconds, so 180 gives each command three minutes.
        /// </summary>
        protected const int TimeOut = 180;
        /*
        * Dapper connection will always be a single connection within the transaction scope. 
        * So, this is a good simple pattern for unit of work.
        */

        protected readonly ITenantContext tenantContext;
        protected string SqlQuery = "";

        public MySqlDb(ITenantContext tenantContext)
        {
            this.tenantContext = tenantContext;
        }


        /// <summary>
        /// DapperConnection handles dapper connection (useful in queries)
        /// </summary>
        /// <returns></returns>
        protected IDbConnection DapperConnection()
        {
            if (string.IsNullOrWhiteSpace(tenantContext.ConnectionString))
            {
                throw new InvalidOperationException("Database configuration is missing!!!, Make sure the required variables are attached (Company Id and Secret Code)");
            }

            // Every call returns a new connection that the caller must dispose.
            return new MySqlConnection(DbConnectionSecurity.Secure(tenantContext.ConnectionString));
        }

        protected IDbConnection DapperConnection(string ConnectionString)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                throw new InvalidOperationException("Database connection string has not been mapped for this scope.");
            }

            // Harden the connection string to at least SslMode=Required before
            // it reaches MySQL, so TLS is enforced even if the configuration
            // omits or downgrades SslMode (MySqlConnector otherwise defaults to
            // the unverified "Preferred" mode). See DbConnectionSecurity.Secure.
            return new MySqlConnection(DbConnectionSecurity.Secure(ConnectionString));
        }


        /// <summary>
        /// QuerySingle handles any query with scalar response
        /// </summary>
        /// <param name="query"></param>
        /// <param name="param"></param>
        /// <returns></returns>
		public async Task<int> QuerySingleAsync(string query, object param = null)
        {
            try
            {
                using (IDbConnection cn = DapperConnection())
                {
                    // Dapper throws unless exactly one row comes back.
                    return await cn.QuerySingleAsync<int>(query, param, commandTimeout: TimeOut);
                }
            }
            catch (Exception ex)
            {
                // Only the SQL text is attached, not the parameter values; the bare throw keeps
                // the original stack trace.
                ex.Data["ExecutedQuery"] = query;
                throw;
            }
        }

        /// <summary>
        /// Execute handles any write/update/delete SQL operation and gets affected row counts
        /// </summary>
        /// <param name="query"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<int> ExecuteAsync(string query, object param = null)
        {
            try
            {
                using (IDbConnection cn = DapperConnection())
                {
                    return await cn.ExecuteAsync(query, param, commandTimeout: TimeOut);
                }
            }
            catch (Exception ex)
            {
                ex.Data["ExecutedQuery"] = query;
                throw;
            }
        }

        /// <summary>
        /// GetDataList handles if a query is needed to return multiple records
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<IEnumerable<T>> GetDataListAsync<T>(string query, object param = null)
        {
            try
            {
                using (IDbConnection cn = DapperConnection())
                {
                    // Dapper buffers by default, so all rows are read before the using block
                    // disposes the connection.
                    return await cn.QueryAsync<T>(query, param, commandTimeout: TimeOut);
                }
            }
            catch (Exception ex)
            {
                ex.Data["ExecutedQuery"] = query;
                throw;
            }
        }

        /// <summary>
        /// GetDataSingle handles if a query is needed to return a single record
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<T> GetDataSingleAsync<T>(string query, object param = null)
        {
            try
            {
                using (IDbConnection cn = DapperConnection())
                {
                    // Returns default(T) when there are no rows; rows after the first are ignored.
                    return await cn.QueryFirstOrDefaultAsync<T>(query, param, commandTimeout: TimeOut);
                }
            }
            catch (Exception ex)
            {
                ex.Data["ExecutedQuery"] = query;
                throw;
            }
        }

        /// <summary>
        /// ExecuteScalar handles executing "SELECT LAST_INSERT_ID();" queries
        /// </summary>
        /// <param name="query"></param>
        /// <param name="param"></param>
        /// <returns></returns>
		protected async Task<T> ExecuteScalarAsync<T>(string query, object param = null)
        {
            try
            {
                using (IDbConnection cn = DapperConnection())
                {
                    // Each call opens its own connection, and LAST_INSERT_ID is per connection, so
                    // the INSERT and the SELECT must be sent together in this one query.
                    return await cn.ExecuteScalarAsync<T>(query, param, commandTimeout: TimeOut);
                }
            }
            catch (Exception ex)
            {
                ex.Data["ExecutedQuery"] = query;
                throw;
            }
        }
    }
}
