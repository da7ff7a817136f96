/*
 * Stores and posts inventory usage vouchers, which take stock out of one warehouse, debit its cost
 * to the usage account (AccId) and credit each item's asset account. A record is saved either as
 * Draft, where lines and batch picks are only stored, or under another status, where
 * SaveDetailsAndMaybePostAsync writes stock-out rows, reads back the cost they carried and books a
 * balanced journal pair per line. AddAsync and UpdateAsync share that helper, and UpdateAsync
 * first wipes the old lines and draft batch rows. Each write method runs on one connection and one
 * transaction, so a thrown error rolls back header, lines, stock and journal together. Posted
 * records can only be cancelled, and Draft records only deleted.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;

namespace FiscalApp.Lib.Repositories.InventoryRepo;

/// <summary>
/// Holds no state of its own beyond what the base constructor keeps. SqlQuery is reassigned before
/// every statement, so each query string is valid only until the next assignment.
/// </summary>
public class InventoryUsageRepository : ItemTransactionRepoBase, IInventoryUsageRepository
{
    public InventoryUsageRepository(
        ITenantContext tenantContext,
        IMasterRepository<Item> itemRepo,
        IMasterRepository<FiscalApp.Models.MasterModels.Unit> unitRepo)
        : base(tenantContext, itemRepo, unitRepo)
    {
    }

    /// <summary>
    /// Checks only header fields and that Details is non-empty. AccId is not required here because
    /// posting fills it from preferences, and lines with ItemId 0 pass this check but are dropped
    /// later when lines are saved.
    /// </summary>
    private void Validate(InventoryUsageMaster model)
    {
        if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
        if (model.WarehouseId <= 0) throw new InvalidOperationException("Warehouse is required.");
        if (model.Details == null || !model.Details.Any()) throw new InvalidOperationException("At least one item line is required.");
    }

    #region Create

    public async Task<bool> AddAsync(InventoryUsageMaster model)
    {
        // The rights check and Validate run before the connection opens, so a rejected request
        // never starts a transaction.
        await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.InventoryUsage, "inventory usages");
        Validate(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Whatever VchTypeId the caller sent is overwritten, and it has to be set before
            // AssignVoucherNoAsync because that call takes it.
            model.VchTypeId = (int)Vch.InventoryUsage;

            // Runs on the open transaction, before the header insert that stores both returned
            // values.
            var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId,
                "TblInventoryUsage", "VchNo");
            model.VchNo = vchNo;
            model.FullVchNo = fullVchNo;

            // LAST_INSERT_ID is read on the same connection in the same batch, so it yields the Id
            // of this header row.
            SqlQuery = @"
INSERT INTO `TblInventoryUsage` (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `AccId`, `Reason`, `Status`, `Note`, `UserIdAdd`)
VALUES (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @AccId, @Reason, @Status, @Note, @UserIdAdd);
SELECT LAST_INSERT_ID();";
            // Reason and Status are cast to int for their columns, and UpdateAsync uses the same
            // casts.
            int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
            {
                model.VchTypeId,
                model.VchNo,
                model.FullVchNo,
                model.VchDateTime,
                model.BranchId,
                model.WarehouseId,
                model.AccId,
                Reason = (int)model.Reason,
                Status = (int)model.Status,
                model.Note,
                model.UserIdAdd
            }, transaction);
            // The new Id must be on the model before SaveDetailsAndMaybePostAsync, which stamps it
            // into each line's UsageId and uses it as the stock and journal reference.
            model.Id = newId;

            await SaveDetailsAndMaybePostAsync(cn, transaction, model);
            // Any status other than Draft is logged as "Posted".
            await ActivityLogHelper.LogAsync(cn, transaction, "InventoryUsage", newId,
                model.Status == InventoryUsageStatus.Draft ? "DraftCreated" : "Posted",
                $"Inventory Usage {model.FullVchNo} saved as {model.Status}.", model.UserIdAdd);
            transaction.Commit();
            return newId > 0;
        }
        catch (Exception ex)
        {
            // Every failure is rolled back and rethrown as a plain Exception with the same message
            // and the original as InnerException, including InvalidOperationException from inside
            // the block. Callers that catch InvalidOperationException by type will therefore not
            // see those errors.
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    #endregion

    #region Update

    public async Task<bool> UpdateAsync(InventoryUsageMaster model)
    {
        // Checked before the connection opens, like in AddAsync.
        await EnsureModifyRightAsync(model.UserIdModify, AppActivity.InventoryUsage, "TblInventoryUsage", model.Id, "inventory usage", true);
        Validate(model);

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Status comes from the database, not from the model, so the edit rule follows the
            // stored state. Posted and Cancelled rows are refused, and only other statuses such as
            // Draft reach the update.
            SqlQuery = "SELECT `Status` FROM `TblInventoryUsage` WHERE `Id` = @Id;";
            var existingStatus = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = model.Id }, transaction);
            if (existingStatus == null) throw new InvalidOperationException("Not found.");
            if (existingStatus.Value == (int)InventoryUsageStatus.Posted)
                throw new InvalidOperationException("Posted Inventory Usage cannot be edited. Cancel it instead.");
            if (existingStatus.Value == (int)InventoryUsageStatus.Cancelled)
                throw new InvalidOperationException("Cancelled Inventory Usage cannot be edited.");

            // VchNo, FullVchNo and VchTypeId are not in the SET list, so the number assigned in
            // AddAsync is kept. The log text below still uses model.FullVchNo as the caller sent
            // it.
            SqlQuery = @"
UPDATE `TblInventoryUsage` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `AccId` = @AccId,
    `Reason` = @Reason, `Status` = @Status, `Note` = @Note, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
            // rows comes from the header update, before lines are replaced, and becomes the return
            // value.
            int rows = await cn.ExecuteAsync(SqlQuery, new
            {
                model.VchDateTime,
                model.BranchId,
                model.WarehouseId,
                model.AccId,
                Reason = (int)model.Reason,
                Status = (int)model.Status,
                model.Note,
                model.UserIdModify,
                model.Id
            }, transaction);

            // Batch rows must go first because they are found through the detail Ids. Deleting the
            // details first would leave the subquery empty and the batch rows behind.
            SqlQuery = @"DELETE FROM `TblInventoryUsageDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblInventoryUsageDetail` WHERE `UsageId` = @Id);";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

            SqlQuery = "DELETE FROM `TblInventoryUsageDetail` WHERE `UsageId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

            // Lines are rebuilt from the model. If Status changed to a non-Draft value, this call
            // also posts stock and journals.
            await SaveDetailsAndMaybePostAsync(cn, transaction, model);

            // A save that leaves Draft is logged as created from the draft, and one that stays
            // Draft is logged as a modification. The user falls back to UserIdAdd when
            // UserIdModify is null.
            if (model.Status != InventoryUsageStatus.Draft)
                await ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "InventoryUsage",
                    model.Id, $"Inventory Usage {model.FullVchNo}", model.UserIdModify ?? model.UserIdAdd);
            else
                await ActivityLogHelper.LogAsync(cn, transaction, "InventoryUsage", model.Id,
                    "DraftModified", $"Inventory Usage {model.FullVchNo} — status now {model.Status}.",
                    model.UserIdModify ?? model.UserIdAdd);

            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Writes the lines for header model.Id and, unless Status is Draft, posts them. The posting
    /// path keeps lines with an item and a positive Qty and checks batch totals. It then defaults
    /// the account, inserts lines with Cost 0, posts stock out for all of them, reads each line's
    /// cost back and stores it, and books Dr usage account / Cr asset account. It must run inside
    /// the caller's transaction, after the header row exists.
    /// </summary>
    private async Task SaveDetailsAndMaybePostAsync(IDbConnection cn, IDbTransaction transaction, InventoryUsageMaster model)
    {
        // Numbering restarts at 1 on each save and counts only kept lines, so skipped lines leave
        // no gap. With lines [A, blank, B], A gets 1 and B gets 2.
        var lineNo = 1;

        if (model.Status != InventoryUsageStatus.Draft)
        {
            // On this path, lines with Qty 0 or no item are neither saved nor posted. The draft
            // path, unlike this one, keeps zero-Qty lines.
            var inputLines = model.Details.Where(l => l.ItemId > 0 && l.Qty > 0).ToList();
            if (!inputLines.Any())
                throw new InvalidOperationException("At least one line must have Qty greater than zero.");

            var preferences = await GetPreferencesAsync();
            if (preferences == null)
                throw new Exception("Could not load preference!");

            // With auto allocation, the picked batches may total less than Qty but never more;
            // without it they must match exactly. For Qty 10, picks of 4+6 pass both modes, 4+3
            // passes only with auto, and 12 fails both.
            foreach (var line in inputLines.Where(l => l.TrackingMethod == InventoryTrackingMethod.Batch))
            {
                decimal totalBatch = line.BatchAllocations.Sum(a => a.Qty);
                if (preferences.IsAutoBatchAllocation ? totalBatch > line.Qty : totalBatch != line.Qty)
                    throw new InvalidOperationException($"Batch allocation for '{line.ItemName}' must equal {line.Qty:N2} (currently {totalBatch:N2}).");
            }

            var adapterLines = new List<StockPostingAdapterLine>();
            var journalEntries = new List<FiscalApp.Models.TransModels.FinancialModels.JournalEntry>();

            // The header row already holds the old AccId, so the default from preferences is
            // written back to it as well as to the model the journal lines use below.
            if (model.AccId <= 0)
            {
                int? defaultAccId = preferences.AccIdInventoryUsage;
                if (defaultAccId == null || defaultAccId <= 0)
                    throw new InvalidOperationException("Default Inventory Usage account is not configured in Preferences.");
                model.AccId = defaultAccId.Value;

                SqlQuery = "UPDATE `TblInventoryUsage` SET `AccId` = @AccId WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { model.AccId, model.Id }, transaction);
            }

            foreach (var line in inputLines)
            {
                line.UsageId = model.Id;
                line.LineNo = lineNo++;
                // Cost is stored as 0 first because it is known only after stock posting; the
                // second loop writes the real value.
                line.Cost = 0;

                var fullItem = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                // First throws if the line's UnitId is not among the item's units, which rolls
                // back the whole save.
                var inputUnit = fullItem.Units.First(u => u.UnitId == line.UnitId);

                SqlQuery = @"
INSERT INTO `TblInventoryUsageDetail` (`UsageId`, `LineNo`, `ItemId`, `UnitId`, `Qty`, `Cost`)
VALUES (@UsageId, @LineNo, @ItemId, @UnitId, @Qty, @Cost);
SELECT LAST_INSERT_ID();";
                // The line object itself is the parameter set, so its UsageId, LineNo, ItemId,
                // UnitId, Qty and Cost properties supply the values.
                int newDetailId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                line.Id = newDetailId;

                // Each adapter line carries the new detail Id, which ties the posted stock rows
                // back to this line. The cost lookup below is keyed by that Id.
                adapterLines.Add(new StockPostingAdapterLine
                {
                    Id = line.Id,
                    LineNo = line.LineNo,
                    ItemId = line.ItemId,
                    ItemName = line.ItemName,
                    UnitId = line.UnitId,
                    Qty = line.Qty,
                    SelectedItem = fullItem,
                    SelectedUnit = inputUnit,
                    BatchAllocations = line.BatchAllocations
                });
            }

            // Stock for all lines is posted in one call, dated VchDateTime, with the usage Id as
            // reference.
            await PostStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime, model.Id,
                "InventoryUsage", adapterLines, preferences);

            // Returns the outflow value per detail Id, and a line with no entry gets 0 from
            // GetValueOrDefault.
            var costsByDetail = await GetPostedValueByDetailAsync(cn, transaction, "InventoryUsage",
                model.Id, StockFlow.Out);

            foreach (var line in inputLines)
            {
                line.Cost = costsByDetail.GetValueOrDefault(line.Id);

                SqlQuery = "UPDATE `TblInventoryUsageDetail` SET `Cost` = @Cost WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { line.Cost, line.Id }, transaction);

                SqlQuery = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                var assetId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { line.ItemId }, transaction);
                // Lines whose item has no asset account, or whose cost is 0, get no journal
                // entries. For a cost of 150 the pair is Dr AccId 150 and Cr the asset account
                // 150, so each pair balances by itself.
                if (assetId != null && line.Cost > 0)
                {
                    journalEntries.Add(new FiscalApp.Models.TransModels.FinancialModels.JournalEntry
                    {
                        TranDate = model.VchDateTime,
                        AccId = model.AccId,
                        DrAmount = line.Cost,
                        CrAmount = 0,
                        RefType = "InventoryUsage",
                        RefTrId = model.Id,
                        Narration = $"Inventory Usage {model.FullVchNo} - {line.ItemName}",
                        BranchId = model.BranchId,
                        ItemId = line.ItemId
                    });

                    journalEntries.Add(new FiscalApp.Models.TransModels.FinancialModels.JournalEntry
                    {
                        TranDate = model.VchDateTime,
                        AccId = assetId.Value,
                        DrAmount = 0,
                        CrAmount = line.Cost,
                        RefType = "InventoryUsage",
                        RefTrId = model.Id,
                        Narration = $"Inventory Usage {model.FullVchNo} - {line.ItemName}",
                        BranchId = model.BranchId,
                        ItemId = line.ItemId
                    });
                }
            }

            // All pairs are posted together, after every line has been costed.
            await PostJournalEntriesAsync1(cn, transaction, journalEntries, false);
        }
        else
        {
            // Draft path: Qty is not checked, stock and journals are left untouched, and Cost is
            // stored as 0.
            var draftLines = model.Details.Where(l => l.ItemId > 0).ToList();

            foreach (var line in draftLines)
            {
                line.UsageId = model.Id;
                line.LineNo = lineNo++;

                SqlQuery = @"
INSERT INTO `TblInventoryUsageDetail` (`UsageId`, `LineNo`, `ItemId`, `UnitId`, `Qty`, `Cost`)
VALUES (@UsageId, @LineNo, @ItemId, @UnitId, @Qty, 0);
SELECT LAST_INSERT_ID();";
                int newDetailId = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);
                line.Id = newDetailId;

                // Batch picks go to the draft batch table so that GetByIdAsync can return them
                // while the record stays Draft.
                foreach (var alloc in line.BatchAllocations)
                {
                    SqlQuery = "INSERT INTO `TblInventoryUsageDraftBatch` (`DetailId`, `BatchNumber`, `Qty`) VALUES (@DetailId, @BatchNumber, @Qty);";
                    await cn.ExecuteAsync(SqlQuery, new { DetailId = newDetailId, alloc.BatchNumber, alloc.Qty }, transaction);
                }
            }
        }
    }

    #endregion

    #region Read

    /// <summary>
    /// Loads the header, then the lines by LineNo, then the batch picks. INNER JOINs on branch and
    /// warehouse make a row whose branch or warehouse is missing read as not found. The account is
    /// a LEFT JOIN, so AccId 0 still loads.
    /// </summary>
    public async Task<InventoryUsageMaster?> GetByIdAsync(int id)
    {
        SqlQuery = @"
SELECT iu.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName, a.`AccName`
FROM `TblInventoryUsage` iu
INNER JOIN `TblBranch` b ON iu.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON iu.`WarehouseId` = w.`Id`
LEFT JOIN `TblAccount` a ON iu.`AccId` = a.`Id`
WHERE iu.`Id` = @Id;";
        var master = await GetDataSingleAsync<InventoryUsageMaster>(SqlQuery, new { Id = id });
        if (master == null) return null;

        SqlQuery = @"
SELECT d.*, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`, u.`Code` AS UnitCode
FROM `TblInventoryUsageDetail` d
INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`UsageId` = @Id ORDER BY d.`LineNo` ASC;";
        master.Details = (await GetDataListAsync<InventoryUsageDetail>(SqlQuery, new { Id = id })).ToList();

        // Only Batch-tracked lines get allocations. Drafts read the stored picks, and any other
        // status sums ledger rows with RefType 'InventoryUsage' and Flow -1 per batch. Rows
        // written under another RefType, such as the one passed when cancelling, are therefore not
        // counted.
        foreach (var detail in master.Details.Where(d => d.TrackingMethod == InventoryTrackingMethod.Batch))
        {
            if (master.Status == InventoryUsageStatus.Draft)
            {
                SqlQuery = "SELECT `BatchNumber`, `Qty` FROM `TblInventoryUsageDraftBatch` WHERE `DetailId` = @DetailId;";
                detail.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = detail.Id })).ToList();
            }
            else
            {
                SqlQuery = @"
SELECT `BatchNumber`, SUM(`BaseQty`) AS Qty FROM `TblStockLedger`
WHERE `RefType` = 'InventoryUsage' AND `RefDtlId` = @DetailId AND `Flow` = -1 GROUP BY `BatchNumber`;";
                detail.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = detail.Id })).ToList();
            }
        }

        return master;
    }

    /// <summary>
    /// Returns every record with no branch filter, newest VchDateTime first, without lines.
    /// </summary>
    public async Task<IEnumerable<InventoryUsageMaster>> GetAllAsync()
    {
        SqlQuery = @"
SELECT iu.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName, a.`AccName`
FROM `TblInventoryUsage` iu
INNER JOIN `TblBranch` b ON iu.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON iu.`WarehouseId` = w.`Id`
LEFT JOIN `TblAccount` a ON iu.`AccId` = a.`Id`
ORDER BY iu.`VchDateTime` DESC;";
        return await GetDataListAsync<InventoryUsageMaster>(SqlQuery, null);
    }

    public async Task<IEnumerable<InventoryUsageMaster>> GetFiltered(TransactionListFilter filter,
        List<int> accessibleBranchIds)
    {
        // Requested branches are cut down to those the caller may access, and with no request all
        // accessible branches are used. A filter of {1,4} with access {1,2,3} gives {1}, and a
        // filter of {4} gives an empty list.
        var branchIds = (filter.BranchIds != null && filter.BranchIds.Any())
            ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
            : accessibleBranchIds;

        // An empty branch list returns early, which also keeps an empty list out of the IN clause.
        if (!branchIds.Any()) return Enumerable.Empty<InventoryUsageMaster>();

        // Each null parameter turns its condition off, and SearchText matches anywhere in
        // FullVchNo or the warehouse name. Dapper expands IN @BranchIds into one parameter per
        // branch Id.
        SqlQuery = @"
SELECT iu.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName, a.`AccName`
FROM `TblInventoryUsage` iu
INNER JOIN `TblBranch` b ON iu.`BranchId` = b.`Id`
INNER JOIN `TblWarehouse` w ON iu.`WarehouseId` = w.`Id`
LEFT JOIN `TblAccount` a ON iu.`AccId` = a.`Id`
WHERE iu.`BranchId` IN @BranchIds
  AND (@WarehouseId IS NULL OR iu.`WarehouseId` = @WarehouseId)
  AND (@FromDate IS NULL OR iu.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR iu.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR iu.`Status` = @Status)
  AND (@SearchText IS NULL OR iu.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR w.`Name` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY iu.`VchNo` DESC";
        // LIMIT is appended only when Limit has a value.
        SqlQuery += filter.Limit.HasValue ? " LIMIT @Limit;" : ";";

        return await GetDataListAsync<InventoryUsageMaster>(SqlQuery, new
        {
            BranchIds = branchIds,
            filter.WarehouseId,
            filter.FromDate,
            filter.ToDate,
            filter.Status,
            filter.SearchText,
            filter.Limit
        });
    }

    #endregion

    #region Cancel, Delete

    public async Task<bool> CancelAsync(int id, string reason, int userId)
    {
        await EnsureCancelRightAsync(userId, AppActivity.InventoryUsage, "inventory usages");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Only a Posted record goes on, so Draft and already Cancelled ones are refused.
            var existing = await GetByIdAsync(id) ?? throw new InvalidOperationException("Not found.");
            if (existing.Status != InventoryUsageStatus.Posted)
                throw new InvalidOperationException("Only Posted records can be cancelled.");

            // If preferences fail to load, negative stock is treated as not allowed.
            var preferences = await GetPreferencesAsync();

            // The stock reversal and the journal reversal are dated today, not on the voucher's
            // date. Both run before the status change, so a failure in either leaves the record
            // Posted after rollback.
            await StockPostingHelper.MirrorRowsAsync(cn, transaction, "InventoryUsage", id,
                "InventoryUsageCancel", id, DateTime.Today, allowNegativeStock: preferences?.AllowNegativeStock ?? false);

            await CancelJournalAsync(cn, transaction, "InventoryUsage", id, DateTime.Today,
                "Reversal of " + existing.FullVchNo + " - Cancelled");

            // The cancel reason goes to CancelReason, and the Reason column is left unchanged.
            SqlQuery = "UPDATE `TblInventoryUsage` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
            int rows = await cn.ExecuteAsync(SqlQuery, new
            {
                Status = (int)InventoryUsageStatus.Cancelled,
                Reason = reason,
                UserId = userId,
                Id = id
            }, transaction);

            await ActivityLogHelper.LogAsync(cn, transaction, "InventoryUsage", id,
                "Cancelled", "Cancelled. Reason: " + reason, userId);
            transaction.Commit();
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    public async Task<bool> DeleteAsync(int id, int userId)
    {
        await EnsureDeleteRightAsync(userId, AppActivity.InventoryUsage, "inventory usages");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();

        try
        {
            // Only Draft records can be deleted. The draft path of SaveDetailsAndMaybePostAsync
            // posts no stock or journals, so removing rows from the three tables is all this
            // method does.
            SqlQuery = "SELECT `Status` FROM `TblInventoryUsage` WHERE `Id` = @Id;";
            var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction);
            if (status == null) throw new InvalidOperationException("Not found.");
            if (status.Value != (int)InventoryUsageStatus.Draft)
                throw new InvalidOperationException("Only Draft records can be deleted.");

            // Same order as in UpdateAsync: batch rows first, then lines, then the header.
            SqlQuery = @"DELETE FROM `TblInventoryUsageDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblInventoryUsageDetail` WHERE `UsageId` = @Id);";
            await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

            SqlQuery = "DELETE FROM `TblInventoryUsageDetail` WHERE `UsageId` = @Id;";
            await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

            SqlQuery = "DELETE FROM `TblInventoryUsage` WHERE `Id` = @Id;";
            int rows = await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

            transaction.Commit();
            // Only the header delete count decides the result.
            return rows > 0;
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            throw new Exception(ex.Message, ex);
        }
    }

    #endregion
}
