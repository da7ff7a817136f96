using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using System.Data;
using System.Text.RegularExpressions;

namespace FiscalApp.Lib.Repositories.MasterRep;

/// <summary>
/// Merges one warehouse into another.
/// </summary>
public class WarehouseMergeRepository : MasterBase, IWarehouseMergeRepository
{
    // Command timeout (seconds) for the per-table count and update statements.
    private const int LongTimeout = 600;

    /// <summary>
    /// Compared case-insensitively with names read from information_schema. Tables listed here
    /// never get the per-table UPDATE.
    /// </summary>
    private static readonly HashSet<string> SpecialTables = new(StringComparer.OrdinalIgnoreCase)
    {
        "TblWarehouse",                 // the merge source is deleted/deactivated, not repointed
        "TblUserWarehouseAccess",       // user access is merged explicitly
        "TblVan",                       // van warehouses are excluded before anything else runs
    };

    // Table and column names reach the UPDATE statements below, and identifiers cannot be
    // parameterised, so whatever we enumerate is checked against a safe identifier pattern first.
    private static readonly Regex SafeName = new(@"^[A-Za-z0-9_]+$");

    public WarehouseMergeRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    public async Task<WarehouseMergeSummary> PreviewAsync(int sourceWarehouseId, int targetWarehouseId, int userId)
    {
        // A preview never deletes, so it asks only for Modify, even if the user later ticks
        // delete.
        await EnsureRightsAsync(userId, deleteSource: false);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();

        // The preview is built exactly the way the merge builds it, then thrown away, so the two
        // can never disagree about what will move.
        using var transaction = cn.BeginTransaction();
        try
        {
            return await BuildSummaryAsync(cn, transaction, sourceWarehouseId, targetWarehouseId);
        }
        finally
        {
            // Runs after the summary is computed, so the preview returns its result yet commits
            // nothing.
            transaction.Rollback();
        }
    }

    public async Task<WarehouseMergeSummary> MergeAsync(WarehouseMergeRequest request)
    {
        await EnsureRightsAsync(request.UserId, request.DeleteSource);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            var source = request.SourceWarehouseId;
            var target = request.TargetWarehouseId;

            var summary = await BuildSummaryAsync(cn, transaction, source, target);
            if (!summary.CanMerge)
                throw new InvalidOperationException(string.Join(" ", summary.Blockers));

            // One UPDATE per table; the count taken by the preview is discarded, so a table that
            // gained rows between the preview and here is still moved in full.
            foreach (var table in summary.Tables.Where(t => t.Rows > 0 && !SpecialTables.Contains(t.Table)))
            {
                // Table and Column only come from names that passed SafeName in BuildSummaryAsync,
                // so nothing else reaches this interpolated SQL. A table with two matching columns
                // gets one UPDATE per column.
                var sql = $"UPDATE `{table.Table}` SET `{table.Column}` = @Target WHERE `{table.Column}` = @Source;";
                await cn.ExecuteAsync(sql, new { Source = source, Target = target }, transaction, LongTimeout);
            }

            // The target keeps any access it already had; access the source had is added, with
            // IsDefault carried over.
            await cn.ExecuteAsync(@"
INSERT IGNORE INTO `TblUserWarehouseAccess` (`UserId`, `BranchId`, `WarehouseId`, `IsDefault`)
SELECT `UserId`, `BranchId`, @Target, `IsDefault` FROM `TblUserWarehouseAccess` WHERE `WarehouseId` = @Source;",
                new { Source = source, Target = target }, transaction);
            // Runs after the copy and before the delete below, because it reads the source rows.
            // It joins on UserId only, so a default at the source makes the target row default for
            // that user whatever its BranchId.
            await cn.ExecuteAsync(@"
UPDATE `TblUserWarehouseAccess` t
INNER JOIN `TblUserWarehouseAccess` s ON s.`UserId` = t.`UserId` AND s.`WarehouseId` = @Source AND s.`IsDefault` = 1
SET t.`IsDefault` = 1
WHERE t.`WarehouseId` = @Target;", new { Source = source, Target = target }, transaction);
            await cn.ExecuteAsync("DELETE FROM `TblUserWarehouseAccess` WHERE `WarehouseId` = @Source;",
                new { Source = source }, transaction);

            if (request.DeleteSource)
            {
                // Every warehouse reference has been repointed, so nothing hangs off the source
                // any more.
                await cn.ExecuteAsync("DELETE FROM `TblWarehouse` WHERE `Id` = @Source;", new { Source = source }, transaction);
                summary.SourceDeleted = true;
            }
            else
            {
                await cn.ExecuteAsync("UPDATE `TblWarehouse` SET `IsActive` = 0 WHERE `Id` = @Source;", new { Source = source }, transaction);
            }

            await ActivityLogHelper.LogAsync(cn, transaction, "Warehouse", target, "Merged",
                $"Warehouse '{summary.SourceName}' merged into '{summary.TargetName}': {summary.TotalRows} row(s) moved; " +
                (request.DeleteSource ? "source deleted." : "source deactivated."), request.UserId);

            transaction.Commit();
            // Set only after the commit succeeds. A failed commit goes to the catch, and no
            // summary is returned.
            summary.Merged = true;
            return summary;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            // The rollback undoes every step, activity log included. Callers get a plain Exception
            // with the original as InnerException, so a blocker's InvalidOperationException
            // arrives wrapped.
            throw new Exception(ex.Message, ex);
        }
    }

    private async Task EnsureRightsAsync(int userId, bool deleteSource)
    {
        if (!await IsUserAuthorizeAsync(userId, AppActivity.Warehouse, RightType.Modify))
            throw new UnauthorizedAccessException("Not authorised to merge warehouses. The Warehouse Modify right is required.");

        // Deactivating is reversible through the normal edit page, so Modify is enough; deleting
        // needs the explicit Delete right.
        if (deleteSource && !await IsUserAuthorizeAsync(userId, AppActivity.Warehouse, RightType.Delete))
            throw new UnauthorizedAccessException("Not authorised to delete warehouses. Untick 'Delete' to keep the merged warehouse as inactive.");
    }

    /// <summary>
    /// Works out what the merge will touch.
    /// </summary>
    private async Task<WarehouseMergeSummary> BuildSummaryAsync(IDbConnection cn, IDbTransaction? transaction,
        int source, int target)
    {
        var summary = new WarehouseMergeSummary();

        // Asking for the same id twice returns one row, so the dictionary never meets a duplicate
        // key when source equals target. Because of the inner join, a warehouse whose branch row
        // is missing reads as not found.
        var warehouses = (await cn.QueryAsync<(int Id, string Name, int BranchId, bool IsVirtual, string BranchName)>(@"
SELECT w.`Id`, w.`Name`, w.`BranchId`, w.`IsVirtual`, b.`Name` AS BranchName
FROM `TblWarehouse` w INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
WHERE w.`Id` IN @Ids;", new { Ids = new[] { source, target } }, transaction))
            .ToDictionary(w => w.Id);

        // All three checks run before returning, so every reason is reported at once.
        if (source == target)
            summary.Blockers.Add("Choose two different warehouses.");
        if (!warehouses.TryGetValue(source, out var src))
            summary.Blockers.Add("The warehouse to merge was not found.");
        if (!warehouses.TryGetValue(target, out var dst))
            summary.Blockers.Add("The warehouse to merge into was not found.");
        // src and dst hold default values when not found, so stop before reading their names.
        if (summary.Blockers.Any())
            return summary;

        summary.SourceName = src.Name;
        summary.TargetName = dst.Name;
        summary.BranchName = dst.BranchName;

        // Stock is per warehouse, so a cross-branch merge would silently move goods the wrong
        // side of a branch-level stock report. It is refused, not just warned about.
        if (src.BranchId != dst.BranchId)
            summary.Blockers.Add($"'{src.Name}' ({src.BranchName}) and '{dst.Name}' ({dst.BranchName}) " +
                                 "are in different branches. Only warehouses of the same branch can be merged.");

        if (src.IsVirtual != dst.IsVirtual)
            summary.Warnings.Add("One warehouse is virtual and the other is not; " +
                                 "the merged stock takes the target's setting.");

        // A van always references one warehouse.
        var vans = (await cn.QueryAsync<string>(@"
SELECT CONCAT(v.`VanName`, ' (', w.`Name`, ')') FROM `TblVan` v INNER JOIN `TblWarehouse` w ON w.`Id` = v.`WarehouseId`
WHERE v.`WarehouseId` IN @Ids;", new { Ids = new[] { source, target } }, transaction)).ToList();
        if (vans.Any())
            summary.Blockers.Add("Van warehouses cannot be merged: " + string.Join(", ", vans) + ".");

        // A transfer between the two warehouses will show the same warehouse in its
        // SourceWarehouseId/DestWarehouseId columns once one id is rewritten. Stock totals are
        // still correct; only that report label changes.
        // An uncompleted one (status Initiated) would become accept-able at the target afterwards,
        // which is worth a hard stop.
        var open = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblStockTransfer`
WHERE `Status` = @Initiated
  AND ((`SourceWarehouseId` = @Source AND `DestWarehouseId` = @Target) OR (`SourceWarehouseId` = @Target AND `DestWarehouseId` = @Source));",
            new { Initiated = (int)StockTransferStatus.Initiated, Source = source, Target = target }, transaction);
        if (open > 0)
            summary.Blockers.Add($"{open} stock transfer(s) between these warehouses are still waiting to be accepted. Accept or cancel them first.");

        // Any status other than Initiated counts here as past.
        var completed = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblStockTransfer`
WHERE `Status` <> @Initiated
  AND ((`SourceWarehouseId` = @Source AND `DestWarehouseId` = @Target) OR (`SourceWarehouseId` = @Target AND `DestWarehouseId` = @Source));",
            new { Initiated = (int)StockTransferStatus.Initiated, Source = source, Target = target }, transaction);
        if (completed > 0)
            summary.Warnings.Add($"{completed} past stock transfer(s) between these warehouses will show the " +
                                 "same warehouse on both sides (stock totals are unaffected).");

        // Every column that points at a warehouse, discovered from the database rather than a
        // hard-coded list, so a column added later is picked up without touching this file.
        var columns = await cn.QueryAsync<(string TableName, string ColumnName)>(@"
SELECT c.`TABLE_NAME`, c.`COLUMN_NAME`
FROM information_schema.COLUMNS c
INNER JOIN information_schema.TABLES t ON t.`TABLE_SCHEMA` = c.`TABLE_SCHEMA` AND t.`TABLE_NAME` = c.`TABLE_NAME` AND t.`TABLE_TYPE` = 'BASE TABLE'
WHERE c.`TABLE_SCHEMA` = DATABASE() AND c.`COLUMN_NAME` LIKE '%WarehouseId'
ORDER BY c.`TABLE_NAME`, c.`COLUMN_NAME`;", null, transaction);

        // Both columns of a stock transfer match the pattern, so a transfer from 5 to 9 ends up as
        // 9 to 9 when 5 is merged into 9.
        foreach (var (tableName, columnName) in columns)
        {
            if (tableName.Equals("TblWarehouse", StringComparison.OrdinalIgnoreCase)) continue;
            // A name outside the pattern is skipped silently, so its rows are neither counted nor
            // moved.
            if (!SafeName.IsMatch(tableName) || !SafeName.IsMatch(columnName)) continue;

            var rows = await cn.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM `{tableName}` WHERE `{columnName}` = @Source;",
                new { Source = source }, transaction, LongTimeout);
            // Only tables with rows are kept. The access and van tables may still be listed here,
            // though the merge loop skips them.
            if (rows > 0)
                summary.Tables.Add(new WarehouseMergeTableCount { Table = tableName, Column = columnName, Rows = rows });
        }

        return summary;
    }
}
