/*
 * Moves part of an open, expense-only bill's taxable value onto the received stock lines of an
 * open inventory purchase bill, and can later reverse that move. Listing queries supply candidate
 * target and source bills, and AssignExpenseBillAsync records a source as a candidate for a
 * target. PreviewAllocationAsync computes a split and then rolls back. AddAsync checks the
 * caller's line amounts and re-splits them per stock receipt row. It then stores the allocation
 * with its details, raises UnitCost on the original receipt rows for stock still on hand, and
 * posts a reclassification journal. CancelAsync reverses those cost changes and the journal, then
 * marks the allocation Cancelled. A source's remaining balance is its taxable total minus its Open
 * allocations, so cancelling an allocation frees that amount again.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Implementation of ILandedCostRepository for landed cost allocation management.
    /// Handles validation, allocation calculation, posting, and cancellation.
    /// </summary>
    public class LandedCostRepository : TransactionRepoBase, ILandedCostRepository
    {
        /// <summary>
        /// The tenant context goes only to the base class; this class keeps no other instance state
        /// besides the inherited SqlQuery field, which each method overwrites before use.
        /// </summary>
        public LandedCostRepository(ITenantContext tenantContext) : base(tenantContext) { }
        /// <summary>
        /// Checks only header fields. AddAsync calls it before opening a connection; the line
        /// details are checked later, inside the transaction.
        /// </summary>
        private void Validate(LandedCostAllocation model)
        {
            if (model.TargetBillId <= 0) throw new InvalidOperationException("A target purchase bill is required.");
            if (model.SourceExpenseBillId <= 0) throw new InvalidOperationException("A source expense bill is required.");
            if (model.AllocatedAmount <= 0) throw new InvalidOperationException("Allocation amount must be greater than zero.");
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            // A DateTime left at its default has year 1, so an unset voucher date is rejected
            // here.
            if (model.VchDateTime.Year < 2019) throw new InvalidOperationException("Invalid voucher date.");
        }

        /// <summary>
        /// Returns Status=Open purchase bills (item lines are Trading or Raw Material) that are eligible
        /// to receive a landed cost.
        /// </summary>
        public async Task<IEnumerable<BillMaster>> GetEligiblePurchaseBillsAsync()
        {
            // DISTINCT is needed because the join to detail lines produces one row per qualifying
            // line; a bill with three qualifying lines would otherwise appear three times. One
            // qualifying line is enough to list the bill, whatever its other lines are.
            SqlQuery = @"
SELECT DISTINCT bm.`Id`, bm.`FullVchNo`, bm.`VchDateTime`, bm.`VendorId`, v.`ClientName` AS VendorName, bm.`TotalAmountWithTax`
FROM `TblBillMaster` bm
INNER JOIN `TblBillDetail` bd ON bm.`Id` = bd.`BillId`
INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
INNER JOIN `TblClient` v ON bm.`VendorId` = v.`Id`
WHERE i.`TypeId` IN (2, 3) AND bm.`Status` = @OpenStatus
ORDER BY bm.`VchDateTime` DESC;";
            // The enum is cast to int so the parameter compares against the integer Status column.
            return await GetDataListAsync<BillMaster>(SqlQuery, new { OpenStatus = (int)BillStatus.Open });
        }

        /// <summary>
        /// Returns Status=Open purchase bills usable as a landed cost SOURCE:
        /// all item lines are Expense type, at least one line exists, and there is still taxable
        /// balance not already claimed by existing open allocations.
        /// </summary>
        public async Task<IEnumerable<BillMaster>> GetEligibleExpenseBillsAsync()
        {
            // The NOT EXISTS drops any bill that has a line with an item type other than 1. The
            // EXISTS drops bills with no lines, which would otherwise pass NOT EXISTS trivially.
            // The last test keeps a bill only while its taxable total exceeds its Open
            // allocations, with COALESCE giving 0 when there are none. Example: taxable 1000 with
            // Open allocations of 600 and 400 is hidden; cancelling the 400 brings it back.
            SqlQuery = @"
SELECT bm.`Id`, bm.`FullVchNo`, bm.`VchDateTime`, bm.`VendorId`, v.`ClientName` AS VendorName,
       bm.`TotalAmountWithTax`, bm.`TotalTaxableAmount`
FROM `TblBillMaster` bm
INNER JOIN `TblClient` v ON bm.`VendorId` = v.`Id`
WHERE bm.`Status` = @OpenStatus
  AND NOT EXISTS (
      SELECT 1 FROM `TblBillDetail` bd
      INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
      WHERE bd.`BillId` = bm.`Id` AND i.`TypeId` <> 1
  )
  AND EXISTS (SELECT 1 FROM `TblBillDetail` bd WHERE bd.`BillId` = bm.`Id`)
  AND bm.`TotalTaxableAmount` > COALESCE((
      SELECT SUM(lca.`AllocatedAmount`) FROM `TblLandedCostAllocation` lca
      WHERE lca.`SourceExpenseBillId` = bm.`Id` AND lca.`Status` = @LcaOpenStatus
  ), 0)
ORDER BY bm.`VchDateTime` DESC;";
            // Two status parameters are needed because bill status and allocation status come from
            // separate enums.
            return await GetDataListAsync<BillMaster>(SqlQuery, new { OpenStatus = (int)BillStatus.Open, LcaOpenStatus = (int)LandedCostAllocationStatus.Open });
        }

        /// <summary>
        /// True when a given Bill has at least one active (Open) landed-cost allocation
        /// drawing against it as a source.
        /// </summary>
        public async Task<bool> IsBillUsedAsLandedCostSourceAsync(IDbConnection cn, IDbTransaction transaction, int billId)
        {
            // Only Open allocations count, so a bill whose allocations have all been cancelled
            // reports false.
            const string sql = @"
SELECT COUNT(*) FROM `TblLandedCostAllocation`
WHERE `SourceExpenseBillId` = @BillId AND `Status` = @LcaOpenStatus;";
            // Runs on the caller's connection and transaction, so it sees rows the caller has
            // written but not yet committed.
            var count = await cn.ExecuteScalarAsync<int>(sql, new { BillId = billId, LcaOpenStatus = (int)LandedCostAllocationStatus.Open }, transaction);
            return count > 0;
        }
        /// <summary>
        /// Assigns an expense bill with remaining balance as a landed cost candidate for a target bill.
        /// </summary>
        public async Task<bool> AssignExpenseBillAsync(int targetBillId, int sourceExpenseBillId, int userId)
        {
            // The permission check is awaited before any connection is opened.
            await EnsureCreateRightAsync(userId, AppActivity.LandedCostAllocation, "landed cost assignments");
            using IDbConnection cn = DapperConnection();
            // BeginTransaction needs an open connection, so the connection is opened here only if
            // it is still closed.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Passing null excludes no allocation. The balance is read inside the same
                // transaction as the insert below.
                var remaining = await GetRemainingAllocatableAmountAsync(cn, transaction, sourceExpenseBillId, null);
                // Example: a source with taxable 1000 and Open allocations summing to 1000 leaves
                // 0 and is refused.
                if (remaining <= 0) throw new InvalidOperationException("This expense bill has no remaining balance to assign.");
                // MySQL's INSERT IGNORE turns errors such as duplicate keys into warnings instead
                // of failures; the method still logs and returns true in that case.
                SqlQuery = @"
INSERT IGNORE INTO `TblLandedCostBillAssignment` (`TargetBillId`, `SourceExpenseBillId`, `UserIdAdd`)
VALUES (@TargetBillId, @SourceExpenseBillId, @UserIdAdd);";
                await cn.ExecuteAsync(SqlQuery, new
                {
                    TargetBillId = targetBillId,
                    SourceExpenseBillId = sourceExpenseBillId,
                    UserIdAdd = userId
                }, transaction);
                // The log entry is written in the same transaction, so a rollback removes it along
                // with the assignment.
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", targetBillId, "LandedCostBillAssigned", "Expense bill assigned as a landed cost candidate.", userId);
                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back before rethrowing so a half-written assignment or log row never
                // commits.
                transaction.Rollback();
                // Callers receive a plain Exception carrying the original message, with the
                // original exception as its inner exception.
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// Returns all expense bills assigned as landed cost candidates for a target bill, with how much
        /// of each one's value has already been traced to a target — either this specific target, or
        /// the whole source bill across all allocations.
        /// </summary>
        public async Task<IEnumerable<LandedCostBillAssignment>> GetAssignmentsForBillAsync(int targetBillId)
        {
            // The first derived table sums Open allocations per source across every target; the
            // second sums them per source and target pair. The LEFT JOINs plus COALESCE give 0 for
            // sources with no Open allocations. Rows come back in the order they were assigned.
            SqlQuery = @"
SELECT
    lcba.`Id`, lcba.`TargetBillId`, lcba.`SourceExpenseBillId`, lcba.`UserIdAdd`, lcba.`CreatedAt`,
    bm.`FullVchNo` AS SourceExpenseBillFullVchNo, v.`ClientName` AS VendorName,
    bm.`TotalTaxableAmount` AS SourceBillTotalTaxableAmount,
    COALESCE(allocated_total.`Amount`, 0) AS AlreadyAllocatedFromThisSource,
    COALESCE(allocated_to_this_target.`Amount`, 0) AS AlreadyAllocatedToThisTarget
FROM `TblLandedCostBillAssignment` lcba
INNER JOIN `TblBillMaster` bm ON lcba.`SourceExpenseBillId` = bm.`Id`
INNER JOIN `TblClient` v ON bm.`VendorId` = v.`Id`
LEFT JOIN (
    SELECT `SourceExpenseBillId`, SUM(`AllocatedAmount`) AS Amount
    FROM `TblLandedCostAllocation`
    WHERE `Status` = @OpenStatus
    GROUP BY `SourceExpenseBillId`
) allocated_total ON allocated_total.`SourceExpenseBillId` = lcba.`SourceExpenseBillId`
LEFT JOIN (
    SELECT `SourceExpenseBillId`, `TargetBillId`, SUM(`AllocatedAmount`) AS Amount
    FROM `TblLandedCostAllocation`
    WHERE `Status` = @OpenStatus
    GROUP BY `SourceExpenseBillId`, `TargetBillId`
) allocated_to_this_target ON allocated_to_this_target.`SourceExpenseBillId` = lcba.`SourceExpenseBillId`
    AND allocated_to_this_target.`TargetBillId` = lcba.`TargetBillId`
WHERE lcba.`TargetBillId` = @TargetBillId
ORDER BY lcba.`CreatedAt` ASC;";
            // Materialised into a list so the loop below can set a property on each row before it
            // is returned.
            var rows = (await GetDataListAsync<LandedCostBillAssignment>(SqlQuery, new { TargetBillId = targetBillId, OpenStatus = (int)LandedCostAllocationStatus.Open })).ToList();
            foreach (var row in rows)
                row.RemainingUnallocated = row.SourceBillTotalTaxableAmount - row.AlreadyAllocatedFromThisSource;
            return rows;
        }
        /// <summary>
        /// How much of an expense bill's taxable value is still available to be allocated — across all
        /// current Open allocations, regardless of which target, optionally excluding one allocation.
        /// </summary>
        public async Task<decimal> GetRemainingAllocatableAmountAsync(IDbConnection cn, IDbTransaction transaction, int sourceExpenseBillId, int? excludeAllocationId = null)
        {
            const string sourceSql = "SELECT `TotalTaxableAmount` FROM `TblBillMaster` WHERE `Id` = @Id;";
            // Reads the source bill's taxable total through the caller's transaction.
            var total = await cn.ExecuteScalarAsync<decimal>(sourceSql, new { Id = sourceExpenseBillId }, transaction);
            const string allocatedSql = @"
SELECT COALESCE(SUM(`AllocatedAmount`), 0)
FROM `TblLandedCostAllocation`
WHERE `SourceExpenseBillId` = @SourceExpenseBillId AND `Status` = @OpenStatus
  AND (@ExcludeAllocationId IS NULL OR `Id` <> @ExcludeAllocationId);";
            // When ExcludeAllocationId is null, the OR is true for every row, so nothing is
            // excluded.
            var allocated = await cn.ExecuteScalarAsync<decimal>(allocatedSql, new { SourceExpenseBillId = sourceExpenseBillId, OpenStatus = (int)LandedCostAllocationStatus.Open, ExcludeAllocationId = excludeAllocationId }, transaction);
            // Example: total 1000 with Open allocations of 250 and 150 gives 600.
            return total - allocated;
        }
        /// <summary>
        /// Runs the calculation inside a transaction purely so every read shares one connection and
        /// transaction. The rollback on success leaves the database exactly as it was.
        /// </summary>
        public async Task<LandedCostCalculationResult> PreviewAllocationAsync(int targetBillId, int sourceExpenseBillId, decimal amountToAllocate, LandedCostDistributionMethod method)
        {
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                var result = await CalculateAllocationAsync(cn, transaction, targetBillId, sourceExpenseBillId, amountToAllocate, method);
                transaction.Rollback();
                return result;
            }
            catch
            {
                transaction.Rollback();
                // A bare throw keeps the original exception type, unlike the write methods, which
                // wrap it.
                throw;
            }
        }

        /// <summary>
        /// Allocation calculation used by Preview.
        /// Distributes amountToAllocate across the target bill's received item lines,
        /// proportional to quantity (stock-based) or line value (value-based).
        /// </summary>
        private async Task<LandedCostCalculationResult> CalculateAllocationAsync(IDbConnection cn, IDbTransaction transaction, int targetBillId, int sourceExpenseBillId, decimal amountToAllocate, LandedCostDistributionMethod method)
        {
            var remaining = await GetRemainingAllocatableAmountAsync(cn, transaction, sourceExpenseBillId);
            if (amountToAllocate <= 0) throw new InvalidOperationException("Allocation amount must be greater than zero.");
            // Example: requesting 700 when 600 remains fails with a message quoting both figures.
            if (amountToAllocate > remaining) throw new InvalidOperationException($"Cannot allocate {amountToAllocate:N2} — only {remaining:N2} remains unallocated on this expense bill.");
            var lines = await GetTargetLineStockStatusAsync(cn, transaction, targetBillId);
            // Lines with nothing received get no share here. The full list is still passed to
            // BuildAllocationDetails, which skips lines that have no amount.
            var allocatableLines = lines.Where(l => l.TotalReceivedQty > 0).ToList();
            if (!allocatableLines.Any()) throw new InvalidOperationException("The selected purchase bill has no received stock to allocate landed cost to.");

            // ByLineAmount weights lines by LineAmount; every other method value weights them by
            // total received quantity.
            var basis = method == LandedCostDistributionMethod.ByLineAmount
                ? allocatableLines.Sum(l => l.LineAmount)
                : allocatableLines.Sum(l => l.TotalReceivedQty);

            var perLine = new Dictionary<int, decimal>();
            decimal distributed = 0;
            for (int i = 0; i < allocatableLines.Count; i++)
            {
                var line = allocatableLines[i];
                var lineBasis = method == LandedCostDistributionMethod.ByLineAmount ? line.LineAmount : line.TotalReceivedQty;
                // The basis can only be 0 under ByLineAmount, when every line amount is 0, because
                // the lines kept above all have quantity above 0. In that case every line but the
                // last gets 0, and the last gets the whole amount.
                var share = basis > 0 ? lineBasis / basis : 0;
                // The last line takes the remainder, so the shares always add up to the requested
                // amount exactly. Example: 100 over three equal lines gives 33.3333, 33.3333 and
                // 33.3334.
                var amount = i == allocatableLines.Count - 1 ? amountToAllocate - distributed : Math.Round(amountToAllocate * share, 4);
                distributed += amount;
                perLine[line.TargetBillDetailId] = amount;
            }

            // Because of the remainder step, TotalAllocated equals amountToAllocate.
            return new LandedCostCalculationResult { Details = BuildAllocationDetails(lines, perLine), TotalAllocated = distributed };
        }
        public async Task<bool> AddAsync(LandedCostAllocation model)
        {
            // The permission and header checks both run before a connection is opened.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.LandedCostAllocation, "landed cost allocations");
            Validate(model);
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // This sits inside the try block, so a failure here still reaches the rollback.
                if (model.Details == null || !model.Details.Any()) throw new InvalidOperationException("At least one line allocation is required.");

                // Drops entries of zero or less, then sums entries that share a detail id.
                // Example: 40 and 10 for detail 7 become 50.
                var perLineAmounts = model.Details.Where(d => d.AllocatedAmount > 0).GroupBy(d => d.TargetBillDetailId).ToDictionary(g => g.Key, g => g.Sum(d => d.AllocatedAmount));
                if (!perLineAmounts.Any()) throw new InvalidOperationException("At least one line must have an allocated amount greater than zero.");

                var distributed = perLineAmounts.Values.Sum();
                // Both sides are compared at two decimals. Example: line amounts totalling 99.996
                // pass against a header of 100.00.
                if (Math.Round(distributed, 2) != Math.Round(model.AllocatedAmount, 2))
                    throw new InvalidOperationException($"Line amounts ({distributed:N2}) must add up to the total allocated amount ({model.AllocatedAmount:N2}).");

                // Re-read inside this transaction, so the balance the caller saw in a preview is
                // checked again here.
                var remaining = await GetRemainingAllocatableAmountAsync(cn, transaction, model.SourceExpenseBillId);
                if (model.AllocatedAmount > remaining)
                    throw new InvalidOperationException($"Cannot allocate {model.AllocatedAmount:N2} — only {remaining:N2} remains unallocated on this expense bill.");

                var lines = await GetTargetLineStockStatusAsync(cn, transaction, model.TargetBillId);
                // Only lines with received quantity are valid targets, the same rule the preview
                // uses.
                var validDetailIds = lines.Where(l => l.TotalReceivedQty > 0).Select(l => l.TargetBillDetailId).ToHashSet();
                if (perLineAmounts.Keys.Any(id => !validDetailIds.Contains(id)))
                    throw new InvalidOperationException("One or more allocated lines do not belong to the target bill or have no received stock.");

                // Replaces the caller's per-line entries with one detail per receipt row. After
                // the call, model.Details holds the server's split, not the input.
                model.Details = BuildAllocationDetails(lines, perLineAmounts);

                model.VchTypeId = (int)VoucherType.LandedCostAllocation;
                // The voucher number is assigned inside the transaction, so it is discarded if the
                // insert later fails.
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId, "TblLandedCostAllocation", "VchNo");
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;
                // Storing Open status means this amount immediately counts against the source
                // bill's remaining balance.
                model.Status = LandedCostAllocationStatus.Open;
                SqlQuery = @"
INSERT INTO `TblLandedCostAllocation`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `TargetBillId`, `SourceExpenseBillId`, `DistributionMethod`,
 `AllocatedAmount`, `Status`, `Note`, `BranchId`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @TargetBillId, @SourceExpenseBillId, @DistributionMethod,
 @AllocatedAmount, @Status, @Note, @BranchId, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID runs in the same batch on the same connection, so it returns this
                // row's id.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId,
                    model.VchNo,
                    model.FullVchNo,
                    model.VchDateTime,
                    model.TargetBillId,
                    model.SourceExpenseBillId,
                    DistributionMethod = (int)model.DistributionMethod,
                    model.AllocatedAmount,
                    Status = (int)model.Status,
                    model.Note,
                    model.BranchId,
                    model.UserIdAdd
                }, transaction);
                model.Id = newId;

                // Amounts are in the source bill's currency; this rate converts the stock cost
                // change into base currency.
                var rate = await GetSourceBillRateAsync(cn, transaction, model.SourceExpenseBillId);
                foreach (var detail in model.Details)
                {
                    // Each detail gets the parent id before it is inserted, and the same objects
                    // are later read by the journal step.
                    detail.AllocationId = newId;
                    SqlQuery = @"
INSERT INTO `TblLandedCostAllocationDetail`
(`AllocationId`, `TargetBillDetailId`, `ItemId`, `TotalQtyReceived`, `ConsumedQtyAtAllocationTime`,
 `RemainingQtyAtAllocationTime`, `AllocatedAmount`, `CostPerUnit`, `AmountToAsset`, `AmountToCogs`, `BatchNumber`)
VALUES
(@AllocationId, @TargetBillDetailId, @ItemId, @TotalQtyReceived, @ConsumedQtyAtAllocationTime,
 @RemainingQtyAtAllocationTime, @AllocatedAmount, @CostPerUnit, @AmountToAsset, @AmountToCogs, @BatchNumber);";
                    await cn.ExecuteAsync(SqlQuery, detail, transaction);

                    // Fold the base-currency cost of the stock still on hand into the receipt
                    // TblStockLedger row already posted for this item.
                    if (detail.AmountToAsset > 0)
                        await AdjustReceiptRowCostAsync(cn, transaction, detail, Math.Round(detail.AmountToAsset * rate, 4), model.Details);
                }
                // Posted only after every detail exists, so model.Id and model.Details are final.
                await PostReclassificationJournalAsync(cn, transaction, model);
                // Three log entries record the event against the source bill, the target bill and
                // the allocation itself.
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.SourceExpenseBillId, "UsedAsLandedCostSource", $"{model.AllocatedAmount:N2} used as landed cost source in allocation {model.FullVchNo}.", model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", model.TargetBillId, "LandedCostApplied", $"Landed cost of {model.AllocatedAmount:N2} applied via {model.FullVchNo}.", model.UserIdAdd);
                await ActivityLogHelper.LogAsync(cn, transaction, "LandedCostAllocation", newId, "Created", $"Landed Cost Allocation {model.FullVchNo} created for {model.AllocatedAmount:N2}.", model.UserIdAdd);
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
        /// <summary>
        /// The source bill's own exchange rate into the base currency; falls back to 1 when missing
        /// or not positive.
        /// </summary>
        private async Task<decimal> GetSourceBillRateAsync(IDbConnection cn, IDbTransaction transaction, int sourceExpenseBillId)
        {
            SqlQuery = "SELECT `ExchangeRate` FROM `TblBillMaster` WHERE `Id` = @Id;";
            var rate = await cn.ExecuteScalarAsync<decimal?>(SqlQuery, new { Id = sourceExpenseBillId }, transaction);
            // Examples: a NULL rate becomes 1, a rate of 0 or below becomes 1, and 82.5 stays
            // 82.5.
            var value = rate.GetValueOrDefault(1);
            return value > 0 ? value : 1;
        }

        /// <summary>
        /// Resolves the specific TblStockLedger row (Flow = 1) that represents the target bill line's
        /// original receipt into stock — a Trading-item line's row lives under RefType = 'Bill', a
        /// Raw-Material line's row lives under RefType = 'GoodsReceipt' against the upstream GR detail
        /// instead. Batch-specific when available. A line received in several rows has a detail for each,
        /// in the same order, so the detail's place among the line's details picks its row.
        /// </summary>
        private async Task<(long Id, decimal BaseQty)?> FindReceiptRowAsync(IDbConnection cn, IDbTransaction transaction, LandedCostAllocationDetail detail, int index)
        {
            // Matches receipt rows the same way as GetTargetLineStockStatusAsync, in the same Id
            // order, but narrowed to one batch. A null batch is matched with IS NULL because =
            // NULL is never true. OFFSET @Index then picks the nth matching row.
            const string sql = @"
SELECT sl.`Id`, sl.`BaseQty`
FROM `TblStockLedger` sl
INNER JOIN `TblBillDetail` bd ON bd.`Id` = @TargetBillDetailId
WHERE sl.`Flow` = 1
  AND ((sl.`RefType` = 'Bill' AND sl.`RefDtlId` = bd.`Id`)
       OR (sl.`RefType` = 'GoodsReceipt' AND sl.`RefDtlId` = bd.`SourceGoodsReceiptDetailId`))
  AND ((@BatchNumber IS NULL AND sl.`BatchNumber` IS NULL) OR sl.`BatchNumber` = @BatchNumber)
ORDER BY sl.`Id`
LIMIT 1 OFFSET @Index;";
            // An empty batch string is sent as NULL. The result is null when there is no row at
            // that offset.
            return await cn.QuerySingleOrDefaultAsync<(long Id, decimal BaseQty)?>(sql,
                new { detail.TargetBillDetailId, BatchNumber = string.IsNullOrEmpty(detail.BatchNumber) ? null : detail.BatchNumber, Index = index }, transaction);
        }

        /// <summary>
        /// Folds a per-unit base-currency cost change onto the original receipt's own
        /// TblStockLedger row. Throws when the receipt row can't be found; does nothing when
        /// the row has no quantity.
        /// </summary>
        private async Task AdjustReceiptRowCostAsync(IDbConnection cn, IDbTransaction transaction, LandedCostAllocationDetail detail, decimal baseAmount,
            List<LandedCostAllocationDetail> details)
        {
            var index = details.TakeWhile(d => d != detail)
                .Count(d => d.TargetBillDetailId == detail.TargetBillDetailId && (d.BatchNumber ?? "") == (detail.BatchNumber ?? ""));
            var receipt = await FindReceiptRowAsync(cn, transaction, detail, index);
            // Throwing here rolls back the whole add or cancel.
            if (receipt == null) throw new InvalidOperationException($"The received stock for '{detail.ItemName}' could not be found.");
            // A row with zero quantity is skipped, which also avoids dividing by zero below.
            if (receipt.Value.BaseQty <= 0) return;
            // COALESCE treats a NULL UnitCost as 0 before the change is added.
            SqlQuery = "UPDATE `TblStockLedger` SET `UnitCost` = COALESCE(`UnitCost`, 0) + @Delta WHERE `Id` = @Id;";
            // The change is spread over the row's full BaseQty. Example: an asset amount of 50 at
            // rate 2 gives 100 in base currency; over BaseQty 40 that raises UnitCost by 2.5.
            await cn.ExecuteAsync(SqlQuery, new { Delta = baseAmount / receipt.Value.BaseQty, Id = receipt.Value.Id }, transaction);
        }

        /// <summary>
        /// The reclassification journal — debits each affected item's Inventory account (stock still
        /// on hand) and COGS account (catch-up for stock already consumed before this allocation), and
        /// credits the source expense bill's expense accounts for the full allocated amount.
        /// </summary>
        private async Task PostReclassificationJournalAsync(IDbConnection cn, IDbTransaction transaction, LandedCostAllocation model)
        {
            // Uses the same rate as the stock adjustment, so journal debits match the cost added
            // to inventory.
            var rate = await GetSourceBillRateAsync(cn, transaction, model.SourceExpenseBillId);
            var journalRows = new List<JournalEntry>();
            foreach (var detail in model.Details)
            {
                SqlQuery = "SELECT `AccIdAsset`, `AccIdCogs` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                // If the item row is missing, the default tuple has both accounts null, and no
                // debit is written for that detail.
                var acc = await cn.QuerySingleOrDefaultAsync<(int? AccIdAsset, int? AccIdCogs)>(SqlQuery, new { ItemId = detail.ItemId }, transaction);

                // A debit is added only when the amount is positive and the account exists; either
                // missing skips that part.
                if (detail.AmountToAsset > 0 && acc.AccIdAsset != null)
                {
                    journalRows.Add(new JournalEntry
                    {
                        TranDate = model.VchDateTime,
                        AccId = acc.AccIdAsset.Value,
                        DrAmount = Math.Round(detail.AmountToAsset * rate, 4),
                        CrAmount = 0,
                        RefType = "LandedCostAllocation",
                        RefTrId = model.Id,
                        Narration = $"Landed Cost {model.FullVchNo} - {detail.ItemName} (Inventory)",
                        BranchId = model.BranchId,
                        ItemId = detail.ItemId
                    });
                }
                // The consumed share becomes a separate debit to the item's COGS account.
                if (detail.AmountToCogs > 0 && acc.AccIdCogs != null)
                {
                    journalRows.Add(new JournalEntry
                    {
                        TranDate = model.VchDateTime,
                        AccId = acc.AccIdCogs.Value,
                        DrAmount = Math.Round(detail.AmountToCogs * rate, 4),
                        CrAmount = 0,
                        RefType = "LandedCostAllocation",
                        RefTrId = model.Id,
                        Narration = $"Landed Cost {model.FullVchNo} - {detail.ItemName} (COGS catch-up)",
                        BranchId = model.BranchId,
                        ItemId = detail.ItemId
                    });
                }
            }

            // One credit per distinct expense account on the source bill, proportional to each line's
            // own LineAmount.
            SqlQuery = @"
SELECT bd.`Id`, i.`AccIdExp`, bd.`LineAmount`
FROM `TblBillDetail` bd
INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
WHERE bd.`BillId` = @BillId;";
            // Every line of the source bill is read, including lines whose item has no expense
            // account.
            var sourceLines = (await cn.QueryAsync<(int Id, int? AccIdExp, decimal LineAmount)>(SqlQuery, new { BillId = model.SourceExpenseBillId }, transaction)).ToList();
            // The total covers every source line, including lines skipped below, so shares are
            // measured against the whole bill.
            var total = sourceLines.Sum(l => l.LineAmount);
            var byExpAcc = new Dictionary<int, decimal>();
            foreach (var line in sourceLines.Where(l => l.AccIdExp != null))
            {
                // Example: lines of 600 and 400 on accounts 10 and 11 with 200 allocated credit
                // 120 and 80. Lines that share an account add up into one credit.
                var share = total > 0 ? line.LineAmount / total : 0;
                var alloc = model.AllocatedAmount * share;
                byExpAcc[line.AccIdExp!.Value] = byExpAcc.GetValueOrDefault(line.AccIdExp.Value) + alloc;
            }
            // Each credit is converted and rounded to four places on its own.
            foreach (var (accId, allocAmount) in byExpAcc)
            {
                journalRows.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = accId,
                    DrAmount = 0,
                    CrAmount = Math.Round(allocAmount * rate, 4),
                    RefType = "LandedCostAllocation",
                    RefTrId = model.Id,
                    Narration = "Landed Cost " + model.FullVchNo + " - reclass from expense bill",
                    BranchId = model.BranchId
                });
            }

            await PostJournalEntriesAsync1(cn, transaction, journalRows, false);
        }
        // Target-bill / allocation-line helpers
        private sealed class TargetLineStock
        {
            /// <summary>
            /// ItemName is carried only so details and error messages can name the item.
            /// </summary>
            public string ItemName { get; init; } = "";
            public int TargetBillDetailId { get; init; }
            public int ItemId { get; init; }
            public decimal LineAmount { get; init; }
            /// <summary>
            /// One entry per receipt ledger row for this bill line, in ledger Id order.
            /// </summary>
            public List<ReceiptShare> Rows { get; } = new();
            /// <summary>
            /// Total received is the sum of the receipt rows' BaseQty; it becomes 0 when there are
            /// no rows.
            /// </summary>
            public decimal TotalReceivedQty => Rows.Sum(r => r.BaseQty);
            /// <summary>
            /// Units still on hand, summed over the receipt rows.
            /// </summary>
            public decimal RemainingQty => Rows.Sum(r => r.RemainingQty);
        }
        private sealed class ReceiptShare
        {
            public string? BatchNumber { get; init; }
            /// <summary>
            /// BaseQty is the quantity this receipt row brought in.
            /// </summary>
            public decimal BaseQty { get; init; }
            /// <summary>
            /// RemainingQty is the part of that receipt still on hand, from 0 up to BaseQty.
            /// </summary>
            public decimal RemainingQty { get; init; }
        }
        /// <summary>
        /// Inventory-item lines (Trading/Raw Material) of the target bill, with each one's received receipt
        /// split per batch/warehouse and its current remaining-on-hand, as computed *before* this allocation.
        /// </summary>
        private async Task<List<TargetLineStock>> GetTargetLineStockStatusAsync(IDbConnection cn, IDbTransaction transaction, int targetBillId)
        {
            // Only lines with item type 2 or 3 are read; when there are none, the method throws.
            const string linesSql = @"
SELECT bd.`Id` AS TargetBillDetailId, bd.`ItemId`, bd.`LineAmount`, i.`ItemName`, bd.`SourceGoodsReceiptDetailId`
FROM `TblBillDetail` bd
INNER JOIN `TblItem` i ON bd.`ItemId` = i.`ItemId`
WHERE bd.`BillId` = @TargetBillId AND i.`TypeId` IN (2, 3);";
            // SourceGoodsReceiptDetailId is nullable. When it is null, only the RefType Bill
            // branch of the receipt query can match.
            var rows = (await cn.QueryAsync<(int TargetBillDetailId, int ItemId, decimal LineAmount, string ItemName, int? SourceGoodsReceiptDetailId)>(linesSql, new { TargetBillId = targetBillId }, transaction)).ToList();
            if (!rows.Any()) throw new InvalidOperationException("The selected purchase bill has no inventory items to allocate landed cost to.");

            var result = new List<TargetLineStock>();
            // Non-batch receipt rows from the same line compete for the SAME item/warehouse on-hand pool — track
            // what's left as each is processed so nothing is double-counted.
            const string receiptSql = @"
SELECT `WarehouseId`, `BatchNumber`, `BaseQty`
FROM `TblStockLedger`
WHERE `Flow` = 1
  AND ((`RefType` = 'Bill' AND `RefDtlId` = @BillDetailId) OR (`RefType` = 'GoodsReceipt' AND `RefDtlId` = @GrDetailId))
ORDER BY `Id`;";
            // On-hand is the sum of Flow times BaseQty over every ledger row for the item,
            // warehouse and batch, not just this bill's rows.
            const string batchOnHandSql = @"
SELECT COALESCE(SUM(`Flow` * `BaseQty`), 0) FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` = @BatchNumber;";
            const string nonBatchOnHandSql = @"
SELECT COALESCE(SUM(`Flow` * `BaseQty`), 0) FROM `TblStockLedger`
WHERE `ItemId` = @ItemId AND `WarehouseId` = @WarehouseId AND `BatchNumber` IS NULL;";

            foreach (var line in rows)
            {
                // Rows are ordered by Id, the same order FindReceiptRowAsync uses with its offset.
                var receipts = (await cn.QueryAsync<(int WarehouseId, string? BatchNumber, decimal BaseQty)>(receiptSql,
                    new { BillDetailId = line.TargetBillDetailId, GrDetailId = (int?)line.SourceGoodsReceiptDetailId }, transaction)).ToList();
                var stock = new TargetLineStock { TargetBillDetailId = line.TargetBillDetailId, ItemId = line.ItemId, ItemName = line.ItemName, LineAmount = line.LineAmount };
                // The pool is rebuilt for each bill line and keyed by warehouse. Example:
                // batchless receipts of 30 and 20 in warehouse 1 with 40 on hand give 30
                // remaining, then min(20, 10) = 10.
                var nonBatchOnHand = new Dictionary<int, decimal>();
                foreach (var row in receipts)
                {
                    decimal onHand;
                    // Batch rows query their own on-hand every time; only batchless rows share the
                    // tracked pool.
                    if (!string.IsNullOrEmpty(row.BatchNumber))
                        onHand = await cn.ExecuteScalarAsync<decimal>(batchOnHandSql, new { line.ItemId, row.WarehouseId, row.BatchNumber }, transaction);
                    else if (!nonBatchOnHand.TryGetValue(row.WarehouseId, out onHand))
                        onHand = await cn.ExecuteScalarAsync<decimal>(nonBatchOnHandSql, new { line.ItemId, row.WarehouseId }, transaction);

                    // Clamped between 0 and the row's BaseQty, so negative on-hand gives 0 and
                    // surplus stock from other receipts is not counted.
                    var remaining = Math.Max(0, Math.Min(row.BaseQty, onHand));
                    // Only batchless rows reduce the pool for later rows in the same warehouse.
                    if (string.IsNullOrEmpty(row.BatchNumber)) nonBatchOnHand[row.WarehouseId] = onHand - remaining;
                    stock.Rows.Add(new ReceiptShare { BatchNumber = row.BatchNumber, BaseQty = row.BaseQty, RemainingQty = remaining });
                }
                result.Add(stock);
            }
            return result;
        }
        /// <summary>
        /// Walks every target line in order and skips lines that have no positive amount or no
        /// received quantity. Each receipt row of a kept line becomes one detail.
        /// </summary>
        private List<LandedCostAllocationDetail> BuildAllocationDetails(List<TargetLineStock> lines, Dictionary<int, decimal> perLineAmounts)
        {
            var result = new List<LandedCostAllocationDetail>();
            foreach (var line in lines)
            {
                if (!perLineAmounts.TryGetValue(line.TargetBillDetailId, out var lineAmount) || lineAmount <= 0) continue;
                var totalQty = line.TotalReceivedQty;
                if (totalQty <= 0) continue;
                decimal sharedSoFar = 0;
                for (int i = 0; i < line.Rows.Count; i++)
                {
                    var row = line.Rows[i];
                    // A line's amount is split across its receipt rows by BaseQty, with the last
                    // row taking the remainder. Example: 90 over rows of 30 and 60 gives 30 and
                    // 60.
                    var rowAmount = i == line.Rows.Count - 1 ? lineAmount - sharedSoFar : Math.Round(lineAmount * row.BaseQty / totalQty, 4);
                    sharedSoFar += rowAmount;
                    // Cost per unit is left unrounded; only the asset part is rounded.
                    var costPerUnit = row.BaseQty > 0 ? rowAmount / row.BaseQty : 0;
                    // Example: a row with quantity 30, amount 30 and 10 remaining gives cost 1,
                    // asset 10 and COGS 20.
                    var amountToAsset = Math.Round(costPerUnit * row.RemainingQty, 4);
                    result.Add(new LandedCostAllocationDetail
                    {
                        TargetBillDetailId = line.TargetBillDetailId,
                        ItemId = line.ItemId,
                        ItemName = line.ItemName,
                        TotalQtyReceived = row.BaseQty,
                        ConsumedQtyAtAllocationTime = row.BaseQty - row.RemainingQty,
                        RemainingQtyAtAllocationTime = row.RemainingQty,
                        AllocatedAmount = rowAmount,
                        CostPerUnit = costPerUnit,
                        AmountToAsset = amountToAsset,
                        AmountToCogs = rowAmount - amountToAsset,
                        BatchNumber = row.BatchNumber
                    });
                }
            }
            return result;
        }
        public async Task<LandedCostAllocation?> GetByIdAsync(int id)
        {
            // The inner joins mean an allocation whose branch or either bill row is missing
            // returns null.
            SqlQuery = @"
SELECT lca.*, bm.`FullVchNo` AS TargetBillFullVchNo, b.`Name` AS BranchName,
       sb.`FullVchNo` AS SourceExpenseBillFullVchNo
FROM `TblLandedCostAllocation` lca
INNER JOIN `TblBillMaster` bm ON lca.`TargetBillId` = bm.`Id`
INNER JOIN `TblBranch` b ON lca.`BranchId` = b.`Id`
INNER JOIN `TblBillMaster` sb ON lca.`SourceExpenseBillId` = sb.`Id`
WHERE lca.`Id` = @Id;";
            var master = await GetDataSingleAsync<LandedCostAllocation>(SqlQuery, new { Id = id });
            if (master == null) return null;

            SqlQuery = @"
SELECT lcd.*, i.`ItemName`
FROM `TblLandedCostAllocationDetail` lcd
INNER JOIN `TblItem` i ON lcd.`ItemId` = i.`ItemId`
WHERE lcd.`AllocationId` = @Id;";
            // Details are loaded by a second query and attached to the header.
            master.Details = (await GetDataListAsync<LandedCostAllocationDetail>(SqlQuery, new { Id = id })).ToList();
            return master;
        }
        public async Task<IEnumerable<LandedCostAllocation>> GetAllAsync()
        {
            // Returns allocations of every status, newest voucher date first.
            SqlQuery = @"
SELECT lca.*, bm.`FullVchNo` AS TargetBillFullVchNo, b.`Name` AS BranchName,
       sb.`FullVchNo` AS SourceExpenseBillFullVchNo
FROM `TblLandedCostAllocation` lca
INNER JOIN `TblBillMaster` bm ON lca.`TargetBillId` = bm.`Id`
INNER JOIN `TblBranch` b ON lca.`BranchId` = b.`Id`
INNER JOIN `TblBillMaster` sb ON lca.`SourceExpenseBillId` = sb.`Id`
ORDER BY lca.`VchDateTime` DESC;";
            return await GetDataListAsync<LandedCostAllocation>(SqlQuery, null);
        }
        public async Task<IEnumerable<LandedCostAllocation>> GetAllocationsForBillAsync(int targetBillId)
        {
            SqlQuery = @"
SELECT lca.`Id` FROM `TblLandedCostAllocation` lca
WHERE lca.`TargetBillId` = @TargetBillId
ORDER BY lca.`VchDateTime` DESC;";
            // Allocations of every status are included. Each id is then loaded in full through
            // GetByIdAsync, which runs two queries per allocation.
            var ids = await GetDataListAsync<int>(SqlQuery, new { TargetBillId = targetBillId });
            var results = new List<LandedCostAllocation>();
            foreach (var id in ids)
            {
                var full = await GetByIdAsync(id);
                if (full != null) results.Add(full);
            }
            return results;
        }
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            // The cancel permission check runs before any connection is opened.
            await EnsureCancelRightAsync(userId, AppActivity.LandedCostAllocation, "landed cost allocations");
            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT * FROM `TblLandedCostAllocation` WHERE `Id` = @Id;";
                var existing = await cn.QuerySingleOrDefaultAsync<LandedCostAllocation>(SqlQuery, new { Id = id }, transaction);
                if (existing == null) throw new InvalidOperationException("Landed Cost Allocation not found.");
                // A second cancel is refused, so the cost and journal reversals happen at most
                // once.
                if (existing.Status == LandedCostAllocationStatus.Cancelled) throw new InvalidOperationException("This allocation is already cancelled.");

                // Ordered by Id so details come back in the order AddAsync inserted them, which
                // keeps the receipt-row indexes in AdjustReceiptRowCostAsync the same as when the
                // allocation was added.
                SqlQuery = "SELECT * FROM `TblLandedCostAllocationDetail` WHERE `AllocationId` = @Id ORDER BY `Id`;";
                var details = (await cn.QueryAsync<LandedCostAllocationDetail>(SqlQuery, new { Id = id }, transaction)).ToList();
                // The rate is read again from the source bill at cancel time.
                var rate = await GetSourceBillRateAsync(cn, transaction, existing.SourceExpenseBillId);
                foreach (var detail in details.Where(d => d.AmountToAsset > 0))
                    await AdjustReceiptRowCostAsync(cn, transaction, detail, -Math.Round(detail.AmountToAsset * rate, 4), details);

                // The reversal is dated today, not on the allocation's voucher date.
                await CancelJournalAsync(cn, transaction, "LandedCostAllocation", id, DateTime.Today, "Reversal of " + existing.FullVchNo + " - Cancelled");
                SqlQuery = @"
UPDATE `TblLandedCostAllocation`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                // Setting Cancelled removes this amount from the Open sums, which releases it back
                // to the source bill's balance.
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)LandedCostAllocationStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, "LandedCostAllocation", id, "Cancelled", "Cancelled. Reason: " + reason, userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", existing.TargetBillId, "LandedCostReversed", "Landed cost allocation " + existing.FullVchNo + " was cancelled and reversed.", userId);
                await ActivityLogHelper.LogAsync(cn, transaction, "Bill", existing.SourceExpenseBillId, "LandedCostSourceReleased", $"{existing.AllocatedAmount:N2} released back to available balance (allocation {existing.FullVchNo} cancelled).", userId);
                transaction.Commit();
                // Returns whether the status update affected a row.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }
    }
}
