/*
 * Stores and reads estimate vouchers, with header rows in TblEstimateMaster and line rows in
 * TblEstimateDetail, through Dapper over connections from the inherited DapperConnection. Every
 * add or update first passes through ValidateAndOptimizeModelAsync, which checks required fields
 * and user rights, numbers the lines and recomputes totals. The save then runs in one transaction
 * that writes the header, the detail rows, the tax log and an activity log entry, and commits or
 * rolls back as a unit. List reads join client, currency and branch names; GetByIdAsync builds the
 * full object graph from two result sets in one round trip. SetStatusAsync changes only the
 * status, and refuses once any quantity has been converted.
 */
using Dapper;
using System.Data;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Repository class for EstimateMaster.Perform Insert,Update,List,GetById using Dapper,
    /// This is used as Service and intensively depends upon IDbConnection.
    /// </summary>
    public class EstimateRepository : ItemTransactionRepoBase, IEstimateRepository
    {
        /// <summary>
        /// Overwritten on every call to ValidateAndOptimizeModelAsync with freshly read
        /// preferences, then handed to CalculateTotals; nothing else in this class reads it.
        /// </summary>
        Preference? _preferences;
        /// <summary>
        /// Only forwards the tenant context and the item and unit repositories to the base class;
        /// this class keeps no reference to them itself.
        /// </summary>
        public EstimateRepository(
            ITenantContext tenantContext,
            IMasterRepository<Item> itemRepo,
            IMasterRepository<Unit> unitRepo)
            : base(tenantContext, itemRepo, unitRepo)
        { }

        #region IRepository impl
        /// <summary>
        /// Returns every estimate, newest voucher date first. The INNER JOINs mean an estimate
        /// whose customer, currency or branch row is missing does not appear in the list at all.
        /// </summary>
        public async Task<IEnumerable<EstimateMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblEstimateMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<EstimateMaster>(SqlQuery);
        }

        public async Task<IEnumerable<EstimateMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblEstimateMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`CustomerId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<EstimateMaster>(SqlQuery, new { ClientId });
        }
        /// <summary>
        /// Gets an Estimate by its ID using a single optimized query with 
        /// LEFT JOIN to fetch all related data (header, client, currency, details, etc.)
        /// in one round trip to the database.
        /// </summary>
        /// <param name="id">The ID of the Estimate to retrieve.</param>
        /// <returns>The Estimate master object, or null if not found.</returns>
        public async Task<EstimateMaster?> GetByIdAsync(int id)
        {
            // The joined query returns one row per detail line, so the same header arrives once
            // per line; this map keeps the first header object per Id and the later rows only add
            // their detail to it. A three-line estimate gives three rows, one master and three
            // details.
            var estimateDictionary = new Dictionary<int, EstimateMaster>();
            // Filled from the second result set: ItemId to every unit defined for that item, later
            // attached to each line as its choice of units.
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // Column order matters: each mapped group must begin with the column named in the
            // split list below, so a new column must go inside its own group. The LEFT JOINs make
            // an estimate without lines still return one row with empty detail columns.
            string multiSql = @"
        -- RESULT SET 1: Master, Details, and all Lookup References
        SELECT 
            -- 1. Master (EstimateMaster)
            em.Id, em.VchNo, em.VchTypeId, em.FullVchNo, em.VchDateTime, em.ExpiryDate, em.BranchId, em.CustomerId, em.SalesManId, em.Status, em.Note, em.CustomFieldData, em.CurrencyId, em.ExchangeRate,
            em.TotalAmount, em.TotalLineDiscount, em.DocumentDiscountType, 
            em.DocumentDiscountValue, em.DocumentDiscountAmount, em.TotalDiscountAmount,
            em.TotalAmountAfterDiscount,em.TotalTaxableAmount,em.TotalTaxAmount,
            em.RoundOffAmount,em.TotalAmountWithTax,
            em.ProjectId, em.RefNumber, em.UserIdAdd, em.UserIdModify, em.CreatedAt, em.UpdatedAt,
            b.Name AS BranchName, p.Code AS ProjectCode, p.Name AS ProjectName, sm.Code AS SalesmanCode, sm.Name AS SalesmanName, c.ClientName AS CustomerName, c.ClientCode AS CustomerCode, cur.Code AS CurrencyCode,
            
            -- 2. Client (Maps to em.Client)
            c.Id, c.ClientName, c.ClientCode, c.Email,
            
            -- 3. TenantCurrency (Maps to em.Currency)
            t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol, 
            
            -- 4. Project (Maps to em.project)
            p.Id, p.Code, p.Name, 
            
            -- 5. Employee (Maps to em.Salesman)
            sm.Id, sm.Code, sm.Name, 
            
            -- 6. Detail Line Item (EstimateDetail)
            ed.Id, ed.EstimateId, ed.LineNo, ed.ItemId, ed.Description, ed.UnitId, ed.Qty, ed.Rate, ed.DiscRate, 
            ed.LineAmount, ed.LineDiscount, ed.LineAmountAfterDiscount, 
            ed.DocumentDiscountAllocated, ed.TaxId, 
            ed.TotalDiscount, ed.AmountAfterDiscount, ed.LineTaxableAmount, 
            ed.LineTaxAmount,ed.LineAmountWithTax,
            ed.ConvertedQty, i.ItemCode, i.ItemName, i.RegionalName AS ItemRegionalName, t.Name AS TaxName, um.Code AS UnitCode, 
            
            -- 7. Item (Maps to ed.SelectedItem)
            i.ItemId, i.ItemCode, i.ItemName, i.Description,
            
            -- 8. ItemUnit (Maps to ed.SelectedUnit)
            u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase, 
            
            -- 9. TaxTemplate (Maps to ed.SelectedTax)
            t.*
        FROM TblEstimateMaster em
        LEFT JOIN TblBranch b ON em.BranchId = b.Id
        LEFT JOIN TblClient c ON em.CustomerId = c.Id
        LEFT JOIN TblTenantCurrency t_cur ON em.CurrencyId = t_cur.CurrencyId
        LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
        LEFT JOIN TblProject p ON em.ProjectId = p.Id
        LEFT JOIN TblEmployee sm ON em.SalesManId = sm.Id
        LEFT JOIN TblEstimateDetail ed ON em.Id = ed.EstimateId
        LEFT JOIN TblItem i ON ed.ItemId = i.ItemId
        LEFT JOIN TblUnits um ON ed.UnitId = um.Id
        LEFT JOIN TblItemUnit u ON ed.ItemId = u.ItemId AND ed.UnitId = u.UnitId
        LEFT JOIN TblTaxTemplate t ON ed.TaxId = t.Id
        WHERE em.Id = @Id
        ORDER BY ed.LineNo ASC;

        -- RESULT SET 2: Fetch all available units for items belonging to this estimate
        SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice, 
        u.Code AS UnitCode, u.Name UnitName
        FROM TblItemUnit tu
        LEFT JOIN TblUnits u ON tu.UnitId = u.Id -- Assuming a Unit table exists for UnitCode lookup
        WHERE tu.ItemId IN (SELECT ItemId FROM TblEstimateDetail WHERE EstimateId = @Id);";


            try
            {

                using IDbConnection connection = DapperConnection();
                // Both statements go in one command, and their result sets must be read in order:
                // the first through Read, the second through ReadAsync.
                using (var multi = await connection.QueryMultipleAsync(multiSql, new { Id = id }))
                {
                    // Define types for automatic mapping of RESULT SET 1
                    var types = new[]
                    {
                        typeof(EstimateMaster),
                        typeof(Client),
                        typeof(TenantCurrency),
                        typeof(Project),
                        typeof(Employee),
                        typeof(EstimateDetail),
                        typeof(Item),
                        typeof(ItemUnit),
                        typeof(TaxTemplate)
                    };

                    // Each row is cut into nine objects at the split columns: Client at c.Id,
                    // TenantCurrency at t_cur.Id, Project at p.Id, Employee at sm.Id,
                    // EstimateDetail at ed.Id, Item at i.ItemId, ItemUnit at u.Id, TaxTemplate at
                    // the next Id. The returned sequence is discarded; the callback still runs for
                    // every row because Dapper's Read is buffered by default.
                    multi.Read(types, (objects) =>
                    {
                        var master = (EstimateMaster)objects[0];
                        var client = (Client?)objects[1];
                        var currency = (TenantCurrency?)objects[2];
                        var project = (Project?)objects[3];
                        var salesman = (Employee?)objects[4];
                        var detail = (EstimateDetail?)objects[5];
                        var item = (Item?)objects[6];
                        var unit = (ItemUnit?)objects[7];
                        var tax = (TaxTemplate?)objects[8];

                        // Only the first row for an Id seeds the entry and attaches client,
                        // currency, project and salesman; StatusName is taken from the enum
                        // member's name.
                        if (!estimateDictionary.TryGetValue(master.Id, out var MasterEntry))
                        {
                            MasterEntry = master;
                            MasterEntry.Details = new List<EstimateDetail>();
                            MasterEntry.Client = client;
                            MasterEntry.Currency = currency;
                            MasterEntry.project = project;
                            MasterEntry.Salesman = salesman;
                            MasterEntry.StatusName = MasterEntry.Status.ToString();
                            estimateDictionary.Add(MasterEntry.Id, MasterEntry);
                        }

                        // An estimate with no lines yields one row whose detail columns are all
                        // NULL, so either no detail object or one with Id 0 arrives; skipping both
                        // keeps Details empty instead of holding a blank line.
                        if (detail != null && detail.Id > 0)
                        {
                            detail.SelectedItem = item;
                            detail.SelectedUnit = unit;
                            detail.SelectedTax = tax;
                            MasterEntry.Details.Add(detail);
                        }

                        // The value returned here is not used; the results are collected in
                        // estimateDictionary instead.
                        return MasterEntry;
                    }, "Id,Id,Id,Id,Id,ItemId,Id,Id");

                    // Read RESULT SET 2: Map all ItemUnits to their respective EstimateDetails
                    var allItemUnits = await multi.ReadAsync<ItemUnit>();
                    // Groups the units by ItemId so each line can look up its item's list in one
                    // step.
                    foreach (var u in allItemUnits)
                    {
                        if (!itemUnitsMap.ContainsKey(u.ItemId))
                        {
                            itemUnitsMap[u.ItemId] = new List<ItemUnit>();
                        }
                        itemUnitsMap[u.ItemId].Add(u);
                    }
                }

                // Return the first estimate found in the dictionary (there should be only one)
                var result = estimateDictionary.Values.FirstOrDefault();

                // Map available units to each detail line item
                if (result != null)
                {
                    // Two lines for the same item receive the same list instance, so changing one
                    // line's AvailableUnits list changes the other's too.
                    foreach (var detail in result.Details)
                    {
                        // A line whose item has no TblItemUnit rows keeps whatever AvailableUnits
                        // it had by default.
                        if (itemUnitsMap.TryGetValue(detail.ItemId, out var units))
                        {
                            detail.AvailableUnits = units;
                        }
                    }
                }

                return result;
            }
            catch (Exception hex)
            {

                // Rewraps with the same message and keeps the original as the inner exception.
                throw new Exception(hex.Message, hex);

            }
        }
        /// <summary>
        /// Validation runs before the connection is opened, because it reads existing data and
        /// preferences on its own. The insert, its lines, the tax log and the activity entry then
        /// share one transaction. Returns true when the database returned a positive new Id.
        /// </summary>
        public async Task<bool> AddAsync(EstimateMaster model)
        {
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();
            // BeginTransaction needs an open connection, so a closed one is opened explicitly.
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // Receives the model, the table and the VchNo column, and runs inside the
                // transaction before the INSERT that reads @VchNo and @FullVchNo from the model.
                await AssignVoucherNoAsync<EstimateMaster, EstimateDetail>(cn, transaction, model, "TblEstimateMaster", "VchNo");

                SqlQuery = @"
INSERT INTO `TblEstimateMaster`
(`VchNo`, `VchTypeId`, `FullVchNo`, `VchDateTime`, `ExpiryDate`, `BranchId`, `CustomerId`,
 SalesManId,ProjectId, `Status`,
 `Note`,`RefNumber`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`,
 TotalAmount,TotalLineDiscount,DocumentDiscountType,DocumentDiscountValue,
 DocumentDiscountAmount,TotalDiscountAmount,TotalAmountAfterDiscount,TotalTaxableAmount,TotalTaxAmount,
 RoundOffAmount,TotalAmountWithTax,
 `UserIdAdd`, `UserIdModify`)
VALUES
(@VchNo, @VchTypeId, @FullVchNo, @VchDateTime, @ExpiryDate, @BranchId, @CustomerId,
 @SalesManId,@ProjectId, @Status,
 @Note,@RefNumber, @CustomFieldData, @CurrencyId, @ExchangeRate,
 @TotalAmount,@TotalLineDiscount,@DocumentDiscountType,@DocumentDiscountValue,
 @DocumentDiscountAmount,@TotalDiscountAmount,@TotalAmountAfterDiscount,@TotalTaxableAmount,@TotalTaxAmount,
 @RoundOffAmount,@TotalAmountWithTax,
 @UserIdAdd, @UserIdModify);
SELECT LAST_INSERT_ID();";

                // The scalar comes from SELECT LAST_INSERT_ID(), run on the same connection after
                // the INSERT, so it is this header's new Id. BuildMasterParams is used instead of
                // the model so enum fields are sent as integers.
                var newId = await cn.ExecuteScalarAsync<int>(SqlQuery, BuildMasterParams(model), transaction);
                // Must be set before SaveDetailsAsync, which copies model.Id into each line's
                // EstimateId.
                model.Id = newId;
                await SaveDetailsAsync(cn, transaction, model);
                await SaveTransactionTaxLogAsync<EstimateMaster, EstimateDetail>(cn, transaction, model);
                // The activity text formats the total with N2, so 1234.5 becomes 1,234.50 under a
                // culture that uses a comma as group separator; it is written inside the
                // transaction and disappears on rollback.
                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Estimate", model.Id, "Created", $"Estimate {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);
                transaction.Commit();
                return newId > 0;
            }
            catch (Exception hex)
            {
                // Undoes the voucher number, header, lines and logs written so far, then rethrows
                // wrapped with the same message.
                transaction.Rollback();
                throw new Exception(hex.Message, hex);
            }

        }
        /// <summary>
        /// Runs the draft-save check with whether the incoming status is Draft, then validates. The
        /// UPDATE leaves VchNo, FullVchNo, VchTypeId and UserIdAdd unchanged. Lines are replaced
        /// entirely by delete and reinsert, so every line gets a new Id on each save.
        /// </summary>
        public async Task<bool> UpdateAsync(EstimateMaster model)
        {
            await EnsureDraftSaveAllowedAsync("TblEstimateMaster", model.Id, model.Status == EstimateStatus.Draft, "estimate");
            await ValidateAndOptimizeModelAsync(model);

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                // Read before the UPDATE so it reflects the stored status before this save; read
                // afterwards it would show the new status.
                var wasDraft = await FiscalApp.Lib.Helpers.ActivityLogHelper.IsStoredDraftAsync(cn, transaction, "TblEstimateMaster", model.Id);

                SqlQuery = @"
UPDATE `TblEstimateMaster` SET
    `VchDateTime` = @VchDateTime, `ExpiryDate` = @ExpiryDate, `BranchId` = @BranchId, `CustomerId` = @CustomerId,
    SalesManId=@SalesManId,ProjectId=@ProjectId,RefNumber=@RefNumber,
    `Status` = @Status, `Note` = @Note,`RefNumber`= @RefNumber, `CustomFieldData` = @CustomFieldData,
    `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    TotalAmount=@TotalAmount,TotalLineDiscount=@TotalLineDiscount,DocumentDiscountType=@DocumentDiscountType,DocumentDiscountValue=@DocumentDiscountValue,
 DocumentDiscountAmount=@DocumentDiscountAmount,TotalDiscountAmount=@TotalDiscountAmount,
TotalAmountAfterDiscount=@TotalAmountAfterDiscount,
TotalTaxableAmount=@TotalTaxableAmount,
TotalTaxAmount=@TotalTaxAmount,
 RoundOffAmount=@RoundOffAmount,TotalAmountWithTax=@TotalAmountWithTax,
    `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";
                // The affected-row count from this statement becomes the method's result; the
                // following deletes and inserts do not affect it.
                var rows = await cn.ExecuteAsync(SqlQuery, BuildMasterParams(model), transaction);

                // All existing lines are deleted and the current Details reinserted, which makes
                // removed, reordered and edited lines all come out right without comparing them.
                SqlQuery = "DELETE FROM `TblEstimateDetail` WHERE `EstimateId` = @Id;";
                await cn.ExecuteAsync(SqlQuery, new { Id = model.Id }, transaction);

                await SaveDetailsAsync(cn, transaction, model);
                await SaveTransactionTaxLogAsync<EstimateMaster, EstimateDetail>(cn, transaction, model);

                // Leaving Draft is logged as created from draft; every other save, including draft
                // to draft, is logged as Modified. The ?? 0 fallback is not reached for an
                // existing Id, since validation throws when UserIdModify is null.
                if (wasDraft && model.Status != EstimateStatus.Draft)
                    await FiscalApp.Lib.Helpers.ActivityLogHelper.LogCreatedFromDraftAsync(cn, transaction, "Estimate", model.Id, $"Estimate {model.FullVchNo}", model.UserIdModify ?? 0);
                else
                    await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Estimate", model.Id, "Modified", $"Estimate {model.FullVchNo} was modified.", model.UserIdModify ?? 0);
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception hex)
            {
                transaction.Rollback();
                throw new Exception(hex.Message, hex);

            }
        }

        /// <summary>
        /// With null or empty Details nothing is written; on update this leaves the estimate
        /// without lines, because the delete has already run. Each line is inserted in its own
        /// round trip with the line object itself as parameters, so its property names must match
        /// the placeholders, and its new Id is written back.
        /// </summary>
        async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, EstimateMaster model)
        {
            if (model.Details == null || !model.Details.Any()) return;

            foreach (var line in model.Details)
            {
                line.EstimateId = model.Id;
                int detailId = await cn.ExecuteScalarAsync<int>(@"
        INSERT INTO `TblEstimateDetail` (
            `EstimateId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, 
            `Qty`, `Rate`, `DiscRate`, `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, 
            `DocumentDiscountAllocated`, `TotalDiscount`, `AmountAfterDiscount`, 
            `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`, `ConvertedQty`
        ) VALUES (
            @EstimateId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, 
            @Qty, @Rate, @DiscRate, @LineAmount, @LineDiscount, @LineAmountAfterDiscount, 
            @DocumentDiscountAllocated, @TotalDiscount, @AmountAfterDiscount, 
            @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax, @ConvertedQty
        );
        SELECT LAST_INSERT_ID();", line, transaction);
                line.Id = detailId;
            }
        }

        /// <summary>
        /// Order of checks: the Modify right, the allowed target statuses, existence, not fully
        /// converted, no converted quantity on any line, then an unchanged status returns true
        /// without writing or logging.
        /// </summary>
        public async Task<bool> SetStatusAsync(int id, EstimateStatus newStatus, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.estimates, RightType.Modify, "change the status of estimates");
            if (newStatus != EstimateStatus.Sent && newStatus != EstimateStatus.Accepted && newStatus != EstimateStatus.Declined)
                throw new InvalidOperationException("Status can only be manually set to Send or Accepted or Declined.");

            using var cn = DapperConnection();
            if (cn.State == ConnectionState.Closed)
                cn.Open();

            using var transaction = cn.BeginTransaction();

            try
            {
                SqlQuery = "SELECT `Status`, `FullVchNo` FROM `TblEstimateMaster` WHERE `Id` = @Id;";
                // QuerySingleOrDefault gives a default tuple when no row matches, so a null
                // FullVchNo is how a missing estimate shows up.
                var current = await cn.QuerySingleOrDefaultAsync<(EstimateStatus Status, string FullVchNo)>(SqlQuery, new { Id = id }, transaction);
                
                if (current.FullVchNo == null)
                    throw new InvalidOperationException("Estimate not found.");

                if (current.Status == EstimateStatus.Converted)
                    throw new InvalidOperationException("This Estimate has already been converted and its status cannot be changed.");

                // COALESCE returns 0 for an estimate without lines; any positive converted
                // quantity on any line blocks the change, even while the status is not Converted.
                SqlQuery = "SELECT COALESCE(SUM(`ConvertedQty`), 0) FROM `TblEstimateDetail` WHERE `EstimateId` = @Id;";
                var totalConverted = await cn.ExecuteScalarAsync<decimal>(SqlQuery, new { Id = id }, transaction);

                if (totalConverted > 0)
                    throw new InvalidOperationException("This Estimate has already been partially converted and its status cannot be changed.");

                if (current.Status == newStatus)
                    return true;

                SqlQuery = "UPDATE `TblEstimateMaster` SET `Status` = @Status, `UserIdModify` = @UserId WHERE `Id` = @Id;";
                // The status is sent as its integer value, matching how BuildMasterParams stores
                // it.
                var rows = await cn.ExecuteAsync(SqlQuery, new { Status = (int)newStatus, UserId = userId, Id = id }, transaction);

                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Estimate", id, "StatusChanged", $"Status changed from {current.Status} to {newStatus}.", userId);
                transaction.Commit();
                return rows > 0;
            }
            catch (Exception hex)
            {
                transaction.Rollback();
                throw new Exception(hex.Message, hex);

            }
        }

        /// <summary>
        /// One parameter object serves both the INSERT and the UPDATE, so it carries the union of
        /// their fields, Id for the UPDATE and UserIdAdd for the INSERT. The enums are cast to int
        /// so they are stored as numbers.
        /// </summary>
        private object BuildMasterParams(EstimateMaster m) => new
        {
            m.Id,
            m.VchNo,
            m.VchTypeId,
            m.FullVchNo,
            m.VchDateTime,
            m.ExpiryDate,
            m.BranchId,
            m.CustomerId,
            m.SalesManId,
            m.ProjectId,
            m.RefNumber,
            Status = (int)m.Status,
            m.Note,
            m.CustomFieldData,
            m.CurrencyId,
            m.ExchangeRate,
            m.TotalAmount,
            m.TotalLineDiscount,
            DocumentDiscountType = (int)m.DocumentDiscountType,
            m.DocumentDiscountValue,
            m.DocumentDiscountAmount,
            m.TotalDiscountAmount,
            m.TotalAmountAfterDiscount,
            m.TotalTaxableAmount,
            m.TotalTaxAmount,
            m.RoundOffAmount,
            m.TotalAmountWithTax,
            m.UserIdAdd,
            m.UserIdModify,

        };
        #endregion


        /// <summary>
        /// Returns true or throws. Order: required customer and dates, user rights, shared item
        /// validation, per-line checks and numbering, then preferences and totals. It changes the
        /// model in place: voucher type, LineNo, SelectedTax and the totals.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(EstimateMaster model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            // Enforce Estimate voucher type constant
            model.VchTypeId = 11;

            // Mandatory fields
            if (model.CustomerId <= 0)
                throw new InvalidOperationException("Customer is required.");

            // Only the date parts are compared, so an expiry at 09:00 on the estimate's own day
            // passes even when the estimate is stamped 15:00.
            if (model.ExpiryDate.Date < model.VchDateTime.Date)
                throw new InvalidOperationException("Expiry date cannot be earlier than the Estimate date.");

            // Permission check
            EstimateMaster? existingData = null;
            // The stored copy is loaded once and used both for the 24-hour rule and by the shared
            // item validation.
            if (model.Id > 0)
            {
                existingData = await GetByIdAsync(model.Id);
            }

            // Id below 1 means a new estimate, which needs the Add right for UserIdAdd.
            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd!, AppActivity.estimates, RightType.Add))
                    throw new UnauthorizedAccessException("Not authorised to create estimates");
            }
            else
            {
                if (model.UserIdModify == null)
                    throw new ArgumentNullException("Invalid user");
                // Rights are tried in turn: Modify; else the user's own draft; else, within 24
                // hours of creation, ModifyOneDay. A user without Modify editing someone else's
                // estimate created 20 hours ago needs ModifyOneDay; at 30 hours the edit is
                // refused.
                var isAuthorized = await IsUserAuthorizeAsync(model.UserIdModify!.Value, AppActivity.estimates, RightType.Modify);
                if (!isAuthorized)
                {
                    isAuthorized = await CanEditOwnDraftAsync(model.UserIdModify!.Value, AppActivity.estimates, "TblEstimateMaster", model.Id);
                }

                if (!isAuthorized)
                {
                    // The age is measured against DateTime.UtcNow. If no stored estimate was
                    // found, the else branch refuses the edit.
                    if (existingData != null && (DateTime.UtcNow - existingData.CreatedAt) <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify!.Value, AppActivity.estimates, RightType.ModifyOneDay))
                            throw new UnauthorizedAccessException("Not authorised to modify this estimate");
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this estimate after 24 hours. Modify right is required.");
                    }
                }
            }

            // Runs before the per-line loop, so the lines checked below are the ones left after
            // the shared validation.
            await ValidateAndOptimizeItemBasedTransactionAsync<EstimateMaster, EstimateDetail>(model, existingData);
            // Lines are renumbered 1 to n in list order, whatever LineNo they arrived with; lines
            // numbered 2, 5 and 9 become 1, 2 and 3.
            int lineNo = 1;    
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0)
                    throw new InvalidOperationException("Each line must have an item selected.");

                // Only zero is rejected here; a negative quantity passes this check.
                if (line.Qty == 0)
                    throw new InvalidOperationException("Line quantity must be not zero.");

                if (line.TaxId <= 0)
                    throw new InvalidOperationException("Line item must have a tax id.");

                // The tax template is fetched only when none is already attached, and a TaxId that
                // finds no template is rejected just below.
                line.SelectedTax ??= await GetTransactionItemTaxTemplateAsync(line.TaxId);
                if (line.SelectedTax == null)
                {
                    throw new InvalidOperationException("Line item must have a tax selection!");
                }
                line.LineNo = lineNo++;
            }

            // Read on every validation, so a change to the preferences affects the next save
            // without restarting.
            _preferences = await GetPreferencesAsync();

            if (_preferences == null)
            {
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");
            }

            // Runs only after every line has passed its checks and has a tax template and a line
            // number.
            CalculateTotals(model, _preferences);

            return true;

        }

        /// <summary>
        /// Branches are the requested ones that the caller may access, or all accessible branches
        /// when none are requested. Requested {1, 4} with access to {1, 2, 3} gives {1}; requested
        /// {4} gives none, and an empty result is returned without querying.
        /// </summary>
        public async Task<IEnumerable<EstimateMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var branchesToFilter = filter.BranchIds != null && filter.BranchIds.Any()
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;

            if (!branchesToFilter.Any())
            {
                return Enumerable.Empty<EstimateMaster>();
            }

            // Each NULL filter parameter switches its condition off. Dapper expands @BranchIds
            // into a value list for IN. SearchText matches any part of the voucher number or the
            // client name.
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode, cur.`Code` AS CurrencyCode, b.`Name` AS BranchName
FROM `TblEstimateMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";

            // LIMIT is appended only when a limit is set; Limit is passed either way and is unused
            // without it.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            return await GetDataListAsync<EstimateMaster>(SqlQuery, new
            {
                BranchIds = branchesToFilter,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit
            });
        }
    }
}
