/*
 * Supplies a sales counter with data and actions. It reads the sellable catalogue with units and
 * price-list prices, customers, salesmen, stock and the day's invoice lists. It pairs and unpairs
 * a counter PC by issuing a random token that is stored only as a hash, and it sets a user's
 * 4-digit PIN. For returns, FindReturnSourceAsync turns typed text into an invoice id, and
 * GetReturnSourceAsync lists its lines with what was already returned. BuildCreditNoteAsync checks
 * the cashier's picks against the same data and builds an unsaved credit note, using
 * SoldBatchesAsync for batch-tracked lines. Each write runs in one transaction together with its
 * activity-log entry and is rolled back, then rethrown, on any exception.
 */
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models;
using FiscalApp.Models.CounterModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.CounterRepo;

/// <summary>
/// Holds no per-call state beyond constants: every method opens its own connection through
/// DapperConnection and disposes it when the method ends.
/// </summary>
public class CounterRepository : MasterBase, ICounterRepository
{
    /// <summary>
    /// Dapper's commandTimeout is in seconds; it is applied to the catalogue, customer and stock
    /// queries, while the other queries keep the default.
    /// </summary>
    private const int LongTimeout = 120;
    /// <summary>
    /// Spliced into the SQL text as a literal IN list instead of a parameter; being a constant, the
    /// text is the same on every call.
    /// </summary>
    private const string SellableTypes = "1, 2, 3";

    public CounterRepository(ITenantContext tenantContext) : base(tenantContext)
    {
    }

    /// <summary>
    /// Runs three queries on one connection and joins them in memory by ItemId through lookups, so
    /// there is no query per item. The inner joins drop items that lack a category or base unit,
    /// while subcategory and default sale unit may be missing.
    /// </summary>
    public async Task<List<Item>> GetSellableItemsAsync()
    {
        using var cn = DapperConnection();

        var items = (await cn.QueryAsync<Item>($@"
SELECT i.*, c.`Name` AS CatName, sc.`Name` AS SubCatName, u.`Code` AS BaseUnitCode, us.`Code` AS DefUnitSaleCode
FROM `TblItem` i
INNER JOIN `TblItemCategory` c ON i.`CatId` = c.`Id`
LEFT JOIN `TblItemSubCategory` sc ON i.`SubCatId` = sc.`Id`
INNER JOIN `TblUnits` u ON i.`BaseUnitId` = u.`Id`
LEFT JOIN `TblUnits` us ON i.`DefUnitSale` = us.`Id`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN ({SellableTypes})
ORDER BY i.`ItemName`;", commandTimeout: LongTimeout)).ToList();

        // Filtered on the same active and type conditions as the items. A lookup returns an empty
        // sequence for a missing key, so an item without unit rows gets an empty list rather than
        // null.
        var units = (await cn.QueryAsync<ItemUnit>($@"
SELECT iu.*, un.`Name` AS UnitName, un.`Code` AS UnitCode
FROM `TblItemUnit` iu
INNER JOIN `TblItem` i ON iu.`ItemId` = i.`ItemId`
INNER JOIN `TblUnits` un ON iu.`UnitId` = un.`Id`
WHERE i.`IsActive` = 1 AND i.`TypeId` IN ({SellableTypes});", commandTimeout: LongTimeout)).ToLookup(u => u.ItemId);

        // MasterPrice uses the unit-specific base price when the price line's unit has a
        // TblItemUnit row, and falls back to the item's own base sell price otherwise.
        var priceLines = (await cn.QueryAsync<(int ItemId, int PriceListId, string PriceListName, PriceEntryMode Mode, decimal ManualPrice, decimal PercentValue, decimal MasterPrice, int UnitId, string UnitCode, bool DifferenceAsDiscount)>(@"
SELECT
    pd.`ItemId`,
    pd.`PriceListId`,
    pm.`PriceListName`,
    pd.`Mode`,
    pd.`ManualPrice`,
    pd.`PercentValue`,
    COALESCE(iu.`BaseSellPrice`, i.`BaseSellPrice`) AS MasterPrice,
    pd.`UnitId`,
    u.`Code` AS UnitCode,
    pm.`DifferenceAsDiscount`
FROM `TblPriceListDtl` pd
INNER JOIN `TblPriceListMas` pm ON pd.`PriceListId` = pm.`Id`
INNER JOIN `TblItem` i ON pd.`ItemId` = i.`ItemId`
INNER JOIN `TblUnits` u ON pd.`UnitId` = u.`Id`
LEFT JOIN `TblItemUnit` iu ON pd.`ItemId` = iu.`ItemId` AND pd.`UnitId` = iu.`UnitId`
WHERE pm.`IsActive` = 1 AND i.`IsActive` = 1 AND i.`TypeId` IN (1, 2, 3);", commandTimeout: LongTimeout)).ToLookup(r => r.ItemId);

        foreach (var item in items)
        {
            item.Units = units[item.ItemId].ToList();
            // A Manual entry uses its ManualPrice as it is; any other mode is a percentage of
            // MasterPrice rounded to 2 places with banker's rounding. For example, 9.99 at 33%
            // gives 3.2967, which becomes 3.30, and a midpoint such as 2.345 becomes 2.34.
            item.PriceListEntries = priceLines[item.ItemId].Select(r => new ItemPriceListEntry
            {
                PriceListId = r.PriceListId,
                PriceListName = r.PriceListName,
                EffectivePrice = r.Mode == PriceEntryMode.Manual
                    ? r.ManualPrice
                    : Math.Round(r.MasterPrice * (r.PercentValue / 100m), 2),
                UnitId = r.UnitId,
                UnitCode = r.UnitCode,
                MasterPrice = r.MasterPrice,
                DifferenceAsDiscount = r.DifferenceAsDiscount
            }).ToList();
        }
        return items;
    }

    /// <summary>
    /// Only active clients with TypeCode 'C' are returned; country and city are left-joined, so
    /// clients without them come back with null names.
    /// </summary>
    public async Task<List<Client>> GetCustomersAsync()
    {
        using var cn = DapperConnection();
        return (await cn.QueryAsync<Client>($@"
SELECT c.*, co.`Name` AS CountryName, co.`Code` AS CountryCode, ci.`Name` AS CityName
FROM `TblClient` c
LEFT JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
LEFT JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`IsActive` = 1 AND c.`TypeCode` = 'C'
ORDER BY c.`ClientName`;", commandTimeout: LongTimeout)).ToList();
    }

    /// <summary>
    /// Active employees flagged as salesmen, ordered by name, with the default timeout.
    /// </summary>
    public async Task<List<Employee>> GetSalesmenAsync()
    {
        using var cn = DapperConnection();
        return (await cn.QueryAsync<Employee>(
            "SELECT * FROM `TblEmployee` WHERE `IsActive` = 1 AND `IsSalesMan` = 1 ORDER BY `Name`;")).ToList();
    }

    /// <summary>
    /// Nets the ledger per item for one warehouse, counting only StockStatus 1 rows: Flow 1 adds
    /// BaseQty and Flow -1 subtracts it. For example, +10 and -3 give 7. Any other Flow yields
    /// NULL, which SUM ignores, and items with no counted rows are absent from the result.
    /// </summary>
    public async Task<List<CounterStock>> GetStockAsync(int warehouseId)
    {
        using var cn = DapperConnection();
        return (await cn.QueryAsync<CounterStock>(@"
SELECT sl.`ItemId`, SUM(CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` WHEN -1 THEN -sl.`BaseQty` END) AS Qty
FROM `TblStockLedger` sl
WHERE sl.`WarehouseId` = @WarehouseId AND sl.`StockStatus` = 1
GROUP BY sl.`ItemId`;", new { WarehouseId = warehouseId }, commandTimeout: LongTimeout)).ToList();
    }

    public async Task<List<CounterWarehouseStock>> GetItemStockAsync(int itemId, List<int> warehouseIds)
    {
        // Returns early on a non-positive item or an empty list, so the query never runs with an
        // empty IN list.
        if (itemId <= 0 || warehouseIds.Count == 0)
            return new List<CounterWarehouseStock>();
        using var cn = DapperConnection();
        // Dapper expands @WarehouseIds into one parameter per id. The ledger is left-joined with
        // the item filter in the ON clause, so a warehouse without movements still appears with 0
        // in both columns. Qty sums StockStatus 1 and PackingQty sums StockStatus 2, each signed
        // by Flow.
        return (await cn.QueryAsync<CounterWarehouseStock>(@"
SELECT b.`Id` AS BranchId, b.`Name` AS BranchName, w.`Id` AS WarehouseId, w.`Name` AS WarehouseName,
       COALESCE(SUM(CASE WHEN sl.`StockStatus` = 1 THEN CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` WHEN -1 THEN -sl.`BaseQty` END END), 0) AS Qty,
       COALESCE(SUM(CASE WHEN sl.`StockStatus` = 2 THEN CASE sl.`Flow` WHEN 1 THEN sl.`BaseQty` WHEN -1 THEN -sl.`BaseQty` END END), 0) AS PackingQty
FROM `TblWarehouse` w
INNER JOIN `TblBranch` b ON w.`BranchId` = b.`Id`
LEFT JOIN `TblStockLedger` sl ON sl.`WarehouseId` = w.`Id` AND sl.`ItemId` = @ItemId
WHERE w.`Id` IN @WarehouseIds AND w.`IsActive` = 1
GROUP BY b.`Id`, b.`Name`, w.`Id`, w.`Name`
ORDER BY b.`Name`, w.`Name`;", new { ItemId = itemId, WarehouseIds = warehouseIds }, commandTimeout: LongTimeout)).ToList();
    }

    /// <summary>
    /// The window runs from the midnight of date, inclusive, to the next midnight, exclusive, so a
    /// time of 15:40 in date has no effect and rows at exactly the next midnight belong to the next
    /// day.
    /// </summary>
    public async Task<List<CounterInvoiceRow>> GetUserInvoicesAsync(int userId, DateTime date)
    {
        using var cn = DapperConnection();
        return (await cn.QueryAsync<CounterInvoiceRow>(@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`InvoiceMode`, c.`ClientName` AS CustomerName, m.`TotalAmountWithTax`, m.`Status`
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
WHERE m.`UserIdAdd` = @UserId AND m.`VchDateTime` >= @From AND m.`VchDateTime` < @To
ORDER BY m.`Id` DESC;", new { UserId = userId, From = date.Date, To = date.Date.AddDays(1) })).ToList();
    }

    public async Task<List<CounterInvoiceRow>> GetBranchInvoicesAsync(int branchId, DateTime date, int? onlyUserId)
    {
        using var cn = DapperConnection();
        return (await cn.QueryAsync<CounterInvoiceRow>(@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`InvoiceMode`, c.`ClientName` AS CustomerName, m.`TotalAmountWithTax`, m.`Status`,
       u.`Name` AS CreatedBy
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON m.`CustomerId` = c.`Id`
LEFT JOIN `TblAppUser` u ON u.`Id` = m.`UserIdAdd`
WHERE m.`BranchId` = @BranchId
  AND m.`VchDateTime` >= @From AND m.`VchDateTime` < @To
  AND (@UserId IS NULL OR m.`UserIdAdd` = @UserId)
ORDER BY m.`Id` DESC;",
            new { BranchId = branchId, UserId = onlyUserId, From = date.Date, To = date.Date.AddDays(1) })).ToList();
    }

    public async Task<CounterPairResult> PairDeviceAsync(int userId, CounterPairRequest request)
    {
        // The device name is trimmed; a null or blank name becomes "Counter PC", and a longer name
        // is cut to its first 100 characters.
        var deviceName = (request.DeviceName ?? "").Trim();
        if (deviceName.Length == 0) deviceName = "Counter PC";
        if (deviceName.Length > 100) deviceName = deviceName[..100];

        using var cn = DapperConnection();
        // BeginTransaction needs an open connection, so it is opened here if closed.
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // The branch is read inside the transaction, and a missing branch throws before
            // anything is written; the catch then rolls back.
            var branchName = await cn.ExecuteScalarAsync<string?>(
                "SELECT `Name` FROM `TblBranch` WHERE `Id` = @Id;",
                new { Id = request.BranchId }, transaction)
                ?? throw new InvalidOperationException("Branch not found.");

            // Revokes only a counter-kind row with this token hash that is not yet revoked; if no
            // row matches, nothing changes and pairing continues.
            if (!string.IsNullOrWhiteSpace(request.ReplaceToken))
            {
                // Replacing an older pairing of the same slot (the same PC was set up again).
                await cn.ExecuteAsync(@"
UPDATE `TblPosDevice` SET `RevokedAt` = UTC_TIMESTAMP(), `RevokedByUserId` = @UserId
WHERE `TokenHash` = @Hash AND `DeviceKind` = @Kind AND `RevokedAt` IS NULL;",
                    new { UserId = userId, Hash = PosSaleRepository.HashToken(request.ReplaceToken), Kind = (int)DeviceKind.Counter },
                    transaction);
            }

            // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming that and
            // swapping '+' and '/' leaves a 43-character URL-safe token. Only its hash goes into
            // the table, so the plain token exists only in the returned result.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // A version longer than 30 characters is cut to 30; null stays null.
            var version = request.AppVersion is { Length: > 30 } v ? v[..30] : request.AppVersion;
            // The insert and LAST_INSERT_ID run as one command on the same connection, so the id
            // read is this row's. TerminalId is stored as NULL for counter devices.
            var deviceId = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosDevice` (`DeviceKind`, `TerminalId`, `BranchId`, `DeviceName`, `TokenHash`, `PairedByUserId`, `AppVersion`)
VALUES (@Kind, NULL, @BranchId, @DeviceName, @Hash, @UserId, @AppVersion);
SELECT LAST_INSERT_ID();",
                new
                {
                    Kind = (int)DeviceKind.Counter,
                    request.BranchId,
                    DeviceName = deviceName,
                    Hash = PosSaleRepository.HashToken(token),
                    UserId = userId,
                    AppVersion = version
                },
                transaction);

            // Logged inside the same transaction, so a failed pairing leaves no log entry behind.
            await ActivityLogHelper.LogAsync(cn, transaction, "CounterDevice", deviceId, "Paired",
                $"Counter PC '{deviceName}' set up for PIN sign-in ({branchName}).", userId);

            // Commits before the token is returned; on any exception the caller gets no token and
            // nothing is kept.
            transaction.Commit();
            return new CounterPairResult { DeviceToken = token, BranchName = branchName };
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// The token is hashed the same way as in PairDeviceAsync. An unknown or already revoked token
    /// changes nothing and raises no error, and the empty transaction still commits.
    /// </summary>
    public async Task UnpairDeviceAsync(int userId, string deviceToken)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            var deviceId = await cn.ExecuteScalarAsync<int?>(@"
SELECT `Id` FROM `TblPosDevice` WHERE `TokenHash` = @Hash AND `DeviceKind` = @Kind AND `RevokedAt` IS NULL;",
                new { Hash = PosSaleRepository.HashToken(deviceToken), Kind = (int)DeviceKind.Counter }, transaction);
            if (deviceId.HasValue)
            {
                await cn.ExecuteAsync(
                    @"UPDATE `TblPosDevice` SET `RevokedAt` = UTC_TIMESTAMP(), `RevokedByUserId` = @UserId WHERE `Id` = @Id;",
                    new { UserId = userId, Id = deviceId }, transaction);
                await ActivityLogHelper.LogAsync(cn, transaction, "CounterDevice", deviceId.Value, "Unpaired",
                    "PIN sign-in turned off on this counter PC.", userId);
            }
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    public async Task<bool> HasPinAsync(int userId)
    {
        using var cn = DapperConnection();
        // When no user row matches, the scalar is null and comes back as false.
        return await cn.ExecuteScalarAsync<bool>(
            "SELECT `PosPinHash` IS NOT NULL FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = userId });
    }

    public async Task SetPinAsync(int userId, string pin)
    {
        // Null becomes empty. The trimmed PIN must be exactly four ASCII digits, so "123" and "12
        // 34" are rejected before any database work.
        pin = (pin ?? "").Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(pin, "^[0-9]{4}$"))
            throw new InvalidOperationException("The PIN must be exactly 4 digits.");

        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        try
        {
            // BCrypt salts each hash, so the same PIN stores differently each time. Only active
            // users are updated: zero affected rows means a missing or inactive user and throws,
            // which rolls the transaction back.
            var n = await cn.ExecuteAsync(
                @"UPDATE `TblAppUser` SET `PosPinHash` = @Hash WHERE `Id` = @Id AND `IsActive` = 1;",
                new { Hash = BCrypt.Net.BCrypt.HashPassword(pin), Id = userId }, transaction);
            if (n == 0) throw new InvalidOperationException("User not found.");
            // A fresh PIN starts with a clean slate (nobody arrives with their old attempt count).
            await cn.ExecuteAsync("DELETE FROM `TblPosPinAttempt` WHERE `UserId` = @Id;",
                new { Id = userId }, transaction);
            // The log entry commits or rolls back together with the PIN change and the attempt
            // reset.
            await ActivityLogHelper.LogAsync(cn, transaction, "AppUser", userId, "PinChanged",
                "PIN set from Fiscal Counter.", userId);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    // ---------------- Returns ----------------

    /// <summary>Credit note voucher type.</summary>
    private const int CreditNoteVchTypeId = 29;

    /// <summary>
    /// Returns null for an unknown id. The client is left-joined, so the invoice still loads when
    /// its client row is missing. No transaction is passed.
    /// </summary>
    private static async Task<ReturnInvoiceRow?> LoadReturnInvoiceAsync(IDbConnection cn, int invoiceId)
    {
        return await cn.QuerySingleOrDefaultAsync<ReturnInvoiceRow>(@"
SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, m.`BranchId`, m.`CustomerId`, c.`ClientName` AS CustomerName, m.`SalesManId`,
       m.`InvoiceMode`, m.`Status`, m.`CurrencyId`, m.`ExchangeRate`, m.`DocumentDiscountType`, m.`DocumentDiscountValue`,
       m.`TotalAmountWithTax`, m.`ProjectId`, m.`PosOrderId`
FROM `TblInvoiceMaster` m LEFT JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
WHERE m.`Id` = @Id;", new { Id = invoiceId });
    }

    /// <summary>
    /// ReturnedQty sums line quantities on every credit note that points at this invoice line and
    /// is not void. For example, a line of 5 with a final note of 2 and a void note of 1 gives 2.
    /// Pack falls back to 1 when the unit has no TblItemUnit row.
    /// </summary>
    private static async Task<List<ReturnDetailRow>> LoadReturnDetailsAsync(IDbConnection cn, int invoiceId)
    {
        return (await cn.QueryAsync<ReturnDetailRow>(@"
SELECT d.`Id`, d.`LineNo`, d.`ItemId`, i.`ItemCode`, i.`ItemName`, d.`Description`, d.`UnitId`, u.`Code` AS UnitCode,
       COALESCE(iu.`Pack`, 1) AS Pack, d.`TaxId`, d.`Qty`, d.`Rate`, d.`DiscRate`, d.`LineDiscount`, d.`LineAmountWithTax`,
       d.`SourceDeliveryNoteDetailId`, i.`TrackingMethod`,
       (SELECT COALESCE(SUM(cd.`Qty`), 0) FROM `TblCreditNoteDetail` cd INNER JOIN `TblCreditNoteMaster` cm ON cm.`Id` = cd.`CreditNoteId`
        WHERE cd.`SourceInvoiceDetailId` = d.`Id` AND cm.`Status` <> @Void) AS ReturnedQty
FROM `TblInvoiceDetail` d
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
INNER JOIN `TblUnits` u ON u.`Id` = d.`UnitId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE d.`InvoiceId` = @Id
ORDER BY d.`LineNo`;", new { Id = invoiceId, Void = (int)CreditNoteStatus.Void })).ToList();
    }

    /// <summary>
    /// Blank text returns null at once. The voucher number is searched first within the branch,
    /// taking the newest id if it repeats. The branch's e-invoice QR text is the fallback.
    /// </summary>
    public async Task<CounterReturnSource?> FindReturnSourceAsync(int branchId, string search)
    {
        var text = (search ?? "").Trim();
        if (text.Length == 0) return null;
        using var cn = DapperConnection();

        // The cashier types what the customer reads off the printed invoice: usually its voucher number,
        // sometimes the fiscal QR text.
        var id = await cn.ExecuteScalarAsync<int?>(
            "SELECT `Id` FROM `TblInvoiceMaster` WHERE `FullVchNo` = @Text AND `BranchId` = @BranchId ORDER BY `Id` DESC LIMIT 1;",
            new { Text = text, BranchId = branchId });
        // The QR lookup runs only when the voucher-number search found nothing.
        id ??= await cn.ExecuteScalarAsync<int?>(@"
SELECT m.`Id` FROM `TblEInvoiceRecord` r INNER JOIN `TblInvoiceMaster` m ON m.`Id` = r.`RefTrId`
WHERE r.`RefType` = 'Invoice' AND r.`QrCode` = @Text AND m.`BranchId` = @BranchId LIMIT 1;",
            new { Text = text, BranchId = branchId });
        // A found invoice can still make GetReturnSourceAsync throw if it is not returnable.
        return id.HasValue ? await GetReturnSourceAsync(id.Value) : null;
    }

    /// <summary>
    /// Returns null for an unknown invoice and throws through EnsureReturnable for one that cannot
    /// be returned. Lines carry ReturnedQty, so the counter can show how much of each is left.
    /// </summary>
    public async Task<CounterReturnSource?> GetReturnSourceAsync(int invoiceId)
    {
        using var cn = DapperConnection();
        var invoice = await LoadReturnInvoiceAsync(cn, invoiceId);
        if (invoice is null) return null;
        EnsureReturnable(invoice);
        var result = new CounterReturnSource
        {
            InvoiceId = invoice.Id,
            FullVchNo = invoice.FullVchNo,
            VchDateTime = invoice.VchDateTime,
            InvoiceMode = invoice.InvoiceMode,
            CustomerId = invoice.CustomerId,
            CustomerName = invoice.CustomerName,
            TotalAmountWithTax = invoice.TotalAmountWithTax,
            BranchId = invoice.BranchId
        };
        var details = await LoadReturnDetailsAsync(cn, invoiceId);
        // A blank item name falls back to the line's own Description.
        result.Lines = details.Select(d => new CounterReturnLine
        {
            InvoiceDetailId = d.Id,
            LineNo = d.LineNo,
            ItemId = d.ItemId,
            ItemCode = d.ItemCode,
            ItemName = string.IsNullOrWhiteSpace(d.ItemName) ? d.Description : d.ItemName,
            UnitCode = d.UnitCode,
            Qty = d.Qty,
            ReturnedQty = d.ReturnedQty,
            LineAmountWithTax = d.LineAmountWithTax
        }).ToList();
        return result;
    }

    /// <summary>
    /// The POS check comes first, so a POS invoice reports the POS message even when it is also
    /// cancelled. Statuses not named here pass.
    /// </summary>
    private static void EnsureReturnable(ReturnInvoiceRow invoice)
    {
        if (invoice.PosOrderId.HasValue)
            throw new InvalidOperationException($"{invoice.FullVchNo} was sold at the POS: return it at the POS, so the refund comes out of the POS shift.");
        if (invoice.Status is InvoiceStatus.Cancelled or InvoiceStatus.Deleted)
            throw new InvalidOperationException($"Invoice {invoice.FullVchNo} is cancelled.");
        if (invoice.Status == InvoiceStatus.Draft)
            throw new InvalidOperationException($"Invoice {invoice.FullVchNo} is a draft: nothing was sold yet.");
    }

    /// <summary>
    /// Validates the request and returns a CreditNoteMaster without saving it. The reads run on one
    /// opened connection without a transaction.
    /// </summary>
    public async Task<CreditNoteMaster> BuildCreditNoteAsync(CounterReturnRequest request, int userId)
    {
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        var invoice = await LoadReturnInvoiceAsync(cn, request.InvoiceId)
            ?? throw new InvalidOperationException("Invoice not found.");
        // The invoice must belong to the branch the request comes from.
        if (invoice.BranchId != request.BranchId)
            throw new InvalidOperationException($"Invoice {invoice.FullVchNo} belongs to another branch.");
        EnsureReturnable(invoice);

        var details = await LoadReturnDetailsAsync(cn, invoice.Id);
        // Non-positive quantities are dropped and repeated picks of one line are summed. For
        // example, picks of 1 and 2 on detail 7 become one pick of 3. A null list behaves as empty
        // and ends in the error below.
        var picks = (request.Lines ?? new List<CounterReturnPick>())
            .Where(p => p.Qty > 0)
            .GroupBy(p => p.InvoiceDetailId)
            .Select(g => (detailId: g.Key, qty: g.Sum(p => p.Qty)))
            .ToList();
        if (picks.Count == 0) throw new InvalidOperationException("Choose what is returned.");

        // A default VchDateTime becomes the local current time, and a non-positive invoice
        // exchange rate becomes 1.
        var note = new CreditNoteMaster
        {
            VchTypeId = CreditNoteVchTypeId,
            VchDateTime = request.VchDateTime == default ? DateTime.Now : request.VchDateTime,
            BranchId = invoice.BranchId,
            WarehouseId = request.WarehouseId,
            CustomerId = invoice.CustomerId,
            SalesManId = invoice.SalesManId,
            SourceInvoiceId = invoice.Id,
            Status = CreditNoteStatus.Final, // straight into stock: no half-built document at the till
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason!.Trim(),
            Note = "Returned at Fiscal Counter",
            CurrencyId = invoice.CurrencyId,
            ExchangeRate = invoice.ExchangeRate <= 0 ? 1 : invoice.ExchangeRate,
            ProjectId = invoice.ProjectId,
            UserIdAdd = userId
        };

        foreach (var (detailId, qty) in picks)
        {
            // Each pick must name a line of this invoice. A pick may not exceed what is left: with
            // 5 sold and 2 returned, asking for 4 fails with "Only 3".
            var d = details.FirstOrDefault(x => x.Id == detailId)
                ?? throw new InvalidOperationException("A returned line is not on this invoice.");
            var left = d.Qty - d.ReturnedQty;
            if (qty > left)
                throw new InvalidOperationException($"Only {left:0.###} of {d.ItemName} can still be returned (sold {d.Qty:0.###}, returned {d.ReturnedQty:0.###}).");

            // Rate and DiscRate are copied, so a percentage line discount carries over. The fixed
            // LineDiscount stays only when this pick returns the line's whole quantity and is 0
            // for a partial return.
            var item = new CreditNoteDetail
            {
                ItemId = d.ItemId,
                ItemCode = d.ItemCode,
                ItemName = d.ItemName,
                Description = d.Description,
                UnitId = d.UnitId,
                UnitCode = d.UnitCode,
                TaxId = d.TaxId,
                Qty = qty,
                Rate = d.Rate,
                DiscRate = d.DiscRate,
                LineDiscount = qty == d.Qty ? d.LineDiscount : 0m,
                SourceInvoiceDetailId = d.Id,
                ReturnToStock = true
            };
            // Goes back to the batches it was sold from.
            item.BatchAllocations = d.TrackingMethod == InventoryTrackingMethod.Batch
                ? await SoldBatchesAsync(cn, d, qty)
                : null;
            // Note details follow the order of the grouped picks, not invoice line order.
            note.Details.Add(item);
        }

        // The document-level discount stays only when nothing was returned before, and then on a whole-invoice
        // return or as a percentage: an amount computed on the whole of the original document cannot honestly
        // stay on a partial return.
        var returnedBefore = details.Any(d => d.ReturnedQty > 0);
        // True only when every invoice line has a pick equal to its full quantity. For example,
        // lines of 3 and 2 picked as 3 and 2 give true; picked as 3 and 1 give false.
        var wholeInvoice = details.All(d => picks.Any(p => p.detailId == d.Id && p.qty == d.Qty));
        // A 10% document discount stays on a partial first return, but an Amount discount stays
        // only when the whole invoice is returned. Once any earlier return exists, the discount is
        // dropped.
        var keepDiscount = !returnedBefore && (wholeInvoice || invoice.DocumentDiscountType == DiscountType.Percent);
        // When the discount is dropped it is written as Amount with value 0, which means no
        // document discount.
        note.DocumentDiscountType = keepDiscount
            ? invoice.DocumentDiscountType
            : DiscountType.Amount;
        note.DocumentDiscountValue = keepDiscount
            ? invoice.DocumentDiscountValue
            : 0m;
        return note;
    }

    /// <summary>Which batches, and how many units of each, the returned line was sold from.</summary>
    private static async Task<List<BatchAllocation>> SoldBatchesAsync(
        IDbConnection cn, ReturnDetailRow d, decimal qty)
    {
        // Stock left through the delivery note line when the invoice came from one, and through
        // the invoice line otherwise, so the ledger is read under that reference.
        var mode = d.SourceDeliveryNoteDetailId.HasValue ? "DeliveryNote" : "Invoice";
        var refId = d.SourceDeliveryNoteDetailId ?? d.Id;
        // Sorted oldest first, in the order the stock was taken.
        var sold = (await cn.QueryAsync<(string BatchNumber, decimal BaseQty)>(@"
SELECT sl.`BatchNumber`, SUM(sl.`BaseQty`) AS BaseQty
FROM `TblStockLedger` sl
WHERE sl.`RefType` = @RefType AND sl.`RefDtlId` = @RefDtlId AND sl.`Flow` = -1 AND sl.`BatchNumber` IS NOT NULL
GROUP BY sl.`BatchNumber`
ORDER BY MIN(sl.`Id`);", new { RefType = mode, RefDtlId = refId })).ToList();
        // Already-returned base quantity per batch comes from non-void credit notes on this
        // invoice line. GROUP BY makes the batch keys unique for ToDictionary.
        var returned = (await cn.QueryAsync<(string BatchNumber, decimal BaseQty)>(@"
SELECT sl.`BatchNumber`, SUM(sl.`BaseQty`) AS BaseQty
FROM `TblStockLedger` sl
INNER JOIN `TblCreditNoteDetail` cd ON cd.`Id` = sl.`RefDtlId`
INNER JOIN `TblCreditNoteMaster` cm ON cm.`Id` = cd.`CreditNoteId`
WHERE sl.`RefType` = 'CreditNote' AND sl.`Flow` = 1 AND cd.`SourceInvoiceDetailId` = @Id AND cm.`Status` <> @Void
GROUP BY sl.`BatchNumber`;", new { Id = d.Id, Void = (int)CreditNoteStatus.Void })).ToDictionary(r => r.BatchNumber, r => r.BaseQty);

        // Pack converts sale units to base units; a non-positive Pack counts as 1.
        var pack = d.Pack > 0 ? d.Pack : 1m;
        var remaining = qty * pack;
        var allocations = new List<BatchAllocation>();
        // Greedy, oldest batch first. For example, returning 2 boxes of 6 is 12 base units: batch
        // A sold 10 with 4 returned gives 6, and batch B sold 10 gives the other 6, so each gets 1
        // box.
        foreach (var (batchNumber, soldBase) in sold)
        {
            if (remaining <= 0) break;
            var left = soldBase - returned.GetValueOrDefault(batchNumber);
            if (left <= 0) continue;
            var take = Math.Min(left, remaining);
            // Each allocation is turned back into sale units and rounded to 4 decimals.
            allocations.Add(new BatchAllocation { BatchNumber = batchNumber, Qty = Math.Round(take / pack, 4) });
            remaining -= take;
        }
        // Shortfalls under 0.00005 base units count as rounding. A larger shortfall, or no batch
        // at all, throws and sends the user to the web return.
        if (remaining > 0.00005m || allocations.Count == 0)
            throw new InvalidOperationException($"The sold batches of {d.ItemName} cannot be found for this return. Make the return on the web, where the batches can be chosen.");
        // Any sub-unit rounding residue lands on the last batch, so the pieces add up to the returned quantity.
        allocations[^1].Qty += qty - allocations.Sum(a => a.Qty);
        // For example, 1 unit of pack 3 taken as 1 base unit from each of three batches gives
        // 0.3333 three times, and the last becomes 0.3334 so the total is 1.
        return allocations;
    }

    /// <summary>
    /// Dapper maps LoadReturnInvoiceAsync's columns onto these properties by name.
    /// </summary>
    private sealed class ReturnInvoiceRow
    {
        public int Id { get; set; }
        public string FullVchNo { get; set; } = "";
        public DateTime VchDateTime { get; set; }
        public int BranchId { get; set; }
        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public int? SalesManId { get; set; }
        public InvoiceMode InvoiceMode { get; set; }
        public InvoiceStatus Status { get; set; }
        public int CurrencyId { get; set; }
        public decimal ExchangeRate { get; set; }
        public DiscountType DocumentDiscountType { get; set; }
        public decimal DocumentDiscountValue { get; set; }
        public decimal TotalAmountWithTax { get; set; }
        public int? ProjectId { get; set; }
        /// <summary>
        /// A value here makes EnsureReturnable refuse the invoice.
        /// </summary>
        public int? PosOrderId { get; set; }
    }

    /// <summary>
    /// Dapper maps LoadReturnDetailsAsync's columns onto these properties by name.
    /// </summary>
    private sealed class ReturnDetailRow
    {
        public int Id { get; set; }
        public int LineNo { get; set; }
        public int ItemId { get; set; }
        public string? ItemCode { get; set; }
        public string? ItemName { get; set; }
        public string? Description { get; set; }
        public int UnitId { get; set; }
        public string? UnitCode { get; set; }
        /// <summary>
        /// Base units per sale unit; it is 1 when the query found no item-unit row.
        /// </summary>
        public decimal Pack { get; set; }
        public int TaxId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal DiscRate { get; set; }
        public decimal LineDiscount { get; set; }
        public decimal LineAmountWithTax { get; set; }
        /// <summary>
        /// When set, SoldBatchesAsync reads the delivery note's ledger rows instead of the
        /// invoice's.
        /// </summary>
        public int? SourceDeliveryNoteDetailId { get; set; }
        public InventoryTrackingMethod TrackingMethod { get; set; }
        /// <summary>
        /// Quantity already on non-void credit notes for this line, in sale units.
        /// </summary>
        public decimal ReturnedQty { get; set; }
    }

    /// <summary>
    /// Returns null when the mode is missing, inactive or has no default account.
    /// </summary>
    public async Task<int?> GetPayModeAccountAsync(int payModeId)
    {
        using var cn = DapperConnection();
        return await cn.ExecuteScalarAsync<int?>(
            "SELECT `DefAccId` FROM `TblPaymentMode` WHERE `Id` = @Id AND `Active` = 1;", new { Id = payModeId });
    }
}
