using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Migrators;

/// <summary>One migration stage copying data from the old database into the new one.</summary>
public interface IMigrator
{
    string StageName { get; }

    /// <summary>
    /// tx may be null, so implementations must also work without a transaction.
    /// </summary>
    Task<StageResult> RunAsync(SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction? tx,
        IdMapService idMap, MigrationOptions options, ILogger log);
}
