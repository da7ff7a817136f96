/*
 * Builds the mobile app's read-only dashboard data for the current tenant: user and company
 * profile, receivable and payable aging, cash and bank balances with pending post-dated cheques,
 * stock value, and items still being packed. Each method opens its own short-lived connection
 * through the inherited DapperConnection, runs parameterized queries and shapes the rows into
 * mobile models. An empty branch or warehouse list short-circuits to an empty result without
 * querying. The profile is the exception: it still loads the user and company.
 * GetWarehouseIdsOfBranchesAsync narrows a warehouse list to the given branches.
 */
using Dapper;
using FiscalApp.Models.MobileModels;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;

namespace FiscalApp.Lib.Repositories.MobileRepo;

/// <summary>
/// Mobile's tenant reads. Every query is tenant-pinned by PHYSICAL DATABASE (MasterBase.DapperConnection), so no
/// CompanyId scoping is needed — the companies of one login are already separate databases. Branch scoping is
/// enforced by the repository from the JWT's authorized-branch list; the controller never filters.
/// </summary>
public class MobileRepository : MasterBase, IMobileRepository
{
    /// <summary>
    /// Filters accounts in GetCashBankAsync, so cash and bank accounts both pass it there; whether
    /// a row is a bank is decided separately from payment modes.
    /// </summary>
    private const int BankAccType = 16; // AccountType "Bank"
    // Mobile's connections are short-lived (per request) and the dashboard aggregations touch a lot of lines;
    // the default 30s command timeout proved too tight on large tenant datasets (380K item-movement lines).
    private const int LongTimeout = 120;

    /// <summary>
    /// The tenant context goes straight to MasterBase; this class holds no per-request state of its
    /// own.
    /// </summary>
    public MobileRepository(ITenantContext tenantContext) : base(tenantContext) { }

    /// <inheritdoc />
    public async Task<MobileProfile> GetProfileAsync(int userId, List<int> branchIds)
    {
        using var cn = DapperConnection();
        // A missing user row yields a profile carrying only UserId rather than null, so the
        // company fields below can still be filled.
        var profile = await cn.QuerySingleOrDefaultAsync<MobileProfile>(@"
SELECT u.`Id` AS UserId, u.`Name` AS UserName, u.`Email` AS UserEmail
FROM `TblAppUser` u WHERE u.`Id` = @UserId;", new { UserId = userId }) ?? new MobileProfile { UserId = userId };

        // Takes whichever company row comes first, with no ORDER BY; an empty table gives a tuple
        // of nulls, and Name then falls back to an empty string.
        var company = await cn.QueryFirstOrDefaultAsync<(string? Name, string? Regional, string? Tax)>(
            "SELECT `Name`, `CompanyRegRegionalName`, `CompanyVatRegNumber` FROM `TblTenantCompany` LIMIT 1;");
        profile.CompanyName = company.Name ?? "";
        profile.CompanyRegionalName = company.Regional;
        profile.CompanyTaxId = company.Tax;
        profile.CurrencyCode = await cn.ExecuteScalarAsync<string?>(@"
SELECT c.`Code` FROM `TblTenantCurrency` tc INNER JOIN `TblCurrency` c ON c.`Id` = tc.`CurrencyId`
WHERE tc.`IsBaseCurrency` = 1 LIMIT 1;");
        // A missing preference row or a NULL column falls back to two decimal places.
        profile.DecimalPlaces = await cn.ExecuteScalarAsync<int?>(
            "SELECT `AmountDecimalPlaces` FROM `TblPreference` WHERE `Id` = 1;") ?? 2;

        // With no authorized branches the branch query is skipped and Branches keeps the model's
        // default.
        if (branchIds.Any())
        {
            profile.Branches = (await cn.QueryAsync<MobileBranch>(
                "SELECT `Id`, `Code`, `Name` FROM `TblBranch` WHERE `Id` IN @BranchIds ORDER BY `Name`;",
                new { BranchIds = branchIds })).ToList();
        }
        return profile;
    }

    /// <inheritdoc />
    public async Task<MobileParties> GetPartiesAsync(bool receivables, List<int> branchIds, DateTime today, int top)
    {
        // Kind and the five zeroed buckets are set before the branch check, so an empty branch
        // list still returns a fully shaped result with zero totals.
        var result = new MobileParties
        {
            Kind = receivables ? "receivables" : "payables",
            // Every standard aging bucket always renders (zero included), matching the web's fixed five columns.
            Aging = new[] { "current", "1-30", "31-60", "61-90", "90+" }
                .Select(k => new MobileAgingBucket { Key = k }).ToList(),
        };
        if (!branchIds.Any()) return result;

        // Open (unpaid / partly-paid) credit docs only: invoices are Status 2=Posted & InvoiceMode=2=Credit;
        // bills are Status 2=Posted. The outstanding part is the doc total net of confirmed, non-cancelled
        // settlement allocations. Per-doc rows; aggregation happens below so overdue / aging are computable.
        const string receivableSql = @"
SELECT d.`CustomerId` AS PartyId, c.`ClientName` AS PartyName, COALESCE(d.`DueDate`, d.`VchDateTime`) AS DueDate,
       (d.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS Outstanding
FROM `TblInvoiceMaster` d
INNER JOIN `TblClient` c ON c.`Id` = d.`CustomerId`
LEFT JOIN (SELECT x.`InvoiceId` AS DocId, SUM(x.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` x
           INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = x.`PaymentId` AND pm.`Status` <> 3 GROUP BY x.`InvoiceId`) paid ON paid.`DocId` = d.`Id`
WHERE d.`Status` = @OpenStatus AND d.`InvoiceMode` = 2 /* Credit */ AND d.`BranchId` IN @BranchIds AND (d.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0;";
        // Same column shape as the receivable query, so one tuple type maps both; bills have no
        // cash/credit mode filter, and payments whose master has Status 3 are not netted off.
        const string payableSql = @"
SELECT d.`VendorId` AS PartyId, c.`ClientName` AS PartyName, COALESCE(d.`DueDate`, d.`VchDateTime`) AS DueDate,
       (d.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS Outstanding
FROM `TblBillMaster` d
INNER JOIN `TblClient` c ON c.`Id` = d.`VendorId`
LEFT JOIN (SELECT x.`BillId` AS DocId, SUM(x.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` x
           INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = x.`PaymentId` AND pm.`Status` <> 3 GROUP BY x.`BillId`) paid ON paid.`DocId` = d.`Id`
WHERE d.`Status` = @OpenStatus AND d.`BranchId` IN @BranchIds AND (d.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0;";

        using var cn = DapperConnection();
        // Both document types use 2 for posted, so openStatus is 2 either way.
        var openStatus = receivables ? 2 /*Invoice Posted*/ : 2 /*Bill Posted*/;
        var rows = (await cn.QueryAsync<(int PartyId, string? PartyName, DateTime DueDate, decimal Outstanding)>(
            receivables ? receivableSql : payableSql, new { OpenStatus = openStatus, BranchIds = branchIds },
            commandTimeout: LongTimeout)).ToList();

        foreach (var r in rows)
        {
            var overdue = (today.Date - r.DueDate.Date).Days; // >0 past due, <=0 not yet due ("current")
            // Example: today 10 Mar, due 5 Feb gives 33 days and lands in "31-60"; a due date of
            // today gives 0 and lands in "current".
            var key = overdue <= 0 ? "current" : overdue <= 30 ? "1-30" : overdue <= 60 ? "31-60" : overdue <= 90 ? "61-90" : "90+";
            // First cannot throw, because every key produced above is one of the five seeded
            // buckets.
            var bucket = result.Aging.First(b => b.Key == key);
            bucket.Amount += r.Outstanding;
            bucket.Count++;
            if (overdue > 0) result.Overdue += r.Outstanding;
        }
        result.Total = rows.Sum(d => d.Outstanding);
        result.DocumentCount = rows.Count;
        // Groups by PartyId and takes the name from the first row. Days is clamped at zero, so a
        // party with only not-yet-due documents shows 0. Example: 250 outstanding out of a total
        // of 1000 gives SharePercent 25.0. Ordering by amount happens before Take(top).
        result.TopParties = rows.GroupBy(d => d.PartyId).Select(g => new MobileNameAmount
        {
            Id = g.Key, Name = g.First().PartyName, Amount = g.Sum(d => d.Outstanding), Qty = g.Count(),
            Days = Math.Max(0, g.Max(d => (today.Date - d.DueDate.Date).Days)), // oldest outstanding age
            SharePercent = result.Total == 0 ? 0 : Math.Round(g.Sum(d => d.Outstanding) * 100 / result.Total, 1),
        }).OrderByDescending(p => p.Amount).Take(top).ToList();
        return result;
    }

    /// <inheritdoc />
    public async Task<MobileCashBank> GetCashBankAsync(List<int> branchIds, DateTime today, int pdcDays)
    {
        var result = new MobileCashBank { PdcDays = pdcDays };
        if (!branchIds.Any()) return result;

        using var cn = DapperConnection();

        // Balances are summed across the authorized branches. The inner join drops accounts with
        // no balance row in those branches, and HAVING drops a net zero. IsBank is false when some
        // cash payment mode defaults to the account, so cash accounts sort first, each group by
        // balance descending.
        result.Accounts = (await cn.QueryAsync<MobileAccountBalance>(@"
SELECT a.`Id` AS AccId, a.`AccName`, a.`RegionalName`,
       NOT EXISTS (SELECT 1 FROM `TblPaymentMode` pm WHERE pm.`DefAccId` = a.`Id` AND pm.`IsCash` = 1) AS IsBank,
       COALESCE(SUM(ab.`AccBalance`), 0) AS Balance
FROM `TblAccount` a
INNER JOIN `TblAccountBalance` ab ON ab.`AccId` = a.`Id` AND ab.`BranchId` IN @BranchIds
WHERE a.`AccTypeId` = @BankAccType
GROUP BY a.`Id`, a.`AccName`, a.`RegionalName`, a.`AccTypeId`
HAVING Balance <> 0
ORDER BY IsBank, Balance DESC;", new { BranchIds = branchIds, BankAccType }, commandTimeout: LongTimeout)).ToList();
        // Zero-balance accounts are already excluded, so Total equals the sum over all of that
        // account type's balances in those branches.
        result.Total = result.Accounts.Sum(a => a.Balance);

        // PDCs (cheques): Status 1 = Pending; due = ChequeDate on or before today + pdcDays.
        var until = today.Date.AddDays(pdcDays);
        // There is no lower date bound, so overdue pending cheques are included. Example: today 10
        // Mar with pdcDays 7 takes cheques dated up to 17 Mar.
        result.PdcToReceive = (await cn.QueryAsync<MobilePdc>(@"
SELECT p.`Id`, p.`FullVchNo` AS DocumentNo, c.`ClientName` AS PartyName, p.`ChequeNumber`, p.`ChequeDate`, p.`Amount`
FROM `TblPDCReceipt` p INNER JOIN `TblClient` c ON c.`Id` = p.`CustomerId`
WHERE p.`Status` = @Pending AND p.`BranchId` IN @BranchIds AND p.`ChequeDate` <= @Until
ORDER BY p.`ChequeDate`, p.`Id`;", new { Pending = 1, BranchIds = branchIds, Until = until })).ToList();
        // Mirrors the receipt query against vendor PDC payments; ordering by date then Id keeps
        // ties in a fixed order.
        result.PdcToPay = (await cn.QueryAsync<MobilePdc>(@"
SELECT p.`Id`, p.`FullVchNo` AS DocumentNo, c.`ClientName` AS PartyName, p.`ChequeNumber`, p.`ChequeDate`, p.`Amount`
FROM `TblPDCPayment` p INNER JOIN `TblClient` c ON c.`Id` = p.`VendorId`
WHERE p.`Status` = @Pending AND p.`BranchId` IN @BranchIds AND p.`ChequeDate` <= @Until
ORDER BY p.`ChequeDate`, p.`Id`;", new { Pending = 1, BranchIds = branchIds, Until = until })).ToList();
        return result;
    }

    /// <inheritdoc />
    public async Task<(decimal Value, int Items)> GetStockValueAsync(List<int> warehouseIds)
    {
        if (!warehouseIds.Any()) return (0, 0);
        using var cn = DapperConnection();
        // Net quantity per item adds Flow 1 lines and subtracts Flow -1 lines. Value uses each
        // line's own unit cost, with a NULL cost counted as zero. Example: +10 at 5 and -4 at 6
        // gives qty 6, value 26. Items whose net is zero or negative are dropped in memory and add
        // no value.
        var rows = (await cn.QueryAsync<(decimal Qty, decimal Value)>(@"
SELECT SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END) AS Qty,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` ELSE -sl.`BaseQty` END * COALESCE(sl.`UnitCost`, 0)) AS Value
FROM `TblStockLedger` sl
WHERE sl.`WarehouseId` IN @WarehouseIds AND sl.`Flow` IN (1, -1)
GROUP BY sl.`ItemId`;", new { WarehouseIds = warehouseIds }, commandTimeout: LongTimeout)).Where(r => r.Qty > 0).ToList();
        // Items is the count of items with positive net quantity.
        return (Math.Round(rows.Sum(r => r.Value), 2), rows.Count);
    }

    /// <inheritdoc />
    public async Task<List<MobileNameAmount>> GetUnpackedStockAsync(List<int> warehouseIds, int top)
    {
        if (!warehouseIds.Any()) return new List<MobileNameAmount>();
        using var cn = DapperConnection();
        // Only ledger lines with StockStatus 2 count, and Flow values other than ±1 add nothing.
        // Amount is always 0, and SubLabel is null when the item has no base unit row. At most top
        // rows are returned, largest quantity first.
        return (await cn.QueryAsync<MobileNameAmount>(@"
SELECT i.`ItemId` AS Id, i.`ItemName` AS Name, u.`Code` AS SubLabel,
       SUM(CASE WHEN sl.`Flow` = 1 THEN sl.`BaseQty` WHEN sl.`Flow` = -1 THEN -sl.`BaseQty` ELSE 0 END) AS Qty,
       0 AS Amount
FROM `TblStockLedger` sl
INNER JOIN `TblItem` i ON i.`ItemId` = sl.`ItemId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`
WHERE sl.`WarehouseId` IN @WarehouseIds AND sl.`StockStatus` = @PackingInProgress
GROUP BY i.`ItemId`, i.`ItemName`, u.`Code`
HAVING Qty > 0
ORDER BY Qty DESC
LIMIT @Top;", new { WarehouseIds = warehouseIds, PackingInProgress = 2 /*StockStatus.PackingInProgress*/, Top = top })).ToList();
    }

    /// <inheritdoc />
    public async Task<List<int>> GetWarehouseIdsOfBranchesAsync(List<int> warehouseIds, List<int> branchIds)
    {
        // Returns the intersection, in no set order: requested warehouses whose branch is
        // authorized. Unknown ids are silently dropped, and an empty list on either side yields an
        // empty result.
        if (!warehouseIds.Any() || !branchIds.Any()) return new List<int>();
        using var cn = DapperConnection();
        return (await cn.QueryAsync<int>(
            "SELECT `Id` FROM `TblWarehouse` WHERE `Id` IN @WarehouseIds AND `BranchId` IN @BranchIds;",
            new { WarehouseIds = warehouseIds, BranchIds = branchIds })).ToList();
    }
}
