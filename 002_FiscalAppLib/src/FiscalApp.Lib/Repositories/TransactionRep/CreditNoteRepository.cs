/*
 * Stores, lists and posts credit notes issued against sales invoices, using Dapper over
 * MySQL-style SQL. The reads return lists filtered by client, branch, date, status or text, or one
 * note fully loaded with its lines, selectable units, returned batches and e-invoice record.
 * AddAsync and UpdateAsync share one pipeline: check rights and lines, recompute line amounts from
 * the stored tax templates, and keep credited quantities within what was invoiced. They then save
 * the master and its lines and, for posted notes, write stock-in movements, a reversing journal
 * and a customer credit, all in one transaction. E-invoice dispatch runs only after commit, and
 * CancelAsync voids a note by deleting its stock and credit rows and reversing its journal. The
 * _preferences field is loaded during validation and read by the posting steps, so validation must
 * run first.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Models.UiModels;
using System.Data;

namespace FiscalApp.Lib.Repositories.TransactionRep
{
    /// <summary>
    /// Each public write opens its own connection and transaction. The private helpers take that
    /// connection and transaction and must be called inside it. Line Ids written by
    /// SaveDetailsAsync must exist before stock and journal posting, because both key their rows by
    /// them.
    /// </summary>
    public class CreditNoteRepository : ItemTransactionRepoBase, ICreditNoteRepository
    {
        /// <summary>
        /// Fiscal preferences cached on the instance. ValidateAndOptimizeModelAsync reloads them on
        /// every add or update, PostStockInAsync loads them only if they are still null, and
        /// PostAccountingAsync throws if they were never loaded.
        /// </summary>
        private Preference _preferences;
        private readonly IEInvoiceDispatchService _eInvoiceDispatch;
        private readonly IEInvoiceRecordRepository _eInvoiceRecordRepo;
        /// <summary>
        /// Passes the tenant context and the item and unit repositories to the base class. It keeps
        /// the e-invoice service and record repository, which are used only after a posted note has
        /// committed.
        /// </summary>
        public CreditNoteRepository(
                                     ITenantContext tenantContext,
                                     IMasterRepository<Item> itemRepo,
                                     IMasterRepository<Unit> unitRepo,
                                     IEInvoiceDispatchService eInvoiceDispatch,
                                     IEInvoiceRecordRepository eInvoiceRecordRepo)
            : base(tenantContext, itemRepo, unitRepo)
        {
            _eInvoiceDispatch = eInvoiceDispatch;
            _eInvoiceRecordRepo = eInvoiceRecordRepo;
        }

        /// <summary>
        /// Lists every note, latest voucher date first. Because the joins are inner joins, a note
        /// whose customer, currency, branch or source invoice row cannot be matched is left out
        /// rather than returned with empty names.
        /// </summary>
        public async Task<IEnumerable<CreditNoteMaster>> GetAllAsync()
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, inv.`FullVchNo` AS SourceInvoiceFullVchNo
FROM `TblCreditNoteMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblInvoiceMaster` inv ON m.`SourceInvoiceId` = inv.`Id`
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<CreditNoteMaster>(SqlQuery);
        }

        /// <summary>
        /// Same listing as GetAllAsync, restricted to one customer; ClientId is matched against the
        /// note's CustomerId.
        /// </summary>
        public async Task<IEnumerable<CreditNoteMaster>> GetAllByClientAsync(int ClientId)
        {
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, inv.`FullVchNo` AS SourceInvoiceFullVchNo
FROM `TblCreditNoteMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblInvoiceMaster` inv ON m.`SourceInvoiceId` = inv.`Id`
WHERE m.`CustomerId` = @ClientId
ORDER BY m.`VchDateTime` DESC;";
            return await GetDataListAsync<CreditNoteMaster>(SqlQuery, new { ClientId });
        }

        /// <summary>
        /// Loads one note with everything an edit or posting needs, using one multi-statement
        /// query. Its four result sets must be read in the order they are written: joined master
        /// and line rows, all units of the note's items, returned batch rows from the stock ledger,
        /// and the e-invoice record. Returns null when no note has this Id.
        /// </summary>
        public async Task<CreditNoteMaster> GetByIdAsync(int id)
        {
            // One master per Id. The join repeats the master columns on every line row, so the
            // mapper reuses the first instance and only appends lines to it.
            var masterDictionary = new Dictionary<int, CreditNoteMaster>();
            // Units grouped by ItemId, so each line can be given every unit its item has, not only
            // the unit on the line.
            var itemUnitsMap = new Dictionary<int, List<ItemUnit>>();

            // The aliased columns before c.Id (names, customer address fields, source invoice date
            // and type) all map onto CreditNoteMaster. The columns between d.Id and the Item
            // section map onto CreditNoteDetail, so moving a column across a split boundary moves
            // it to a different object. Only stock ledger rows with Flow = 1 are read back as
            // batch allocations.
            var sql = @"
SELECT
    m.Id, m.VchTypeId, m.VchNo, m.FullVchNo, m.VchDateTime,
    m.BranchId, m.WarehouseId, m.CustomerId, m.SalesManId, m.SourceInvoiceId,
    m.Status, m.CancelReason, m.Reason, m.Note, m.CustomFieldData,
    m.CurrencyId, m.ExchangeRate,
    m.TotalAmount, m.TotalLineDiscount, m.DocumentDiscountType, m.DocumentDiscountValue, m.DocumentDiscountAmount,
    m.TotalDiscountAmount, m.TotalAmountAfterDiscount, m.TotalTaxableAmount, m.TotalTaxAmount,
    m.RoundOffAmount, m.TotalAmountWithTax, m.RemainingAmount, m.ProjectId, m.RefNumber,
    m.UserIdAdd, m.UserIdModify, m.CreatedAt, m.UpdatedAt,
    b.Name AS BranchName, w.Name AS WarehouseName, p.Code AS ProjectCode, p.Name AS ProjectName,
    c.ClientName AS CustomerName, c.ClientCode AS CustomerCode, cur.Code AS CurrencyCode, inv.FullVchNo AS SourceInvoiceFullVchNo,
    inv.VchDateTime AS SourceInvoiceDate, inv.EInvoiceType AS SourceInvoiceEInvoiceType,
    c.RegionalName AS CustomerRegionalName, c.BillAddress AS CustomerBillAddress, c.VatRegNo AS CustomerTaxNumber,
    c.CompanyRegNumber AS CustomerCrNumber, c.BuildingNo AS CustomerBuildingNo, c.StreetName AS CustomerStreetName,
    c.District AS CustomerDistrict, cci.Name AS CustomerCity, c.PostalCode AS CustomerPostalCode,
    c.AdditionalNo AS CustomerAdditionalNo, cco.Name AS CustomerCountry,

    c.Id, c.ClientName, c.ClientCode,
    t_cur.Id, t_cur.CurrencyId, t_cur.ExchangeRate, t_cur.IsBaseCurrency, cur.Code AS CurrencyCode, cur.Name AS CurrencyName, cur.Symbol AS CurrencySymbol,
    p.Id, p.Code, p.Name,
    d.Id, d.CreditNoteId, d.LineNo, d.ItemId, d.Description,
    d.UnitId, d.TaxId, d.Qty, d.Rate, d.DiscRate,
    d.LineAmount, d.LineDiscount, d.LineAmountAfterDiscount, d.DocumentDiscountAllocated,
    d.TotalDiscount, d.AmountAfterDiscount, d.LineTaxableAmount, d.LineTaxAmount, d.LineAmountWithTax,
    d.SourceInvoiceDetailId, d.ReturnToStock,
    i.ItemCode, i.ItemName, t.Name AS TaxName, i.RegionalName AS ItemRegionalName, t.Rate AS TaxRate, um.Code AS UnitCode,
    i.ItemId, i.ItemCode, i.ItemName, i.Description, i.TrackingMethod,
    u.Id, u.ItemId, u.Pack, u.BaseSellPrice, u.IsBase,
    t.*
FROM TblCreditNoteMaster m
LEFT JOIN TblBranch b ON m.BranchId = b.Id
LEFT JOIN TblWarehouse w ON m.WarehouseId = w.Id
LEFT JOIN TblClient c ON m.CustomerId = c.Id
LEFT JOIN TblCities cci ON cci.Id = c.CityId
LEFT JOIN TblCountries cco ON cco.Id = c.CountryId
LEFT JOIN TblInvoiceMaster inv ON m.SourceInvoiceId = inv.Id
LEFT JOIN TblTenantCurrency t_cur ON m.CurrencyId = t_cur.CurrencyId
LEFT JOIN TblCurrency cur ON cur.Id = t_cur.CurrencyId
LEFT JOIN TblProject p ON m.ProjectId = p.Id
LEFT JOIN TblCreditNoteDetail d ON m.Id = d.CreditNoteId
LEFT JOIN TblItem i ON d.ItemId = i.ItemId
LEFT JOIN TblUnits um ON d.UnitId = um.Id
LEFT JOIN TblItemUnit u ON d.ItemId = u.ItemId AND d.UnitId = u.UnitId
LEFT JOIN TblTaxTemplate t ON d.TaxId = t.Id
WHERE m.Id = @Id
ORDER BY d.LineNo ASC;

SELECT tu.Id, tu.ItemId, tu.UnitId, tu.Pack, tu.IsBase, tu.BaseSellPrice,
u.Code AS UnitCode, u.Name UnitName
FROM TblItemUnit tu
LEFT JOIN TblUnits u ON tu.UnitId = u.Id
WHERE tu.ItemId IN (SELECT ItemId FROM TblCreditNoteDetail WHERE CreditNoteId = @Id);

SELECT `Id`, `RefDtlId`, `BatchNumber`, `ManBatchNumber`, `ExpiryDate`, `BestBeforeDate`, `AlertDate`, `Qty`
FROM `TblStockLedger`
WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id AND `Flow` = 1
ORDER BY `Id` ASC;

SELECT * FROM `TblEInvoiceRecord` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id;";

            try
            {
                // The connection and reader are disposed when the method leaves, so every result
                // set must be consumed inside this block.
                using var connection = DapperConnection();
                using var multi = await connection.QueryMultipleAsync(sql, new { Id = id });

                // Eight types means splitOn must name seven boundary columns in the order the
                // types appear. The Item section starts at ItemId because TblItem is keyed by
                // ItemId, as its join shows; every other section starts at Id.
                var masters = multi.Read<CreditNoteMaster>(
                    new[]
                    {
                        typeof(CreditNoteMaster),
                        typeof(Client),
                        typeof(TenantCurrency),
                        typeof(Project),
                        typeof(CreditNoteDetail),
                        typeof(Item),
                        typeof(ItemUnit),
                        typeof(TaxTemplate)
                    },
                    objects =>
                    {
                        var master = (CreditNoteMaster)objects[0];
                        var client = (Client)objects[1];
                        var currency = (TenantCurrency)objects[2];
                        var project = (Project)objects[3];
                        var detail = (CreditNoteDetail)objects[4];
                        var item = (Item)objects[5];
                        var unit = (ItemUnit)objects[6];
                        var tax = (TaxTemplate)objects[7];

                        // On the first row for this master, attach the client, currency and
                        // project once and start an empty line list; later rows only add lines.
                        if (!masterDictionary.TryGetValue(master.Id, out var existingMaster))
                        {
                            existingMaster = master;
                            existingMaster.Details = new List<CreditNoteDetail>();
                            existingMaster.Client = client;
                            existingMaster.Currency = currency;
                            existingMaster.project = project;
                            // StatusName is the enum member name of Status.
                            existingMaster.StatusName = existingMaster.Status.ToString();
                            masterDictionary.Add(existingMaster.Id, existingMaster);
                        }

                        // A note with no lines still yields one row through the LEFT JOIN to
                        // TblCreditNoteDetail. Rows without a line Id are skipped, so such a note
                        // comes back with an empty Details list.
                        if (detail != null && detail.Id > 0)
                        {
                            // The item, unit and tax from the same row are attached to the line;
                            // the unit is the TblItemUnit row matching both the line's item and
                            // its unit.
                            detail.SelectedItem = item;
                            detail.SelectedUnit = unit;
                            detail.SelectedTax = tax;
                            existingMaster.Details.Add(detail);
                        }

                        return existingMaster;
                    },
                    splitOn: "Id,Id,Id,Id,ItemId,Id,Id").ToList();

                // Second result set. It can only be read after the mapped read above has consumed
                // the first.
                var itemUnits = await multi.ReadAsync<ItemUnit>();

                foreach (var unit in itemUnits)
                {
                    // Example: item 7 sold in both a piece and a box unit yields two rows, both
                    // collected under key 7.
                    if (!itemUnitsMap.ContainsKey(unit.ItemId))
                        itemUnitsMap[unit.ItemId] = new List<ItemUnit>();

                    itemUnitsMap[unit.ItemId].Add(unit);
                }

                // The helper gets the reader positioned at the third result set and must consume
                // it, since the next read expects the e-invoice record.
                var batchesByDetailId = await GetBatchAllocationsByDetailIdAsync(multi);

                // At most one record per note is expected; Dapper's single-or-default read throws
                // if the query returns more than one row.
                var eInvoiceRecord = await multi.ReadSingleOrDefaultAsync<EInvoiceRecord>();
                // The query filters on a single Id, so the dictionary holds zero or one master.
                var result = masters.FirstOrDefault();

                if (result != null)
                {
                    result.EInvoice = eInvoiceRecord;
                    // Lines whose item has no unit rows keep their current AvailableUnits, and
                    // lines with no returned batches keep their BatchAllocations unchanged.
                    foreach (var line in result.Details)
                    {
                        if (itemUnitsMap.TryGetValue(line.ItemId, out var availUnits))
                        {
                            line.AvailableUnits = availUnits;
                        }

                        if (batchesByDetailId.TryGetValue(line.Id, out var lineBatches))
                        {
                            line.BatchAllocations = lineBatches;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception with the same message and the
                // original as InnerException. Callers that check for a specific exception type
                // must look at the inner one.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates a credit note. Validation and first totals run before the transaction.
        /// Everything from recalculation to the activity log runs in one transaction, so a failure
        /// at any step leaves no master, lines, stock, journal or credit behind. Returns true when
        /// the insert produced an Id.
        /// </summary>
        public async Task<bool> AddAsync(CreditNoteMaster model)
        {
            // Checks rights and lines, loads _preferences and computes totals, using its own data
            // access outside the transaction opened below.
            await ValidateAndOptimizeModelAsync(model);

            using IDbConnection cn = DapperConnection();
            // The connection is opened explicitly because a transaction can only begin on an open
            // connection.
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Recomputes every line from the stored tax templates and may clear ReturnToStock.
                // The figures checked and saved below are therefore the recomputed ones, not the
                // ones the caller sent.
                await RecalculateAndValidateDetailsAsync(cn, transaction, model);
                // Runs after recalculation because it works on the recomputed TotalAmountWithTax.
                // It relies on _preferences having been set during validation.
                ApplyRoundOff(model, _preferences!);

                // A new note (Id 0 or less) passes null as its own Id to the date guard.
                await ZatcaPhase2Guard.EnsureDateAllowedAsync(cn, transaction,
                    "TblCreditNoteMaster", model.Id <= 0 ? null : model.Id,
                    model.VchDateTime, "credit note");

                // A posted credit note must pass the e-invoicing prerequisites
                // before stock and ledger entries are written.
                if (model.Status == CreditNoteStatus.Posted)
                {
                    // Only posted notes are checked. The arguments after isPos are, in order: the
                    // round-off, a zero, the currency and rate, the source invoice, null and the
                    // voucher date.
                    await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction, "CreditNote",
                        model.CustomerId,
                        model.Details.Select(d => d.TaxId),
                        isPos: false,
                        model.RoundOffAmount,
                        0m,
                        model.CurrencyId,
                        model.ExchangeRate,
                        model.SourceInvoiceId,
                        null,
                        model.VchDateTime);
                }

                // Enforces a quantity ceiling per source invoice line. Example: invoiced 10, other
                // non-void notes (drafts included) already credit 6, and this note has two lines
                // on that invoice line with 3 and 2. Since 6 + 3 + 2 = 11 > 10, the add fails. The
                // new note is not saved yet, so it cannot count itself in alreadyCredited.
                foreach (var line in model.Details)
                {
                    const string qSql = "SELECT `Qty` FROM `TblInvoiceDetail` WHERE `Id` = @Id;";
                    // Null means the referenced invoice line does not exist.
                    var invoicedQty = await cn.ExecuteScalarAsync<decimal?>(qSql, new { Id = line.SourceInvoiceDetailId }, transaction);
                    if (invoicedQty == null)
                        throw new InvalidOperationException("Source invoice line not found.");

                    const string creditedSql = @"
SELECT COALESCE(SUM(`Qty`), 0) FROM `TblCreditNoteDetail`
WHERE `SourceInvoiceDetailId` = @Id
  AND `CreditNoteId` IN (SELECT `Id` FROM `TblCreditNoteMaster` WHERE `Status` <> @Void);";
                    var alreadyCredited = await cn.ExecuteScalarAsync<decimal>(
                        creditedSql, new { Id = line.SourceInvoiceDetailId, Void = (int)CreditNoteStatus.Void }, transaction);

                    // Sums every line of this note that points at the same invoice line, so
                    // splitting a return over several lines cannot get past the ceiling. Each such
                    // line repeats the check with the same totals.
                    if (alreadyCredited + model.Details.Where(d => d.SourceInvoiceDetailId == line.SourceInvoiceDetailId).Sum(d => d.Qty) > invoicedQty.Value)
                        throw new InvalidOperationException(
                            $"Cannot credit more than the invoiced quantity for '{line.ItemName}'. Already credited: {alreadyCredited}, invoiced: {invoicedQty.Value}.");
                }

                // Runs inside the transaction, after all checks above have passed and just before
                // the insert.
                await AssignVoucherNoAsync(cn, transaction, model, "TblCreditNoteMaster", "VchNo");
                // A new note starts fully unused: its remaining amount equals its grand total.
                model.RemainingAmount = model.TotalAmountWithTax;

                const string masterSql = @"
INSERT INTO `TblCreditNoteMaster`
(`VchTypeId`, `VchNo`, `FullVchNo`, `VchDateTime`, `BranchId`, `WarehouseId`, `CustomerId`, `SalesManId`, `SourceInvoiceId`,
 `Status`, `Reason`, `Note`, `CustomFieldData`, `CurrencyId`, `ExchangeRate`, `VanId` , `VanDaySessionId` ,
 `TotalAmount`, `TotalLineDiscount`, `DocumentDiscountType`, `DocumentDiscountValue`, `DocumentDiscountAmount`,
 `TotalDiscountAmount`, `TotalAmountAfterDiscount`, `TotalTaxableAmount`, `TotalTaxAmount`, `RoundOffAmount`, `TotalAmountWithTax`,
 `RemainingAmount`, `ProjectId`, `RefNumber`, `UserIdAdd`)
VALUES
(@VchTypeId, @VchNo, @FullVchNo, @VchDateTime, @BranchId, @WarehouseId, @CustomerId, @SalesManId, @SourceInvoiceId,
 @Status, @Reason, @Note, @CustomFieldData, @CurrencyId, @ExchangeRate, @VanId, @VanDaySessionId,
 @TotalAmount, @TotalLineDiscount, @DocumentDiscountType, @DocumentDiscountValue, @DocumentDiscountAmount,
 @TotalDiscountAmount, @TotalAmountAfterDiscount, @TotalTaxableAmount, @TotalTaxAmount, @RoundOffAmount, @TotalAmountWithTax,
 @RemainingAmount, @ProjectId, @RefNumber, @UserIdAdd);
SELECT LAST_INSERT_ID();";

                // The insert and LAST_INSERT_ID run as one batch on the same connection, so the
                // scalar returned is this row's new Id.
                int newId = await cn.ExecuteScalarAsync<int>(masterSql, BuildMasterParams(model), transaction);
                // The Id must be on the model before lines, stock, journal and credit rows are
                // written, since all of them reference it.
                model.Id = newId;

                // Called with the new note's Id and the credit-note source type, after the master
                // exists and before any credit row is inserted for it.
                await CreditLeftoverGuard.ClearForNewCustomerDocumentAsync(
                    cn, transaction, newId,
                    CreditSourceType.CreditNote);

                // Writes the lines and stores their new Ids on the model. The stock requests and
                // journal lookups below use those Ids as RefDtlId.
                await SaveDetailsAsync(cn, transaction, model);

                // Drafts stop here: only a posted note moves stock, posts a journal or leaves
                // customer credit.
                if (model.Status == CreditNoteStatus.Posted)
                {
                    // Stock is posted first because PostAccountingAsync reads back the value of
                    // the stock-in rows written here to size the inventory and COGS entries.
                    await PostStockInAsync(cn, transaction, model);
                    await PostAccountingAsync(cn, transaction, model);

                    await InsertCustomerCreditAsync(cn, transaction, model);
                }

                // Audit trail: this credit note and the invoice it is issued against.
                await ActivityLogHelper.LogAsync(cn, transaction, "CreditNote", model.Id,
                    "Created", $"Credit Note {model.FullVchNo} created for {model.TotalAmountWithTax:N2}.", model.UserIdAdd);
                // The second entry is filed under the source invoice, so the invoice's history
                // also shows the credit note.
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.SourceInvoiceId,
                    "CreditNoteCreated", $"Credit Note {model.FullVchNo} issued for {model.TotalAmountWithTax:N2} against this invoice.", model.UserIdAdd);

                // The commit covers the master, lines, stock, journal, credit and log entries
                // together.
                transaction.Commit();

                // E-invoicing runs after commit, so the saved note stands even if submission
                // fails; DispatchEInvoiceAsync records a failed status instead of throwing.
                if (model.Status == CreditNoteStatus.Posted)
                {
                    await DispatchEInvoiceAsync(model);
                }

                return newId > 0;
            }
            catch (Exception ex)
            {
                // Undoes every write made in this transaction, then rethrows the error wrapped in
                // the same way as GetByIdAsync.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Voids a credit note. The rights and POS checks run before the transaction; the rest runs
        /// in one transaction that holds a lock on the master row. A note already reported, or
        /// whose credit has been partly used, is refused. Returns true when the status update
        /// touched the row.
        /// </summary>
        public async Task<bool> CancelAsync(int id, string reason, int userId)
        {
            await EnsureCancelRightAsync(userId, AppActivity.CreditNote, "credit notes");
            // A note taken as a POS refund is refused before any lock is taken.
            await EnsureNotPosRefundAsync(id, "cancelled");

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Lock the master row since it controls transitions.
                const string lockSql = "SELECT `Id`, `Status`, `VchDateTime` FROM `TblCreditNoteMaster` WHERE `Id` = @Id FOR UPDATE;";
                // FOR UPDATE holds the row until commit or rollback, so two cancels, or a cancel
                // and an edit, on the same note run one after the other. When no row is found the
                // tuple comes back as its default, with Id 0.
                var head = await cn.QuerySingleOrDefaultAsync<(int Id, CreditNoteStatus Status, DateTime VchDateTime)>(lockSql, new { Id = id }, transaction);
                if (head.Id == 0)
                    throw new InvalidOperationException("Credit note not found.");

                // The first boolean tells the guard whether the note is a draft; the last text is
                // the advice shown when cancellation is refused.
                await ZatcaPhase2Guard.EnsureCancelAllowedAsync(cn, transaction,
                    head.Status == CreditNoteStatus.Draft, head.VchDateTime, "credit note",
                    "To undo the return, issue a new invoice for the returned items");
                await ZatcaPhase2Guard.EnsureUaeCancelAllowedAsync(cn, transaction,
                    "CreditNote", id, "credit note");

                // A credit note already submitted to ZATCA cannot be cancelled.
                const string reportedSql = @"
SELECT COUNT(*) FROM `TblEInvoiceRecord`
WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id AND `Regime` = @Phase2
  AND (`Icv` IS NOT NULL OR `Status` IN (@Pending, @Cleared, @Reported));";
                // Counts Phase 2 records for this note that have an ICV or are Pending, Cleared or
                // Reported; any such record blocks cancellation. A record in another status, or
                // one under another regime, does not block it.
                var reportedCount = await cn.ExecuteScalarAsync<int>(reportedSql,
                    new
                    {
                        Id = id,
                        Phase2 = (int)EInvoiceRegime.Phase2,
                        Pending = (int)EInvoiceStatus.Pending,
                        Cleared = (int)EInvoiceStatus.Cleared,
                        Reported = (int)EInvoiceStatus.Reported
                    }, transaction);
                if (reportedCount > 0)
                {
                    throw new InvalidOperationException(
                        "This credit note has been submitted to ZATCA and cannot be cancelled. If ZATCA rejected it, correct it and resend.");
                }

                // Block cancellation if any portion has already been used.
                const string creditUsedSql = @"
SELECT COALESCE(cc.`Amount`, 0) - COALESCE(cc.`RemainingAmount`, 0)
FROM `TblCustomerCredit` cc
WHERE cc.`SourceType` = @SourceType AND cc.`SourceTrId` = @Id;";
                // The used amount is Amount minus RemainingAmount. Example: a credit of 115 with
                // 40 left means 75 is used, so the cancel is refused. A draft has no credit row,
                // so the scalar is null and counts as 0.
                var usedAmt = await cn.ExecuteScalarAsync<decimal?>(creditUsedSql, new { SourceType = (int)CreditSourceType.CreditNote, Id = id }, transaction);
                if ((usedAmt ?? 0m) > 0m)
                    throw new InvalidOperationException("This credit note has already been partially or fully used and cannot be cancelled.");

                const string updateSql = @"
UPDATE `TblCreditNoteMaster`
SET `Status` = @Status, `CancelReason` = @Reason, `UserIdModify` = @UserId
WHERE `Id` = @Id;";
                // The status is set to Void before the books-closing check. That check still runs
                // inside the transaction, so if it throws, the status change is rolled back.
                var rows = await cn.ExecuteAsync(updateSql, new
                {
                    Status = (int)CreditNoteStatus.Void,
                    Reason = reason,
                    UserId = userId,
                    Id = id
                }, transaction);

                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "CreditNote", id, "changed");

                // Removes every stock movement this note wrote, batch rows included, rather than
                // posting counter-movements.
                const string stockDelSql = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(stockDelSql, new { Id = id }, transaction);

                // The reversal is posted on today's date.
                await CancelJournalAsync(cn, transaction, "CreditNote", id,
                    DateTime.Today, "Reversal - Credit Note cancelled");

                // The customer credit is deleted outright; the usage check above has already
                // confirmed none of it was spent.
                const string credDelSql = "DELETE FROM `TblCustomerCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                await cn.ExecuteAsync(credDelSql, new { SourceType = (int)CreditSourceType.CreditNote, Id = id }, transaction);

                await ActivityLogHelper.LogAsync(cn, transaction, "CreditNote", id,
                    "Cancelled", "Credit Note cancelled. Reason: " + reason, userId);

                // Record the cancellation against the originating invoice as well.
                const string invIdSql = "SELECT `SourceInvoiceId`, `FullVchNo` FROM `TblCreditNoteMaster` WHERE `Id` = @Id;";
                // Read again inside the transaction to get the invoice link and voucher number for
                // the invoice's log. The row was found and locked above, so it is present.
                var link = await cn.QuerySingleAsync<(int SourceInvoiceId, string FullVchNo)>(invIdSql, new { Id = id }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", link.SourceInvoiceId,
                    "CreditNoteCancelled", $"Credit Note {link.FullVchNo} was cancelled. Reason: {reason}", userId);

                transaction.Commit();
                // Reflects only the status update; the deletes may touch zero rows for a draft.
                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds stock-in requests for the lines that go back to stock and posts them in one call.
        /// Each request carries the unit cost that StockPostingHelper reports for the invoice or
        /// delivery-note line the return comes from.
        /// </summary>
        private async Task PostStockInAsync(IDbConnection cn, IDbTransaction transaction, CreditNoteMaster model)
        {
            var returnLines = model.Details.Where(l => l.ReturnToStock).ToList();
            // When no line returns stock, nothing is posted and no warehouse is needed.
            if (!returnLines.Any()) return;
            var returnLinesList = returnLines.ToList();
            ValidateBatchAllocationsMatchQty(returnLinesList);

            // The warehouse is checked only once it is known that some line returns stock.
            if (!model.WarehouseId.HasValue || model.WarehouseId.Value <= 0)
                throw new InvalidOperationException("Return warehouse is required when any line returns stock.");

            // Loaded here only when the instance has no preferences yet; normally validation has
            // already set them.
            if (_preferences == null)
            {
                _preferences = await GetPreferencesAsync();
                if (_preferences == null) throw new InvalidOperationException("Invalid Preference Data!");
            }
            var allowNegative = _preferences.AllowNegativeStock;

            var stockRequests = new List<StockMovementRequest>();
            foreach (var line in returnLinesList)
            {
                // SelectedItem must be loaded with its Units before posting, because the line's
                // unit is looked up there to get its Pack.
                var item = line.SelectedItem ?? throw new InvalidOperationException($"Invalid item on line for '{line.ItemName}'.");
                var selectedUnit = item.Units?.FirstOrDefault(u => u.UnitId == line.UnitId)
                    ?? throw new InvalidOperationException($"Unknown unit for item '{line.ItemName}'.");

                // If the invoice line carries a delivery note detail, the cost lookup goes to that
                // delivery note detail; otherwise it goes to the invoice line itself.
                const string srcSql = "SELECT `SourceDeliveryNoteDetailId` FROM `TblInvoiceDetail` WHERE `Id` = @Id;";
                var srcDnDetail = await cn.ExecuteScalarAsync<int?>(srcSql, new { Id = line.SourceInvoiceDetailId }, transaction);
                var sourceRefType = srcDnDetail.HasValue ? "DeliveryNote" : "Invoice";
                var sourceDtlId = srcDnDetail ?? line.SourceInvoiceDetailId;

                // Batch-tracked lines post per batch; all other tracking methods post the whole
                // line at once.
                if (item.TrackingMethod == InventoryTrackingMethod.ByBatch)
                {
                    // Batch-tracked lines must name the batches being returned.
                    if (line.BatchAllocations == null || !line.BatchAllocations.Any())
                        throw new InvalidOperationException($"Select which sold batch(es) to return for '{line.ItemName}' before this credit note can be posted.");

                    // One stock-in request per named batch, each costed for that batch on the
                    // source line. Example: a line in a 12-pack unit returning 2 from batch A and
                    // 1 from batch B yields two requests with Qty 2 and 1 and manual allocations
                    // of 24 and 12.
                    foreach (var allocation in line.BatchAllocations)
                    {
                        var allocCost = await StockPostingHelper.GetLineOutUnitCostAsync(cn, transaction,
                            sourceRefType, sourceDtlId, allocation.BatchNumber);
                        var req = new StockMovementRequest
                        {
                            ItemId = line.ItemId,
                            WarehouseId = model.WarehouseId.Value,
                            UnitId = line.UnitId,
                            Pack = selectedUnit.Pack,
                            Qty = allocation.Qty,
                            Flow = StockFlow.In,
                            TranDate = model.VchDateTime,
                            RefType = "CreditNote",
                            RefTrId = model.Id,
                            RefDtlId = line.Id,
                            TrackingMethod = item.TrackingMethod,
                            UnitCost = allocCost
                        };
                        // The manual allocation quantity is the allocation quantity times the
                        // unit's Pack, while the request Qty stays in the line's unit. A null
                        // batch number becomes an empty string.
                        req.ManualAllocations = new List<BatchAllocation>
                        {
                            new() { BatchNumber = allocation.BatchNumber ?? "", Qty = allocation.Qty * selectedUnit.Pack }
                        };
                        stockRequests.Add(req);
                    }
                }
                else
                {
                    // A non-batch line goes in as one request for the whole line quantity, costed
                    // with no batch.
                    var lineCost = await StockPostingHelper.GetLineOutUnitCostAsync(cn, transaction,
                        sourceRefType, sourceDtlId, null);
                    stockRequests.Add(new StockMovementRequest
                    {
                        ItemId = line.ItemId,
                        WarehouseId = model.WarehouseId!.Value,
                        UnitId = line.UnitId,
                        Pack = selectedUnit.Pack,
                        Qty = line.Qty,
                        Flow = StockFlow.In,
                        TranDate = model.VchDateTime,
                        RefType = "CreditNote",
                        RefTrId = model.Id,
                        RefDtlId = line.Id,
                        TrackingMethod = item.TrackingMethod,
                        UnitCost = lineCost
                    });
                }
            }

            // All requests are posted together; whether stock may go negative follows the
            // AllowNegativeStock preference.
            await StockPostingHelper.PostAsync(cn, transaction, stockRequests, allowNegative);
        }

        /// <summary>
        /// Builds and posts the reversing journal for a posted note. The receivable is credited
        /// with the grand total, and income and tax are debited. For returned stock, inventory is
        /// debited and COGS credited. Rows are grouped so that one is written per account and item.
        /// Must run after PostStockInAsync, because the inventory and COGS amounts are read back
        /// from the posted stock.
        /// </summary>
        private async Task PostAccountingAsync(IDbConnection cn, IDbTransaction transaction, CreditNoteMaster model)
        {
            // Preferences must already have been loaded by validation or PostStockInAsync; this
            // method never loads them.
            if (_preferences == null) throw new Exception("Failed to fetch preference!");

            var accReceivable = _preferences.AccIdReceivable
                              ?? throw new InvalidOperationException("Default Accounts Receivable account is not configured in Preferences.");

            // Document amounts are converted with the note's exchange rate and rounded to 4
            // places. Example: a total of 115.00 at rate 3.75 gives a receivable credit of 431.25.
            var rate = model.ExchangeRate;
            var journalRows = new List<JournalEntry>
            {
                // Reverses the Debit to Account Receivable recorded at invoice posting.
                new()
                {
                    TranDate   = model.VchDateTime,
                    AccId      = accReceivable,
                    DrAmount   = 0,
                    CrAmount   = Math.Round(model.TotalAmountWithTax * rate, 4),
                    RefType    = "CreditNote",
                    RefTrId    = model.Id,
                    Narration  = $"Credit Note {model.FullVchNo}",
                    BranchId   = model.BranchId,
                    ProjectId  = model.ProjectId,
                    ClientId   = model.CustomerId,
                }
            };

            // Reversal of Income per-item
            var incomeGroups    = new Dictionary<(int AccId, int ItemId), decimal>();
            // Tax is grouped by payable account only, with no item key.
            var taxGroups       = new Dictionary<int, decimal>();
            // COGS and inventory reversal, keyed by account and item.
            var cogsGroups      = new Dictionary<(int AccId, int ItemId), decimal>();
            // The inventory debit and COGS credit for an item always carry the same amount, taken
            // from the posted stock value rather than the note's prices.
            var assetGroups     = new Dictionary<(int AccId, int ItemId), decimal>();

            // Stock value posted for each credit note line, keyed by credit note detail Id.
            var returnedValue = await GetPostedValueByDetailAsync(
                cn, transaction, "CreditNote", model.Id, StockFlow.In);

            // Each line reads its item's type and accounts. If the item row is absent, the default
            // tuple carries no accounts, so that line can add at most a tax row.
            foreach (var line in model.Details)
            {
                const string itemSql = "SELECT `TypeId`, `AccIdIncome`, `AccIdCogs`, `AccIdAsset` FROM `TblItem` WHERE `ItemId` = @ItemId;";
                var itemAccounts = await cn.QuerySingleOrDefaultAsync<(int TypeId, int? AccIdIncome, int? AccIdCogs, int? AccIdAsset)>(itemSql, new { ItemId = line.ItemId }, transaction);

                // 1. Income Reversal
                if (itemAccounts.AccIdIncome.HasValue)
                {
                    // Example: two lines of the same item on the same income account, with taxable
                    // amounts 100 and 50 at rate 1, become one debit of 150.
                    var key = (itemAccounts.AccIdIncome.Value, line.ItemId);
                    incomeGroups.TryGetValue(key, out var current);
                    incomeGroups[key] = current + Math.Round(line.LineTaxableAmount * rate, 4);
                }

                // 2. Tax Reversal
                if (line.LineTaxAmount > 0)
                {
                    const string taxSql = "SELECT `PayableAccId` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                    // Tax is reversed only for lines that carry tax and whose template names a
                    // payable account; otherwise no tax row is added for that line.
                    var payableAccId = await cn.ExecuteScalarAsync<int?>(taxSql, new { TaxId = line.TaxId }, transaction);
                    if (payableAccId.HasValue)
                    {
                        taxGroups.TryGetValue(payableAccId.Value, out var current);
                        taxGroups[payableAccId.Value] = current + Math.Round(line.LineTaxAmount * rate, 4);
                    }
                }

                // 3. Inventory reversal & COGS reversal (if returned to stock)
                if ((itemAccounts.TypeId == (int)ItemType.Service ||
                     itemAccounts.TypeId == (int)ItemType.Product)
                    && line.ReturnToStock
                    && itemAccounts.AccIdCogs.HasValue
                    && itemAccounts.AccIdAsset.HasValue)
                {
                    // The value comes from the stock ledger rows this note posted, so no exchange
                    // rate is applied to it. A line with no posted value adds nothing.
                    var valueToReverse = returnedValue.GetValueOrDefault(line.Id, 0m);

                    // Nothing to reverse when no stock value was posted for this line.
                    if (valueToReverse != 0m)
                    {
                        var cogsKey  = (itemAccounts.AccIdCogs.Value, line.ItemId);
                        var assetKey = (itemAccounts.AccIdAsset.Value, line.ItemId);
                        cogsGroups[cogsKey]   = cogsGroups.GetValueOrDefault(cogsKey, 0m) + valueToReverse;
                        assetGroups[assetKey] = assetGroups.GetValueOrDefault(assetKey, 0m) + valueToReverse;
                    }
                }
            }

            // Income reversals are debits, one per income account and item.
            foreach (var ((accId, itemId), value) in incomeGroups)
            {
                journalRows.Add(new() { TranDate = model.VchDateTime, AccId = accId, DrAmount = value, CrAmount = 0, RefType = "CreditNote", RefTrId = model.Id, Narration = $"Credit Note {model.FullVchNo} - Income Reversal", BranchId = model.BranchId, ProjectId = model.ProjectId, ItemId = itemId, ClientId = model.CustomerId });
            }

            foreach (var (accId, value) in taxGroups)
            {
                journalRows.Add(new() { TranDate = model.VchDateTime, AccId = accId, DrAmount = value, CrAmount = 0, RefType = "CreditNote", RefTrId = model.Id, Narration = $"Credit Note {model.FullVchNo} - Tax Reversal", BranchId = model.BranchId, ProjectId = model.ProjectId, ClientId = model.CustomerId });
            }

            // Inventory is debited here; the COGS rows that follow are credits of the same
            // amounts.
            foreach (var ((accId, itemId), value) in assetGroups)
            {
                journalRows.Add(new() { TranDate = model.VchDateTime, AccId = accId, DrAmount = value, CrAmount = 0, RefType = "CreditNote", RefTrId = model.Id, Narration = $"Credit Note {model.FullVchNo} - Inventory Return", BranchId = model.BranchId, ProjectId = model.ProjectId, ItemId = itemId, ClientId = model.CustomerId });
            }

            foreach (var ((accId, itemId), value) in cogsGroups)
            {
                journalRows.Add(new() { TranDate = model.VchDateTime, AccId = accId, DrAmount = 0, CrAmount = value, RefType = "CreditNote", RefTrId = model.Id, Narration = $"Credit Note {model.FullVchNo} - COGS Reversal", BranchId = model.BranchId, ProjectId = model.ProjectId, ItemId = itemId, ClientId = model.CustomerId });
            }

            // 4. Round-off.
            if (model.RoundOffAmount != 0)
            {
                // A non-zero round-off requires the round-off account to be configured; with no
                // round-off, the account is not needed.
                var accRoundOff = _preferences.AccIdRoundOff
                                  ?? throw new InvalidOperationException("Default Round Off account is not configured in Preferences.");
                // A positive round-off is debited and a negative one credited as its absolute
                // value. Example: -0.03 at rate 1 gives a credit of 0.03.
                var roundOffBase = Math.Round(model.RoundOffAmount * rate, 4);
                journalRows.Add(new()
                {
                    TranDate  = model.VchDateTime,
                    AccId     = accRoundOff,
                    DrAmount  = roundOffBase > 0 ? roundOffBase : 0,
                    CrAmount  = roundOffBase < 0 ? -roundOffBase : 0,
                    RefType   = "CreditNote",
                    RefTrId   = model.Id,
                    Narration = $"Credit Note {model.FullVchNo} - Round Off",
                    BranchId  = model.BranchId,
                    ProjectId = model.ProjectId,
                    ClientId  = model.CustomerId
                });
            }

            // Works on the complete list of rows, so every row must be added before this call.
            AbsorbConversionResidual(journalRows, rate, _preferences?.AccIdRoundOff,
                $"Credit Note {model.FullVchNo} - Round Off");

            await PostJournalEntriesAsync1(cn, transaction, journalRows, false);
        }

        /// <summary>
        /// Makes the stored lines match model.Details. It deletes stored lines that are no longer
        /// present, updates those kept, inserts new ones and numbers them 1 to n in list order.
        /// Inserted lines get their new Id written back onto the model.
        /// </summary>
        private async Task SaveDetailsAsync(IDbConnection cn, IDbTransaction transaction, CreditNoteMaster model)
        {
            const string existingSql = "SELECT `Id` FROM `TblCreditNoteDetail` WHERE `CreditNoteId` = @Id;";
            var existingIds = (await cn.QueryAsync<int>(existingSql, new { model.Id }, transaction)).ToHashSet();

            var incomingIds = model.Details.Where(d => d.Id > 0).Select(d => d.Id).ToHashSet();
            var toDelete = existingIds.Except(incomingIds).ToList();
            if (toDelete.Any())
            {
                // Dapper expands the list parameter into an IN list.
                const string delSql = "DELETE FROM `TblCreditNoteDetail` WHERE `Id` IN @Ids;";
                await cn.ExecuteAsync(delSql, new { Ids = toDelete }, transaction);
            }

            int lineNo = 1;
            foreach (var line in model.Details)
            {
                line.CreditNoteId = model.Id;
                line.LineNo = lineNo++;
                // A positive Id that is not a stored line of this note is inserted as a new line
                // rather than updated.
                if (line.Id > 0 && existingIds.Contains(line.Id))
                {
                    const string updSql = @"
UPDATE `TblCreditNoteDetail` SET
    `LineNo` = @LineNo, `ItemId` = @ItemId, `Description` = @Description, `UnitId` = @UnitId, `TaxId` = @TaxId,
    `Qty` = @Qty, `Rate` = @Rate, `DiscRate` = @DiscRate,
    `LineAmount` = @LineAmount, `LineDiscount` = @LineDiscount, `LineAmountAfterDiscount` = @LineAmountAfterDiscount,
    `DocumentDiscountAllocated` = @DocumentDiscountAllocated, `TotalDiscount` = @TotalDiscount,
    `AmountAfterDiscount` = @AmountAfterDiscount, `LineTaxableAmount` = @LineTaxableAmount,
    `LineTaxAmount` = @LineTaxAmount, `LineAmountWithTax` = @LineAmountWithTax,
    `SourceInvoiceDetailId` = @SourceInvoiceDetailId, `ReturnToStock` = @ReturnToStock
WHERE `Id` = @Id;";
                    await cn.ExecuteAsync(updSql, line, transaction);
                }
                else
                {
                    const string insSql = @"
INSERT INTO `TblCreditNoteDetail`
(`CreditNoteId`, `LineNo`, `ItemId`, `Description`, `UnitId`, `TaxId`, `Qty`, `Rate`, `DiscRate`,
 `LineAmount`, `LineDiscount`, `LineAmountAfterDiscount`, `DocumentDiscountAllocated`, `TotalDiscount`,
 `AmountAfterDiscount`, `LineTaxableAmount`, `LineTaxAmount`, `LineAmountWithTax`,
 `SourceInvoiceDetailId`, `ReturnToStock`)
VALUES
(@CreditNoteId, @LineNo, @ItemId, @Description, @UnitId, @TaxId, @Qty, @Rate, @DiscRate,
 @LineAmount, @LineDiscount, @LineAmountAfterDiscount, @DocumentDiscountAllocated, @TotalDiscount,
 @AmountAfterDiscount, @LineTaxableAmount, @LineTaxAmount, @LineAmountWithTax,
 @SourceInvoiceDetailId, @ReturnToStock);
SELECT LAST_INSERT_ID();";
                    var newId = await cn.ExecuteScalarAsync<int>(insSql, line, transaction);
                    line.Id = newId;
                }
            }
        }

        /// <summary>
        /// Flattens the master into parameters, with Status and DocumentDiscountType as their
        /// integer values. The insert and the update statements share this object, and Dapper sends
        /// each statement only the names its SQL text references.
        /// </summary>
        private object BuildMasterParams(CreditNoteMaster m) => new
        {
            Id = m.Id,
            VchTypeId = m.VchTypeId,
            VchNo = m.VchNo,
            FullVchNo = m.FullVchNo,
            VchDateTime = m.VchDateTime,
            BranchId = m.BranchId,
            WarehouseId = m.WarehouseId,
            CustomerId = m.CustomerId,
            SalesManId = m.SalesManId,
            SourceInvoiceId = m.SourceInvoiceId,
            Status = (int)m.Status,
            Reason = m.Reason,
            Note = m.Note,
            CustomFieldData = m.CustomFieldData,
            CurrencyId = m.CurrencyId,
            ExchangeRate = m.ExchangeRate,
            TotalAmount = m.TotalAmount,
            TotalLineDiscount = m.TotalLineDiscount,
            DocumentDiscountType = (int)m.DocumentDiscountType,
            DocumentDiscountValue = m.DocumentDiscountValue,
            DocumentDiscountAmount = m.DocumentDiscountAmount,
            TotalDiscountAmount = m.TotalDiscountAmount,
            TotalAmountAfterDiscount = m.TotalAmountAfterDiscount,
            TotalTaxableAmount = m.TotalTaxableAmount,
            TotalTaxAmount = m.TotalTaxAmount,
            RoundOffAmount = m.RoundOffAmount,
            TotalAmountWithTax = m.TotalAmountWithTax,
            RemainingAmount = m.RemainingAmount,
            ProjectId = m.ProjectId,
            RefNumber = m.RefNumber,
            UserIdAdd = m.UserIdAdd,
            UserIdModify = m.UserIdModify
        };

        /// <summary>
        /// Edits a note without the POS, Phase 2 and date checks. Status is not written, the
        /// round-off is not reapplied, and no credit row is created if none exists. It checks usage
        /// and quantities, recalculates, rewrites the master and lines, clears and reposts stock
        /// and journal for a posted note, and resets the credit amount.
        /// </summary>
        public async Task<bool> UpdateAsyncOld(CreditNoteMaster model)
        {
            await ValidateAndOptimizeModelAsync(model);

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // With no credit row, the default (0, 0) passes; otherwise any gap between Amount
                // and RemainingAmount blocks the edit. Example: 115 with 40 remaining means 75 was
                // used.
                const string usageSql = "SELECT `Amount`, `RemainingAmount` FROM `TblCustomerCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                var cur = await cn.QuerySingleOrDefaultAsync<(decimal Amount, decimal RemainingAmount)>(usageSql, new { SourceType = (int)CreditSourceType.CreditNote, Id = model.Id }, transaction);
                if (cur.Amount > 0m && cur.RemainingAmount < cur.Amount)
                {
                    var used = cur.Amount - cur.RemainingAmount;
                    throw new InvalidOperationException(
                        $"This Credit Note cannot be edited because {used:N2} of its balance has already been used (adjusted or refunded). Cancel and recreate it instead.");
                }

                foreach (var line in model.Details)
                {
                    const string qSql = "SELECT `Qty` FROM `TblInvoiceDetail` WHERE `Id` = @Id;";
                    var invoicedQty = await cn.ExecuteScalarAsync<decimal?>(qSql, new { Id = line.SourceInvoiceDetailId }, transaction);
                    if (invoicedQty == null)
                        throw new InvalidOperationException("Source invoice line not found.");
                    // Excludes this note itself (SelfId) as well as void notes, because its own
                    // lines are replaced by the incoming ones counted below.
                    const string creditedSql = @"
SELECT COALESCE(SUM(`Qty`), 0) FROM `TblCreditNoteDetail`
WHERE `SourceInvoiceDetailId` = @Id
  AND `CreditNoteId` IN (SELECT `Id` FROM `TblCreditNoteMaster` WHERE `Status` <> @Void AND `Id` <> @SelfId);";
                    var alreadyCredited = await cn.ExecuteScalarAsync<decimal>(
                        creditedSql, new { Id = line.SourceInvoiceDetailId, Void = (int)CreditNoteStatus.Void, SelfId = model.Id }, transaction);

                    if (alreadyCredited + model.Details.Where(d => d.SourceInvoiceDetailId == line.SourceInvoiceDetailId).Sum(d => d.Qty) > invoicedQty.Value)
                        throw new InvalidOperationException(
                            $"Cannot credit more than the invoiced quantity for '{line.ItemName}'. Already credited (other credit notes): {alreadyCredited:N2}, invoiced: {invoicedQty.Value:N2}.");
                }

                // Recalculation follows the quantity check here, so the check sees the quantities
                // as sent.
                await RecalculateAndValidateDetailsAsync(cn, transaction, model);

                const string masterSql = @"
UPDATE `TblCreditNoteMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `CustomerId` = @CustomerId,
    `Reason` = @Reason, `Note` = @Note, `CustomFieldData` = @CustomFieldData, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `RemainingAmount` = @TotalAmountWithTax, `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // RemainingAmount is reset to the new grand total, since the usage check has
                // confirmed that nothing was used.
                var rows = await cn.ExecuteAsync(masterSql, BuildMasterParams(model), transaction);

                await SaveDetailsAsync(cn, transaction, model);

                // Runs before the ledger delete, so a note in a closed stock period is refused and
                // the transaction rolls back.
                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "CreditNote", model.Id, "changed");

                // All stock rows of the note are removed and, if the note is posted, written again
                // from the current lines.
                const string stockDelSql = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(stockDelSql, new { Id = model.Id }, transaction);

                if (model.Status == CreditNoteStatus.Posted)
                {
                    await PostStockInAsync(cn, transaction, model);
                    await PostAccountingAsync(cn, transaction, model);
                }

                // Sets both amount and remaining to the new total; for a note with no credit row
                // this changes nothing.
                const string credUpdSql = "UPDATE `TblCustomerCredit` SET `Amount` = @Amount, `RemainingAmount` = @Amount WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                await cn.ExecuteAsync(credUpdSql, new { Amount = model.TotalAmountWithTax, SourceType = (int)CreditSourceType.CreditNote, Id = model.Id }, transaction);

                // A null modifying user is logged as 0.
                await ActivityLogHelper.LogAsync(cn, transaction, "CreditNote", model.Id, "Modified", $"Credit Note {model.FullVchNo} was modified.", model.UserIdModify ?? 0);
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice", model.SourceInvoiceId, "CreditNoteModified", $"Credit Note {model.FullVchNo} was modified.", model.UserIdModify ?? 0);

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
        /// Credit notes taken as refunds at the POS cannot be cancelled or changed here.
        /// </summary>
        private async Task EnsureNotPosRefundAsync(int creditNoteId, string verb)
        {
            // Runs outside any transaction, through the base class's own scalar query. A null or
            // zero PosTerminalId means the note did not come from a POS terminal.
            const string sql = "SELECT `PosTerminalId` FROM `TblCreditNoteMaster` WHERE `Id` = @Id;";
            var terminalId = await ExecuteScalarAsync<int?>(sql, new { Id = creditNoteId });
            if (terminalId.HasValue && terminalId.Value > 0)
                throw new InvalidOperationException(
                    $"This credit note is a refund taken at the POS, so it cannot be {verb} here.");
        }

        /// <summary>
        /// Main edit path. It repeats the AddAsync pipeline for an existing note, with the quantity
        /// ceiling excluding the note itself. It then rewrites the master and lines, clears the
        /// note's stock rows, and reposts stock and journal when posted. Finally it brings the
        /// customer credit to the new total, creating it when a draft becomes posted.
        /// </summary>
        public async Task<bool> UpdateAsync(CreditNoteMaster model)
        {
            await EnsureNotPosRefundAsync(model.Id, "changed");
            await ValidateAndOptimizeModelAsync(model);

            using IDbConnection cn = DapperConnection();
            if (cn.State == ConnectionState.Closed) cn.Open();
            using IDbTransaction transaction = cn.BeginTransaction();
            try
            {
                // Read before the master update, so the stored status, not the incoming one,
                // decides whether the log records this edit as a draft going live.
                var wasDraft = await ActivityLogHelper.IsStoredDraftAsync(
                    cn, transaction, "TblCreditNoteMaster", model.Id);
                // Called with the note Id before any change is written.
                await ZatcaPhase2Guard.EnsureEditableAsync(cn, transaction, "CreditNote",
                    model.Id, "credit note");

                const string usageSql = "SELECT `Amount`, `RemainingAmount` FROM `TblCustomerCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                var cur = await cn.QuerySingleOrDefaultAsync<(decimal Amount, decimal RemainingAmount)>(usageSql, new { SourceType = (int)CreditSourceType.CreditNote, Id = model.Id }, transaction);
                if (cur.Amount > 0m && cur.RemainingAmount < cur.Amount)
                {
                    var used = cur.Amount - cur.RemainingAmount;
                    throw new InvalidOperationException(
                        $"This Credit Note cannot be edited because {used:N2} of its balance has already been used (adjusted or refunded). Cancel and recreate it instead.");
                }

                // Example: invoiced 10, other non-void notes credit 4, and this note now asks for
                // 5 + 2 on that invoice line. Since 4 + 7 = 11 > 10, the edit fails. The note's
                // own stored lines are not counted.
                foreach (var line in model.Details)
                {
                    const string qSql = "SELECT `Qty` FROM `TblInvoiceDetail` WHERE `Id` = @Id;";
                    var invoicedQty = await cn.ExecuteScalarAsync<decimal?>(qSql, new { Id = line.SourceInvoiceDetailId }, transaction);
                    if (invoicedQty == null)
                        throw new InvalidOperationException("Source invoice line not found.");
                    const string creditedSql = @"
SELECT COALESCE(SUM(`Qty`), 0) FROM `TblCreditNoteDetail`
WHERE `SourceInvoiceDetailId` = @Id
  AND `CreditNoteId` IN (SELECT `Id` FROM `TblCreditNoteMaster` WHERE `Status` <> @Void AND `Id` <> @SelfId);";
                    var alreadyCredited = await cn.ExecuteScalarAsync<decimal>(
                        creditedSql, new { Id = line.SourceInvoiceDetailId, Void = (int)CreditNoteStatus.Void, SelfId = model.Id }, transaction);

                    if (alreadyCredited + model.Details.Where(d => d.SourceInvoiceDetailId == line.SourceInvoiceDetailId).Sum(d => d.Qty) > invoicedQty.Value)
                        throw new InvalidOperationException(
                            $"Cannot credit more than the invoiced quantity for '{line.ItemName}'. Already credited (other credit notes): {alreadyCredited:N2}, invoiced: {invoicedQty.Value:N2}.");
                }

                // Recalculation comes after the quantity check; the check uses the Qty sent by the
                // caller, which recalculation leaves unchanged.
                await RecalculateAndValidateDetailsAsync(cn, transaction, model);

                // Re-apply the round-off after recalculation so TotalAmountWithTax is correct.
                ApplyRoundOff(model, _preferences!);

                // The existing Id is always passed here, whereas AddAsync passes null for a new
                // note.
                await ZatcaPhase2Guard.EnsureDateAllowedAsync(cn, transaction,
                    "TblCreditNoteMaster", model.Id,
                    model.VchDateTime, "credit note");

                // Posted credit notes must pass the prerequisites before the
                // stock and ledger are reposted.
                if (model.Status == CreditNoteStatus.Posted)
                {
                    await ZatcaPhase2Guard.EnsureReadyAsync(cn, transaction, "CreditNote",
                        model.CustomerId,
                        model.Details.Select(d => d.TaxId),
                        isPos: false,
                        model.RoundOffAmount,
                        0m,
                        model.CurrencyId,
                        model.ExchangeRate,
                        model.SourceInvoiceId,
                        null,
                        model.VchDateTime);
                }

                const string masterSql = @"
UPDATE `TblCreditNoteMaster` SET
    `VchDateTime` = @VchDateTime, `BranchId` = @BranchId, `WarehouseId` = @WarehouseId, `CustomerId` = @CustomerId,
    `Status` = @Status, `Reason` = @Reason, `Note` = @Note, `CustomFieldData` = @CustomFieldData, `CurrencyId` = @CurrencyId, `ExchangeRate` = @ExchangeRate,
    `TotalAmount` = @TotalAmount, `TotalLineDiscount` = @TotalLineDiscount, `DocumentDiscountType` = @DocumentDiscountType,
    `DocumentDiscountValue` = @DocumentDiscountValue, `DocumentDiscountAmount` = @DocumentDiscountAmount,
    `TotalDiscountAmount` = @TotalDiscountAmount, `TotalAmountAfterDiscount` = @TotalAmountAfterDiscount,
    `TotalTaxableAmount` = @TotalTaxableAmount, `TotalTaxAmount` = @TotalTaxAmount, `RoundOffAmount` = @RoundOffAmount, `TotalAmountWithTax` = @TotalAmountWithTax,
    `RemainingAmount` = @TotalAmountWithTax, `ProjectId` = @ProjectId, `RefNumber` = @RefNumber, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

                // This statement also writes Status, so a draft can become posted here;
                // RemainingAmount is reset to the new total.
                var rows = await cn.ExecuteAsync(masterSql, BuildMasterParams(model), transaction);

                await SaveDetailsAsync(cn, transaction, model);

                // Checked after the master and lines are rewritten but before the stock delete, so
                // a refusal rolls all of it back.
                await BooksClosingGuard.EnsureStockOpenAsync(cn, transaction, "CreditNote", model.Id, "changed");

                const string stockDelSql = "DELETE FROM `TblStockLedger` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id;";
                await cn.ExecuteAsync(stockDelSql, new { Id = model.Id }, transaction);

                if (model.Status == CreditNoteStatus.Posted)
                {
                    await PostStockInAsync(cn, transaction, model);
                    await PostAccountingAsync(cn, transaction, model);
                }

                // Updates an existing credit row to the new total. When the note has no credit row
                // nothing changes here, and the block below creates one for a posted note.
                const string credUpdSql = "UPDATE `TblCustomerCredit` SET `Amount` = @Amount, `RemainingAmount` = @Amount WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                await cn.ExecuteAsync(credUpdSql, new { Amount = model.TotalAmountWithTax, SourceType = (int)CreditSourceType.CreditNote, Id = model.Id }, transaction);


                if (model.Status == CreditNoteStatus.Posted)
                {
                    const string credExistsSql = "SELECT COUNT(*) FROM `TblCustomerCredit` WHERE `SourceType` = @SourceType AND `SourceTrId` = @Id;";
                    var credCount = await cn.ExecuteScalarAsync<int>(credExistsSql, new { SourceType = (int)CreditSourceType.CreditNote, Id = model.Id }, transaction);
                    // A draft that has just been posted has no credit row yet, so one is inserted;
                    // a posted note that already has one is not given a second.
                    if (credCount == 0)
                        await InsertCustomerCreditAsync(cn, transaction, model);
                }

                // An edit that turns a draft into a live note is logged as a creation from draft;
                // any other edit is logged as a modification.
                if (wasDraft && model.Status != CreditNoteStatus.Draft)
                    await ActivityLogHelper.LogCreatedFromDraftAsync(
                        cn, transaction, "CreditNote", model.Id,
                        $"Credit Note {model.FullVchNo}", model.UserIdModify ?? 0);
                else
                    await ActivityLogHelper.LogAsync(
                        cn, transaction, "CreditNote", model.Id, "Modified",
                        $"Credit Note {model.FullVchNo} was modified.", model.UserIdModify ?? 0);
                await ActivityLogHelper.LogAsync(cn, transaction, "Invoice",
                    model.SourceInvoiceId, "CreditNoteModified",
                    $"Credit Note {model.FullVchNo} was modified.", model.UserIdModify ?? 0);

                transaction.Commit();

                // As in AddAsync, submission happens only after commit and never undoes the saved
                // edit.
                if (model.Status == CreditNoteStatus.Posted)
                {
                    await DispatchEInvoiceAsync(model);
                }

                return rows > 0;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Submits a note for e-invoicing and upserts its record. Any exception from loading the
        /// tenant config, processing or saving is caught and replaced with a Failed record carrying
        /// the message, so the already-committed note is unaffected. Only a failure of that
        /// fallback upsert escapes.
        /// </summary>
        private async Task DispatchEInvoiceAsync(CreditNoteMaster model)
        {
            try
            {
                var config = await _eInvoiceDispatch.GetTenantConfigAsync();
                var eInvResult = await _eInvoiceDispatch.ProcessDocumentAsync(model);

                // The record snapshots the seller names, VAT number and country code from the
                // config at submission time. The regime comes from the result, or from the config
                // when the result has none. ResponseLog keeps the raw response, or the error
                // message when there is no response.
                var record = new EInvoiceRecord
                {
                    RefType = "CreditNote",
                    RefTrId = model.Id,
                    Uuid = eInvResult.Uuid,
                    Hash = eInvResult.Hash,
                    QrCode = eInvResult.QrCodeBase64,
                    Status = eInvResult.Status,
                    ResponseLog = eInvResult.RawResponse ?? eInvResult.ErrorMessage,
                    SubmittedAt = DateTime.UtcNow,
                    Icv = eInvResult.Icv,
                    Pih = eInvResult.Pih,
                    Regime = eInvResult.Regime ?? config.Regime,
                    CountryCodeSnapshot = config.CountryCode,
                    SellerNameEnSnapshot = config.SellerNameEn,
                    SellerNameArSnapshot = config.SellerNameAr,
                    SellerVatNumberSnapshot = config.SellerVatNumber
                };
                await _eInvoiceRecordRepo.UpsertAsync(record);
            }
            catch (Exception ex)
            {
                // The fallback record carries only the Failed status, the message and the time,
                // with no UUID, hash, QR code or regime.
                await _eInvoiceRecordRepo.UpsertAsync(new EInvoiceRecord
                {
                    RefType = "CreditNote",
                    RefTrId = model.Id,
                    Status = EInvoiceStatus.Failed,
                    ResponseLog = ex.Message,
                    SubmittedAt = DateTime.UtcNow
                });
            }
        }



        /// <summary>The customer credit a posted credit note leaves, for its full amount.</summary>
        private static Task InsertCustomerCreditAsync(IDbConnection cn, IDbTransaction transaction, CreditNoteMaster model)
        {
            const string creditSql = @"
INSERT INTO `TblCustomerCredit` (`CustomerId`, `SourceType`, `SourceTrId`, `Amount`, `RemainingAmount`)
VALUES (@CustomerId, @SourceType, @SourceTrId, @Amount, @Amount);";
            // Amount and RemainingAmount both start at the note's TotalAmountWithTax, with no
            // exchange-rate conversion. The task is returned without awaiting, so the caller's
            // await covers the insert.
            return cn.ExecuteAsync(creditSql, new
            {
                CustomerId = model.CustomerId,
                SourceType = (int)CreditSourceType.CreditNote,
                SourceTrId = model.Id,
                Amount = model.TotalAmountWithTax
            }, transaction);
        }

        /// <summary>
        /// Checks rights, required fields and lines, loads preferences into _preferences and
        /// computes totals; it either returns true or throws. For an existing note it first reloads
        /// the stored note with GetByIdAsync and passes it to the base validation.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(CreditNoteMaster model)
        {
            CreditNoteMaster? existingdata = null;
            if (model.Id > 0)
            {
                existingdata = await GetByIdAsync(model.Id);
            }

            if (model.Id < 1)
            {
                if (!await IsUserAuthorizeAsync(model.UserIdAdd, AppActivity.CreditNote, RightType.Add))
                    throw new UnauthorizedAccessException("Not authorised to create credit notes");
            }
            else
            {
                // An edit must name the modifying user.
                if (model.UserIdModify == null) throw new ArgumentNullException("Invalid user");
                bool modifyAllowed = await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.CreditNote, RightType.Modify);
                // A user without the general modify right may still edit their own draft if
                // CanEditOwnDraftAsync allows it.
                if (!modifyAllowed) modifyAllowed = await CanEditOwnDraftAsync(model.UserIdModify.Value, AppActivity.CreditNote, "TblCreditNoteMaster", model.Id);
                if (!modifyAllowed)
                {
                    // As a last fallback, within 24 hours of CreatedAt the narrower ModifyOneDay
                    // right is enough. Example: a note created 10 hours ago needs ModifyOneDay;
                    // one created 30 hours ago is refused outright.
                    if (existingdata != null && DateTime.UtcNow - existingdata.CreatedAt <= TimeSpan.FromHours(24))
                    {
                        if (!await IsUserAuthorizeAsync(model.UserIdModify.Value, AppActivity.CreditNote, RightType.ModifyOneDay))
                            throw new UnauthorizedAccessException("Not authorised to modify this credit note");
                    }
                    else
                    {
                        throw new UnauthorizedAccessException("Not authorised to modify this credit note after 24 hours. Modify right is required.");
                    }
                }
            }

            // Base validation runs before the credit-note-specific checks, with the stored note
            // (null for a new one) for comparison.
            await ValidateAndOptimizeItemBasedTransactionAsync(model, existingdata);

            if (model.CustomerId <= 0)
                throw new InvalidOperationException("Customer is required.");
            // Every credit note must reference an invoice; the quantity ceiling and the invoice
            // log entries both rely on it.
            if (model.SourceInvoiceId <= 0)
                throw new InvalidOperationException("Credit Note must be linked to an Invoice.");

            if (!model.Details.Any())
                throw new InvalidOperationException("At least one item line is required.");

            int lineNo = 1;
            foreach (var line in model.Details)
            {
                if (line.ItemId <= 0)
                    throw new InvalidOperationException("Each line must have an item selected.");
                // Zero or negative quantities are rejected here, before any quantity ceiling
                // check.
                if (line.Qty <= 0)
                    throw new InvalidOperationException("Line quantity must be greater than zero.");
                if (line.SourceInvoiceDetailId <= 0)
                    throw new InvalidOperationException("Each line must reference an invoice line.");
                // Line numbers are set here in list order and set again by SaveDetailsAsync.
                line.LineNo = lineNo++;
            }

            // Reloaded on every validation, so posting after an add or update always uses the
            // preferences read here.
            _preferences = await GetPreferencesAsync();
            if (_preferences == null)
                throw new InvalidOperationException("Fiscal preferences are not configured!, Go to settings and configure first.");

            // The totals computed here are recomputed from the lines by
            // RecalculateAndValidateDetailsAsync inside the transaction.
            CalculateTotals(model, _preferences);
            return true;
        }

        /// <summary>
        /// Recomputes every line from its rate, quantity and discounts and the tax template stored
        /// for its TaxId, then sums the lines into the master totals. Lines whose items are marked
        /// not to restock on a sale return are kept off stock.
        /// </summary>
        private async Task RecalculateAndValidateDetailsAsync(IDbConnection cn, IDbTransaction? transaction, CreditNoteMaster model)
        {
            var itemIds = model.Details.Where(d => d.ItemId > 0).Select(d => d.ItemId).Distinct().ToList();
            if (itemIds.Any())
            {
                // RestockOnSaleReturn = 0 marks items whose returns do not go back to stock; their
                // lines lose ReturnToStock and any batch choices.
                const string sql = "SELECT `ItemId` FROM `TblItem` WHERE `RestockOnSaleReturn` = 0 AND `ItemId` IN @ItemIds;";
                var noRestockItems = await cn.QueryAsync<int>(sql, new { ItemIds = itemIds }, transaction);
                var noRestockSet = noRestockItems.ToHashSet();
                foreach (var line in model.Details.Where(d => noRestockSet.Contains(d.ItemId)))
                {
                    line.ReturnToStock = false;
                    line.BatchAllocations?.Clear();
                }
            }

            foreach (var line in model.Details)
            {
                const string taxSql = "SELECT `Rate`, `Type` FROM `TblTaxTemplate` WHERE `Id` = @TaxId;";
                var (taxRate, taxType) = await cn.QuerySingleOrDefaultAsync<(decimal, TaxType)>(taxSql, new { TaxId = line.TaxId }, transaction);

                // Example: Rate 12.5 and Qty 3 give a LineAmount of 37.5.
                line.LineAmount = Math.Round(line.Rate * line.Qty, 4);

                // The line discount is clamped to the range 0 to LineAmount: a discount of 50 on
                // 37.5 becomes 37.5, leaving LineAmountAfterDiscount at 0.
                if (line.LineDiscount < 0) line.LineDiscount = 0;
                if (line.LineDiscount > line.LineAmount) line.LineDiscount = line.LineAmount;
                line.LineAmountAfterDiscount = line.LineAmount - line.LineDiscount;
                line.TotalDiscount = line.LineDiscount + line.DocumentDiscountAllocated;
                // DocumentDiscountAllocated is taken as already set on the line and is not
                // recomputed here.
                line.AmountAfterDiscount = line.LineAmountAfterDiscount - line.DocumentDiscountAllocated;

                switch (taxType)
                {
                    // Inclusive tax: the amount already contains the tax, and both parts are
                    // rounded to 2 places away from zero. Example: 115.00 at 15% gives taxable
                    // 100.00 and tax 15.00, with the total kept at 115.00.
                    case TaxType.InclusiveTax:
                        line.LineTaxableAmount = Math.Round(line.AmountAfterDiscount / (1 + (taxRate / 100)), 2, MidpointRounding.AwayFromZero);
                        line.LineTaxAmount = Math.Round(line.AmountAfterDiscount - line.LineTaxableAmount, 2, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                    // Exclusive tax: the tax is added on top. Example: 100.00 at 15% gives tax
                    // 15.00 and a total of 115.00.
                    case TaxType.ExclusiveTax:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = Math.Round(line.LineTaxableAmount * (taxRate / 100), 2, MidpointRounding.AwayFromZero);
                        line.LineAmountWithTax = line.LineTaxableAmount + line.LineTaxAmount;
                        break;
                    // Any other tax type is treated as untaxed.
                    default:
                        line.LineTaxableAmount = line.AmountAfterDiscount;
                        line.LineTaxAmount = 0;
                        line.LineAmountWithTax = line.AmountAfterDiscount;
                        break;
                }
            }

            // Master totals are plain sums of the recomputed lines; TotalDiscountAmount adds the
            // document discount already on the model.
            model.TotalTaxableAmount = model.Details.Sum(d => d.LineTaxableAmount);
            model.TotalTaxAmount = model.Details.Sum(d => d.LineTaxAmount);
            model.TotalAmountWithTax = model.Details.Sum(d => d.LineAmountWithTax);
            model.TotalAmount = model.Details.Sum(d => d.LineAmount);
            model.TotalLineDiscount = model.Details.Sum(d => d.LineDiscount);
            model.TotalDiscountAmount = model.TotalLineDiscount + model.DocumentDiscountAmount;
            model.TotalAmountAfterDiscount = model.Details.Sum(d => d.AmountAfterDiscount);
        }

        /// <summary>
        /// Filtered list, restricted to branches the caller may see. Requested branches are
        /// intersected with the accessible ones. Example: requested {1, 4} and accessible {1, 2}
        /// give {1}; with no request, all accessible branches are used.
        /// </summary>
        public async Task<IEnumerable<CreditNoteMaster>> GetFiltered(TransactionListFilter filter, List<int> accessibleBranchIds)
        {
            var branches = filter.BranchIds?.Any() == true
                ? filter.BranchIds.Intersect(accessibleBranchIds).ToList()
                : accessibleBranchIds;
            // An empty branch set returns an empty result without running the query.
            if (!branches.Any()) return Enumerable.Empty<CreditNoteMaster>();
            // Each null filter turns its condition off. The search text matches anywhere in the
            // voucher number or the customer name. Results are ordered by VchNo, not by date.
            SqlQuery = @"
SELECT m.*, c.`ClientName` AS CustomerName, c.`ClientCode` AS CustomerCode,
       cur.`Code` AS CurrencyCode, b.`Name` AS BranchName, inv.`FullVchNo` AS SourceInvoiceFullVchNo
FROM `TblCreditNoteMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
INNER JOIN `TblCurrency` cur ON m.`CurrencyId` = cur.`Id`
INNER JOIN `TblBranch` b ON m.`BranchId` = b.`Id`
INNER JOIN `TblInvoiceMaster` inv ON m.`SourceInvoiceId` = inv.`Id`
WHERE m.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR m.`VchDateTime` >= @FromDate)
  AND (@ToDate IS NULL OR m.`VchDateTime` <= @ToDate)
  AND (@Status IS NULL OR m.`Status` = @Status)
  AND (@SearchText IS NULL OR m.`FullVchNo` LIKE CONCAT('%', @SearchText, '%') OR c.`ClientName` LIKE CONCAT('%', @SearchText, '%'))
ORDER BY m.`VchNo` DESC";
            // LIMIT is appended only when a limit is given.
            if (filter.Limit.HasValue)
            {
                SqlQuery += " LIMIT @Limit;";
            }
            else
            {
                SqlQuery += ";";
            }

            return await GetDataListAsync<CreditNoteMaster>(SqlQuery, new
            {
                BranchIds = branches,
                filter.FromDate,
                filter.ToDate,
                filter.Status,
                filter.SearchText,
                filter.Limit,
            });
        }

        /// <summary>
        /// Sends a posted note again when its e-invoice has not yet been accepted. Requires the
        /// Modify right. Returns true once dispatch has run, even if dispatch recorded a failure,
        /// because DispatchEInvoiceAsync does not throw on submission errors.
        /// </summary>
        public async Task<bool> ResubmitEInvoiceAsync(int creditNoteId, int userId)
        {
            await EnsureRightAsync(userId, AppActivity.CreditNote, RightType.Modify, "resubmit credit note e-invoices");

            var creditNote = await GetByIdAsync(creditNoteId);
            var model = creditNote ?? throw new InvalidOperationException("Credit note not found.");
            // Drafts and void notes are refused; only posted notes are sent.
            if (model.Status != CreditNoteStatus.Posted)
                throw new InvalidOperationException("Only Open (posted) credit notes can be submitted for e-invoicing.");

            const string sql = "SELECT `Status` FROM `TblEInvoiceRecord` WHERE `RefType` = 'CreditNote' AND `RefTrId` = @Id;";
            // Only Cleared and Reported stop a resubmission; any other stored status lets it
            // through.
            var eStatus = (EInvoiceStatus)await ExecuteScalarAsync<int>(sql, new { Id = creditNoteId });
            if (eStatus == EInvoiceStatus.Cleared || eStatus == EInvoiceStatus.Reported)
                throw new InvalidOperationException("This invoice has already been successfully submitted and does not need resubmission.");

            // Sends the full reload from GetByIdAsync, so the note goes out with its stored lines
            // and totals.
            await DispatchEInvoiceAsync(model);
            return true;
        }
    }
}
