/*
 * Records build assemblies that take the material lines of a production BOM from one warehouse and
 * turn them into a quantity of one finished item, saved either as a Draft or as an Assembled
 * posting. AddAsync and UpdateAsync check rights and input, open one connection and transaction,
 * write the header row, then call SaveDetailsAndMaybeAssembleAsync. For a draft that method only
 * stores lines and batch allocations; for an Assembled build it issues the materials, reads the
 * issue's ledger cost back, receives the output at that cost and writes the journal. CancelAsync
 * reverses an Assembled build's stock and journal rows, and DeleteAsync removes a draft, each
 * inside its own transaction. GetByIdAsync reads batch allocations from the draft tables for
 * drafts and from the stock ledger otherwise. The inherited SqlQuery field is reassigned before
 * each statement, so it holds only the text of the query run last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    // Build Assembly turns a BOM recipe's components into ONE finished item:
    // the components go out of stock and the finished item comes in, through
    // the shared stock-posting template, and the components' material cost is
    // carried over to the new output.
    //
    //   • The material cost posted is each component's OWN stock-ledger
    //     outflow cost.
    //   • One finished item; a batch-tracked output must be fully allocated.
    //   • The journal debits the finished item's asset account and credits
    //     the components' asset accounts.
    public class BuildAssemblyRepository : ItemTransactionRepoBase, IBuildAssemblyRepository
    {
        // BOM lookup for the Build Assembly picker.
        // GetByIdAsync returns the BOM with its materials.
        private readonly IBOMRepository _bomRepo;

        // The draft output (finished-good) batch table may be missing on an
        // older tenant database, so it is probed for before use.
        private const string DraftOutputBatchTableExistsSql =
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'TblBuildAssemblyDraftOutputBatch';";

        /// <summary>
        /// The item and unit repositories go to the base class; the BOM repository is kept only for
        /// GetApplicableBOMAsync.
        /// </summary>
        public BuildAssemblyRepository(ITenantContext tenantContext,
                                       IBOMRepository bomRepo,
                                       IMasterRepository<Item> itemRepo,
                                       IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
            _bomRepo = bomRepo;
        }

        // =============================================================
        // Active BOMs producing a given item — for the screen's BOM selector.
        // =============================================================
        public async Task<IEnumerable<BOMMaster>> GetBOMsForItemAsync(int itemId)
        {
            // The item id is bound as a parameter, and ordering by Name gives the selector a
            // stable order.
            SqlQuery = """
                       SELECT * FROM `TblBOMMaster`
                       WHERE `ItemToProduceId` = @ItemId AND `IsActive` = 1
                         AND `BOMType` = 1 -- Production; a packing BOM is no recipe
                       ORDER BY `Name`;
                       """;
            return await GetDataListAsync<BOMMaster>(SqlQuery, new { ItemId = itemId });
        }

        // The BOM an item's picker resolves to: its single BOM when exactly one
        // exists (materials loaded via GetByIdAsync), otherwise null (none, or
        // several to choose from).
        public async Task<BOMMaster?> GetApplicableBOMAsync(int itemId)
        {
            // The list is materialised once, so Count and the index below read the same result.
            var boms = (await GetBOMsForItemAsync(itemId)).ToList();
            // The list query returns master rows only, so the single match is loaded again through
            // the BOM repository to get its materials; with zero matches, or with two or more,
            // nothing is loaded and the screen must let the user pick.
            return boms.Count == 1 ? await _bomRepo.GetByIdAsync(boms[0].Id) : null;
        }

        // =============================================================
        // Pre-save validation.
        // =============================================================
        private void Validate(BuildAssemblyMaster model)
        {
            // Only the header ids, the multiplier and the presence of lines are checked here; a
            // line with zero Actual Qty passes and is rejected later, and only when saving as
            // Assembled. The checks run in this order, so the first missing field decides the
            // message.
            if (model.BranchId <= 0) throw new InvalidOperationException("Branch is required.");
            if (model.WarehouseId <= 0) throw new InvalidOperationException("Warehouse is required.");
            if (model.ItemToProduceId <= 0) throw new InvalidOperationException("Item to Produce is required.");
            if (model.BOMId <= 0) throw new InvalidOperationException("A BOM must be selected.");
            if (model.Multiplier <= 0) throw new InvalidOperationException("Qty (multiplier) must be greater than zero.");
            // A null list and an empty list are both rejected with the same message.
            if (model.Details == null || !model.Details.Any())
                throw new InvalidOperationException("No material lines found — check the BOM.");
        }

        // =============================================================
        // Save workflow (single transaction)
        // -------------------------------------------------------------
        // Draft    : materials persisted, NO stock/journal effect.
        // Assembled: material issues + output receipt + journal.
        // Re-saving a draft deletes its rows before saving them again.
        // =============================================================
        public async Task<bool> AddAsync(BuildAssemblyMaster model)
        {
            // An Assembled build issues materials and receives an output, so
            // the create right is checked here as well.
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.BuildAssembly, "assembly builds");
            // Validation and the staff check both run before any connection is opened, so bad
            // input never starts a transaction.
            Validate(model);
            await EnsureActiveEmployeeAsync(model.ProductionStaffId, "Production staff",
                EmployeeType.Production);   // null = optional
            var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            // One transaction covers the voucher number, header, lines, stock rows, journal,
            // request link and activity log; any exception in the try block rolls all of them back
            // together.
            using var transaction = cn.BeginTransaction();
            try
            {
                // The voucher type is set here whatever the caller sent, and the number is drawn
                // using the open connection and transaction.
                model.VchTypeId = (int)VoucherType.BuildAssembly;
                var (vchNo, fullVchNo) = await AssignVoucherNoAsync(cn, transaction, model.VchTypeId,
                    "TblBuildAssembly", "VchNo");
                model.VchNo = vchNo;
                model.FullVchNo = fullVchNo;

                // LAST_INSERT_ID returns the key generated on this same connection, which
                // ExecuteScalarAsync reads back as the new Id.
                SqlQuery = """
                    INSERT INTO `TblBuildAssembly`
                    (`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `ItemToProduceId`, `BOMId`,
                     `Multiplier`, `OutputUnitId`, `OutputQty`, `Status`, `Note`, `ProductionStaffId`, `UserIdAdd`)
                    VALUES
                    (@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @ItemToProduceId, @BOMId,
                     @Multiplier, @OutputUnitId, @OutputQty, @Status, @Note, @ProductionStaffId, @UserIdAdd);
                    SELECT LAST_INSERT_ID();
                    """;
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.VchTypeId, model.VchNo, model.FullVchNo, model.VchDateTime, model.BranchId, model.WarehouseId,
                    model.ItemToProduceId, model.BOMId, model.Multiplier, model.OutputUnitId, model.OutputQty,
                    Status = (int)model.Status, model.Note, model.ProductionStaffId, model.UserIdAdd
                }, transaction);
                // The Id must be on the model before the details are saved, because detail rows,
                // draft batches, stock rows and journal entries all refer to it.
                model.Id = newId;

                await SaveDetailsAndMaybeAssembleAsync(cn, transaction, model);

                SqlQuery = "UPDATE `TblBuildAssembly` SET `Status` = @Status WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Status = (int)model.Status, Id = model.Id }, transaction);

                // Link the build to its assembly request, if it was built off one.
                if (model.AssemblyRequestId is > 0)
                    await AssemblyRequestRepository.LinkNewAssemblyAsync(
                        cn, transaction, model.AssemblyRequestId.Value, model, model.UserIdAdd);

                // A request link is made only when AssemblyRequestId is above zero, so null and
                // non-positive ids leave the build unlinked; any status other than Draft is logged
                // as "Assembled".
                var logAction = model.Status == BuildAssemblyStatus.Draft ? "DraftCreated" : "Assembled";
                await ActivityLogHelper.LogAsync(
                    cn, transaction, "BuildAssembly", newId, logAction,
                    $"Build Assembly {model.FullVchNo} saved as {model.Status}.",
                    model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception and the wrapper carries
                // the same message, so callers still see the validation text.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally { transaction.Dispose(); cn.Dispose(); }
        }

        public async Task<bool> UpdateAsync(BuildAssemblyMaster model)
        {
            // Saving a draft as Assembled posts its material issues and output
            // receipt — a mutation, not just a field edit.
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.BuildAssembly,
                "TblBuildAssembly", model.Id, "assembly build", draftAware: false);
            // These are the same checks as in AddAsync, and they also run before the connection is
            // opened.
            Validate(model);
            await EnsureActiveEmployeeAsync(model.ProductionStaffId, "Production staff",
                EmployeeType.Production);   // null = optional
            var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // Only a Draft can be edited; once Assembled, changes happen
                // through Cancel + a fresh Build.
                SqlQuery = "SELECT `Status` FROM `TblBuildAssembly` WHERE `Id` = @Id;";
                // Reading the status as int? turns a missing row into null, which is reported as
                // "Not found."; the read happens inside the transaction, before anything is
                // written.
                var existing = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { model.Id }, transaction);
                if (existing == null)
                    throw new InvalidOperationException("Not found.");
                // The check uses the stored status, not the model's, so any record not stored as
                // Draft is refused whatever status the caller now sends.
                if (existing != (int)BuildAssemblyStatus.Draft)
                    throw new InvalidOperationException("Only Draft assemblies can be edited. " +
                        "Assembled or Packing records can only be cancelled.");

                SqlQuery = """
                    UPDATE `TblBuildAssembly` SET
                        `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `ItemToProduceId` = @ItemToProduceId,
                        `BOMId` = @BOMId, `Multiplier` = @Multiplier, `OutputUnitId` = @OutputUnitId, `OutputQty` = @OutputQty,
                        `Status` = @Status, `Note` = @Note, `ProductionStaffId` = @ProductionStaffId, `UserIdModify` = @UserIdModify
                    WHERE `Id` = @Id;
                    """;
                var rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.VchDateTime, model.BranchId, model.WarehouseId, model.ItemToProduceId,
                    model.BOMId, model.Multiplier, model.OutputUnitId, model.OutputQty,
                    Status = (int)model.Status, model.Note, model.ProductionStaffId, model.UserIdModify, model.Id
                }, transaction);

                // Draft batch rows are found through their detail ids, so they must be deleted
                // before the detail rows; in the other order the subquery would find no details
                // and the batch rows would stay behind.
                SqlQuery = "DELETE FROM `TblBuildAssemblyDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblBuildAssemblyDetail` WHERE `BuildAssemblyId` = @Id);";
                await cn.ExecuteAsync(SqlQuery, new { model.Id }, transaction);
                SqlQuery = "DELETE FROM `TblBuildAssemblyDetail` WHERE `BuildAssemblyId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { model.Id }, transaction);

                // Lines are inserted again with new ids and LineNo counted from 1, so earlier
                // detail ids are not kept.
                await SaveDetailsAndMaybeAssembleAsync(cn, transaction, model);

                SqlQuery = "UPDATE `TblBuildAssembly` SET `Status` = @Status WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Status = (int)model.Status, Id = model.Id }, transaction);

                // A re-save may change the quantity produced — re-sync the
                // linked assembly request's status.
                await AssemblyRequestRepository.SyncAssemblyStatusAsync(
                    cn, transaction, model, model.UserIdModify ?? model.UserIdAdd);

                // The request sync above runs on every update, whether or not the model names a
                // request, unlike AddAsync; the modifying user falls back to the creating user
                // when none is set. A draft saved as Assembled is logged as created from a draft,
                // and a draft kept as Draft is logged as modified.
                if (model.Status != BuildAssemblyStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(
                        cn, transaction, "BuildAssembly", model.Id,
                        $"Build Assembly {model.FullVchNo}", model.UserIdModify ?? model.UserIdAdd);
                else
                    await ActivityLogHelper.LogAsync(
                        cn, transaction, "BuildAssembly", model.Id, "DraftModified",
                        $"Build Assembly {model.FullVchNo} — status now {model.Status}.",
                        model.UserIdModify ?? model.UserIdAdd);

                transaction.Commit();
                // rows is the affected count of the header UPDATE, not of the detail inserts.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally { transaction.Dispose(); cn.Dispose(); }
        }

        /// <summary>
        /// Keeps a draft's output-item batch rows. When the table exists, every stored row for this
        /// build is deleted first, and new rows are then inserted only for a Draft. For an
        /// Assembled save the delete still runs, so earlier draft output rows are cleared and the
        /// output batches go to the stock ledger instead. Allocations with Qty zero or below are
        /// dropped, blank batch numbers become null, others are trimmed, and the expiry keeps only
        /// its date part.
        /// </summary>
        private static async Task SaveDraftOutputBatchesAsync(
            IDbConnection cn,
            IDbTransaction transaction,
            BuildAssemblyMaster model)
        {
            // When the probe counts no such table, nothing is deleted or stored, so draft output
            // batches are not kept on that database.
            if (await cn.ExecuteScalarAsync<int>(DraftOutputBatchTableExistsSql, transaction: transaction) == 0)
                return;

            await cn.ExecuteAsync(
                "DELETE FROM `TblBuildAssemblyDraftOutputBatch` WHERE `BuildAssemblyId` = @Id;",
                new { model.Id }, transaction);

            if (model.Status != BuildAssemblyStatus.Draft || model.OutputBatchAllocations == null)
                return;

            var rows = model.OutputBatchAllocations
                .Where(a => a.Qty > 0)
                .Select(a => new
                {
                    BuildAssemblyId = model.Id,
                    ManBatchNumber = string.IsNullOrWhiteSpace(a.ManBatchNumber) ? null : a.ManBatchNumber.Trim(),
                    ExpiryDate = a.ExpiryDate?.Date,
                    a.Qty
                })
                .ToList();
            // With no positive-quantity rows, the method ends after the delete, leaving none
            // stored.
            if (!rows.Any()) return;

            // Dapper runs the INSERT once for each element of the rows list.
            await cn.ExecuteAsync("""
                INSERT INTO `TblBuildAssemblyDraftOutputBatch` (`BuildAssemblyId`, `ManBatchNumber`, `ExpiryDate`, `Qty`)
                VALUES (@BuildAssemblyId, @ManBatchNumber, @ExpiryDate, @Qty);
                """, rows, transaction);
        }

        // Stock-ledger and journal rows of a build carry RefType "BuildAssembly".
        private async Task SaveDetailsAndMaybeAssembleAsync(
            IDbConnection cn,
            IDbTransaction transaction,
            BuildAssemblyMaster model)
        {
            // Output batches are handled first, for Draft and Assembled saves alike.
            await SaveDraftOutputBatchesAsync(cn, transaction, model);

            // Line numbers follow the order of model.Details and start at 1 on each save.
            int lineNo = 1;

            // 1) Draft: persist every material line with its batch allocations —
            //    no stock or journal effect.
            if (model.Status == BuildAssemblyStatus.Draft)
            {
                // A draft stores every line as given, including lines with no item or with zero
                // Actual Qty, and always writes Cost as 0.
                foreach (var line in model.Details)
                {
                    line.BuildAssemblyId = model.Id;
                    line.LineNo = lineNo++;

                    SqlQuery = """
                        INSERT INTO `TblBuildAssemblyDetail` (`BuildAssemblyId`, `LineNo`, `ItemId`, `UnitId`, `BOMQty`, `ActualQty`, `Cost`)
                        VALUES (@BuildAssemblyId, @LineNo, @ItemId, @UnitId, @BOMQty, @ActualQty, 0);
                        SELECT LAST_INSERT_ID();
                        """;
                    // Dapper binds the line's own properties by name, and the returned key is kept
                    // so the batch rows can point at it.
                    line.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);

                    // Each allocation becomes one draft batch row keyed on the new detail id;
                    // drafts get no quantity check against Actual Qty.
                    foreach (var alloc in line.BatchAllocations)
                    {
                        SqlQuery = "INSERT INTO `TblBuildAssemblyDraftBatch` (`DetailId`, `BatchNumber`, `Qty`) VALUES (@DetailId, @BatchNumber, @Qty);";
                        await cn.ExecuteAsync(SqlQuery, new { DetailId = line.Id, alloc.BatchNumber, alloc.Qty }, transaction);
                    }
                }
                return;
            }

            // 2) Assembled: persist the material lines, post the material-out
            //    rows, then the output receipt and one journal for the build.
            var lines = model.Details.Where(l => l.ItemId > 0).ToList();
            // Lines without an item are dropped from all further steps; lines with zero Actual Qty
            // are still stored below but are not issued, costed or journaled.
            var activeLines = lines.Where(l => l.ActualQty > 0).ToList();
            // Example: two materials both at Actual Qty 0 fail here, before any detail row is
            // written.
            if (!activeLines.Any())
                throw new InvalidOperationException("At least one material must have Actual Qty greater than zero.");

            // Preferences are read once and passed to both stock postings and to the checks below.
            var prefs = await GetPreferencesAsync();
            foreach (var line in activeLines.Where(l => l.TrackingMethod == InventoryTrackingMethod.ByBatch))
            {
                // With auto batch allocation on, a batch-tracked line may be under-allocated but
                // not over-allocated; otherwise it must match exactly. Example: Actual Qty 5 with
                // batches totalling 3 passes with auto on and fails with it off; batches totalling
                // 6 fail either way.
                var allocated = line.BatchAllocations.Sum(a => a.Qty);
                if (prefs?.IsAutoBatchAllocation == true
                    ? allocated > line.ActualQty
                    : allocated != line.ActualQty)
                    throw new InvalidOperationException(
                        $"Batch allocation for '{line.ItemName}' must equal {line.ActualQty:N2} (currently {allocated:N2}).");
            }

            var components = new List<StockPostingAdapterLine>();
            foreach (var line in lines)
            {
                line.BuildAssemblyId = model.Id;
                line.LineNo = lineNo++;
                line.Cost = 0;   // provisional; refreshed from the stock-ledger outflow cost below

                SqlQuery = """
                    INSERT INTO `TblBuildAssemblyDetail` (`BuildAssemblyId`, `LineNo`, `ItemId`, `UnitId`, `BOMQty`, `ActualQty`, `Cost`)
                    VALUES (@BuildAssemblyId, @LineNo, @ItemId, @UnitId, @BOMQty, @ActualQty, @Cost);
                    SELECT LAST_INSERT_ID();
                    """;
                // The detail id becomes the component's Id below, and that is how the ledger cost
                // is later matched back to this line.
                line.Id = await cn.ExecuteScalarAsync<int>(SqlQuery, line, transaction);

                if (line.ActualQty > 0)
                {
                    var item = await GetFullItemForPostingAsync(cn, transaction, line.ItemId);
                    // First throws when the line's unit is not among the item's units, which rolls
                    // the whole save back.
                    var itemUnit = item.Units.First(u => u.UnitId == line.UnitId);
                    components.Add(new StockPostingAdapterLine
                    {
                        Id = line.Id,
                        LineNo = line.LineNo,
                        ItemId = line.ItemId,
                        ItemName = line.ItemName,
                        UnitId = line.UnitId,
                        Qty = line.ActualQty,
                        SelectedItem = item,
                        SelectedUnit = itemUnit,
                        BatchAllocations = line.BatchAllocations
                    });
                }
            }

            // Materials go out before the output comes in, because the output's rate is taken from
            // the cost that this issue posts.
            if (components.Any())
                await PostStockOutAsync(cn, transaction, model.WarehouseId, model.VchDateTime,
                    model.Id, "BuildAssembly", components, prefs);

            // Cost per component = the cost the stock ledger actually charged on the
            // material issue above, so stock value and journal amount agree.
            var outflowCosts = await GetPostedValueByDetailAsync(cn, transaction,
                "BuildAssembly", model.Id, StockFlow.Out);
            decimal materialTotal = 0;
            var missingCostNames = new List<string>();
            foreach (var line in activeLines)
            {
                // The cost map is keyed by detail id, and a line with no outflow value gets 0 from
                // GetValueOrDefault. Only active lines are updated; zero-quantity lines keep the
                // Cost 0 they were inserted with. Example: components issued at 40 and 60 give a
                // materialTotal of 100.
                line.Cost = outflowCosts.GetValueOrDefault(line.Id);
                // When zero-cost posting is allowed, such a line adds nothing to materialTotal and
                // later gets no credit line in the journal.
                if (line.Cost <= 0) missingCostNames.Add(line.ItemName ?? $"Item #{line.ItemId}");
                materialTotal += line.Cost;

                SqlQuery = "UPDATE `TblBuildAssemblyDetail` SET `Cost` = @Cost WHERE `Id` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { line.Cost, line.Id }, transaction);
            }

            // A material posted at zero cost would under-value the finished item
            // (and the journal).
            if (missingCostNames.Any() && prefs?.AllowZeroCostPosting != true)
                throw new InvalidOperationException(
                    $"No cost is available for: {string.Join(", ", missingCostNames)}. " +
                    "Receive the item at a cost, or set its Item Cost on the item master, " +
                    "so the finished item is not undervalued.");

            var item2 = await GetFullItemForPostingAsync(cn, transaction, model.ItemToProduceId);
            // First throws when the chosen output unit is not among the output item's units.
            var outputItemUnit = item2.Units.First(u => u.UnitId == model.OutputUnitId);

            // A batch-tracked output must be fully allocated. With auto-create on
            // (and the item not forced to manual batches) the unallocated rest is
            // added as one allocation without a batch number.
            if (item2.TrackingMethod == InventoryTrackingMethod.ByBatch)
            {
                // ??= gives a list to sum and to append to when the caller sent none.
                model.OutputBatchAllocations ??= new List<BatchAllocation>();
                var enteredOutput = model.OutputBatchAllocations.Sum(a => a.Qty);
                // Example: Output Qty 10 with 4 entered and auto-create on adds one allocation of
                // 6 with an empty batch number, making 10. With auto-create off, or the item set
                // to manual batches, the total stays 4 and the check below fails. Entering 12
                // fails in every case.
                if (prefs?.AutoCreateBatchOnStockIn == true
                    && !item2.AlwaysManualBatch
                    && enteredOutput < model.OutputQty)
                {
                    model.OutputBatchAllocations.Add(new BatchAllocation
                    {
                        BatchNumber = "",
                        Qty = model.OutputQty - enteredOutput
                    });
                    enteredOutput = model.OutputQty;
                }

                if (enteredOutput != model.OutputQty)
                    throw new InvalidOperationException(
                        $"Output batch allocation must exactly equal {model.OutputQty:N2} (currently {enteredOutput:N2}).");
            }

            // An item that needs packing is received as PendingPack instead of InStock.
            var initialOutputStatus = item2.RequiredPacking
                ? StockStatus.PendingPack
                : StockStatus.InStock;
            // The status is stamped on each allocation in the list, whether or not the output is
            // batch-tracked, but the list is passed to the receipt only for a batch-tracked
            // output.
            if (model.OutputBatchAllocations != null)
                foreach (var ba in model.OutputBatchAllocations)
                    ba.StockStatus = initialOutputStatus;

            // Output rate derived from real material cost.
            var inItem = new StockPostingAdapterLine
            {
                ItemId = model.ItemToProduceId,
                ItemName = item2.ItemName,
                UnitId = model.OutputUnitId,
                Qty = model.OutputQty,
                Rate = model.OutputQty > 0 ? materialTotal / model.OutputQty : 0,
                LineTaxableAmount = materialTotal,
                SelectedItem = item2,
                SelectedUnit = outputItemUnit,
                BatchAllocations = (item2.TrackingMethod == InventoryTrackingMethod.ByBatch)
                                       ? model.OutputBatchAllocations : null
            };

            // The receipt's rate is materialTotal divided by Output Qty. Example: 100 for an
            // Output Qty of 4 gives a rate of 25, and LineTaxableAmount carries the full 100. An
            // Output Qty of 0 gives a rate of 0 instead of dividing by zero.
            await PostStockInAsync(cn, transaction, model.WarehouseId, model.VchDateTime,
                model.Id, "BuildAssembly", new List<StockPostingAdapterLine> { inItem }, prefs);

            // 3) Journal: Dr Item to Produce (asset) | Cr Component assets.
            var journal = new List<JournalEntry>();

            SqlQuery = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
            // With no asset account on the output item, or with a materialTotal of zero, no debit
            // line is added.
            var outAccId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { ItemId = model.ItemToProduceId }, transaction);
            if (outAccId.HasValue && materialTotal > 0)
            {
                journal.Add(new JournalEntry
                {
                    TranDate = model.VchDateTime,
                    AccId = outAccId.Value,
                    DrAmount = materialTotal,
                    CrAmount = 0,
                    RefType = "BuildAssembly",
                    RefTrId = model.Id,
                    Narration = $"Build Assembly {model.FullVchNo} - Finished Goods",
                    BranchId = model.BranchId,
                    ItemId = model.ItemToProduceId
                });
            }

            // Each active line with an asset account and a positive cost adds one credit of its
            // own cost; when every line qualifies, the credits add up to the debit above.
            foreach (var line in activeLines)
            {
                SqlQuery = "SELECT `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                var accId = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { line.ItemId }, transaction);
                if (accId.HasValue && line.Cost > 0)
                {
                    journal.Add(new JournalEntry
                    {
                        TranDate = model.VchDateTime,
                        AccId = accId.Value,
                        DrAmount = 0,
                        CrAmount = line.Cost,
                        RefType = "BuildAssembly",
                        RefTrId = model.Id,
                        Narration = $"Build Assembly {model.FullVchNo} - {line.ItemName}",
                        BranchId = model.BranchId,
                        ItemId = line.ItemId
                    });
                }
            }

            // The list may be empty, for example when no cost reached any line; it is posted
            // within the same transaction as the stock rows.
            await PostJournalEntriesAsync(cn, transaction, journal, saveStatus: false);
        }

        // =============================================================
        // READ
        // =============================================================

        public async Task<BuildAssemblyMaster?> GetByIdAsync(int id)
        {
            // The inner joins mean a build whose branch, warehouse, item or BOM row is missing is
            // not found. The output unit is a left join, so a missing unit only leaves
            // OutputUnitCode null.
            SqlQuery = """
                SELECT ba.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName,
                       i.`ItemName` AS ItemToProduceName, i.`ItemCode` AS ItemToProduceCode, i.`TrackingMethod` AS ItemToProduceTrackingMethod,
                       bm.`Name` AS BOMName, u.`Code` AS OutputUnitCode
                FROM `TblBuildAssembly` ba
                INNER JOIN `TblBranch` b ON ba.`BranchId` = b.`Id`
                INNER JOIN `TblWarehouse` w ON ba.`WarehouseId` = w.`Id`
                INNER JOIN `TblItem` i ON ba.`ItemToProduceId` = i.`ItemId`
                INNER JOIN `TblBOMMaster` bm ON ba.`BOMId` = bm.`Id`
                LEFT JOIN `TblUnits` u ON ba.`OutputUnitId` = u.`Id`
                WHERE ba.`Id` = @Id;
                """;
            var master = await GetDataSingleAsync<BuildAssemblyMaster>(SqlQuery, new { Id = id });
            if (master == null) return null;

            SqlQuery = """
                SELECT d.*, i.`ItemName`, i.`ItemCode`, i.`TrackingMethod`, u.`Code` AS UnitCode
                FROM `TblBuildAssemblyDetail` d
                INNER JOIN `TblItem` i ON d.`ItemId` = i.`ItemId`
                LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
                WHERE d.`BuildAssemblyId` = @Id
                ORDER BY d.`LineNo` ASC;
                """;
            master.Details = (await GetDataListAsync<BuildAssemblyDetail>(SqlQuery, new { Id = id })).ToList();
            // Drafts store Cost 0 on every line, so their total is 0; Assembled lines hold the
            // ledger outflow cost written at save.
            master.TotalMaterialCost = master.Details.Sum(d => d.Cost);

            // Material batch allocations: the draft table for drafts, the stock
            // ledger's outflow rows otherwise.
            foreach (var line in master.Details.Where(d => d.TrackingMethod == InventoryTrackingMethod.ByBatch))
            {
                if (master.Status == BuildAssemblyStatus.Draft)
                {
                    SqlQuery = "SELECT `BatchNumber`, `Qty` FROM `TblBuildAssemblyDraftBatch` WHERE `DetailId` = @DetailId;";
                    line.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = line.Id })).ToList();
                }
                else
                {
                    // Posted material batches are rebuilt from this detail's ledger outflow rows
                    // (Flow -1), summed per batch from BaseQty.
                    SqlQuery = """
                        SELECT `BatchNumber`, SUM(`BaseQty`) AS Qty FROM `TblStockLedger`
                        WHERE `RefType` = 'BuildAssembly' AND `RefDtlId` = @DetailId AND `Flow` = -1 GROUP BY `BatchNumber`;
                        """;
                    line.BatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { DetailId = line.Id })).ToList();
                }
            }

            // Output-item batches of a draft, read only when their table exists.
            var outputByBatch = master.ItemToProduceTrackingMethod == InventoryTrackingMethod.ByBatch
                && master.Status == BuildAssemblyStatus.Draft;
            // Both conditions must hold before the table probe runs, so posted builds and
            // non-batch outputs skip it.
            if (outputByBatch)
                outputByBatch = await ExecuteScalarAsync<int>(
                    DraftOutputBatchTableExistsSql) > 0;
            if (outputByBatch)
            {
                // Draft output rows keep only a manual batch number, an expiry and a quantity, so
                // BatchNumber is returned as an empty string.
                SqlQuery = """
                    SELECT '' AS BatchNumber, `ManBatchNumber`, `ExpiryDate`, `Qty` FROM `TblBuildAssemblyDraftOutputBatch`
                    WHERE `BuildAssemblyId` = @Id ORDER BY `Id`;
                    """;
                master.OutputBatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { Id = id })).ToList();
            }

            if (master.ItemToProduceTrackingMethod == InventoryTrackingMethod.ByBatch && master.Status != BuildAssemblyStatus.Draft)
            {
                // The output has no detail row, so its posted batches are matched on the header id
                // (RefTrId) and taken from inflow rows (Flow 1).
                SqlQuery = """
                    SELECT `BatchNumber`, SUM(`BaseQty`) AS Qty FROM `TblStockLedger`
                    WHERE `RefType` = 'BuildAssembly' AND `RefTrId` = @Id AND `Flow` = 1 GROUP BY `BatchNumber`;
                    """;
                master.OutputBatchAllocations = (await GetDataListAsync<BatchAllocation>(SqlQuery, new { Id = id })).ToList();
            }

            return master;
        }

        public async Task<IEnumerable<BuildAssemblyMaster>> GetAllAsync()
        {
            // Returns every build in all branches, newest voucher date first, with no status or
            // branch filter.
            SqlQuery = """
                SELECT ba.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName,
                       i.`ItemName` AS ItemToProduceName, bm.`Name` AS BOMName, u.`Code` AS OutputUnitCode
                FROM `TblBuildAssembly` ba
                INNER JOIN `TblBranch` b ON ba.`BranchId` = b.`Id`
                INNER JOIN `TblWarehouse` w ON ba.`WarehouseId` = w.`Id`
                INNER JOIN `TblItem` i ON ba.`ItemToProduceId` = i.`ItemId`
                INNER JOIN `TblBOMMaster` bm ON ba.`BOMId` = bm.`Id`
                LEFT JOIN `TblUnits` u ON ba.`OutputUnitId` = u.`Id`
                ORDER BY ba.`VchDateTime` DESC;
                """;
            return await GetDataListAsync<BuildAssemblyMaster>(SqlQuery);
        }

        // =============================================================
        // Transaction-list read (server-side filter — see TransactionListFilter).
        // =============================================================
        public async Task<IEnumerable<BuildAssemblyMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            // Requested branches are limited to those the user can reach. Example: requesting 1
            // and 5 with access to 1 and 2 gives only 1; requesting none gives all reachable
            // branches.
            var branchIds = filter.BranchIds is { Count: > 0 }
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // An empty branch set returns an empty list without running the query.
            if (!branchIds.Any()) return Enumerable.Empty<BuildAssemblyMaster>();

            // Dapper expands IN @BranchIds into the list's values. Each other filter is skipped
            // when its parameter is null, and the search text matches the voucher number, item
            // name or BOM name anywhere in the text. Rows are ordered by voucher number, newest
            // first, unlike GetAllAsync, which orders by date.
            SqlQuery = """
                SELECT ba.*, b.`Name` AS BranchName, w.`Name` AS WarehouseName,
                       i.`ItemName` AS ItemToProduceName, bm.`Name` AS BOMName, u.`Code` AS OutputUnitCode
                FROM `TblBuildAssembly` ba
                INNER JOIN `TblBranch` b ON ba.`BranchId` = b.`Id`
                INNER JOIN `TblWarehouse` w ON ba.`WarehouseId` = w.`Id`
                INNER JOIN `TblItem` i ON ba.`ItemToProduceId` = i.`ItemId`
                INNER JOIN `TblBOMMaster` bm ON ba.`BOMId` = bm.`Id`
                LEFT JOIN `TblUnits` u ON ba.`OutputUnitId` = u.`Id`
                WHERE ba.`BranchId` IN @BranchIds
                  AND (@WarehouseId IS NULL OR ba.`WarehouseId` = @WarehouseId)
                  AND (@FromDate IS NULL OR ba.`VchDateTime` >= @FromDate)
                  AND (@ToDate IS NULL OR ba.`VchDateTime` <= @ToDate)
                  AND (@Status IS NULL OR ba.`Status` = @Status)
                  AND (@SearchText IS NULL OR ba.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR i.`ItemName` LIKE CONCAT('%', @SearchText, '%') OR bm.`Name` LIKE CONCAT('%', @SearchText, '%'))
                ORDER BY ba.`VchNo` DESC
                """;
            // LIMIT is appended only when a limit is given, so a null Limit returns every match.
            if (filter.Limit != null) SqlQuery += " LIMIT @Limit;";
            else SqlQuery += ";";

            return await GetDataListAsync<BuildAssemblyMaster>(SqlQuery,
                new { BranchIds = branchIds, filter.WarehouseId, filter.FromDate, filter.ToDate, filter.Status, filter.SearchText, filter.Limit });
        }

        // =============================================================
        // Cancel an Assembled record: reverse stock + journal, then mark Cancelled.
        // =============================================================
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.BuildAssembly, "assembly builds");
            var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                // The full record is loaded to check its status and to take FullVchNo for the
                // reversal narration.
                var existing = await GetByIdAsync(id)
                               ?? throw new InvalidOperationException("Not found.");
                // Drafts and already cancelled builds are rejected, so a second cancel of the same
                // build fails here.
                if (existing.Status != BuildAssemblyStatus.Assembled)
                    throw new InvalidOperationException("Only Assembled records can be cancelled.");

                // Preferences decide whether the mirrored stock rows may take stock below zero;
                // with no preferences, negative stock is not allowed.
                var prefs = await GetPreferencesAsync();

                // Reversal: offsetting inverse stock rows for the build's
                // posting, plus a journal reversal.
                await StockPostingHelper.MirrorRowsAsync(
                    cn, transaction, "BuildAssembly", id, "BuildAssemblyCancel", id,
                    DateTime.Today, prefs?.AllowNegativeStock ?? false);
                // Both reversals are dated today, not at the build's voucher date.
                await CancelJournalAsync(cn, transaction, "BuildAssembly", id, DateTime.Today,
                    $"Reversal of {existing.FullVchNo} - Cancelled");

                // The status, reason and modifying user are written after the reversals, and the
                // request is then released in the same transaction.
                SqlQuery = "UPDATE `TblBuildAssembly` SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery,
                    new { Status = (int)BuildAssemblyStatus.Cancelled, Reason = reason, UserId = userId, Id = id }, transaction);

                // Release the build from its assembly request.
                await AssemblyRequestRepository.ReleaseAssemblyAsync(
                    cn, transaction, id, "cancelled", userId);

                await ActivityLogHelper.LogAsync(
                    cn, transaction, "BuildAssembly", id, "Cancelled",
                    $"Cancelled. Reason: {reason}",
                    userId);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally { transaction.Dispose(); cn.Dispose(); }
        }

        public async Task<bool> DeleteAsync(int id, int userId)
        {
            await EnsureDeleteRightAsync(userId, AppActivity.BuildAssembly, "assembly builds");
            var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using var transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = "SELECT `Status` FROM `TblBuildAssembly` WHERE `Id` = @Id;";
                // The status is read inside the transaction, and any status other than Draft stops
                // the delete before anything is removed.
                var status = await cn.ExecuteScalarAsync<int?>(SqlQuery, new { Id = id }, transaction);
                if (status == null) throw new InvalidOperationException("Not found.");
                if (status != (int)BuildAssemblyStatus.Draft)
                    throw new InvalidOperationException("Only Draft records can be deleted.");

                // Release the draft from its assembly request BEFORE its lines
                // are removed.
                await AssemblyRequestRepository.ReleaseAssemblyAsync(
                    cn, transaction, id, "deleted", userId);

                // Rows are removed child first: draft batches through their detail ids, then the
                // details, then the header, whose affected count is returned.
                SqlQuery = "DELETE FROM `TblBuildAssemblyDraftBatch` WHERE `DetailId` IN (SELECT `Id` FROM `TblBuildAssemblyDetail` WHERE `BuildAssemblyId` = @Id);";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                SqlQuery = "DELETE FROM `TblBuildAssemblyDetail` WHERE `BuildAssemblyId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);
                SqlQuery = "DELETE FROM `TblBuildAssembly` WHERE `Id` = @Id;";
                var rows = await cn.ExecuteAsync(SqlQuery, new { Id = id }, transaction);

                transaction.Commit();
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
            finally { transaction.Dispose(); cn.Dispose(); }
        }
    }
}
