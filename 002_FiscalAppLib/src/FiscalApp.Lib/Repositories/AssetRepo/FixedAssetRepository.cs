/*
 * Keeps fixed assets and prepaid expenses in one table and takes each record through its life: a
 * draft is created or edited, activated with a depreciation or amortisation schedule, then sold or
 * written off, and a disposal can be undone. Every read goes through SelectSql, which works out
 * accumulated depreciation and the last depreciated-to date, and then WithBookValue. Every draft
 * write first passes ValidateAsync, which trims and checks the record and fills in its posting
 * accounts, and then EnsureCodeFreeAsync. Activation, disposal and undo each do their schedule
 * lines, journal, status change and activity log in one transaction, which is rolled back if any
 * step throws. The inherited SqlQuery field is reassigned by almost every method, so one instance
 * holds only the text of its last query.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.AssetModels;
using FiscalApp.Models.TransModels.FinancialModels;
using MySqlConnector;
using System.Data;


namespace FiscalApp.Lib.Repositories.AssetRepo
{
    /// <summary>
    /// Fixed assets AND prepaid expenses (same <c>TblFixedAsset</c> table, told apart by
    /// <see cref="AssetKind"/>). Captured here or made from a bill or document line, activated
    /// with their schedule, sold or written off, and a disposal undone again.
    /// </summary>
    public class FixedAssetRepository : TransactionRepoBase, IFixedAssetRepository
    {
        // Accumulated depreciation is the opening figure plus the posted lines plus the posted
        // adjustments. Last depreciated-to is the latest posted period end, else the opening date.
        private const string SelectSql = @"
SELECT f.*, c.`Name` AS CategoryName, c.`RegionalName` AS CategoryRegionalName, b.`Name` AS BranchName, e.`Name` AS CustodianName, v.`ClientName` AS VendorName,
       bm.`FullVchNo` AS SourceBillNo,
       CASE f.`SourceRefType`
           WHEN 'Bill' THEN (SELECT x.`FullVchNo` FROM `TblBillMaster` x WHERE x.`Id` = f.`SourceRefTrId`)
           WHEN 'Expense' THEN (SELECT x.`FullVchNo` FROM `TblExpense` x WHERE x.`Id` = f.`SourceRefTrId`)
           WHEN 'JournalVoucher' THEN (SELECT x.`FullVchNo` FROM `TblJournalVoucherMaster` x WHERE x.`Id` = f.`SourceRefTrId`)
       END AS SourceDocNo,
       f.`OpeningAccumDep` + COALESCE((SELECT SUM(l.`Amount`) FROM `TblAssetDepreciationLine` l WHERE l.`AssetId` = f.`Id` AND l.`RunId` IS NOT NULL), 0)
           + COALESCE((SELECT SUM(a.`DepAdjustment`) FROM `TblAssetAdjustment` a WHERE a.`AssetId` = f.`Id` AND a.`Status` = 1), 0) AS AccumulatedDepreciation,
       COALESCE((SELECT MAX(l.`PeriodEnd`) FROM `TblAssetDepreciationLine` l WHERE l.`AssetId` = f.`Id` AND l.`RunId` IS NOT NULL), f.`OpeningAsOfDate`) AS LastDepreciatedTo
FROM `TblFixedAsset` f
INNER JOIN `TblAssetCategory` c ON c.`Id` = f.`CategoryId`
INNER JOIN `TblBranch` b ON b.`Id` = f.`BranchId`
LEFT JOIN `TblEmployee` e ON e.`Id` = f.`CustodianId`
LEFT JOIN `TblClient` v ON v.`Id` = f.`VendorId`
LEFT JOIN `TblBillMaster` bm ON bm.`Id` = f.`SourceBillId`";

        /// <summary>
        /// Only passes the tenant context to the base class, which supplies the connections and the
        /// query helpers used below.
        /// </summary>
        public FixedAssetRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>The activity code that owns the list for a kind.</summary>
        private static AppActivity Activity(AssetKind kind) => kind == AssetKind.PrepaidExpense
            ? AppActivity.PrepaidExpense
            : AppActivity.FixedAsset;

        /// <summary>The single-word noun used in messages for a kind: "asset" / "prepaid expense".</summary>
        private static string Noun(AssetKind kind) => kind == AssetKind.PrepaidExpense
            ? "prepaid expense" : "asset";

        /// <summary>Book value = cost less accumulated depreciation.</summary>
        private static FixedAsset WithBookValue(FixedAsset a)
        {
            // Changes the instance it is given and returns it, so it can be used directly in a
            // Select. For example, a cost of 12,000 with 4,500 accumulated gives a book value of
            // 7,500.
            a.BookValue = a.Cost - a.AccumulatedDepreciation;
            return a;
        }

        /// <inheritdoc />
        public async Task<List<FixedAsset>> GetFilteredAsync(FixedAssetFilter filter, List<int> branchIds)
        {
            // An empty branch scope returns an empty list without running a query, so the IN
            // clause below never gets an empty list.
            if (!branchIds.Any()) return new List<FixedAsset>();

            // Each optional filter has the form "@X IS NULL OR …", so a null parameter turns that
            // condition off. Search is a substring match on the code, name, serial number or
            // location. Kind is always applied, so one call never mixes assets with prepaid
            // expenses.
            SqlQuery = $@"{SelectSql}
WHERE f.`BranchId` IN @BranchIds AND f.`Kind` = @Kind
  AND (@CategoryId IS NULL OR f.`CategoryId` = @CategoryId)
  AND (@BranchId IS NULL OR f.`BranchId` = @BranchId)
  AND (@Status IS NULL OR f.`Status` = @Status)
  AND (@CustodianId IS NULL OR f.`CustodianId` = @CustodianId)
  AND (@Search IS NULL OR f.`AssetCode` LIKE CONCAT('%', @Search, '%') OR f.`Name` LIKE CONCAT('%', @Search, '%')
       OR f.`SerialNo` LIKE CONCAT('%', @Search, '%') OR f.`Location` LIKE CONCAT('%', @Search, '%'))
ORDER BY f.`AssetCode`;";

            // Category, branch and custodian ids of zero or less count as "no filter" and become
            // null. Status is null only when it is not set. A blank search becomes null and any
            // other search is trimmed. Book value is added in memory after the rows are loaded.
            return (await GetDataListAsync<FixedAsset>(SqlQuery, new
            {
                BranchIds = branchIds,
                Kind = (int)filter.Kind,
                CategoryId = filter.CategoryId.HasValue && filter.CategoryId.Value > 0 ? (int?)filter.CategoryId : null,
                BranchId = filter.BranchId.HasValue && filter.BranchId.Value > 0 ? (int?)filter.BranchId : null,
                Status = filter.Status.HasValue ? (int?)filter.Status.Value : null,
                CustodianId = filter.CustodianId.HasValue && filter.CustodianId.Value > 0 ? (int?)filter.CustodianId : null,
                Search = string.IsNullOrWhiteSpace(filter.Search) ? null : filter.Search.Trim()
            })).Select(WithBookValue).ToList();
        }

        /// <inheritdoc />
        public async Task<FixedAsset?> GetByIdAsync(int id)
        {
            // Uses the same computed columns as the list query, so a single record and a list row
            // show the same accumulated figure.
            SqlQuery = $"{SelectSql} WHERE f.`Id` = @Id;";
            var a = await GetDataSingleAsync<FixedAsset>(SqlQuery, new { Id = id });
            // No matching row gives null, and WithBookValue is applied only when a row was found.
            return a is null ? null : WithBookValue(a);
        }

        /// <inheritdoc />
        public async Task<List<AssetDepreciationLine>> GetScheduleAsync(int assetId)
        {
            // Returns every line, both run and not yet run, in period order. SelectSql treats a
            // line as posted when its RunId is set.
            SqlQuery = "SELECT * FROM `TblAssetDepreciationLine` WHERE `AssetId` = @Id ORDER BY `PeriodStart`;";

            return (await GetDataListAsync<AssetDepreciationLine>(SqlQuery, new { Id = assetId })).ToList();
        }

        /// <inheritdoc />
        public async Task<string> NextCodeAsync(AssetKind kind = AssetKind.FixedAsset)
        {
            using IDbConnection cn = DapperConnection();

            // Asks for the next code with a separate connection and no transaction, using prefix
            // "PP" for a prepaid expense and "FA" otherwise. The code is only a suggestion, and
            // AddAsync still checks that it is free before saving.
            return await FixedAssetBillSync.NextAssetCodeAsync(cn, null,
                kind == AssetKind.PrepaidExpense ? "PP" : "FA");
        }

        /// <inheritdoc />
        public async Task<List<PrepaidSourceLine>> GetSourceLinesAsync(string refType, string docNo, List<int> branchIds)
        {
            // A blank document number is rejected before any connection is opened.
            if (string.IsNullOrWhiteSpace(docNo))
                throw new InvalidOperationException("Enter the document number.");

            using IDbConnection cn = DapperConnection();

            // The lookup of the document's lines, limited to the caller's branches, is done
            // entirely by PrepaidSourceGuard.
            return await PrepaidSourceGuard.SourceLinesAsync(cn, refType, docNo, branchIds);
        }

        // ---- create / edit / delete -------------------------------------

        /// <inheritdoc />
        public async Task<int> AddAsync(FixedAsset model)
        {
            // The right is checked against the activity for the record's kind, so prepaid expenses
            // and fixed assets are authorised separately.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, Activity(model.Kind), RightType.Add))
                throw new InvalidOperationException("User not authorized.");

            // The caller cannot choose the id or the status: each new record is inserted as a
            // draft.
            model.Id = 0;
            model.Status = AssetStatus.Draft;
            // Any combination other than a prepaid expense taken from a document line becomes
            // Manual. With the two bill links cleared just below, AddAsync can never create a
            // record linked to a purchase bill.
            if (model.Kind != AssetKind.PrepaidExpense || model.SourceType != AssetSourceType.FromAccountLine)
                model.SourceType = AssetSourceType.Manual;      // only the prepaid expense can come off a document line
            model.SourceBillId = null;
            model.SourceBillDetailId = null;
            await ValidateAsync(model);

            using IDbConnection cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            // The connection is opened first because the code generator runs on it.
            if (string.IsNullOrWhiteSpace(model.AssetCode))
                model.AssetCode = await FixedAssetBillSync.NextAssetCodeAsync(cn, null,
                    model.Kind == AssetKind.PrepaidExpense ? "PP" : "FA");
            // Id is 0 at this point, so "Id <> @Id" excludes no row and any existing use of the
            // code, of either kind, is a clash.
            await EnsureCodeFreeAsync(model);

            SqlQuery = @"
INSERT INTO `TblFixedAsset`
(`Kind`, `AssetCode`, `Name`, `RegionalName`, `CategoryId`, `BranchId`, `Location`, `CustodianId`, `SerialNo`, `Description`, `VendorId`,
 `SourceType`, `SourceRefType`, `SourceRefTrId`, `SourceAccId`, `PurchaseDate`, `InServiceDate`, `Cost`, `ResidualValue`, `DepMethod`, `UsefulLifeMonths`, `FirstMonthRule`,
 `OpeningAccumDep`, `OpeningAsOfDate`, `AcqCreditAccId`, `AccIdAsset`, `AccIdAccumDep`, `AccIdDepExpense`, `Status`, `UserIdAdd`)
VALUES
(@Kind, @AssetCode, @Name, @RegionalName, @CategoryId, @BranchId, @Location, @CustodianId, @SerialNo, @Description, @VendorId,
 @SourceType, @SourceRefType, @SourceRefTrId, @SourceAccId, @PurchaseDate, @InServiceDate, @Cost, @ResidualValue, @DepMethod, @UsefulLifeMonths, @FirstMonthRule,
 @OpeningAccumDep, @OpeningAsOfDate, @AcqCreditAccId, @AccIdAsset, @AccIdAccumDep, @AccIdDepExpense, @Status, @UserIdAdd);
SELECT LAST_INSERT_ID();";

            // The INSERT and LAST_INSERT_ID run as one batch on the same connection, so the scalar
            // returned is the new row's id.
            return await cn.ExecuteScalarAsync<int>(SqlQuery, Params(model));
        }

        /// <inheritdoc />
        public async Task<bool> UpdateAsync(FixedAsset model)
        {
            // A missing modifier id becomes 0, and 0 is used both for the authorisation check and
            // for the UserIdModify stamp.
            int userId = model.UserIdModify ?? 0;
            // The stored row, not the incoming model, decides the kind, the source link and
            // whether finance fields are locked.
            var current = await GetByIdAsync(model.Id)
                          ?? throw new InvalidOperationException("Asset not found.");
            if (!await IsUserAuthorizeAsync(userId, Activity(current.Kind), RightType.Edit))
                throw new InvalidOperationException("User not authorized.");
            model.Kind = current.Kind;                  // the kind of a record never changes

            // Once a record has been activated, the finance details, which drive the schedule,
            // are locked. We only let the descriptive details and the default custodian
            // change, which posts no journal.
            if (current.Status != AssetStatus.Draft)
            {
                // The non-draft path changes only descriptive fields. ValidateAsync is not called,
                // so the finance columns and the schedule stay as they are.
                SqlQuery = @"
UPDATE `TblFixedAsset` SET `Name` = @Name, `RegionalName` = @RegionalName, `Location` = @Location, `CustodianId` = @CustodianId,
    `SerialNo` = @SerialNo, `Description` = @Description, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // Trim runs here because ValidateAsync is skipped on this path, and the name check
                // after it repeats the one ValidateAsync would make.
                Trim(model);
                if (string.IsNullOrWhiteSpace(model.Name))
                    throw new InvalidOperationException("Asset name is required.");

                // A custodian id of zero or less clears the custodian. The result is true when
                // MySQL reports a row as affected.
                return await ExecuteAsync(SqlQuery, new
                {
                    Id = model.Id,
                    Name = model.Name,
                    RegionalName = model.RegionalName,
                    Location = model.Location,
                    CustodianId = model.CustodianId.HasValue && model.CustodianId.Value > 0
                        ? (int?)model.CustodianId : null,
                    SerialNo = model.SerialNo,
                    Description = model.Description,
                    UserIdModify = userId
                }) > 0;
            }

            // a draft made from a bill keeps its link; everything else is free of one
            model.SourceType = current.SourceType;
            // The source link fields are copied from the stored row, so an edit can neither attach
            // a draft to a document nor detach it from one.
            model.SourceBillId = current.SourceBillId;
            model.SourceBillDetailId = current.SourceBillDetailId;
            model.SourceRefType = current.SourceRefType;
            model.SourceRefTrId = current.SourceRefTrId;
            model.SourceAccId = current.SourceAccId;
            if (current.SourceType == AssetSourceType.FromPurchaseBill)
            {
                // cost, vendor, branch and date come off the bill line, so amending the
                // asset cannot blow straight through the amount the bill carries. The
                // opening-depreciation block describes an asset owned before the system
                // was installed, so it does not apply to one bought on a bill here.
                model.Cost = current.Cost;
                model.VendorId = current.VendorId;
                model.BranchId = current.BranchId;
                model.PurchaseDate = current.PurchaseDate;
                // Opening depreciation and the acquisition credit account are cleared for a
                // bill-made asset, so activation posts no acquisition journal for it.
                model.OpeningAccumDep = 0;
                model.OpeningAsOfDate = null;
                model.AcqCreditAccId = null;
            }
            else if (current.SourceType == AssetSourceType.FromAccountLine)
            {
                // vendor, branch and date come off the document line; the amount is checked
                // against what the line still has free when the record is validated
                model.VendorId = current.VendorId;
                // The cost is not pinned here. ValidatePrepaidAsync compares the new cost with
                // what the document line still has free, leaving out this record's own share.
                model.BranchId = current.BranchId;
                model.PurchaseDate = current.PurchaseDate;
                model.OpeningAccumDep = 0;
                model.OpeningAsOfDate = null;
                model.AcqCreditAccId = null;
            }
            // The record stays a draft. The UPDATE does not write Status, and its WHERE matches
            // only while the stored Status is 1, so an update that finds no such row returns
            // false.
            model.Status = AssetStatus.Draft;
            // Validation runs after the locked fields have been restored, so the category account
            // lookup and the prepaid checks see the stored source link.
            await ValidateAsync(model);
            // The check excludes the record's own id, so keeping the same code is not a clash.
            await EnsureCodeFreeAsync(model);

            SqlQuery = @"
UPDATE `TblFixedAsset` SET
    `AssetCode` = @AssetCode, `Name` = @Name, `RegionalName` = @RegionalName, `CategoryId` = @CategoryId, `BranchId` = @BranchId,
    `Location` = @Location, `CustodianId` = @CustodianId, `SerialNo` = @SerialNo, `Description` = @Description, `VendorId` = @VendorId,
    `PurchaseDate` = @PurchaseDate, `InServiceDate` = @InServiceDate, `Cost` = @Cost, `ResidualValue` = @ResidualValue,
    `DepMethod` = @DepMethod, `UsefulLifeMonths` = @UsefulLifeMonths, `FirstMonthRule` = @FirstMonthRule,
    `OpeningAccumDep` = @OpeningAccumDep, `OpeningAsOfDate` = @OpeningAsOfDate, `AcqCreditAccId` = @AcqCreditAccId,
    `AccIdAsset` = @AccIdAsset, `AccIdAccumDep` = @AccIdAccumDep, `AccIdDepExpense` = @AccIdDepExpense, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id AND `Status` = 1;";

            // Params holds every column. This statement uses the editable ones together with Id
            // and UserIdModify.
            return await ExecuteAsync(SqlQuery, Params(model)) > 0;
        }

        /// <inheritdoc />
        public async Task<bool> DeleteAsync(int id, int userId)
        {
            // The record must exist, the user must hold the delete right for its kind, it must be
            // a draft, and it must not come from a bill.
            var asset = await GetByIdAsync(id) ?? throw new InvalidOperationException("Asset not found.");
            if (!await IsUserAuthorizeAsync(userId, Activity(asset.Kind), RightType.Delete))
                throw new InvalidOperationException("User not authorized.");
            if (asset.Status != AssetStatus.Draft)
                throw new InvalidOperationException("Only a draft " + Noun(asset.Kind)
                                                    + " can be deleted.");
            // SourceBillNo comes from the bill join in SelectSql, so the message names the bill
            // that owns the asset.
            if (asset.SourceType == AssetSourceType.FromPurchaseBill)
                throw new InvalidOperationException("This asset comes from bill " + asset.SourceBillNo
                                                    + ". Edit or cancel the bill instead.");

            // The status condition means nothing is deleted if the stored Status is not 1, and the
            // method then returns false.
            SqlQuery = "DELETE FROM `TblFixedAsset` WHERE `Id` = @Id AND `Status` = 1;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        // ---- activate ---------------------------------------------------

        /// <inheritdoc />
        public async Task<bool> ActivateAsync(int id, int userId)
        {
            // The record is reloaded so that the status checked and the values the schedule is
            // built from are the stored ones.
            var asset = await GetByIdAsync(id) ?? throw new InvalidOperationException("Asset not found.");
            if (!await IsUserAuthorizeAsync(userId, Activity(asset.Kind), RightType.Edit))
                throw new InvalidOperationException("User not authorized.");
            if (asset.Status != AssetStatus.Draft)
                throw new InvalidOperationException("Only a draft " + Noun(asset.Kind)
                                                    + " can be activated.");
            // Validates the stored record again and normalises it in memory: the posting accounts
            // are filled and the opening date is moved to the end of its month. BuildSchedule then
            // works on these values. The changes are not written back.
            await ValidateAsync(asset);

            var lines = AssetDepreciationEngine.BuildSchedule(asset);

            using IDbConnection cn = DapperConnection();
            // The lines, the prepaid cover check, the journal, the status change and the log share
            // one transaction, so they are all kept or all lost.
            if (cn.State != ConnectionState.Open) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // The new lines have no RunId, so SelectSql leaves them out of accumulated
                // depreciation until a run posts them.
                await InsertLinesAsync(cn, transaction, lines);

                // A prepaid expense that came off a document line is checked against that
                // line's cover again here, not only when the draft was saved, because two
                // drafts saved for one line may each fit on their own and only collide now.
                if (asset.SourceType == AssetSourceType.FromAccountLine)
                    await PrepaidSourceGuard.EnsureCoveredAsync(cn, transaction, asset.SourceRefType,
                        asset.SourceRefTrId!.Value);

                // Only a manual record with an acquisition credit account posts a journal on
                // activation; one that came off a bill or a document line already has its
                // cost in the books from that document.
                if (asset.SourceType == AssetSourceType.Manual && asset.AcqCreditAccId is > 0)
                {
                    // The journal is dated on the opening-as-of date when opening depreciation was
                    // entered, and on the purchase date otherwise.
                    DateTime postingDate = asset.OpeningAsOfDate ?? asset.PurchaseDate;
                    string narration = $"{(asset.Kind == AssetKind.PrepaidExpense ? "Prepaid expense" : "Fixed asset")} {asset.AssetCode} - {asset.Name}";
                    // Row rounds both amounts to four decimals and stamps the asset id, branch and
                    // vendor. For example, a cost of 10,000 with 3,000 opening depreciation gives
                    // Dr asset 10,000, Cr accumulated 3,000 and Cr acquisition account 7,000,
                    // which balances. With no opening depreciation the middle row is zero.
                    var entries = new List<JournalEntry>
                    {
                        Row(asset, postingDate, asset.AccIdAsset, asset.Cost, 0, narration),
                        Row(asset, postingDate, asset.AccIdAccumDep, 0, asset.OpeningAccumDep,
                            narration + " - opening depreciation"),
                        Row(asset, postingDate, asset.AcqCreditAccId.Value, 0,
                            asset.Cost - asset.OpeningAccumDep, narration)
                    };

                    // Rows are tagged "FixedAsset" for both kinds, and each carries the asset id
                    // as its reference.
                    await PostJournalEntriesAsync1(cn, transaction,
                        entries.Select(r => { r.RefType = "FixedAsset"; return r; }).ToList(), false);
                }

                // No scheduled month left means the record starts as FullyDepreciated instead of
                // Active.
                AssetStatus next = lines.Count > 0 ? AssetStatus.Active : AssetStatus.FullyDepreciated;

                SqlQuery = "UPDATE `TblFixedAsset` SET `Status` = @Status, `UserIdModify` = @UserId WHERE `Id` = @Id AND `Status` = 1;";
                // The WHERE matches only while the stored Status is still 1. Zero rows means the
                // record changed after it was read, and the exception that follows rolls back the
                // lines and the journal.
                int changed = await cn.ExecuteAsync(SqlQuery, new { Status = (int)next, UserId = userId, Id = id }, transaction);
                if (changed == 0)
                    throw new InvalidOperationException("Only a draft " + Noun(asset.Kind)
                                                        + " can be activated.");

                // The log line counts the scheduled months, using the same lines that were just
                // inserted.
                await ActivityLogHelper.LogAsync(cn, transaction, "FixedAsset", id, "Activated",
                    asset.Kind == AssetKind.PrepaidExpense
                        ? $"Prepaid expense {asset.AssetCode} activated ({lines.Count} month(s) scheduled)."
                        : $"Fixed asset {asset.AssetCode} activated ({lines.Count} month(s) of depreciation scheduled).",
                    userId);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure rolls back the whole activation and is rethrown as a plain Exception
                // with the same message. The original exception is kept as the inner exception, so
                // callers see Exception, not InvalidOperationException.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        // ---- dispose ----------------------------------------------------

        /// <inheritdoc />
        public async Task<bool> DisposeAsync(AssetDisposalRequest request)
        {
            // Disposal reads the stored record, including its computed accumulated depreciation,
            // before any checks.
            var asset = await GetByIdAsync(request.AssetId) ?? throw new InvalidOperationException("Asset not found.");
            if (!await IsUserAuthorizeAsync(request.UserId, Activity(asset.Kind), RightType.Edit))
                throw new InvalidOperationException("User not authorized.");
            bool isPrepaid = asset.Kind == AssetKind.PrepaidExpense;

            // Only a running or fully depreciated record can be disposed. Drafts and records
            // already disposed are rejected.
            if (asset.Status is not (AssetStatus.Active or AssetStatus.FullyDepreciated))
                throw new InvalidOperationException(isPrepaid
                    ? "Only a running prepaid expense can be ended early."
                    : "Only a running or fully depreciated asset can be sold or written off.");

            // The time of day is dropped, and the date may not be before the in-service date.
            DateTime dated = request.DisposalDate.Date;
            if (dated < asset.InServiceDate.Date)
                throw new InvalidOperationException(isPrepaid
                    ? "The date is before the prepaid expense starts."
                    : "The disposal date is before the asset went into service.");

            // Every month before the disposal month must be run first.
            DateTime disposalMonth = new DateTime(dated.Year, dated.Month, 1);
            // Chooses the word used in messages: "amortisation" for a prepaid expense,
            // "depreciation" otherwise. The second check below capitalises its first letter.
            string charge = isPrepaid ? "amortisation" : "depreciation";
            var schedule = await GetScheduleAsync(asset.Id);
            // Both checks compare with the first day of the disposal month. For a disposal on
            // 2025-06-17 that day is 2025-06-01: an unposted line ending on 31 May blocks with
            // "run up to May 2025 first", and a posted line ending on or after 1 June blocks as
            // already posted. Together they mean every month before June is posted and no month
            // from June on is.
            if (schedule.Any(l => !l.IsPosted && l.PeriodEnd < disposalMonth))
                throw new InvalidOperationException("Run " + charge + " up to "
                                                    + disposalMonth.AddDays(-1).ToString("MMM yyyy") + " first.");

            // No run may already be posted for the disposal month or later.
            if (schedule.Any(l => l.IsPosted && l.PeriodEnd >= disposalMonth))
                throw new InvalidOperationException(charge[..1].ToUpperInvariant() + charge[1..]
                    + " is already posted for " + disposalMonth.ToString("MMM yyyy")
                    + " or later. Undo those runs or use a later date.");

            // Reads the category's gain and loss accounts as a nullable pair, and either may be
            // missing.
            var accounts = await GetDataSingleAsync<(int? Gain, int? Loss)>(
                "SELECT `AccIdDisposalGain`, `AccIdDisposalLoss` FROM `TblAssetCategory` WHERE `Id` = @Id;",
                new { Id = asset.CategoryId });

            // A prepaid expense whose category has no gain / loss accounts falls back on its
            // expense account.
            if (isPrepaid)
                accounts = (accounts.Gain ?? asset.AccIdDepExpense, accounts.Loss ?? asset.AccIdDepExpense);

            // Accumulated depreciation comes from SelectSql: the opening figure, plus posted
            // lines, plus posted adjustments. Because of the checks above, it runs up to the end
            // of the month before the disposal.
            decimal accumulated = asset.AccumulatedDepreciation;
            decimal bookValue = asset.Cost - accumulated;

            // The wording depends on the kind: sale or write-off for a fixed asset, refund or
            // early end for a prepaid expense.
            string narration = !isPrepaid
                ? (request.IsSale ? "Sale" : "Write-off") + " of fixed asset " + asset.AssetCode + " - " + asset.Name
                : (request.IsSale ? "Refund" : "Early end") + " of prepaid expense " + asset.AssetCode + " - " + asset.Name;

            // remove the asset and its accumulated depreciation, dated ON the disposal date
            var rows = new List<JournalEntry>
            {
                Row(asset, dated, asset.AccIdAsset, 0, asset.Cost, narration),
                Row(asset, dated, asset.AccIdAccumDep, accumulated, 0, narration)
            };

            // a sale takes a receipt; the difference between the proceeds and the book value
            // is the disposal gain or loss
            if (request.IsSale)
            {
                // A zero sale is allowed. It adds no receipt row, so the whole book value becomes
                // a loss.
                if (request.SaleAmount < 0)
                    throw new InvalidOperationException(isPrepaid
                        ? "The refund cannot be negative." : "The sale amount cannot be negative.");
                // A receiving account is required only when money actually came in.
                if (request.SaleAmount > 0 && request.ReceivedAccId is not > 0)
                    throw new InvalidOperationException(isPrepaid
                        ? "Select the account the refund went to." : "Select the account the sale money went to.");

                if (request.SaleAmount > 0)
                    rows.Add(Row(asset, dated, request.ReceivedAccId!.Value, request.SaleAmount, 0, narration));

                // Example: cost 10,000, accumulated 6,000, book value 4,000. A sale for 5,000
                // gives Dr bank 5,000, Dr accumulated 6,000, Cr asset 10,000 and Cr gain 1,000. A
                // sale for 3,000 instead debits a loss of 1,000, and a sale for exactly 4,000 adds
                // no gain or loss row. A write-off with a positive book value debits the whole
                // book value to loss.
                decimal gainLoss = request.SaleAmount - bookValue;
                // A missing gain or loss account throws here, before any connection or transaction
                // is opened.
                if (gainLoss > 0)
                    rows.Add(Row(asset, dated, accounts.Gain ?? throw new InvalidOperationException(
                            "Set the gain on disposal account on the asset category."),
                        0, gainLoss, narration + " - gain"));
                else if (gainLoss < 0)
                    rows.Add(Row(asset, dated, accounts.Loss ?? throw new InvalidOperationException(
                            "Set the loss on disposal account on the asset category."),
                        -gainLoss, 0, narration + " - loss"));
            }
            else if (bookValue > 0)
            {
                // a write-off of an asset still carrying a book value is a loss; a fully
                // depreciated asset coming out of zero-value books costs nothing
                rows.Add(Row(asset, dated, accounts.Loss ?? throw new InvalidOperationException(
                        "Set the loss on disposal account on the asset category."),
                    bookValue, 0, narration + " - loss"));
            }

            using IDbConnection cn = DapperConnection();
            // Removing the unposted lines, posting the journal, changing the status and logging
            // all share one transaction.
            if (cn.State != ConnectionState.Open) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // now that the asset is gone, the unposted lines are gone with it
                SqlQuery = "DELETE FROM `TblAssetDepreciationLine` WHERE `AssetId` = @Id AND `RunId` IS NULL;";
                // Only lines with no RunId are removed, so the posted history stays.
                // UndoDisposalAsync rebuilds the removed months later.
                await cn.ExecuteAsync(SqlQuery, new { Id = asset.Id }, transaction);

                // Tagging the rows "AssetDisposal", with the asset id as reference, is what lets
                // UndoDisposalAsync clear exactly this journal.
                await PostJournalEntriesAsync1(cn, transaction,
                    rows.Select(r => { r.RefType = "AssetDisposal"; return r; }).ToList(), false);

                // The WHERE requires the status that was read at the start, so a record whose
                // status changed in the meantime is not updated, and the whole transaction rolls
                // back.
                SqlQuery = @"
UPDATE `TblFixedAsset` SET `Status` = @Status, `DisposalDate` = @Date, `DisposalAmount` = @Amount, `DisposalAccId` = @AccId,
    `DisposalNote` = @Note, `UserIdModify` = @UserId
WHERE `Id` = @Id AND `Status` = @Current;";

                // The amount is stored only for a sale, and the receiving account only when the
                // sale amount is positive. A write-off leaves both null.
                int changed = await cn.ExecuteAsync(SqlQuery, new
                {
                    Status = request.IsSale ? (int)AssetStatus.Sold : (int)AssetStatus.WrittenOff,
                    Date = dated,
                    Amount = request.IsSale ? request.SaleAmount : (decimal?)null,
                    AccId = request.IsSale && request.SaleAmount > 0 ? request.ReceivedAccId : null,
                    Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim(),
                    request.UserId,
                    asset.Id,
                    Current = (int)asset.Status
                }, transaction);
                // Zero rows changed means the status moved after it was read. The exception undoes
                // the line deletion and the journal.
                if (changed == 0)
                    throw new InvalidOperationException(isPrepaid
                        ? "Only a running prepaid expense can be ended early."
                        : "Only a running or fully depreciated asset can be sold or written off.");

                // The log uses the same narration as the journal rows.
                await ActivityLogHelper.LogAsync(cn, transaction, "FixedAsset", asset.Id,
                    request.IsSale ? "Sold" : "WrittenOff", narration, request.UserId);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back the whole disposal and rethrows as a plain Exception with the
                // original as its inner exception.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <inheritdoc />
        public async Task<bool> UndoDisposalAsync(int id, int userId)
        {
            // Only a sold or written-off record can have its disposal undone.
            var asset = await GetByIdAsync(id) ?? throw new InvalidOperationException("Asset not found.");
            if (!await IsUserAuthorizeAsync(userId, Activity(asset.Kind), RightType.Edit))
                throw new InvalidOperationException("User not authorized.");
            // The message says "asset" for both kinds.
            if (asset.Status is not (AssetStatus.Sold or AssetStatus.WrittenOff))
                throw new InvalidOperationException("This asset is not disposed.");

            // The months the disposal dropped are rebuilt from the current cost and the
            // posted adjustments; only those no longer on the schedule are put back.
            var adjustments = (await GetDataListAsync<AssetAdjustment>(
                "SELECT * FROM `TblAssetAdjustment` WHERE `AssetId` = @Id AND `Status` = @Posted ORDER BY `Id`;",
                new { Id = id, Posted = (int)AdjustmentStatus.Posted })).ToList();
            // The current schedule still holds the posted lines, because disposal removed only the
            // unposted ones.
            var currentSchedule = await GetScheduleAsync(id);
            // Periods are matched by PeriodEnd alone, so a replayed line counts as present when
            // the schedule has a line ending on the same date.
            var existing = currentSchedule.Select(l => l.PeriodEnd).ToHashSet();
            // Replay rebuilds the full schedule from the asset and its posted adjustments, in id
            // order. Example: a January to December schedule with January to May posted, disposed
            // in June, lost June to December. Replay gives January to December, January to May
            // already exist, so June to December are put back.
            var missing = AssetDepreciationEngine.Replay(asset, adjustments)
                .Where(l => !existing.Contains(l.PeriodEnd))
                .ToList();

            using IDbConnection cn = DapperConnection();
            if (cn.State != ConnectionState.Open) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // back out the disposal's own journal, then re-put the schedule
                await ClearJournalEntriesAsync(cn, transaction, "AssetDisposal", id, "undone");
                // The disposal journal is cleared before the missing lines are inserted, and both
                // happen in the same transaction.
                await InsertLinesAsync(cn, transaction, missing);

                // with no month left to run, the asset is fully depreciated, not Active
                bool recovered = missing.Any()
                    || await cn.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM `TblAssetDepreciationLine` WHERE `AssetId` = @Id AND `RunId` IS NULL;",
                        new { Id = id }, transaction) > 0;

                // All four disposal columns are cleared. The UPDATE is keyed on Id only, with no
                // status condition.
                await cn.ExecuteAsync(@"
UPDATE `TblFixedAsset` SET `Status` = @Status, `DisposalDate` = NULL, `DisposalAmount` = NULL, `DisposalAccId` = NULL,
    `DisposalNote` = NULL, `UserIdModify` = @UserId
WHERE `Id` = @Id;", new { Status = (int)(recovered ? AssetStatus.Active : AssetStatus.FullyDepreciated), UserId = userId, Id = id }, transaction);

                // The log text says "fixed asset" for both kinds.
                await ActivityLogHelper.LogAsync(cn, transaction, "FixedAsset", id, "DisposalUndone",
                    "Disposal of fixed asset " + asset.AssetCode + " undone.", userId);

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Rolls back and rethrows as a plain Exception wrapping the original, as
                // activation and disposal do.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static JournalEntry Row(FixedAsset a, DateTime date, int accId, decimal dr, decimal cr, string narration)
            => new JournalEntry
            {
                TranDate = date,
                AccId = accId,
                DrAmount = Math.Round(dr, 4),
                CrAmount = Math.Round(cr, 4),
                RefTrId = a.Id,
                Narration = narration,
                BranchId = a.BranchId,
                ClientId = a.VendorId
            };

        /// <summary>
        /// Dapper runs the INSERT once for each element of the list, inside the caller's
        /// transaction. RunId is not set, so every inserted line starts unposted.
        /// </summary>
        private static async Task InsertLinesAsync(IDbConnection cn, IDbTransaction transaction,
            List<AssetDepreciationLine> lines)
        {
            // An empty list is skipped without a database call.
            if (!lines.Any()) return;
            await cn.ExecuteAsync(@"
INSERT INTO `TblAssetDepreciationLine` (`AssetId`, `LineNo`, `PeriodStart`, `PeriodEnd`, `Amount`, `Accumulated`, `BookValue`)
VALUES (@AssetId, @LineNo, @PeriodStart, @PeriodEnd, @Amount, @Accumulated, @BookValue);", lines, transaction);
        }

        /// <summary>
        /// The code and the name become "" rather than null, so callers can test their length
        /// safely. The optional texts become null when blank.
        /// </summary>
        private static void Trim(FixedAsset m)
        {
            m.AssetCode = m.AssetCode?.Trim() ?? "";
            m.Name = m.Name?.Trim() ?? "";
            m.RegionalName = NullIfBlank(m.RegionalName);
            m.Location = NullIfBlank(m.Location);
            m.SerialNo = NullIfBlank(m.SerialNo);
            m.Description = NullIfBlank(m.Description);
        }

        /// <summary>
        /// Trims the strings, checks the amounts and fills in the three posting accounts
        /// from the category when they are not given. A prepaid expense then gets its own
        /// checks.
        /// </summary>
        private async Task ValidateAsync(FixedAsset m)
        {
            // Trim must come first so that the name check sees the trimmed value.
            Trim(m);
            if (m.Name.Length == 0) throw new InvalidOperationException("Asset name is required.");
            if (m.CategoryId <= 0) throw new InvalidOperationException("Select the asset category.");
            if (m.BranchId <= 0) throw new InvalidOperationException("Select the branch.");
            // Cost must be positive, and the residual value must lie in the range [0, cost). For a
            // cost of 1,000, a residual of 0 up to 999.99 is accepted.
            if (m.Cost <= 0) throw new InvalidOperationException("Cost must be greater than zero.");
            if (m.ResidualValue < 0 || m.ResidualValue >= m.Cost)
                throw new InvalidOperationException("Residual value must be from zero to less than the cost.");
            // Useful life is limited to 1 to 1200 months.
            if (m.UsefulLifeMonths < 1 || m.UsefulLifeMonths > 1200)
                throw new InvalidOperationException("Useful life must be between 1 and 1200 months.");
            // Applies only to a fixed asset. A prepaid expense may start before its purchase date.
            if (m.Kind == AssetKind.FixedAsset && m.InServiceDate.Date < m.PurchaseDate.Date)
                throw new InvalidOperationException("The in-service date cannot be before the purchase date.");
            // An undefined first-month rule falls back to CountFromStart instead of failing.
            if (!Enum.IsDefined(m.FirstMonthRule)) m.FirstMonthRule = AssetFirstMonthRule.CountFromStart;

            // There is only one method: straight line.
            m.DepMethod = DepreciationMethod.StraightLine;

            // Zero or negative custodian and vendor ids are stored as null.
            if (m.CustodianId is <= 0) m.CustodianId = null;
            if (m.VendorId is <= 0) m.VendorId = null;

            // Opening depreciation greater than zero needs an as-of date, cannot exceed the
            // depreciable amount, and cannot be dated before the in-service date. Zero clears the
            // date.
            if (m.OpeningAccumDep < 0)
                throw new InvalidOperationException("Opening depreciation cannot be negative.");
            if (m.OpeningAccumDep > 0)
            {
                if (m.OpeningAsOfDate is null)
                    throw new InvalidOperationException("Enter the date the opening depreciation is up to.");
                // Example: cost 10,000 and residual 1,000 allow opening depreciation of at most
                // 9,000.
                if (m.OpeningAccumDep > m.Cost - m.ResidualValue)
                    throw new InvalidOperationException("Opening depreciation cannot be more than cost less residual value.");
                if (m.OpeningAsOfDate.Value.Date < m.InServiceDate.Date)
                    throw new InvalidOperationException("The opening depreciation date is before the in-service date.");
                // Normalise to the month's last day so any day the user picked lands on the
                // established anchor (e.g. 2026-02-15 -> 2026-02-28).
                var d = m.OpeningAsOfDate.Value;
                m.OpeningAsOfDate = new DateTime(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            }
            else
                m.OpeningAsOfDate = null;

            // A zero or negative acquisition credit account becomes null, so ActivateAsync posts
            // no acquisition journal.
            if (m.AcqCreditAccId is <= 0) m.AcqCreditAccId = null;

            (int, int, int, int) posting = await GetDataSingleAsync<(int, int, int, int)>(
                "SELECT `AccIdAsset`, `AccIdAccumDep`, `AccIdDepExpense`, `Kind` FROM `TblAssetCategory` WHERE `Id` = @Id;",
                new { Id = m.CategoryId });

            // A zero asset account from the category read is taken to mean the category row was
            // not found.
            if (posting.Item1 == 0) throw new InvalidOperationException("Category not found.");
            // The category's kind must match the record's kind.
            if (posting.Item4 != (int)m.Kind)
                throw new InvalidOperationException(m.Kind == AssetKind.PrepaidExpense
                    ? "Choose a prepaid expense category."
                    : "Choose a fixed asset category.");
            // Only the accounts not given (zero or less) are taken from the category, so accounts
            // set on the record are kept.
            if (m.AccIdAsset <= 0) m.AccIdAsset = posting.Item1;
            if (m.AccIdAccumDep <= 0) m.AccIdAccumDep = posting.Item2;
            if (m.AccIdDepExpense <= 0) m.AccIdDepExpense = posting.Item3;

            // Returns early so that a prepaid expense keeps its source link, which the lines below
            // would clear.
            if (m.Kind == AssetKind.PrepaidExpense)
            {
                await ValidatePrepaidAsync(m);
                return;
            }

            // a fixed asset is bought, not split off a document line, so it keeps no source link
            m.SourceRefType = null;
            // A fixed asset keeps no link to a document line.
            m.SourceRefTrId = null;
            m.SourceAccId = null;
        }

        /// <summary>
        /// The prepaid expense's own checks. A record made off a document line is priced
        /// against what that line still has free, must sit on the document's branch, takes
        /// its date and vendor from the document, and books its asset and accumulated
        /// accounts on the line's prepaid account.
        /// </summary>
        private async Task ValidatePrepaidAsync(FixedAsset m)
        {
            m.ResidualValue = 0;                        // there is no scrap value to keep back
            m.CustodianId = null;                       // it is a paid item, it has no holder

            // A prepaid expense that is not taken from a document line.
            if (m.SourceType != AssetSourceType.FromAccountLine)
            {
                // a run of its own: built on the account itself, so the source link has
                // nothing to say and is dropped
                m.SourceRefType = null;
                m.SourceRefTrId = null;
                m.SourceAccId = null;
                // The asset and accumulated accounts are the same account, so each period's charge
                // moves directly off the prepaid account.
                m.AccIdAccumDep = m.AccIdAsset;

                // The expense account must differ from the prepaid account.
                if (m.AccIdAsset == m.AccIdDepExpense)
                    throw new InvalidOperationException("The prepaid and expense accounts must be different.");

                return;
            }

            // The reference type must be one PrepaidSourceGuard accepts, and the document and
            // account ids must be positive. This check also means the switch below sends only an
            // accepted type to the journal voucher query.
            if (!PrepaidSourceGuard.RefTypes.Contains(m.SourceRefType) || m.SourceRefTrId is not > 0 || m.SourceAccId is not > 0)
                throw new InvalidOperationException("Choose the document line this prepaid expense comes from.");

            // the branch and the date come off the source document, so what is put on the
            // asset cannot drift away from the line it was split from
            string headerSql = m.SourceRefType switch
            {
                "Bill" => "SELECT `BranchId`, `VchDateTime`, `VendorId` FROM `TblBillMaster` WHERE `Id` = @Id;",
                "Expense" => "SELECT `BranchId`, `VchDateTime`, `VendorId` FROM `TblExpense` WHERE `Id` = @Id;",
                _ => "SELECT `BranchId`, `VchDateTime`, NULL FROM `TblJournalVoucherMaster` WHERE `Id` = @Id;"
            };

            // The journal voucher query returns NULL for the vendor, so a prepaid expense taken
            // from a journal voucher has no vendor.
            var header = await GetDataSingleAsync<(int BranchId, DateTime Dated, int? VendorId)>(headerSql,
                new { Id = m.SourceRefTrId });

            // A branch id of 0 is taken to mean the document was not found.
            if (header.BranchId == 0) throw new InvalidOperationException("The source document was not found.");
            if (m.BranchId != header.BranchId)
                throw new InvalidOperationException("The branch must be the source document's branch.");

            // The date, vendor and prepaid accounts are always taken from the document, so any
            // values the caller sent are replaced.
            m.PurchaseDate = header.Dated.Date;
            m.VendorId = header.VendorId;
            m.AccIdAsset = m.SourceAccId!.Value;
            m.AccIdAccumDep = m.SourceAccId!.Value;

            // A record taken from a document line has no opening depreciation and no acquisition
            // credit, so activation posts no journal for it.
            m.OpeningAccumDep = 0;
            m.OpeningAsOfDate = null;
            m.AcqCreditAccId = null;

            // The line's prepaid account and the expense account must differ.
            if (m.AccIdAsset == m.AccIdDepExpense)
                throw new InvalidOperationException("The prepaid and expense accounts must be different.");

            using IDbConnection cn = DapperConnection();
            // Passes the record's own id so that its share is not counted against it. On add the
            // id is 0.
            decimal available = await PrepaidSourceGuard.AvailableAsync(cn, null, m.SourceRefType!,
                m.SourceRefTrId!.Value, m.SourceAccId!.Value, m.Id);

            // Allows half a cent of rounding. With 1,000.00 available, a cost of 1,000.004 passes
            // and 1,000.01 fails. The message shows a negative amount available as 0.00.
            if (m.Cost > available + 0.005m)
                throw new InvalidOperationException(
                    $"The document has only {Math.Max(available, 0):N2} left on that prepaid account for this prepaid expense.");
        }

        /// <summary>
        /// A blank code is rejected before the uniqueness check.
        /// </summary>
        private async Task EnsureCodeFreeAsync(FixedAsset m)
        {
            if (string.IsNullOrWhiteSpace(m.AssetCode))
                throw new InvalidOperationException("Asset code is required.");

            // Codes must be unique across the whole table, for both kinds and all branches, apart
            // from the record's own row.
            SqlQuery = "SELECT COUNT(*) FROM `TblFixedAsset` WHERE `AssetCode` = @AssetCode AND `Id` <> @Id;";
            int clash = await this.ExecuteScalarAsync<int>(SqlQuery, new { AssetCode = m.AssetCode, m.Id });
            if (clash > 0) throw new InvalidOperationException("Asset code " + m.AssetCode + " is already used.");
        }

        /// <summary>
        /// Enums are sent as ints and both dates without their time. The opening date was already
        /// moved to the end of its month by ValidateAsync.
        /// </summary>
        private static object Params(FixedAsset m) => new
        {
            m.Id,
            Kind = (int)m.Kind,
            m.SourceRefType,
            m.SourceRefTrId,
            m.SourceAccId,
            m.AssetCode,
            m.Name,
            m.RegionalName,
            m.CategoryId,
            m.BranchId,
            m.Location,
            m.CustodianId,
            m.SerialNo,
            m.Description,
            m.VendorId,
            SourceType = (int)m.SourceType,
            PurchaseDate = m.PurchaseDate.Date,
            InServiceDate = m.InServiceDate.Date,
            m.Cost,
            m.ResidualValue,
            DepMethod = (int)m.DepMethod,
            m.UsefulLifeMonths,
            FirstMonthRule = (int)m.FirstMonthRule,
            m.OpeningAccumDep,
            m.OpeningAsOfDate,
            m.AcqCreditAccId,
            m.AccIdAsset,
            m.AccIdAccumDep,
            m.AccIdDepExpense,
            Status = (int)m.Status,
            UserIdAdd = m.UserIdAdd,
            m.UserIdModify
        };

        /// <summary>
        /// Blank or whitespace text becomes null, and other text is trimmed.
        /// </summary>
        internal static string? NullIfBlank(string? s)
            => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
