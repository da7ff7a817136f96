/*
 * Stores bills of materials in MySQL through Dapper: a header row in TblBOMMaster and numbered
 * lines in TblBOMDetail, each line naming either an item or another BOM. Adding, updating and
 * copying first check the user's right and then run inside one transaction that also writes
 * activity-log entries, rolling back and rethrowing on any failure. Before lines are saved, a
 * recursive walk over stored referenced-BOM links rejects any chain that leads back to the BOM
 * being saved. Reading a BOM by id loads the header, the lines and the item units, then walks the
 * sub-BOM tree twice to build a flattened requirement list and a one-level cost list. Each query
 * is placed in the inherited SqlQuery member just before it runs, so every statement overwrites
 * the previous text.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.InventoryModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Lib.Repositories.InventoryRepo
{
    /// <summary>
    /// Repository for BOM headers and lines; each public write calls an inherited
    /// Ensure...RightAsync check before this class runs any statement of its own.
    /// </summary>
    public class BOMRepository : MasterBase, IBOMRepository
    {
        /// <summary>
        /// Only forwards the tenant context to MasterBase; DapperConnection, SqlQuery and the
        /// GetData/Execute helpers used below are not declared here and are reached through that
        /// base.
        /// </summary>
        public BOMRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Resolves the code to an id first and then delegates to GetByIdAsync, so a found BOM
        /// comes back fully loaded with lines, expanded lines and costs; an unknown code yields
        /// null with no further queries.
        /// </summary>
        public async Task<BOMMaster?> GetByCodeAsync(string code)
        {
            SqlQuery = @"SELECT `Id` FROM `TblBOMMaster` WHERE `Code` = @Code;";
            int? id = await GetDataSingleAsync<int?>(SqlQuery, new { Code = code });
            return id.HasValue ? await GetByIdAsync(id.Value) : null;
        }

        /// <summary>
        /// Checks the header and the detail lines before a BOM is saved.
        /// </summary>
        private void Validate(BOMMaster model)
        {
            // Checks run in this order and stop at the first failure with an
            // InvalidOperationException, so a model with several problems reports only the
            // earliest one.
            if (string.IsNullOrWhiteSpace(model.Code))
            {
                throw new InvalidOperationException("Code is required.");
            }
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                throw new InvalidOperationException("Name is required.");
            }
            if (model.ItemToProduceId <= 0)
            {
                throw new InvalidOperationException("Item to Produce is required.");
            }
            if (model.Qty <= 0)
            {
                throw new InvalidOperationException("Output Qty must be greater than zero.");
            }
            // Rejecting a null Details list here also keeps the later foreach loops and the cycle
            // walk from meeting null.
            if (model.Details == null || !model.Details.Any())
            {
                throw new InvalidOperationException("At least one material line is required.");
            }
            foreach (BOMDetail line in model.Details)
            {
                // Only the id field matching the line's source type is required; the other field
                // is neither checked nor cleared.
                if (line.SourceType == BOMLineSourceType.Item && (line.RowItemId == null || line.RowItemId <= 0))
                {
                    throw new InvalidOperationException("Each item-type line must have a Row Item selected.");
                }
                if (line.SourceType == BOMLineSourceType.BOM && (line.ReferencedBOMId == null || line.ReferencedBOMId <= 0))
                {
                    throw new InvalidOperationException("Each sub-BOM line must reference a BOM.");
                }
                // A BOM can never be its own component.
                if (line.SourceType == BOMLineSourceType.BOM && line.ReferencedBOMId == model.Id)
                {
                    // Compares against model.Id as passed in; indirect loops through other BOMs
                    // are caught later by ValidateNoCircularReferenceAsync once a connection is
                    // open.
                    throw new InvalidOperationException("A BOM cannot reference itself.");
                }
            }
        }

        /// <summary>
        /// Walks the new BOM's referenced-BOM tree and rejects anything that leads back
        /// to the BOM being saved. Runs on every Add and Update.
        /// </summary>
        private async Task ValidateNoCircularReferenceAsync(IDbConnection cn, IDbTransaction transaction, int currentBOMId, List<BOMDetail> details)
        {
            // Only BOM lines with a reference take part, since item lines cannot form a loop; each
            // one starts its own walk with a fresh visited set.
            IEnumerable<BOMDetail> bomLines = details.Where(d => d.SourceType == BOMLineSourceType.BOM && d.ReferencedBOMId != null);
            foreach (BOMDetail bomLine in bomLines)
            {
                // Seeding visited with the current id does not hide the root, because
                // CheckForCycleAsync tests for the root before it consults visited.
                await CheckForCycleAsync(cn, transaction, currentBOMId, bomLine.ReferencedBOMId!.Value, new HashSet<int> { currentBOMId });
            }
        }

        /// <summary>
        /// Depth-first walk over stored TblBOMDetail links starting at one referenced BOM. Example:
        /// saving BOM 5 with a line referencing 8, where stored rows say 8 references 9 and 9
        /// references 5, visits 8, then 9, then reaches 5 and throws. The shared visited set keeps
        /// a BOM reached by two routes from being read twice and ends the walk on loops that do not
        /// include the root.
        /// </summary>
        private async Task CheckForCycleAsync(IDbConnection cn, IDbTransaction transaction, int rootBOMId, int currentNodeId, HashSet<int> visited)
        {
            if (currentNodeId == rootBOMId)
            {
                throw new InvalidOperationException("This would create a circular BOM reference (a BOM cannot include itself, directly or indirectly).");
            }
            // HashSet.Add returns false for an id already seen, so each BOM's lines are queried at
            // most once per walk.
            if (!visited.Add(currentNodeId))
            {
                return;
            }
            // Reads through the caller's connection and transaction, so on Update it sees the rows
            // as they stand before this BOM's old lines are deleted; only rows stored with
            // SourceType 2 and a non-null reference are followed.
            SqlQuery = @"SELECT `ReferencedBOMId` FROM `TblBOMDetail` WHERE `BOMId` = @Id AND `SourceType` = 2 AND `ReferencedBOMId` IS NOT NULL;";
            IEnumerable<int> referenced = await cn.QueryAsync<int>(SqlQuery, new { Id = currentNodeId }, transaction);
            foreach (int nextId in referenced)
            {
                await CheckForCycleAsync(cn, transaction, rootBOMId, nextId, visited);
            }
        }

        /// <summary>
        /// Inserts the header, runs the cycle walk and inserts the lines in one transaction; on
        /// success the model is changed in place with its new Id and each line's BOMId and LineNo.
        /// </summary>
        public async Task<bool> AddAsync(BOMMaster model)
        {
            await EnsureCreateRightAsync(model.UserIdAdd, AppActivity.Boms, "BOMs");
            Validate(model);

            using IDbConnection cn = DapperConnection();
            // The connection is opened only if it is closed, because BeginTransaction needs an
            // open connection.
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                SqlQuery = @"
INSERT INTO `TblBOMMaster` (`Code`, `Name`, `Description`, `ItemToProduceId`, `UnitId`, `Qty`, `BOMType`, `IsActive`, `UserIdAdd`)
VALUES (@Code, @Name, @Description, @ItemToProduceId, @UnitId, @Qty, @BOMType, @IsActive, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // The INSERT and SELECT LAST_INSERT_ID() go in one command on the same connection,
                // so the scalar is the id generated by this insert; IsActive is set to true for
                // every new BOM whatever the model holds.
                int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    model.Code,
                    model.Name,
                    model.Description,
                    model.ItemToProduceId,
                    model.UnitId,
                    model.Qty,
                    model.BOMType,
                    IsActive = true,
                    model.UserIdAdd
                }, transaction);
                model.Id = newId;

                // Runs after the header insert with the new id as root; the walk reads only stored
                // rows, and the new lines are not written yet.
                await ValidateNoCircularReferenceAsync(cn, transaction, newId, model.Details);

                // Lines are numbered 1, 2, 3 ... in list order, overwriting any LineNo the caller
                // set, and the header id and numbers are written back onto the line objects.
                int lineNo = 1;
                foreach (BOMDetail line in model.Details)
                {
                    line.BOMId = newId;
                    line.LineNo = lineNo++;
                    SqlQuery = @"
INSERT INTO `TblBOMDetail` (`BOMId`, `LineNo`, `SourceType`, `RowItemId`, `ReferencedBOMId`, `UnitId`, `Qty`, `RoundDownWhole`)
VALUES (@BOMId, @LineNo, @SourceType, @RowItemId, @ReferencedBOMId, @UnitId, @Qty, @RoundDownWhole);";
                    // SourceType is sent as its integer value so the column stores the enum
                    // number.
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        line.BOMId,
                        line.LineNo,
                        SourceType = (int)line.SourceType,
                        line.RowItemId,
                        line.ReferencedBOMId,
                        line.UnitId,
                        line.Qty,
                        line.RoundDownWhole
                    }, transaction);
                }

                // The log entry uses the same connection and transaction, so it is rolled back
                // together with the BOM if the commit is not reached.
                await ActivityLogHelper.LogAsync(cn, transaction, "BOM", newId, "Created", $"BOM '{model.Name}' created.", model.UserIdAdd);

                transaction.Commit();
                return newId > 0;
            }
            catch (Exception ex)
            {
                // The right check and Validate run before the connection opens, so their
                // exceptions reach the caller unwrapped; failures in here are rolled back and
                // rethrown as a plain Exception with the same message and the original as inner
                // exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates the header and replaces all detail lines (delete + insert, no diffing).
        /// </summary>
        public async Task<bool> UpdateAsync(BOMMaster model)
        {
            // Checks the modify right for this TblBOMMaster record, then validates, before any
            // connection is opened.
            await EnsureModifyRightAsync(model.UserIdModify, AppActivity.Boms, "TblBOMMaster", model.Id, "BOM");
            Validate(model);

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // The cycle walk runs before the old lines are deleted, so this BOM's stored lines
                // are still present; a path that comes back to model.Id throws on reaching it,
                // before any row is changed.
                await ValidateNoCircularReferenceAsync(cn, transaction, model.Id, model.Details);

                // BOMType is not in the SET list, so an update keeps the stored type; IsActive
                // comes from the model here, unlike in AddAsync.
                SqlQuery = @"
UPDATE `TblBOMMaster` SET
    `Code` = @Code, `Name` = @Name, `Description` = @Description, `ItemToProduceId` = @ItemToProduceId,
    `UnitId` = @UnitId, `Qty` = @Qty, `IsActive` = @IsActive, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                int rows = await cn.ExecuteAsync(SqlQuery, new
                {
                    model.Code,
                    model.Name,
                    model.Description,
                    model.ItemToProduceId,
                    model.UnitId,
                    model.Qty,
                    model.IsActive,
                    model.UserIdModify,
                    model.Id
                }, transaction);

                // Every existing line is removed and the model's lines are inserted again,
                // renumbered from 1 in list order.
                SqlQuery = @"DELETE FROM `TblBOMDetail` WHERE `BOMId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { model.Id }, transaction);

                int lineNo = 1;
                foreach (BOMDetail line in model.Details)
                {
                    line.BOMId = model.Id;
                    line.LineNo = lineNo++;
                    SqlQuery = @"
INSERT INTO `TblBOMDetail` (`BOMId`, `LineNo`, `SourceType`, `RowItemId`, `ReferencedBOMId`, `UnitId`, `Qty`, `RoundDownWhole`)
VALUES (@BOMId, @LineNo, @SourceType, @RowItemId, @ReferencedBOMId, @UnitId, @Qty, @RoundDownWhole);";
                    await cn.ExecuteAsync(SqlQuery, new
                    {
                        line.BOMId,
                        line.LineNo,
                        SourceType = (int)line.SourceType,
                        line.RowItemId,
                        line.ReferencedBOMId,
                        line.UnitId,
                        line.Qty,
                        line.RoundDownWhole
                    }, transaction);
                }

                // The log entry falls back to UserIdAdd when UserIdModify is null.
                await ActivityLogHelper.LogAsync(cn, transaction, "BOM", model.Id, "Modified", $"BOM '{model.Name}' was modified.", model.UserIdModify ?? model.UserIdAdd);

                transaction.Commit();
                // The result reflects only the row count reported by the header UPDATE; the line
                // replacement does not count toward it.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the BOM header with its detail lines, each line carrying the names of
        /// what it references (item code/name, referenced BOM name/code, unit code) and
        /// the units of its item.
        /// ExpandedLines is the flattened leaf-level requirement for building this BOM,
        /// BuildLines its direct lines with their costs, and TotalCost their sum.
        /// </summary>
        public async Task<BOMMaster?> GetByIdAsync(int id)
        {
            // The INNER JOIN on the produced item means a BOM whose ItemToProduceId has no TblItem
            // row comes back as null; the unit join is LEFT, so a missing unit only leaves
            // UnitCode null.
            SqlQuery = @"SELECT bm.*, i.`ItemName` AS ItemToProduceName, i.`ItemCode` AS ItemToProduceCode, u.`Code` AS UnitCode
FROM `TblBOMMaster` bm
INNER JOIN `TblItem` i ON bm.`ItemToProduceId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON bm.`UnitId` = u.`Id`
WHERE bm.`Id` = @Id;";
            BOMMaster? master = await GetDataSingleAsync<BOMMaster>(SqlQuery, new { Id = id });
            if (master == null)
            {
                return null;
            }

            SqlQuery = @"
SELECT d.*, i.`ItemName` AS RowItemName, i.`ItemCode` AS RowItemCode, 
       rb.`Name` AS ReferencedBOMName, rb.`Code` AS ReferencedBOMCode, u.`Code` AS UnitCode
FROM `TblBOMDetail` d
LEFT JOIN `TblItem` i ON d.`RowItemId` = i.`ItemId`
LEFT JOIN `TblBOMMaster` rb ON d.`ReferencedBOMId` = rb.`Id`
LEFT JOIN `TblUnits` u ON d.`UnitId` = u.`Id`
WHERE d.`BOMId` = @Id
ORDER BY d.`LineNo` ASC;";
            // Lines come back in LineNo order, and the LEFT JOINs keep a line even when its item,
            // referenced BOM or unit row is gone, leaving those names null.
            master.Details = (await GetDataListAsync<BOMDetail>(SqlQuery, new { Id = id })).ToList();

            // The units of each line's item are loaded separately and assigned per line.
            List<int> lineItemIds = master.Details
                .Where(d => d.RowItemId != null)
                .Select(d => d.RowItemId!.Value)
                .Distinct()
                .ToList();
            // The unit query is skipped when no line has an item.
            if (lineItemIds.Any())
            {
                SqlQuery = @"
            SELECT iu.*, u.`Code` AS UnitCode, u.`Name` AS UnitName
            FROM `TblItemUnit` iu
            LEFT JOIN `TblUnits` u ON iu.`UnitId` = u.`Id`
            WHERE iu.`ItemId` IN @ItemIds;";
                // A lookup returns an empty sequence for a key it lacks, so an item with no
                // TblItemUnit rows gets an empty LineUnits list rather than null.
                var unitsByItem = (await GetDataListAsync<ItemUnit>(SqlQuery, new { ItemIds = lineItemIds }))
                    .ToLookup(u => u.ItemId);
                foreach (BOMDetail line in master.Details)
                {
                    if (line.RowItemId != null)
                    {
                        line.LineUnits = unitsByItem[line.RowItemId.Value].ToList();
                    }
                }
            }

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            var expanded = new List<BOMExpandedLine>();
            // Both expansions use this connection outside any transaction; expansion starts at
            // depth 0 with multiplier 1, label "Direct", and this BOM already marked visited so no
            // line can lead back into it.
            await ExpandBOMAsync(cn, id, 1m, "Direct", 0, expanded, new HashSet<int> { id });
            master.ExpandedLines = expanded;

            // BuildLines gets its own visited set; TotalCost sums LineCost over the direct lines
            // only, so nested costs enter only through a sub-BOM line's unit cost.
            master.BuildLines = await GetBuildLinesAsync(cn, id, new HashSet<int> { id });
            master.TotalCost = master.BuildLines.Sum(e => e.LineCost);

            return master;
        }

        /// <summary>
        /// Row shape read by GetBomLinesAsync for both expansions; Pack and RefBOMUnitPack start at
        /// 1, matching the COALESCE defaults in the query, so a missing conversion leaves
        /// quantities unscaled.
        /// </summary>
        private sealed class BomLineRow
        {
            public BOMLineSourceType SourceType { get; set; }
            public int ItemId { get; set; }
            public int? ReferencedBOMId { get; set; }
            public decimal Qty { get; set; }
            public decimal Pack { get; set; } = 1;
            public int UnitId { get; set; }
            public string? ItemName { get; set; }
            public string? ItemCode { get; set; }
            public string? UnitCode { get; set; }
            /// <summary>
            /// Output quantity of the referenced BOM, 0 when the line references none; a zero
            /// output makes the expansions fall back to unscaled quantities or a zero cost.
            /// </summary>
            public decimal RefBOMOutputQty { get; set; }
            public decimal RefBOMUnitPack { get; set; } = 1;
        }

        /// <summary>
        /// Gives both kinds of line one shape: for a BOM line the item, names and unit fall back to
        /// the referenced BOM's produced item and output unit, and ItemId is 0 when neither is
        /// known. A line UnitId of 0 counts as missing through NULLIF. Pack is the conversion of
        /// the line's item in the line's unit, RefBOMUnitPack that of the referenced BOM's output
        /// unit. The query runs on the given connection without a transaction.
        /// </summary>
        private async Task<List<BomLineRow>> GetBomLinesAsync(IDbConnection cn, int bomId)
        {
            string query = @"
SELECT d.`SourceType`,
       COALESCE(d.`RowItemId`, rb.`ItemToProduceId`, 0) AS ItemId,
       d.`ReferencedBOMId`, d.`Qty`,
       COALESCE(NULLIF(d.`UnitId`, 0), rb.`UnitId`, 0) AS UnitId,
       COALESCE(i.`ItemName`, ri.`ItemName`) AS ItemName,
       COALESCE(i.`ItemCode`, ri.`ItemCode`) AS ItemCode,
       u.`Code` AS UnitCode,
       COALESCE(iu.`Pack`, 1) AS Pack,
       COALESCE(rb.`Qty`, 0) AS RefBOMOutputQty,
       COALESCE(rbu.`Pack`, 1) AS RefBOMUnitPack
FROM `TblBOMDetail` d
LEFT JOIN `TblItem` i ON d.`RowItemId` = i.`ItemId`
LEFT JOIN `TblBOMMaster` rb ON d.`ReferencedBOMId` = rb.`Id`
LEFT JOIN `TblItem` ri ON ri.`ItemId` = rb.`ItemToProduceId`
LEFT JOIN `TblUnits` u ON u.`Id` = COALESCE(NULLIF(d.`UnitId`, 0), rb.`UnitId`)
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = COALESCE(d.`RowItemId`, rb.`ItemToProduceId`) AND iu.`UnitId` = COALESCE(NULLIF(d.`UnitId`, 0), rb.`UnitId`)
LEFT JOIN `TblItemUnit` rbu ON rbu.`ItemId` = rb.`ItemToProduceId` AND rbu.`UnitId` = rb.`UnitId`
WHERE d.`BOMId` = @BOMId
ORDER BY d.`LineNo`;";
            return (await cn.QueryAsync<BomLineRow>(query, new { BOMId = bomId })).ToList();
        }

        /// <summary>
        /// Reads the average unit cost without a transaction; both expansions call it once per
        /// line, so each line costs one extra query.
        /// </summary>
        private static Task<decimal> AverageCostAsync(IDbConnection cn, int itemId)
        {
            return StockPostingHelper.GetAverageUnitCostAsync(cn, null, itemId);
        }

        /// <summary>
        /// Flattens a BOM (including one nested inside it via a BOM-type line) into
        /// leaf components needed to build it in a single pass - quantities multiply
        /// down the chain. SourceLabel notes whether a line traces back through a
        /// sub-BOM.
        /// </summary>
        private async Task ExpandBOMAsync(IDbConnection cn, int bomId, decimal multiplier, string sourceLabel, int depth, List<BOMExpandedLine> results, HashSet<int> visited)
        {
            // A branch deeper than 20 levels ends silently and adds no lines, a second stop next
            // to the visited set.
            const int MaxDepth = 20;
            if (depth > MaxDepth)
            {
                return;
            }
            IEnumerable<BomLineRow> lines = await GetBomLinesAsync(cn, bomId);
            foreach (BomLineRow line in lines)
            {
                // qty is this line's quantity scaled by how many times the enclosing BOM is
                // needed; at depth 0 the multiplier is 1.
                decimal qty = line.Qty * multiplier;
                // Item lines keep Qty in the line's own unit and record Pack beside it; no base
                // conversion is applied to them here.
                if (line.SourceType == BOMLineSourceType.Item)
                {
                    results.Add(new BOMExpandedLine
                    {
                        RowItemId = line.ItemId,
                        RowItemName = line.ItemName,
                        RowItemCode = line.ItemCode,
                        UnitId = line.UnitId,
                        UnitCode = line.UnitCode,
                        Qty = qty,
                        Pack = line.Pack,
                        UnitCost = await AverageCostAsync(cn, line.ItemId),
                        SourceLabel = sourceLabel,
                        Depth = depth
                    });
                }
                else if (line.ReferencedBOMId != null && !visited.Contains(line.ReferencedBOMId.Value))
                {
                    // The line's quantity in bases is divided by the nested BOM's output
                    // in bases; without a known output the quantity is used as it is.
                    decimal nestedOutputBases = line.RefBOMOutputQty * line.RefBOMUnitPack;
                    // Example: a line of 2 in a unit with Pack 12 asks for 24 bases; if the
                    // sub-BOM outputs 6 of a unit with Pack 4, also 24 bases, the multiplier is 2
                    // × 12 / 24 = 1 and its lines are taken once.
                    decimal nestedMultiplier = nestedOutputBases > 0 ? qty * line.Pack / nestedOutputBases : qty;
                    // The visited set is copied per branch, so it blocks only BOMs on the current
                    // path: two sibling lines may both expand the same sub-BOM, while a loop back
                    // to an ancestor is skipped and adds nothing.
                    var nestedVisited = new HashSet<int>(visited) { line.ReferencedBOMId.Value };
                    // The first nested level relabels its lines "Via Sub-BOM", and deeper levels
                    // keep that label.
                    await ExpandBOMAsync(cn, line.ReferencedBOMId.Value, nestedMultiplier,
                        sourceLabel == "Direct" ? "Via Sub-BOM" : sourceLabel, depth + 1, results, nestedVisited);
                }
            }
        }

        /// <summary>
        /// The BOM's direct lines - same shape as ExpandedLines, but no sub-BOM is
        /// expanded, so a sub-BOM stays one line. A sub-BOM without an average cost is
        /// costed from its own lines per output base.
        /// </summary>
        private async Task<List<BOMExpandedLine>> GetBuildLinesAsync(IDbConnection cn, int bomId, HashSet<int> visited)
        {
            var result = new List<BOMExpandedLine>();
            IEnumerable<BomLineRow> lines = await GetBomLinesAsync(cn, bomId);
            foreach (BomLineRow line in lines)
            {
                // A line with no item and no referenced BOM carrying a produced item has ItemId 0
                // and is left out of the cost list.
                if (line.ItemId <= 0)
                {
                    continue;
                }
                // For a BOM line without a RowItemId this is the average cost of the sub-BOM's
                // produced item, so a stored cost is preferred over rolling one up.
                decimal unitCost = await AverageCostAsync(cn, line.ItemId);
                // Only a zero or negative average triggers the roll-up, and only for BOM lines; an
                // item line without a cost keeps 0.
                if (unitCost <= 0)
                {
                    if (line.SourceType == BOMLineSourceType.BOM)
                    {
                        if (line.ReferencedBOMId != null && !visited.Contains(line.ReferencedBOMId.Value))
                        {
                            var nestedVisited = new HashSet<int>(visited) { line.ReferencedBOMId.Value };
                            // The sub-BOM's own direct lines are costed recursively with the path
                            // extended, and their LineCost values are summed; a sub-BOM already on
                            // the path is not rolled up and keeps 0.
                            decimal subBomTotalCost = (await GetBuildLinesAsync(cn, line.ReferencedBOMId.Value, nestedVisited)).Sum(l => l.LineCost);
                            decimal subBomOutputBases = line.RefBOMOutputQty * line.RefBOMUnitPack;
                            // Example: sub-BOM lines totalling 120 with an output of 10 in a unit
                            // of Pack 1 give 120 / (10 × 1) = 12 per output base; an output of 0
                            // leaves the cost at 0.
                            unitCost = subBomOutputBases > 0 ? subBomTotalCost / subBomOutputBases : 0;
                        }
                    }
                }
                // Qty and Pack are the line's own values with no scaling, and Depth is 0 because
                // nothing is expanded.
                result.Add(new BOMExpandedLine
                {
                    RowItemId = line.ItemId,
                    RowItemName = line.ItemName,
                    RowItemCode = line.ItemCode,
                    UnitId = line.UnitId,
                    UnitCode = line.UnitCode,
                    Qty = line.Qty,
                    Pack = line.Pack,
                    UnitCost = unitCost,
                    SourceLabel = line.SourceType == BOMLineSourceType.BOM ? "Finished item (sub-BOM)" : "Direct",
                    Depth = 0
                });
            }
            return result;
        }

        public async Task<IEnumerable<BOMMaster>> GetAllAsync()
        {
            // Header rows only, with no lines or costs, ordered by name; the INNER JOIN leaves out
            // any BOM whose produced item row is missing.
            SqlQuery = @"
SELECT bm.*, i.`ItemName` AS ItemToProduceName, u.`Code` AS UnitCode
FROM `TblBOMMaster` bm
INNER JOIN `TblItem` i ON bm.`ItemToProduceId` = i.`ItemId`
LEFT JOIN `TblUnits` u ON bm.`UnitId` = u.`Id`
ORDER BY bm.`Name`;";
            return await GetDataListAsync<BOMMaster>(SqlQuery);
        }

        /// <summary>
        /// Deletes a BOM only if no other BOM uses it as a referenced component.
        /// </summary>
        public async Task<bool> DeleteAsync(int id, int userId)
        {
            await EnsureDeleteRightAsync(userId, AppActivity.Boms, "BOMs");

            // Any TblBOMDetail row naming this BOM as ReferencedBOMId blocks the delete, and the
            // message reports the number of such rows.
            SqlQuery = @"SELECT COUNT(*) FROM `TblBOMDetail` WHERE `ReferencedBOMId` = @Id;";
            int usageCount = await GetDataSingleAsync<int>(SqlQuery, new { Id = id });
            if (usageCount > 0)
            {
                throw new InvalidOperationException($"This BOM is used as a component in {usageCount} other BOM(s) and cannot be deleted.");
            }

            // Returns true only when a header row was removed, so an unknown id gives false; the
            // usage check and this delete run as separate statements.
            SqlQuery = @"DELETE FROM `TblBOMMaster` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        public async Task<string?> GetItemCodeAsync(int itemId)
        {
            // Single-value lookup of the item code by id on TblItem.
            SqlQuery = "SELECT ItemCode FROM TblItem WHERE ItemId=@itemId";
            var data = await GetDataSingleAsync<string?>(SqlQuery, new { itemId });
            return data;
        }

        /// <summary>
        /// Active Inventory Assembly items, other than the source BOM's own item, that
        /// have no BOM of the source BOM's type yet, optionally filtered by name or code.
        /// </summary>
        public async Task<IEnumerable<BOMCopyCandidate>> GetCopyCandidatesAsync(int bomId, string? search)
        {
            // Joining from the source row makes the result empty when bomId does not exist; TypeId
            // 3 is the type CopyToItemsAsync also demands, and the NOT EXISTS compares BOMType, so
            // an item with a BOM of the other type still qualifies.
            SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, ic.`Name` AS CatName
FROM `TblBOMMaster` src
INNER JOIN `TblItem` i ON i.`TypeId` = 3 AND i.`IsActive` = 1 AND i.`ItemId` <> src.`ItemToProduceId`
LEFT JOIN `TblItemCategory` ic ON i.`CatId` = ic.`Id`
WHERE src.`Id` = @BOMId
  AND NOT EXISTS (SELECT 1 FROM `TblBOMMaster` b WHERE b.`ItemToProduceId` = i.`ItemId` AND b.`BOMType` = src.`BOMType`)
  AND (@Search IS NULL OR i.`ItemName` LIKE CONCAT('%', @Search, '%') OR i.`ItemCode` LIKE CONCAT('%', @Search, '%'))
ORDER BY i.`ItemName`
LIMIT 500;";
            // A blank or whitespace search becomes null, which the @Search IS NULL branch treats
            // as no filter; otherwise the trimmed text is matched anywhere in the name or code,
            // and at most 500 rows come back.
            return await GetDataListAsync<BOMCopyCandidate>(SqlQuery, new { BOMId = bomId, Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim() });
        }

        /// <summary>
        /// Creates one new BOM per chosen item, each copying the source's description and lines,
        /// all in one transaction; an item that fails a check is listed in Skipped without stopping
        /// the others, and only an exception rolls back every copy.
        /// </summary>
        public async Task<BOMCopyResult> CopyToItemsAsync(int bomId, List<int> itemIds, int userId)
        {
            await EnsureCreateRightAsync(userId, AppActivity.Boms, "BOMs");

            // The source is loaded through GetByIdAsync on its own connection before the
            // transaction starts, and a missing source throws before any item is checked.
            BOMMaster source = await GetByIdAsync(bomId) ?? throw new InvalidOperationException("Source BOM not found.");
            var result = new BOMCopyResult();
            // Non-positive and repeated ids are dropped so each item is handled once, and an empty
            // list left over throws.
            itemIds = itemIds.Where(id => id > 0).Distinct().ToList();
            if (!itemIds.Any())
            {
                throw new InvalidOperationException("Select at least one item.");
            }

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
            {
                cn.Open();
            }
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // HasBOM is computed once here, before any copy is inserted; with duplicates
                // removed above, one run cannot create two BOMs of this type for the same item.
                SqlQuery = @"
SELECT i.`ItemId`, i.`ItemCode`, i.`ItemName`, i.`TypeId`, i.`BaseUnitId`,
       EXISTS (SELECT 1 FROM `TblBOMMaster` b WHERE b.`ItemToProduceId` = i.`ItemId` AND b.`BOMType` = @BOMType) AS HasBOM
FROM `TblItem` i
WHERE i.`ItemId` IN @ItemIds;";
                List<(int ItemId, string ItemCode, string ItemName, int TypeId, int BaseUnitId, bool HasBOM)> targets =
                    (await cn.QueryAsync<(int ItemId, string ItemCode, string ItemName, int TypeId, int BaseUnitId, bool HasBOM)>(SqlQuery, new { ItemIds = itemIds, BOMType = (int)source.BOMType }, transaction)).ToList();

                SqlQuery = @"SELECT `ItemId`, `UnitId` FROM `TblItemUnit` WHERE `ItemId` IN @ItemIds;";
                ILookup<int, int> targetUnits = (await cn.QueryAsync<(int ItemId, int UnitId)>(SqlQuery, new { ItemIds = itemIds }, transaction))
                    .ToLookup(u => u.ItemId, u => u.UnitId);

                // All existing codes are loaded once and compared case-insensitively; each new
                // code is added as it is chosen, so later items in the same run avoid it.
                SqlQuery = @"SELECT `Code` FROM `TblBOMMaster`;";
                HashSet<string> usedCodes = new (await cn.QueryAsync<string>(SqlQuery, null, transaction), StringComparer.OrdinalIgnoreCase);

                // Only item lines count as components, so items reached through a sub-BOM line are
                // not part of this check.
                HashSet<int> componentItemIds = source.Details.Where(d => d.RowItemId != null).Select(d => d.RowItemId!.Value).ToHashSet();

                string typeLabel = source.BOMType == BOMType.Packing ? "packing" : "production";

                foreach (int itemId in itemIds)
                {
                    var target = targets.FirstOrDefault(t => t.ItemId == itemId);
                    // FirstOrDefault on a value tuple yields a tuple of defaults when nothing
                    // matched; since ids were filtered to positive values, ItemId 0 marks an item
                    // not found.
                    if (target.ItemId == 0)
                    {
                        result.Skipped.Add($"Item #{itemId}: not found.");
                        continue;
                    }
                    // The order of these checks decides the reason reported: missing, wrong type,
                    // existing BOM of this type, then use in the source BOM.
                    if (target.TypeId != 3)
                    {
                        result.Skipped.Add($"{target.ItemName}: not an Inventory Assembly item.");
                        continue;
                    }
                    if (target.HasBOM)
                    {
                        result.Skipped.Add($"{target.ItemName}: already has a {typeLabel} BOM.");
                        continue;
                    }
                    if (itemId == source.ItemToProduceId || componentItemIds.Contains(itemId))
                    {
                        result.Skipped.Add($"{target.ItemName}: is used in the source BOM itself.");
                        continue;
                    }

                    int outputUnitId;
                    decimal outputQty;
                    // Three cases: packing copies output 1 of the base unit; production copies
                    // keep the source unit and quantity when the target has that unit in
                    // TblItemUnit; otherwise the base unit is used with the source quantity and a
                    // note is added.
                    if (source.BOMType == BOMType.Packing)
                    {
                        // A packing BOM outputs one of the target's base unit.
                        outputUnitId = target.BaseUnitId;
                        outputQty = 1;
                    }
                    else if (targetUnits[itemId].Contains(source.UnitId))
                    {
                        outputUnitId = source.UnitId;
                        outputQty = source.Qty;
                    }
                    else
                    {
                        // No matching unit -- fall back to the target's own base unit and
                        // carry the source's quantity straight across.
                        outputUnitId = target.BaseUnitId;
                        outputQty = source.Qty;
                        // The format shows up to four decimals, so 2.5 prints as 2.5 and 3 as 3.
                        result.Notes.Add($"{target.ItemName}: has no '{source.UnitCode}' unit, so the output is {outputQty:0.####} in its base unit.");
                    }

                    // Packing copies take the item code plus "-PK"; for example, item code "A1"
                    // with "A1-PK" already taken becomes "A1-PK-2".
                    string newCode = NextFreeCode(source.BOMType == BOMType.Packing ? target.ItemCode + "-PK" : target.ItemCode, usedCodes);
                    usedCodes.Add(newCode);

                    SqlQuery = @"
INSERT INTO `TblBOMMaster` (`Code`, `Name`, `Description`, `ItemToProduceId`, `UnitId`, `Qty`, `BOMType`, `IsActive`, `UserIdAdd`)
VALUES (@Code, @Name, @Description, @ItemToProduceId, @UnitId, @Qty, @BOMType, 1, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                    // The new header is active from creation and is named after the target item,
                    // not after the source BOM.
                    int newId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                    {
                        Code = newCode,
                        Name = target.ItemName,
                        source.Description,
                        ItemToProduceId = itemId,
                        UnitId = outputUnitId,
                        Qty = outputQty,
                        BOMType = (int)source.BOMType,
                        UserIdAdd = userId
                    }, transaction);

                    // One INSERT text serves every line; each copied line keeps the source's type,
                    // item or referenced BOM, unit and quantity, renumbered from 1.
                    SqlQuery = @"
INSERT INTO `TblBOMDetail` (`BOMId`, `LineNo`, `SourceType`, `RowItemId`, `ReferencedBOMId`, `UnitId`, `Qty`, `RoundDownWhole`)
VALUES (@BOMId, @LineNo, @SourceType, @RowItemId, @ReferencedBOMId, @UnitId, @Qty, @RoundDownWhole);";
                    int lineNo = 1;
                    foreach (BOMDetail line in source.Details)
                    {
                        await cn.ExecuteAsync(SqlQuery, new
                        {
                            BOMId = newId,
                            LineNo = lineNo++,
                            SourceType = (int)line.SourceType,
                            line.RowItemId,
                            line.ReferencedBOMId,
                            line.UnitId,
                            line.Qty,
                            line.RoundDownWhole
                        }, transaction);
                    }

                    // Each created copy gets its own log entry inside the transaction, so a later
                    // failure removes the entries with the copies.
                    await ActivityLogHelper.LogAsync(cn, transaction, "BOM", newId, "Created", $"BOM '{target.ItemName}' created as a copy of '{source.Name}' ({source.Code}).", userId);
                    result.CreatedCount++;
                }

                // The summary entry on the source BOM is written only when at least one copy was
                // created.
                if (result.CreatedCount > 0)
                {
                    await ActivityLogHelper.LogAsync(cn, transaction, "BOM", source.Id, "Copied", $"Copied to {result.CreatedCount} item(s).", userId);
                }
                transaction.Commit();
                // Returned after the commit; CreatedCount, Skipped and Notes together tell the
                // caller what happened to each selected item.
                return result;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the code itself (cut to 50 characters) when free, otherwise the first
        /// free code with a "-2", "-3", ... suffix.
        /// </summary>
        private static string NextFreeCode(string prefix, HashSet<string> usedCodes)
        {
            // Codes are held to 50 characters, and a longer prefix is cut before any check.
            prefix = prefix.Length > 50 ? prefix[..50] : prefix;
            if (!usedCodes.Contains(prefix))
            {
                return prefix;
            }
            // The loop has no upper bound but ends, because each n gives a different candidate and
            // usedCodes is finite.
            for (int n = 2; ; n++)
            {
                string suffix = $"-{n}";
                // The prefix is shortened only as much as the suffix needs; a 50-character prefix
                // with "-2" keeps its first 48 characters.
                string candidate = (prefix.Length + suffix.Length > 50 ? prefix[..(50 - suffix.Length)] : prefix) + suffix;
                if (!usedCodes.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
