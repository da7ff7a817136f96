/*
 * Builds the figures behind a dashboard: money totals, month and day trends, overdue documents,
 * stock levels, expiring batches and recent activity, each limited to the branch or warehouse ids
 * the caller passes in. Most queries are raw SQL run through the inherited GetDataSingleAsync or
 * GetDataListAsync helpers, with the SQL text assigned to the inherited SqlQuery before each call.
 * Receivable and payable totals come instead from the two report repositories injected in the
 * constructor. Every public method except the activity feed returns an empty or zeroed result when
 * the id list is empty, without querying.
 */
using System.Data;
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.ReportRepo.MonitorRepo;
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.DashBoardModels;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.TransModels.SalesModels;

namespace FiscalApp.Lib.Repositories.DashBoardRepo;

public class DashboardRepository : MasterBase, IDashboardRepository
{
    /// <summary>
    /// Supplies the net customer balance total used as the receivable figure in the financial
    /// overview.
    /// </summary>
    private readonly IReceivablesReportRepository _receivables;
    /// <summary>
    /// Supplies the net vendor balance total used as the payable figure in the financial overview.
    /// </summary>
    private readonly IPayablesReportRepository _payables;

    // Cash/bank accounts (asset type 16 or the undeposited funds account),
    // limited to the given branches.
    private const string CashBankFrom = """

        FROM `TblJournalEntry` je
        INNER JOIN `TblAccount` a ON je.`AccId` = a.`Id`
        INNER JOIN `TblAccountTypes` at ON a.`AccTypeId` = at.`Id`
        WHERE at.`MasterType` = @Asset AND je.`BranchId` IN @BranchIds
          AND (at.`Id` = 16 OR a.`Id` = (SELECT `AccIdUndepositedFunds` FROM `TblPreference` WHERE `Id` = 1))
        """;

    /// <summary>
    /// Shared WHERE fragment for documents aliased m. The range is half-open (Start inclusive, End
    /// exclusive), and callers must supply OpenStatus, BranchIds, Start and End parameters. It is
    /// used by both MonthTotalAsync and GetMonthDocumentsAsync.
    /// </summary>
    private const string MonthFilter = "m.`Status` = @OpenStatus AND m.`BranchId` IN @BranchIds " +
        "AND m.`VchDateTime` >= @Start AND m.`VchDateTime` < @End";

    public DashboardRepository(ITenantContext tenantContext,
        IReceivablesReportRepository receivables, IPayablesReportRepository payables) : base(tenantContext)
    {
        _receivables = receivables;
        _payables = payables;
    }

    public async Task<DashboardFinancialOverview> GetFinancialOverviewAsync(List<int> accessibleBranchIds)
    {
        var overview = new DashboardFinancialOverview();
        // An empty branch list skips every query and returns an overview whose totals keep their
        // default values.
        if (!accessibleBranchIds.Any())
        {
            return overview;
        }

        overview.TotalReceivable = await _receivables.GetNetBalanceTotalAsync(DateTime.Today, accessibleBranchIds);
        overview.TotalPayable = await _payables.GetNetBalanceTotalAsync(DateTime.Today, accessibleBranchIds);

        // Each journal row adds its debit when the debit is positive and otherwise subtracts its
        // credit, so the sum is a net debit balance over the CashBankFrom rows. COALESCE turns "no
        // rows" into 0 rather than NULL.
        SqlQuery = $"SELECT COALESCE(SUM(CASE WHEN je.`DrAmount` > 0 THEN je.`DrAmount` ELSE -je.`CrAmount` END), 0) {CashBankFrom};";
        overview.CashAndBankBalance = await GetDataSingleAsync<decimal>(SqlQuery,
            new { Asset = (int)AccountMasterType.Asset, BranchIds = accessibleBranchIds });

        // This month runs from the 1st to the 1st of next month. Last month runs from its own 1st
        // to the day after today's date one month back, so both months cover the same number of
        // elapsed days. For example, on the 15th last month covers its 1st through 15th. On the
        // 31st, AddMonths(-1) clamps to the previous month's last day, so its whole month is
        // counted.
        var thisMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var lastMonthStart = thisMonthStart.AddMonths(-1);
        var lastMonthEnd = DateTime.Today.AddMonths(-1).AddDays(1); // runs up to and including today last month

        // Invoices and bills share the same helper; only the table name and the confirmed-status
        // value differ.
        overview.ThisMonthSales = await MonthTotalAsync("TblInvoiceMaster",
            (int)InvoiceStatus.Confirmed, accessibleBranchIds, thisMonthStart, thisMonthStart.AddMonths(1));
        overview.LastMonthSales = await MonthTotalAsync("TblInvoiceMaster",
            (int)InvoiceStatus.Confirmed, accessibleBranchIds, lastMonthStart, lastMonthEnd);
        overview.ThisMonthPurchases = await MonthTotalAsync("TblBillMaster",
            (int)PurchaseBillStatus.Confirmed, accessibleBranchIds, thisMonthStart, thisMonthStart.AddMonths(1));
        overview.LastMonthPurchases = await MonthTotalAsync("TblBillMaster",
            (int)PurchaseBillStatus.Confirmed, accessibleBranchIds, lastMonthStart, lastMonthEnd);

        return overview;
    }

    /// <summary>
    /// Sums the document totals converted by each row's exchange rate over the half-open range from
    /// start to end. The table name is interpolated into the SQL, so it must be one of the constant
    /// table names passed by GetFinancialOverviewAsync.
    /// </summary>
    private async Task<decimal> MonthTotalAsync(string table, int openStatus, List<int> branchIds,
        DateTime start, DateTime end)
    {
        SqlQuery = $"SELECT COALESCE(SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`), 0) FROM `{table}` m WHERE {MonthFilter};";
        return await GetDataSingleAsync<decimal>(SqlQuery,
            new { OpenStatus = openStatus, BranchIds = branchIds, Start = start, End = end });
    }

    public async Task<List<DashboardAccountRow>> GetCashBankDetailsAsync(List<int> accessibleBranchIds)
    {
        // Returns one row per cash or bank account with its net balance, built from the same row
        // set and the same debit/credit rule as the overview total.
        if (!accessibleBranchIds.Any()) return new List<DashboardAccountRow>();

        SqlQuery = $"""
            SELECT a.`Id` AS AccId, a.`AccNumber`, a.`AccName`, a.`RegionalName`, at.`TypeName`,
                   COALESCE(SUM(CASE WHEN je.`DrAmount` > 0 THEN je.`DrAmount` ELSE -je.`CrAmount` END), 0) AS Balance
            {CashBankFrom}
            GROUP BY a.`Id`, a.`AccNumber`, a.`AccName`, a.`RegionalName`, at.`TypeName`;
            """;
        var rows = await GetDataListAsync<DashboardAccountRow>(SqlQuery,
            new { Asset = (int)AccountMasterType.Asset, BranchIds = accessibleBranchIds });
        // Sorting happens in memory: largest balance first, with ties broken by account name.
        return rows.OrderByDescending(r => r.Balance).ThenBy(r => r.AccName).ToList();
    }

    /// <summary>
    /// Lists every confirmed document of the current calendar month, either bills (purchases true)
    /// or invoices. Rows come back newest first, with the id breaking ties within the same
    /// timestamp.
    /// </summary>
    public async Task<List<DashboardDocumentRow>> GetMonthDocumentsAsync(bool purchases,
        List<int> accessibleBranchIds)
    {
        if (!accessibleBranchIds.Any()) return new List<DashboardDocumentRow>();

        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        string table, partyColumn, isCashSelect;
        int openStatus;
        if (purchases)
        {
            // nameof yields the property name, so the party column in the SQL must match the
            // property name exactly.
            table = "TblBillMaster"; partyColumn = nameof(PurchaseBillMaster.VendorId);
            // Bills have no cash mode, so IsCash is the constant 0. For invoices it is a
            // comparison whose result is true when the invoice mode equals the cash enum value,
            // inlined as an integer.
            isCashSelect = "0"; openStatus = (int)PurchaseBillStatus.Confirmed;
        }
        else
        {
            table = "TblInvoiceMaster"; partyColumn = nameof(InvoiceMaster.CustomerId);
            isCashSelect = $"m.`InvoiceMode` = {(int)InvoiceMode.Cash}"; openStatus = (int)InvoiceStatus.Confirmed;
        }

        // Amount stays in the document currency while BaseAmount is converted by the exchange
        // rate. The INNER JOIN on the client drops documents with no matching client, while
        // missing branch or currency rows only leave those columns null.
        SqlQuery = $"""
            SELECT m.`Id`, m.`FullVchNo`, m.`VchDateTime`, c.`ClientName` AS PartyName, c.`ClientCode` AS PartyCode, b.`Name` AS BranchName,
                   {isCashSelect} AS IsCash, cur.`Code` AS CurrencyCode,
                   m.`TotalAmountWithTax` AS Amount, m.`TotalAmountWithTax` * m.`ExchangeRate` AS BaseAmount
            FROM `{table}` m
            INNER JOIN `TblClient` c ON c.`Id` = m.`{partyColumn}`
            LEFT JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
            LEFT JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`
            WHERE {MonthFilter}
            ORDER BY m.`VchDateTime` DESC, m.`Id` DESC;
            """;
        var rows = await GetDataListAsync<DashboardDocumentRow>(SqlQuery,
            new { OpenStatus = openStatus, BranchIds = accessibleBranchIds, Start = start, End = start.AddMonths(1) });
        return rows.ToList();
    }

    /// <summary>
    /// Produces six monthly points, oldest first, ending with the current month.
    /// </summary>
    public async Task<List<MonthlyTrendPoint>> GetSalesPurchaseTrendAsync(List<int> accessibleBranchIds)
    {
        var trend = new List<MonthlyTrendPoint>();
        if (!accessibleBranchIds.Any()) return trend;

        var thisMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The window starts five months before this month's 1st. For example, if today is in June,
        // the window covers January through June.
        var windowStart = thisMonthStart.AddMonths(-5);

        SqlQuery = """
            SELECT DATE_FORMAT(`VchDateTime`, '%Y-%m') AS Ym, SUM(`TotalAmountWithTax` * `ExchangeRate`) AS Total
            FROM `TblInvoiceMaster` WHERE `Status` = @OpenStatus AND `BranchId` IN @BranchIds AND `VchDateTime` >= @Start
            GROUP BY Ym ORDER BY Ym;
            """;
        // DATE_FORMAT with '%Y-%m' yields keys like those made by ToString("yyyy-MM") in the loop
        // below. Grouping makes each key unique, so ToDictionary cannot see duplicates.
        var salesByMonth = (await GetDataListAsync<(string Ym, decimal Total)>(SqlQuery,
            new { OpenStatus = (int)InvoiceStatus.Confirmed, BranchIds = accessibleBranchIds, Start = windowStart }))
            .ToDictionary(x => x.Ym, x => x.Total);

        SqlQuery = """
            SELECT DATE_FORMAT(`VchDateTime`, '%Y-%m') AS Ym, SUM(`TotalAmountWithTax` * `ExchangeRate`) AS Total
            FROM `TblBillMaster` WHERE `Status` = @OpenStatus AND `BranchId` IN @BranchIds AND `VchDateTime` >= @Start
            GROUP BY Ym ORDER BY Ym;
            """;
        var purchasesByMonth = (await GetDataListAsync<(string Ym, decimal Total)>(SqlQuery,
            new { OpenStatus = (int)PurchaseBillStatus.Confirmed, BranchIds = accessibleBranchIds, Start = windowStart }))
            .ToDictionary(x => x.Ym, x => x.Total);

        // Walking every month, rather than only the returned rows, fills months with no documents
        // with 0 through GetValueOrDefault. MonthLabel uses the current culture's abbreviated
        // month name.
        for (int i = 5; i >= 0; i--)
        {
            var month = thisMonthStart.AddMonths(-i);
            var key = month.ToString("yyyy-MM");
            trend.Add(new MonthlyTrendPoint
            {
                MonthLabel = month.ToString("MMM"),
                Sales = salesByMonth.GetValueOrDefault(key),
                Purchases = purchasesByMonth.GetValueOrDefault(key)
            });
        }
        return trend;
    }

    public async Task<List<MonthlyTrendPoint>> GetDailySalesPurchaseAsync(List<int> accessibleBranchIds, int days)
    {
        var trend = new List<MonthlyTrendPoint>();
        if (!accessibleBranchIds.Any()) return trend;

        // The day count is forced into 1..62. With days = 7 the range starts six days before today
        // and ends at tomorrow's midnight (exclusive), giving 7 points that include today.
        days = Math.Clamp(days, 1, 62);
        var start = DateTime.Today.AddDays(1 - days);
        var end = DateTime.Today.AddDays(1);

        SqlQuery = """
            SELECT DATE(`VchDateTime`) AS Day, SUM(`TotalAmountWithTax` * `ExchangeRate`) AS Total
            FROM `TblInvoiceMaster` WHERE `Status` = @OpenStatus AND `BranchId` IN @BranchIds AND `VchDateTime` >= @Start AND `VchDateTime` < @End
            GROUP BY DATE(`VchDateTime`);
            """;
        var salesByDay = (await GetDataListAsync<(DateTime Day, decimal Total)>(SqlQuery,
            new { OpenStatus = (int)InvoiceStatus.Confirmed, BranchIds = accessibleBranchIds, Start = start, End = end }))
            .ToDictionary(x => x.Day.Date, x => x.Total);

        SqlQuery = """
            SELECT DATE(`VchDateTime`) AS Day, SUM(`TotalAmountWithTax` * `ExchangeRate`) AS Total
            FROM `TblBillMaster` WHERE `Status` = @OpenStatus AND `BranchId` IN @BranchIds AND `VchDateTime` >= @Start AND `VchDateTime` < @End
            GROUP BY DATE(`VchDateTime`);
            """;
        var purchasesByDay = (await GetDataListAsync<(DateTime Day, decimal Total)>(SqlQuery,
            new { OpenStatus = (int)PurchaseBillStatus.Confirmed, BranchIds = accessibleBranchIds, Start = start, End = end }))
            .ToDictionary(x => x.Day.Date, x => x.Total);

        for (var day = start; day < end; day = day.AddDays(1))
        {
            trend.Add(new MonthlyTrendPoint
            {
                MonthLabel = day.ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture),
                Sales = salesByDay.GetValueOrDefault(day),
                Purchases = purchasesByDay.GetValueOrDefault(day)
            });
        }
        return trend;
    }

    /// <summary>
    /// Returns up to 10 confirmed credit invoices with an unpaid balance whose due date (or voucher
    /// date, if there is no due date) is before today, oldest first.
    /// </summary>
    public async Task<List<DashboardListItem>> GetOverdueInvoicesAsync(List<int> accessibleBranchIds)
    {
        if (!accessibleBranchIds.Any()) return new List<DashboardListItem>();
        // The paid subquery sums detail amounts only from payment masters with status 2. The
        // outstanding amount is the invoice total minus that sum, converted by the invoice
        // exchange rate. An invoice with no payments keeps its full total through COALESCE.
        SqlQuery = """
            SELECT i.`FullVchNo` AS Label, c.`ClientName` AS SubLabel,
                   (i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) * i.`ExchangeRate` AS Amount,
                   i.`Id` AS RefId, i.`DueDate`, i.`VchDateTime`
            FROM `TblInvoiceMaster` i
            INNER JOIN `TblClient` c ON i.`CustomerId` = c.`Id`
            LEFT JOIN (SELECT d.`InvoiceId`, SUM(d.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` d INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` = 2 /* Confirmed */ GROUP BY d.`InvoiceId`) paid ON paid.`InvoiceId` = i.`Id`
            WHERE i.`Status` = @OpenStatus AND i.`InvoiceMode` = @CreditMode AND i.`BranchId` IN @BranchIds
              AND (i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0
              AND COALESCE(i.`DueDate`, i.`VchDateTime`) < @Today
            ORDER BY COALESCE(i.`DueDate`, i.`VchDateTime`) ASC
            LIMIT 10;
            """;
        var rows = await GetDataListAsync<(string Label, string SubLabel, decimal Amount, int RefId, DateTime? DueDate, DateTime VchDateTime)>(SqlQuery,
            new { OpenStatus = (int)InvoiceStatus.Confirmed, CreditMode = (int)InvoiceMode.Credit, BranchIds = accessibleBranchIds, Today = DateTime.Today });
        return rows.Select(r => new DashboardListItem
        {
            Label = r.Label, SubLabel = r.SubLabel, Amount = r.Amount, RefId = r.RefId,
            DaysOverdue = (DateTime.Today - (r.DueDate ?? r.VchDateTime).Date).Days
        }).ToList();
    }

    /// <summary>
    /// Mirrors GetOverdueInvoicesAsync for vendor bills and vendor payments, except that it has no
    /// invoice-mode filter, so every confirmed bill with an outstanding balance qualifies.
    /// </summary>
    public async Task<List<DashboardListItem>> GetOverdueBillsAsync(List<int> accessibleBranchIds)
    {
        if (!accessibleBranchIds.Any()) return new List<DashboardListItem>();
        SqlQuery = """
            SELECT b.`FullVchNo` AS Label, c.`ClientName` AS SubLabel,
                   (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) * b.`ExchangeRate` AS Amount,
                   b.`Id` AS RefId, b.`DueDate`, b.`VchDateTime`
            FROM `TblBillMaster` b
            INNER JOIN `TblClient` c ON b.`VendorId` = c.`Id`
            LEFT JOIN (SELECT d.`BillId`, SUM(d.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` d INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` = 2 /* Confirmed */ GROUP BY d.`BillId`) paid ON paid.`BillId` = b.`Id`
            WHERE b.`Status` = @OpenStatus AND b.`BranchId` IN @BranchIds
              AND (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0
              AND COALESCE(b.`DueDate`, b.`VchDateTime`) < @Today
            ORDER BY COALESCE(b.`DueDate`, b.`VchDateTime`) ASC
            LIMIT 10;
            """;
        var rows = await GetDataListAsync<(string Label, string SubLabel, decimal Amount, int RefId, DateTime? DueDate, DateTime VchDateTime)>(SqlQuery,
            new { OpenStatus = (int)PurchaseBillStatus.Confirmed, BranchIds = accessibleBranchIds, Today = DateTime.Today });
        return rows.Select(r => new DashboardListItem
        {
            Label = r.Label, SubLabel = r.SubLabel, Amount = r.Amount, RefId = r.RefId,
            DaysOverdue = (DateTime.Today - (r.DueDate ?? r.VchDateTime).Date).Days
        }).ToList();
    }

    public async Task<List<DashboardListItem>> GetLowStockItemsAsync(List<int> accessibleWarehouseIds)
    {
        if (!accessibleWarehouseIds.Any()) return new List<DashboardListItem>();
        // On-hand quantity per item is the ledger sum, with Flow 1 added, Flow -1 subtracted and
        // other flow values ignored, over the given warehouses. The LEFT JOIN counts items with no
        // ledger rows as 0 on hand. Items qualify when their reorder level is positive and on hand
        // is below it. They are ordered by shortfall, so reorder 50 with 20 on hand ranks by 30.
        SqlQuery = """
            SELECT i.`ItemName` AS Label, i.`ItemCode` AS SubLabel,
                   COALESCE(sl.`OnHand`, 0) AS Amount, i.`ItemId` AS RefId
            FROM `TblItem` i
            LEFT JOIN (
                SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
                FROM `TblStockLedger`
                WHERE `WarehouseId` IN @WarehouseIds
                GROUP BY `ItemId`
            ) sl ON sl.`ItemId` = i.`ItemId`
            WHERE i.`TypeId` IN (2, 3) AND i.`ReorderLevel` > 0
              AND COALESCE(sl.`OnHand`, 0) < i.`ReorderLevel`
            ORDER BY (i.`ReorderLevel` - COALESCE(sl.`OnHand`, 0)) DESC
            LIMIT 10;
            """;
        var rows = await GetDataListAsync<(string Label, string SubLabel, decimal Amount, int RefId)>(SqlQuery,
            new { WarehouseIds = accessibleWarehouseIds });
        return rows.Select(r => new DashboardListItem { Label = r.Label, SubLabel = r.SubLabel, Amount = r.Amount, RefId = r.RefId }).ToList();
    }

    public async Task<List<DashboardListItem>> GetNearExpiryBatchesAsync(List<int> accessibleWarehouseIds)
    {
        if (!accessibleWarehouseIds.Any()) return new List<DashboardListItem>();
        // Starts from ledger rows flagged as root batch entries that have an expiry date, and
        // attaches the batch's net quantity summed by batch number across all the given
        // warehouses. Batches with nothing left are dropped. There is no lower date bound, so
        // batches that have already expired are included, earliest expiry first, up to 10.
        SqlQuery = """
            SELECT i.`ItemName` AS Label, sl.`BatchNumber` AS SubLabel,
                   COALESCE(onhand.`OnHand`, 0) AS Amount, i.`ItemId` AS RefId, sl.`ExpiryDate`
            FROM `TblStockLedger` sl
            INNER JOIN `TblItem` i ON sl.`ItemId` = i.`ItemId`
            INNER JOIN (
                SELECT `BatchNumber`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
                FROM `TblStockLedger`
                WHERE `BatchNumber` IS NOT NULL AND `WarehouseId` IN @WarehouseIds
                GROUP BY `BatchNumber`
            ) onhand ON onhand.`BatchNumber` = sl.`BatchNumber`
            WHERE sl.`IsRootBatch` = 1 AND sl.`ExpiryDate` IS NOT NULL
              AND sl.`ExpiryDate` <= @ExpiryThreshold
              AND sl.`WarehouseId` IN @WarehouseIds
              AND onhand.`OnHand` > 0
            ORDER BY sl.`ExpiryDate` ASC
            LIMIT 10;
            """;
        var rows = await GetDataListAsync<(string Label, string SubLabel, decimal Amount, int RefId, DateTime ExpiryDate)>(SqlQuery,
            new { ExpiryThreshold = DateTime.Today.AddDays(30), WarehouseIds = accessibleWarehouseIds });
        return rows.Select(r => new DashboardListItem
        {
            Label = r.Label, SubLabel = r.SubLabel, Amount = r.Amount, RefId = r.RefId,
            DaysOverdue = (r.ExpiryDate.Date - DateTime.Today).Days
        }).ToList();
    }

    public async Task<List<FiscalApp.Models.CommonModels.ActivityLog>> GetRecentActivityAsync(List<int> accessibleBranchIds)
    {
        // The branch condition is taken from MonitorRepository.ActivityBranchFilter and is fed the
        // BranchIds parameter. The 15 highest ids are returned, newest first. The LEFT JOIN keeps
        // entries whose user no longer matches, leaving UserName null.
        SqlQuery = $"""
            SELECT al.`Id`, al.`RefType`, al.`RefTrId`, al.`Action`, al.`Description`, al.`UserId`, al.`CreatedAt`,
                   u.`Name` AS UserName
            FROM `TblActivityLog` al
            LEFT JOIN `TblAppUser` u ON al.`UserId` = u.`Id`
            WHERE {MonitorRepository.ActivityBranchFilter}
            ORDER BY al.`Id` DESC
            LIMIT 15;
            """;
        var rows = await GetDataListAsync<FiscalApp.Models.CommonModels.ActivityLog>(SqlQuery,
            new { BranchIds = accessibleBranchIds });
        return rows.ToList();
    }

    /// <summary>
    /// Builds six monthly points of stock quantity. Inbound quantity (Flow 1) is placed in Sales
    /// and outbound quantity (Flow -1) in Purchases, so the same MonthlyTrendPoint type serves this
    /// chart.
    /// </summary>
    public async Task<List<MonthlyTrendPoint>> GetInventoryTrendAsync(List<int> accessibleWarehouseIds)
    {
        var trend = new List<MonthlyTrendPoint>();
        if (!accessibleWarehouseIds.Any()) return trend;
        var thisMonthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var windowStart = thisMonthStart.AddMonths(-5);

        // Both queries group by DATE_FORMAT of the ledger transaction date, producing 'yyyy-MM'
        // keys that match the loop below. Months with no movement fall back to 0.
        SqlQuery = """
            SELECT DATE_FORMAT(`TranDate`, '%Y-%m') AS Ym, SUM(`BaseQty`) AS Total
            FROM `TblStockLedger`
            WHERE `Flow` = 1 AND `WarehouseId` IN @WarehouseIds AND `TranDate` >= @Start
            GROUP BY Ym ORDER BY Ym;
            """;
        var inByMonth = (await GetDataListAsync<(string Ym, decimal Total)>(SqlQuery,
            new { WarehouseIds = accessibleWarehouseIds, Start = windowStart })).ToDictionary(x => x.Ym, x => x.Total);

        SqlQuery = """
            SELECT DATE_FORMAT(`TranDate`, '%Y-%m') AS Ym, SUM(`BaseQty`) AS Total
            FROM `TblStockLedger`
            WHERE `Flow` = -1 AND `WarehouseId` IN @WarehouseIds AND `TranDate` >= @Start
            GROUP BY Ym ORDER BY Ym;
            """;
        var outByMonth = (await GetDataListAsync<(string Ym, decimal Total)>(SqlQuery,
            new { WarehouseIds = accessibleWarehouseIds, Start = windowStart })).ToDictionary(x => x.Ym, x => x.Total);

        for (int i = 5; i >= 0; i--)
        {
            var month = thisMonthStart.AddMonths(-i);
            var key = month.ToString("yyyy-MM");
            trend.Add(new MonthlyTrendPoint
            {
                MonthLabel = month.ToString("MMM"),
                Sales = inByMonth.GetValueOrDefault(key),
                Purchases = outByMonth.GetValueOrDefault(key)
            });
        }
        return trend;
    }

    public async Task<List<DashboardListItem>> GetStockInHandAsync(List<int> accessibleWarehouseIds)
    {
        if (!accessibleWarehouseIds.Any()) return new List<DashboardListItem>();
        // Uses the same net on-hand rule as the low-stock query. The INNER JOIN and the OnHand > 0
        // filter keep only items with positive stock, and the 10 largest quantities are returned.
        SqlQuery = """
            SELECT i.`ItemName` AS Label, i.`ItemCode` AS SubLabel,
                   COALESCE(sl.`OnHand`, 0) AS Amount, i.`ItemId` AS RefId
            FROM `TblItem` i
            INNER JOIN (
                SELECT `ItemId`, SUM(CASE WHEN `Flow` = 1 THEN `BaseQty` WHEN `Flow` = -1 THEN -`BaseQty` ELSE 0 END) AS OnHand
                FROM `TblStockLedger`
                WHERE `WarehouseId` IN @WarehouseIds
                GROUP BY `ItemId`
            ) sl ON sl.`ItemId` = i.`ItemId`
            WHERE sl.`OnHand` > 0
            ORDER BY sl.`OnHand` DESC
            LIMIT 10;
            """;
        var rows = await GetDataListAsync<(string Label, string SubLabel, decimal Amount, int RefId)>(SqlQuery,
            new { WarehouseIds = accessibleWarehouseIds });
        return rows.Select(r => new DashboardListItem { Label = r.Label, SubLabel = r.SubLabel, Amount = r.Amount, RefId = r.RefId }).ToList();
    }
}
