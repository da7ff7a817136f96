/*
 * Copies every customer from the SQL Server dbo.Customers table into the MySQL TblCustomer table
 * and returns per-stage counts. All old rows are read first, then each is checked against
 * MigrationIdMap inside the shared transaction, so a customer that already has a mapping is
 * skipped rather than inserted twice on a rerun. New rows are inserted and their generated ids are
 * recorded through IdMapService. A row that fails is logged and added to the result's error list
 * without stopping the loop.
 */
using Dapper;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Migrators.MasterData;

// dbo.Customers → TblCustomer
public class CustomerMigrator : IMigrator
{
    public string StageName => "Customers";

    private const string OldSelectSql = @"
        SELECT
            CustomerId,
            CustomerName,
            CustomerNameAr,
            Phone,
            Email,
            VatNumber,
            Address,
            CreditLimit,
            OpeningBalance,
            IsActive
        FROM dbo.Customers";

    /// <summary>
    /// The insert and LAST_INSERT_ID run as one batch on the same connection, so ExecuteScalarAsync
    /// returns the auto-increment id of this customer's row.
    /// </summary>
    private const string NewInsertSql = @"
        INSERT INTO TblCustomer
            (NameEn, NameAr, Phone, Email, VatNumber, Address, CreditLimit, IsActive, CreatedFromMigration)
        VALUES
            (@NameEn, @NameAr, @Phone, @Email, @VatNumber, @Address, @CreditLimit, @IsActive, 1);
        SELECT LAST_INSERT_ID();";

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn,
        MySqlConnection newConn,
        MySqlTransaction tx,
        IdMapService idMap,
        FiscalMigrationTool.Config.MigrationOptions options,
        ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        // The whole result set is buffered before the loop, so Read always equals the full old row
        // count, even when later rows fail.
        var rows = (await oldConn.QueryAsync(OldSelectSql)).ToList();
        result.Read = rows.Count;
        log.Information("Customers: read {Count} rows from old DB", rows.Count);

        foreach (var row in rows)
        {
            try
            {
                // The old id is compared as a string, and the query runs inside tx, so it also
                // sees mappings written earlier in this same transaction.
                var existing = await newConn.QuerySingleOrDefaultAsync<string>(
                    "SELECT NewId FROM MigrationIdMap WHERE EntityType='Customer' AND OldId=@OldId",
                    new { OldId = row.CustomerId.ToString() }, transaction: tx);

                if (existing is not null)
                {
                    result.Skipped++;
                    continue;
                }

                // A null English name becomes an empty string, and a null credit limit becomes 0.
                var newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                {
                    NameEn = (string)(row.CustomerName ?? ""),
                    NameAr = (string?)row.CustomerNameAr,
                    Phone = (string?)row.Phone,
                    Email = (string?)row.Email,
                    VatNumber = (string?)row.VatNumber,
                    Address = (string?)row.Address,
                    CreditLimit = (decimal?)row.CreditLimit ?? 0,
                    IsActive = DbValue.ToBool(row.IsActive, true),
                }, transaction: tx);

                // The mapping is recorded under the same "Customer" entity type that the lookup
                // above queries.
                await idMap.RecordAsync(newConn, tx, "Customer", row.CustomerId, newId);
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // The error text keeps the old CustomerId. This method neither commits nor rolls
                // back tx, so any work this row did before failing stays in the transaction.
                result.Errors.Add($"CustomerId={row.CustomerId}: {ex.Message}");
                log.Error(ex, "Failed migrating CustomerId {OldId}", row.CustomerId);
            }
        }

        log.Information("Customers: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);

        return result;
    }
}
