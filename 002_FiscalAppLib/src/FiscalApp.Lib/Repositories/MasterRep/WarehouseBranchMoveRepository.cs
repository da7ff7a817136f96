/*
 * Moves a warehouse from its current branch to another by restamping the branch of its documents,
 * their journal entries and account balance rows, its landed cost allocations and the warehouse
 * row itself. PreviewAsync and MoveAsync both check the Warehouse Modify right, open a transaction
 * and call BuildPlanAsync. BuildPlanAsync reads the schema and data into a MovePlan: per-table row
 * counts, blockers, warnings, and the journal entry and landed cost ids to restamp. A preview
 * always rolls back and returns that summary. A move throws if any blocker exists, otherwise it
 * runs the updates in a fixed order, logs the move and commits, or rolls everything back on any
 * failure.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    /// <summary>
    /// Moves a warehouse and its journal entries to another branch.
    ///
    /// Journal entries are stamped by RefType, so every table that posts journals is listed
    /// in <see cref="JournalDocuments"/>/<see cref="NoJournalTables"/> and checked — a table
    /// the list does not know about blocks the move instead of silently leaving journals
    /// behind. Nothing is posted during the move, so Stock Value vs GL stays as it was.
    /// </summary>
    public class WarehouseBranchMoveRepository : MasterBase, IWarehouseBranchMoveRepository
    {
        /// <summary>
        /// Command timeout in seconds (ten minutes), passed as Dapper's commandTimeout argument to
        /// the counting and bulk update statements that may touch many rows.
        /// </summary>
        private const int LongTimeout = 600;
        private const int ChunkSize = 1000;
        /// <summary>
        /// How many names ListOf prints before summarising the rest as "and N more".
        /// </summary>
        private const int MaxListed = 10;

        /// <summary>
        /// Supplies the branch ids the requesting user may access; BuildPlanAsync requires both the
        /// old and the new branch to be among them.
        /// </summary>
        private readonly IUserBranchAccessRepository _branchAccess;

        public WarehouseBranchMoveRepository(ITenantContext tenantContext, IUserBranchAccessRepository branchAccess)
            : base(tenantContext)
        {
            _branchAccess = branchAccess;
        }

        /// <summary>
        /// Returns the same summary MoveAsync would act on, blockers and warnings included, so a
        /// caller can show CanMove before asking for the move; exceptions from the plan propagate
        /// as thrown.
        /// </summary>
        public async Task<WarehouseBranchMoveSummary> PreviewAsync(int warehouseId, int targetBranchId, int userId)
        {
            // The rights check runs before any connection is opened, so an unauthorised user gets
            // UnauthorizedAccessException without a query being run.
            await EnsureRightsAsync(userId);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                var plan = await BuildPlanAsync(cn, transaction, warehouseId, targetBranchId, userId);
                return plan.Summary;
            }
            finally
            {
                // A preview never writes, so the transaction is only used for a consistent read.
                transaction.Rollback();
            }
        }

        /// <summary>
        /// Rebuilds the plan inside its own write transaction instead of trusting an earlier
        /// preview, so the ids and counts it writes are the ones read under this same transaction.
        /// </summary>
        public async Task<WarehouseBranchMoveSummary> MoveAsync(WarehouseBranchMoveRequest request)
        {
            // This check sits outside the try, so its UnauthorizedAccessException reaches the
            // caller unwrapped and no rollback is needed.
            await EnsureRightsAsync(request.UserId);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();

            int warehouseId = request.WarehouseId;
            int targetBranchId = request.TargetBranchId;

            try
            {
                var plan = await BuildPlanAsync(cn, transaction, warehouseId, targetBranchId, request.UserId);
                var summary = plan.Summary;
                // All blockers are joined with spaces into one message; the catch below rolls back
                // and rethrows it as a plain Exception with this as the inner exception.
                if (!summary.CanMove)
                {
                    throw new InvalidOperationException(string.Join(" ", summary.Blockers));
                }

                // The ids are sorted ascending, so chunks run in id order; each chunk restamps the
                // balance rows whose TrId is one of these journal entry ids and then the entries
                // themselves.
                foreach (var chunk in plan.JournalIds.Chunk(ChunkSize))
                {
                    await cn.ExecuteAsync(
                        "UPDATE `TblAccountBalance` SET `BranchId` = @Target WHERE `TrId` IN @Ids;",
                        new { Target = targetBranchId, Ids = chunk }, transaction, LongTimeout);
                    await cn.ExecuteAsync(
                        "UPDATE `TblJournalEntry` SET `BranchId` = @Target WHERE `Id` IN @Ids;",
                        new { Target = targetBranchId, Ids = chunk }, transaction, LongTimeout);
                }

                // Allocation ids are sent in one IN list, and the statement is skipped entirely
                // when the plan found none.
                if (plan.LandedCostIds.Any())
                {
                    await cn.ExecuteAsync(
                        "UPDATE `TblLandedCostAllocation` SET `BranchId` = @Target WHERE `Id` IN @Ids;",
                        new { Target = targetBranchId, Ids = plan.LandedCostIds }, transaction, LongTimeout);
                }

                // Only one of a user's warehouses may be the default in a branch.
                await cn.ExecuteAsync(@"
UPDATE `TblUserWarehouseAccess` a
INNER JOIN `TblUserWarehouseAccess` o ON o.`UserId` = a.`UserId` AND o.`BranchId` = @Target AND o.`IsDefault` = 1 AND o.`WarehouseId` <> @Warehouse
SET a.`IsDefault` = 0
WHERE a.`WarehouseId` = @Warehouse;",
                    new { Target = targetBranchId, Warehouse = warehouseId }, transaction);

                // Every table's own branch column follows its warehouse column.
                foreach (var grouping in summary.Tables.Where(t => t.Rows > 0
                    && !t.Table.Equals("TblLandedCostAllocation", StringComparison.OrdinalIgnoreCase)))
                {
                    // Derives the table's own branch column from the warehouse column, e.g.
                    // DestWarehouseId gives DestBranchId. Landed cost allocations are excluded
                    // above because their Column is TargetBillId, which BranchColumnFor would turn
                    // into TBranchId; they were already restamped by id.
                    string branchColumn = BranchColumnFor(grouping.Column);
                    // Table and column names cannot be SQL parameters, so they are interpolated;
                    // they come from information_schema and passed the SafeName filter. Rows
                    // already in the target branch are not touched.
                    string sql = $"UPDATE `{grouping.Table}` SET `{branchColumn}` = @Target WHERE `{grouping.Column}` = @Warehouse AND `{branchColumn}` <> @Target;";
                    await cn.ExecuteAsync(sql, new { Target = targetBranchId, Warehouse = warehouseId }, transaction, LongTimeout);
                }

                // The warehouse row is restamped here because BuildPlanAsync skips TblWarehouse in
                // its table scan.
                await cn.ExecuteAsync(
                    "UPDATE `TblWarehouse` SET `BranchId` = @Target WHERE `Id` = @Warehouse;",
                    new { Target = targetBranchId, Warehouse = warehouseId }, transaction);

                // Logged on the same transaction, so the log entry commits or rolls back together
                // with the move.
                await ActivityLogHelper.LogAsync(cn, transaction, "Warehouse", warehouseId, "Moved",
                    $"Warehouse '{summary.WarehouseName}' moved from branch '{summary.SourceBranchName}' to '{summary.TargetBranchName}': " +
                    $"{summary.TotalRows} document row(s) and {summary.JournalRows} journal row(s) moved.",
                    request.UserId);

                // Moved is set only after a successful commit; a summary returned from
                // PreviewAsync keeps its default.
                transaction.Commit();
                summary.Moved = true;
                return summary;
            }
            catch (Exception ex)
            {
                // Rolling back undoes every restamp, balance update and the log entry. The rethrow
                // keeps the message but replaces the exception type with Exception, keeping the
                // original as the inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Shared by preview and move; the Modify right on warehouses is the only right checked,
        /// and branch access is checked later as a blocker.
        /// </summary>
        private async Task EnsureRightsAsync(int userId)
        {
            if (!await IsUserAuthorizeAsync(userId, AppActivity.Warehouse, RightType.Modify))
            {
                throw new UnauthorizedAccessException("Not authorised to move warehouses. The Warehouse Modify right is required.");
            }
        }

        /// <summary>
        /// Cuts the last 11 characters (the length of "WarehouseId") and appends "BranchId":
        /// "WarehouseId" gives "BranchId", "SourceWarehouseId" gives "SourceBranchId". The cut is
        /// by length, so the suffix's letter case does not matter, but the name must be at least 11
        /// characters long.
        /// </summary>
        private static string BranchColumnFor(string warehouseColumn)
            => warehouseColumn[..^"WarehouseId".Length] + "BranchId";

        /// <summary>
        /// Works out what moves and what blocks the move, on the given transaction, without
        /// changing anything.
        /// </summary>
        private async Task<MovePlan> BuildPlanAsync(IDbConnection cn, IDbTransaction transaction,
            int warehouseId, int targetBranchId, int userId)
        {
            // Summary belongs to the plan, so every blocker and warning added below is returned
            // through plan.Summary.
            var plan = new MovePlan();
            var summary = plan.Summary;

            // Reused for every query that needs only @Warehouse and @Target; Dapper ignores
            // members a statement does not reference.
            var arguments = new { Warehouse = warehouseId, Target = targetBranchId };

            // With no matching row, QueryFirstOrDefaultAsync returns the default tuple, whose Id
            // of 0 is what marks "not found" below. The inner join means a warehouse whose branch
            // row is missing is treated as not found too.
            var warehouse = await cn.QueryFirstOrDefaultAsync<(int Id, string Name, int BranchId, string BranchName)>(@"
SELECT w.`Id`, w.`Name`, w.`BranchId`, b.`Name` AS BranchName
FROM `TblWarehouse` w INNER JOIN `TblBranch` b ON b.`Id` = w.`BranchId`
WHERE w.`Id` = @Warehouse;", arguments, transaction);
            // Null when no branch has that id.
            var targetBranchName = await cn.ExecuteScalarAsync<string>(
                "SELECT `Name` FROM `TblBranch` WHERE `Id` = @Target;", arguments, transaction);

            if (warehouse.Id == 0) summary.Blockers.Add("The warehouse was not found.");
            if (targetBranchName == null) summary.Blockers.Add("The branch to move to was not found.");
            // Every later step needs both names and the source branch, so missing records stop the
            // plan here with only these blockers.
            if (summary.Blockers.Any()) return plan;

            plan.SourceBranchId = warehouse.BranchId;
            summary.WarehouseName = warehouse.Name;
            summary.SourceBranchName = warehouse.BranchName;
            summary.TargetBranchName = targetBranchName;

            // Moving to the same branch is a blocker, which also guarantees that the source and
            // target branches differ in every query below.
            if (warehouse.BranchId == targetBranchId)
            {
                summary.Blockers.Add($"'{warehouse.Name}' is already in {targetBranchName}.");
                return plan;
            }

            // Lack of access adds a blocker but the plan continues, so the summary still shows
            // counts, other blockers and warnings.
            var accessible = await _branchAccess.GetAccessibleBranchIdsAsync(userId);
            if (!accessible.Contains(warehouse.BranchId) || !accessible.Contains(targetBranchId))
            {
                summary.Blockers.Add($"You need access to both {warehouse.BranchName} and {targetBranchName} to move this warehouse.");
            }

            // Every company table with a warehouse or branch column, INFORMATION_SCHEMA being the
            // only list that cannot go stale.
            var warehouseColumns = (await cn.QueryAsync<(string Table, string Column)>(@"
SELECT c.`TABLE_NAME`, c.`COLUMN_NAME`
FROM information_schema.COLUMNS c
INNER JOIN information_schema.TABLES t ON t.`TABLE_SCHEMA` = c.`TABLE_SCHEMA` AND t.`TABLE_NAME` = c.`TABLE_NAME` AND t.`TABLE_TYPE` = 'BASE TABLE'
WHERE c.`TABLE_SCHEMA` = DATABASE() AND (c.`COLUMN_NAME` LIKE '%WarehouseId' OR c.`COLUMN_NAME` LIKE '%BranchId')
ORDER BY c.`TABLE_NAME`, c.`COLUMN_NAME`;", null, transaction))
                .Where(c => SafeName.IsMatch(c.Table) && SafeName.IsMatch(c.Column))
                .ToList();
            // Lower-cased (table, column) pairs of both WarehouseId and BranchId columns, so
            // HasColumn can test case-insensitively whether a table has the branch column that
            // matches a warehouse column.
            var columnSet = warehouseColumns
                .Select(c => (c.Table.ToLowerInvariant(), c.Column.ToLowerInvariant()))
                .ToHashSet();

            bool HasColumn(string table, string column) => columnSet.Contains((table.ToLowerInvariant(), column.ToLowerInvariant()));

            var unknownTables = new List<string>();

            foreach (var (table, column) in warehouseColumns
                .Where(c => c.Column.EndsWith("WarehouseId", StringComparison.OrdinalIgnoreCase)))
            {
                // The warehouse row itself is updated separately at the end of MoveAsync.
                if (table.Equals("TblWarehouse", StringComparison.OrdinalIgnoreCase)) continue;

                string branchColumn = BranchColumnFor(column);
                // A table without its own branch column takes the branch of its warehouse,
                // so it follows the move.
                if (!HasColumn(table, branchColumn))
                {
                    continue;
                }

                // Counts only rows still outside the target branch; this is the same condition
                // MoveAsync's generic update uses, so Rows equals what it will change.
                int rows = await cn.ExecuteScalarAsync<int>(
                    $"SELECT COUNT(*) FROM `{table}` WHERE `{column}` = @Warehouse AND `{branchColumn}` <> @Target;",
                    arguments, transaction, LongTimeout);
                // A table with nothing to move is not listed and cannot block, even if neither
                // known list mentions it.
                if (rows == 0) continue;

                summary.Tables.Add(new WarehouseBranchMoveTableCount { Table = table, Column = column, Rows = rows });

                // Both lists compare case-insensitively; a table with moving rows but in neither
                // list cannot have its journal entries found, so it blocks the move.
                if (!JournalDocuments.ContainsKey(table) && !NoJournalTables.Contains(table))
                {
                    // A table with several warehouse columns, such as source and destination, can
                    // be added once per column.
                    unknownTables.Add(table);
                }
            }

            // Distinct removes the repeats that tables with several warehouse columns cause.
            if (unknownTables.Any())
            {
                summary.Blockers.Add("These tables use this warehouse, but the move does not know how their journal entries are posted: "
                    + string.Join(", ", unknownTables.Distinct()) + ". Nothing can be moved until they are added to WarehouseBranchMoveRepository.");
            }

            // ---- Lines inside an invoice that mix this warehouse with one of the
            // ---- branch's other warehouses: such a document cannot belong to one branch.

            await CheckLineWarehousesAsync(cn, transaction, summary, warehouseId, targetBranchId,
                HasColumn("TblInvoiceDetail", "WarehouseId"));

            // ---- Journal entries of the moving documents ----

            var journalIds = new HashSet<long>();
            // One query per journal-posting table with moving rows: journal entries are joined to
            // their document through RefTrId and matched on that table's RefType, skipping entries
            // already in the target branch.
            foreach (var grouping in summary.Tables.Where(t => JournalDocuments.ContainsKey(t.Table)))
            {
                var ids = await cn.QueryAsync<long>($@"
SELECT je.`Id`
FROM `TblJournalEntry` je
INNER JOIN `{grouping.Table}` d ON d.`Id` = je.`RefTrId`
WHERE je.`RefType` = @RefType AND d.`{grouping.Column}` = @Warehouse AND je.`BranchId` <> @Target;",
                    new { RefType = JournalDocuments[grouping.Table], arguments.Warehouse, arguments.Target },
                    transaction, LongTimeout);
                // A HashSet, so an entry reached through more than one table or column is counted
                // and updated once.
                journalIds.UnionWith(ids);
            }

            // Packing records post to the branch of the warehouse they pack in.
            var packingIds = await cn.QueryAsync<long>(@"
SELECT je.`Id`
FROM `TblJournalEntry` je
INNER JOIN `TblPackingRecord` pr ON pr.`Id` = je.`RefTrId`
WHERE je.`RefType` = 'PackingRecord' AND pr.`WarehouseId` = @Warehouse AND je.`BranchId` = @Source;",
                new { Warehouse = warehouseId, Source = warehouse.BranchId }, transaction, LongTimeout);
            // Unlike the query above, this one filters on the source branch, so packing entries
            // posted to any third branch are not moved.
            journalIds.UnionWith(packingIds);

            // Adds the stock transfer entries to the same set; anything it cannot place becomes a
            // warning.
            await AddStockTransferJournalAsync(cn, transaction, summary, journalIds, warehouseId, targetBranchId);

            // ---- Landed cost allocations of the moving bills ----

            var landedCosts = (await cn.QueryAsync<(int Id, string FullVchNo, int SourceBillBranchId)>(@"
SELECT lc.`Id`, lc.`FullVchNo`, sb.`BranchId`
FROM `TblLandedCostAllocation` lc
INNER JOIN `TblBillMaster` tb ON tb.`Id` = lc.`TargetBillId`
INNER JOIN `TblBillMaster` sb ON sb.`Id` = lc.`SourceExpenseBillId`
WHERE tb.`WarehouseId` = @Warehouse AND lc.`BranchId` <> @Target;", arguments, transaction, LongTimeout)).ToList();
            // Allocations are found through their target bill's warehouse, not through a column of
            // their own.
            if (landedCosts.Any())
            {
                // Kept as ids for MoveAsync's separate update. The table entry uses TargetBillId
                // as its column, which is why MoveAsync leaves this table out of its generic
                // per-column update.
                plan.LandedCostIds = landedCosts.Select(l => l.Id).ToList();
                summary.Tables.Add(new WarehouseBranchMoveTableCount { Table = "TblLandedCostAllocation", Column = "TargetBillId", Rows = landedCosts.Count });

                var landedCostIds = plan.LandedCostIds;
                // The allocations' own journal entries, matched by RefTrId on the allocation ids,
                // join the same set as the document entries.
                var allocationJournals = await cn.QueryAsync<long>(@"
SELECT `Id` FROM `TblJournalEntry` WHERE `RefType` = 'LandedCostAllocation' AND `RefTrId` IN @Ids AND `BranchId` <> @Target;",
                    new { Ids = landedCostIds, arguments.Target }, transaction, LongTimeout);
                journalIds.UnionWith(allocationJournals);

                // An allocation whose expense bill sits outside the target branch still moves;
                // this only becomes a warning.
                var crossBranch = landedCosts.Where(l => l.SourceBillBranchId != targetBranchId).Select(l => l.FullVchNo).ToList();
                if (crossBranch.Any())
                {
                    summary.Warnings.Add($"{crossBranch.Count} landed cost allocation(s) move with their bills, but the expense bill they came from stays in its own branch: {ListOf(crossBranch)}.");
                }
            }

            // Sorted so MoveAsync's chunks and the reconciliation check run in ascending id order;
            // JournalRows is the distinct count.
            plan.JournalIds = journalIds.OrderBy(id => id).ToList();
            summary.JournalRows = plan.JournalIds.Count;

            // Warnings come last because the reconciliation check needs the final journal id list.
            await AddWarningsAsync(cn, transaction, summary, plan, warehouseId, targetBranchId, targetBranchName);

            return plan;
        }

        /// <summary>
        /// Invoices carry a warehouse on every line, so an invoice that mixes this warehouse
        /// with another warehouse of the old branch has no single branch to move to.
        /// </summary>
        private static async Task CheckLineWarehousesAsync(IDbConnection cn, IDbTransaction transaction,
            WarehouseBranchMoveSummary summary, int warehouseId, int targetBranchId, bool invoiceHasLineWarehouse)
        {
            // Skipped when the schema scan found no WarehouseId column on TblInvoiceDetail.
            if (!invoiceHasLineWarehouse) return;

            // Two cases. First, the invoice header is this warehouse but a line uses another
            // warehouse outside the target branch. Second, a line uses this warehouse while the
            // header names another warehouse or none (MySQL <=> treats null as a value), and the
            // invoice is not in the target branch. A line whose warehouse row is missing yields a
            // null branch there, which matches no comparison.
            var mixed = (await cn.QueryAsync<string>(@"
SELECT DISTINCT m.`FullVchNo`
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
LEFT JOIN `TblWarehouse` lw ON lw.`Id` = d.`WarehouseId`
WHERE (m.`WarehouseId` = @Warehouse AND d.`WarehouseId` IS NOT NULL AND d.`WarehouseId` <> @Warehouse AND lw.`BranchId` <> @Target)
   OR (d.`WarehouseId` = @Warehouse AND NOT (m.`WarehouseId` <=> @Warehouse) AND m.`BranchId` <> @Target)
ORDER BY m.`FullVchNo`;", new { Warehouse = warehouseId, Target = targetBranchId }, transaction, LongTimeout)).ToList();
            // Blocks the move; the first ten voucher numbers are listed by ListOf.
            if (mixed.Any())
            {
                summary.Blockers.Add($"{mixed.Count} invoice(s) take stock from this warehouse and from another warehouse of the old branch on different lines, " +
                    $"so they cannot belong to one branch after the move: {ListOf(mixed)}. Move those lines to one warehouse first.");
            }
        }

        /// <summary>
        /// A stock transfer posts an 'Out' entry at the source and an 'In' entry at the
        /// destination. Transfers within one branch may post cost correction entries too.
        /// Whatever cannot be put with the moving warehouse is reported, not left behind silently.
        /// </summary>
        private static async Task AddStockTransferJournalAsync(IDbConnection cn, IDbTransaction transaction,
            WarehouseBranchMoveSummary summary, HashSet<long> journalIds, int warehouseId, int targetBranchId)
        {
            // Only @Warehouse and @Target are bound; the branch comparisons come from the
            // transfer's own source and destination columns.
            var arguments = new { Warehouse = warehouseId, Target = targetBranchId };

            // Source side: entries posted at the transfer's source branch. A cross-branch transfer
            // contributes all such entries; a same-branch transfer only those whose narration ends
            // in " - Out" or reads "Reversal of ... - Cancelled". COALESCE makes a null narration
            // fail every pattern.
            journalIds.UnionWith(await cn.QueryAsync<long>(@"
SELECT je.`Id`
FROM `TblJournalEntry` je
INNER JOIN `TblStockTransfer` st ON st.`Id` = je.`RefTrId`
WHERE je.`RefType` = 'StockTransfer' AND st.`SourceWarehouseId` = @Warehouse AND st.`SourceBranchId` <> @Target
  AND je.`BranchId` = st.`SourceBranchId`
  AND (st.`DestBranchId` <> st.`SourceBranchId`
       OR COALESCE(je.`Narration`, '') LIKE '% - Out'
       OR COALESCE(je.`Narration`, '') LIKE 'Reversal of % - Cancelled');", arguments, transaction, LongTimeout));

            // Destination side, built the same way: all entries at the destination branch of a
            // cross-branch transfer, or only those ending in " - In" for a same-branch transfer.
            journalIds.UnionWith(await cn.QueryAsync<long>(@"
SELECT je.`Id`
FROM `TblJournalEntry` je
INNER JOIN `TblStockTransfer` st ON st.`Id` = je.`RefTrId`
WHERE je.`RefType` = 'StockTransfer' AND st.`DestWarehouseId` = @Warehouse AND st.`DestBranchId` <> @Target
  AND je.`BranchId` = st.`DestBranchId`
  AND (st.`SourceBranchId` <> st.`DestBranchId`
       OR COALESCE(je.`Narration`, '') LIKE '% - In');", arguments, transaction, LongTimeout));

            // Same-branch transfer entries that match none of the three narration patterns; these
            // are not added to the set and are reported by voucher number instead.
            var crossBranch = (await cn.QueryAsync<string>(@"
SELECT DISTINCT st.`FullVchNo`
FROM `TblJournalEntry` je
INNER JOIN `TblStockTransfer` st ON st.`Id` = je.`RefTrId`
WHERE je.`RefType` = 'StockTransfer' AND (st.`SourceWarehouseId` = @Warehouse OR st.`DestWarehouseId` = @Warehouse)
  AND st.`SourceBranchId` = st.`DestBranchId` AND st.`SourceBranchId` <> @Target
  AND je.`BranchId` = st.`SourceBranchId`
  AND COALESCE(je.`Narration`, '') NOT LIKE '% - Out'
  AND COALESCE(je.`Narration`, '') NOT LIKE '% - In'
  AND COALESCE(je.`Narration`, '') NOT LIKE 'Reversal of % - Cancelled'
ORDER BY st.`FullVchNo`;", arguments, transaction, LongTimeout)).ToList();
            // A warning, not a blocker: the move still proceeds and these entries keep the old
            // branch.
            if (crossBranch.Any())
            {
                summary.Warnings.Add($"{crossBranch.Count} stock transfer(s) within the old branch have cost correction entries that cannot be split between the two sides; " +
                    $"they stay in the old branch: {ListOf(crossBranch)}. Check Stock Value vs GL afterwards and run a Cost Re-post if it shows a difference.");
            }
        }

        /// <summary>
        /// Adds only warnings, never blockers, so nothing found here stops a move.
        /// </summary>
        private async Task AddWarningsAsync(IDbConnection cn, IDbTransaction transaction,
            WarehouseBranchMoveSummary summary, MovePlan plan, int warehouseId, int targetBranchId, string targetBranchName)
        {
            // Only @Warehouse and @Target are used by the queries below.
            var arguments = new { Warehouse = warehouseId, Target = targetBranchId };

            // Stock documents outside the known posting lists.
            var otherStock = (await cn.QueryAsync<string>(
                "SELECT DISTINCT `RefType` FROM `TblStockLedger` WHERE `WarehouseId` = @Warehouse;",
                arguments, transaction, LongTimeout))
                .Where(t => !StockRefTypes.Any(k => t.Equals(k, StringComparison.OrdinalIgnoreCase)
                    || t.Equals(k + "Cancel", StringComparison.OrdinalIgnoreCase))).ToList();
            // Ledger RefTypes not among StockRefTypes or one of them with "Cancel" appended,
            // compared case-insensitively: "InvoiceCancel" counts as known, while any other
            // RefType is listed here.
            if (otherStock.Any())
            {
                summary.Warnings.Add("Stock rows of " + string.Join(", ", otherStock) +
                    " are kept, but any journal entries of those documents stay in the old branch.");
            }

            // Payments and receipts carry no warehouse - they follow the document they settle.
            int branchMixingPayments = await cn.ExecuteScalarAsync<int>(@"
SELECT
  (SELECT COUNT(DISTINCT p.`Id`) FROM `TblCustomerPaymentDetail` d
     INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
     INNER JOIN `TblInvoiceMaster` i ON i.`Id` = d.`InvoiceId`
   WHERE i.`WarehouseId` = @Warehouse AND p.`BranchId` <> @Target)
+ (SELECT COUNT(DISTINCT p.`Id`) FROM `TblPDCReceiptDetail` d
     INNER JOIN `TblPDCReceipt` p ON p.`Id` = d.`PDCReceiptId`
     INNER JOIN `TblInvoiceMaster` i ON i.`Id` = d.`InvoiceId`
   WHERE i.`WarehouseId` = @Warehouse AND p.`BranchId` <> @Target)
+ (SELECT COUNT(DISTINCT p.`Id`) FROM `TblVendorPaymentDetail` d
     INNER JOIN `TblVendorPaymentMaster` p ON p.`Id` = d.`PaymentId`
     INNER JOIN `TblBillMaster` b ON b.`Id` = d.`BillId`
   WHERE b.`WarehouseId` = @Warehouse AND p.`BranchId` <> @Target)
+ (SELECT COUNT(DISTINCT p.`Id`) FROM `TblPDCPaymentDetail` d
     INNER JOIN `TblPDCPayment` p ON p.`Id` = d.`PDCPaymentId`
     INNER JOIN `TblBillMaster` b ON b.`Id` = d.`BillId`
   WHERE b.`WarehouseId` = @Warehouse AND p.`BranchId` <> @Target);", arguments, transaction, LongTimeout);
            // Sum of four separate distinct counts (customer payments, PDC receipts, vendor
            // payments, PDC payments). A payment settling several moving documents counts once
            // within its own table.
            if (branchMixingPayments > 0)
            {
                summary.Warnings.Add($"{branchMixingPayments} payment(s)/receipt(s) settle invoices or bills that move, but payments have no warehouse and stay in their own branch. " +
                    "Branch-wise receivable/payable balances will show the document in one branch and its payment in the other; company totals are unchanged.");
            }

            // Bills built from goods receipt lines of this warehouse whose own header warehouse
            // differs or is null, and that are not already in the target branch.
            int billStaysBehind = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT b.`Id`)
FROM `TblBillDetail` bd
INNER JOIN `TblBillMaster` b ON b.`Id` = bd.`BillId`
INNER JOIN `TblGoodsReceiptDetail` gd ON gd.`Id` = bd.`SourceGoodsReceiptDetailId`
INNER JOIN `TblGoodsReceiptMaster` g ON g.`Id` = gd.`GoodsReceiptId`
WHERE g.`WarehouseId` = @Warehouse AND NOT (b.`WarehouseId` <=> @Warehouse) AND b.`BranchId` <> @Target;",
                arguments, transaction, LongTimeout);
            // The same warehouse comparison is null-safe, so bills without a header warehouse are
            // included in this count.
            if (billStaysBehind > 0)
            {
                summary.Warnings.Add($"{billStaysBehind} bill(s) without this warehouse were made from goods receipts that move; they stay in their branch, so the GRNI account will " +
                    "show the receipt in one branch and the bill in the other.");
            }

            // The sales-side counterpart: invoices built from this warehouse's delivery note lines
            // that do not carry this warehouse themselves.
            int invoiceStaysBehind = await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(DISTINCT i.`Id`)
FROM `TblInvoiceDetail` id
INNER JOIN `TblInvoiceMaster` i ON i.`Id` = id.`InvoiceId`
INNER JOIN `TblDeliveryNoteDetail` dd ON dd.`Id` = id.`SourceDeliveryNoteDetailId`
INNER JOIN `TblDeliveryNoteMaster` dn ON dn.`Id` = dd.`DeliveryNoteId`
WHERE dn.`WarehouseId` = @Warehouse AND NOT (i.`WarehouseId` <=> @Warehouse) AND i.`BranchId` <> @Target;",
                arguments, transaction, LongTimeout);
            // Reported only; these invoices keep their branch.
            if (invoiceStaysBehind > 0)
            {
                summary.Warnings.Add($"{invoiceStaysBehind} invoice(s) without this warehouse were made from delivery notes that move; they stay in their branch.");
            }

            // Bank reconciliations stamp the lines cleared in them.
            var reconciliations = new HashSet<string>();
            // Chunked like MoveAsync's updates because the list of journal ids can be large; only
            // reconciliations with the Status value in the query are looked up.
            foreach (var chunk in plan.JournalIds.Chunk(ChunkSize))
            {
                var rows = await cn.QueryAsync<string>(@"
SELECT DISTINCT r.`FullVchNo`
FROM `TblBankReconciliationLine` l
INNER JOIN `TblBankReconciliation` r ON r.`Id` = l.`ReconciliationId`
WHERE r.`Status` = 2 AND l.`JournalEntryId` IN @Ids;", new { Ids = chunk }, transaction, LongTimeout);
                // The set removes voucher numbers repeated across chunks; they are sorted before
                // listing.
                reconciliations.UnionWith(rows);
            }
            if (reconciliations.Any())
            {
                summary.Warnings.Add("Some moving journal lines are cleared in completed bank reconciliations of the old branch (" +
                    ListOf(reconciliations.OrderBy(r => r).ToList()) + "). The reconciliations stay as they are; the lines will show under the new branch.");
            }

            // A van works from one warehouse and reads one branch's route.
            var vansOutside = (await cn.QueryAsync<string>(@"
SELECT CONCAT(v.`VanName`, ' (route ', r.`RouteName`, ')')
FROM `TblVan` v INNER JOIN `TblRoute` r ON r.`Id` = v.`RouteId`
WHERE v.`WarehouseId` = @Warehouse AND r.`BranchId` <> @Target;", arguments, transaction)).ToList();
            // A van counts when its warehouse is this one and its route's branch is not the
            // target.
            if (vansOutside.Any())
            {
                summary.Warnings.Add($"The van moves to {targetBranchName}, but its default route belongs to another branch: {string.Join(", ", vansOutside)}. Change the route afterwards.");
            }

            // Users who can use the warehouse but have no right to the new branch.
            var orphaned = (await cn.QueryAsync<string>(@"
SELECT u.`Name`
FROM `TblUserWarehouseAccess` a
INNER JOIN `TblAppUser` u ON u.`Id` = a.`UserId`
WHERE a.`WarehouseId` = @Warehouse AND u.`HasAllBranchAccess` = 0
  AND NOT EXISTS (SELECT 1 FROM `TblUserBranchAccess` b WHERE b.`UserId` = a.`UserId` AND b.`BranchId` = @Target)
ORDER BY u.`Name`;", arguments, transaction)).ToList();
            // Users without the all-branch flag and without a branch access row for the target
            // branch.
            if (orphaned.Any())
            {
                summary.Warnings.Add($"{orphaned.Count} user(s) can use this warehouse but have no access to {targetBranchName}, so they will not see it until they are given access: {ListOf(orphaned)}.");
            }
        }

        /// <summary>
        /// For 13 items it prints the first ten joined by commas, followed by " and 3 more"; for
        /// ten or fewer there is no suffix.
        /// </summary>
        private static string ListOf(IReadOnlyCollection<string> items)
            => string.Join(", ", items.Take(MaxListed)) + (items.Count > MaxListed ? $" and {items.Count - MaxListed} more" : "");

        /// <summary>
        /// Document tables and the RefType their journal entries are posted under, so the
        /// documents to move are looked up from their own tables and matched on RefType.
        /// </summary>
        private static readonly Dictionary<string, string> JournalDocuments = new(StringComparer.OrdinalIgnoreCase)
        {
            ["TblInvoiceMaster"] = "Invoice",
            ["TblDeliveryNoteMaster"] = "DeliveryNote",
            ["TblCreditNoteMaster"] = "CreditNote",
            ["TblGoodsReceiptMaster"] = "GoodsReceipt",
            ["TblBillMaster"] = "Bill",
            ["TblVendorCreditMaster"] = "VendorCredit",
            ["TblInventoryAdjustment"] = "InventoryAdjustment",
            ["TblInventoryUsage"] = "InventoryUsage",
            ["TblBuildAssembly"] = "BuildAssembly",
        };

        /// <summary>
        /// Carry a `WarehouseId`/`BranchId` column and are allowed to move without a
        /// journal lookup of their own.
        /// </summary>
        private static readonly HashSet<string> NoJournalTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "TblUserWarehouseAccess",
            "TblVan",
            "TblInventoryRequest",
            "TblStockTransfer",
            "TblStockCount",
        };

        /// <summary>
        /// The nine RefType values plus StockTransfer and PackingRecord, eleven in all. Static
        /// fields initialise in textual order, so this must stay below JournalDocuments or it would
        /// read a null dictionary.
        /// </summary>
        private static readonly string[] StockRefTypes = JournalDocuments.Values.Concat(new[] { "StockTransfer", "PackingRecord" }).ToArray();

        /// <summary>
        /// Letters, digits and underscore only; schema names with any other character are dropped,
        /// so such a table is neither counted, moved nor reported as unknown.
        /// </summary>
        private static readonly Regex SafeName = new Regex("^[A-Za-z0-9_]+$");

        /// <summary>
        /// What a preview/move will change, gathered inside one transaction.
        /// </summary>
        private sealed class MovePlan
        {
            /// <summary>
            /// The warehouse's branch before the move, set once both records are found.
            /// </summary>
            public int SourceBranchId { get; set; }
            /// <summary>
            /// Created with the plan, so it exists even when BuildPlanAsync returns early with
            /// blockers.
            /// </summary>
            public WarehouseBranchMoveSummary Summary { get; } = new WarehouseBranchMoveSummary();
            /// <summary>
            /// Starts empty, so MoveAsync's Any check skips the allocation update when none were
            /// found.
            /// </summary>
            public List<int> LandedCostIds { get; set; } = new List<int>();
            /// <summary>
            /// Distinct, ascending journal entry ids; MoveAsync and the reconciliation check both
            /// walk it in chunks of ChunkSize.
            /// </summary>
            public List<long> JournalIds { get; set; } = new List<long>();
        }
    }
}
