using Dapper;
using FiscalMigrationTool.Config;
using Microsoft.Data.SqlClient;

namespace FiscalMigrationTool.Migration;

/// <summary>A company in the old database, as the wizard lists it.</summary>
public class OldCompany
{
    public long Id { get; set; }
    public string? Name { get; set; }

    public override string ToString() => $"{Name} (#{Id})";
}

/// <summary>What the wizard reads from the old SQL Server before a profile has a database and company.</summary>
public static class OldDb
{
    /// <summary>The databases on the server (user databases only).</summary>
    public static async Task<List<string>> ListUserDatabasesAsync(MigrationProfile p)
    {
        await using var cn = new SqlConnection(p.BuildOldConnectionString("master"));
        await cn.OpenAsync();
        var dbs = await cn.QueryAsync<string>(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name");
        return dbs.ToList();
    }

    /// <summary>The companies in the profile's (chosen) old database.</summary>
    public static async Task<List<OldCompany>> ListCompaniesAsync(MigrationProfile p)
    {
        await using var cn = new SqlConnection(p.BuildOldConnectionString());
        await cn.OpenAsync();
        var rows = await cn.QueryAsync<OldCompany>(
            "SELECT CompanyId AS Id, CompanyName AS Name FROM TblCompany ORDER BY CompanyName");
        return rows.ToList();
    }
}
