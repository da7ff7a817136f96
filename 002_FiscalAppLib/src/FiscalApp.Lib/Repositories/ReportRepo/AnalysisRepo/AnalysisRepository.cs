/*
 * Builds sales, receivables, profit, purchase and sales-target analyses by composing MySQL text
 * and running it through the base class query helpers with Dapper parameters. Most sales figures
 * come from one fact list of invoice lines, credit-note lines and cancelled invoices (FactSql).
 * AggregateAsync groups that list by the SQL fragments Dimension supplies, and the public Get
 * methods call it for the period and for a comparison window from ComparisonRange. They then rank,
 * truncate, align by position or pivot the groups in memory. Time buckets share one key format,
 * the bucket start as yyyy-MM-dd, produced both in SQL and by BucketKeys, so SQL groups and dense
 * C# bucket lists match by string key. Each query is assigned to SqlQuery just before its call,
 * and calls run one after another.
 */
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Models.TransModels.SalesModels;
using Dapper;
using System.Data;
using System.Globalization;

namespace FiscalApp.Lib.Repositories.ReportRepo.AnalysisRepo;

/// <summary>
/// Grouping and summing happen in SQL; ranking, top-N cuts, period alignment, percentages and
/// labels are computed in C# over the returned rows.
/// </summary>
public class AnalysisRepository : MasterBase, IAnalysisRepository
{
    /// <summary>
    /// Supplies open receivable items as at a date; they feed outstanding, overdue, aging, top
    /// debtors and the opening balance of the receivables trend.
    /// </summary>
    private readonly IReceivablesReportRepository _receivables;

    /// <summary>
    /// Cap on pivot columns for time and non-time column dimensions alike; going past it sets
    /// Truncated. A two-year Month pivot has 24 columns and stays whole, while a Week pivot over a
    /// year has about 53 and is cut to 36.
    /// </summary>
    private const int MaxPivotColumns = 36;
    /// <summary>
    /// Join fragments for the fact list aliased f. The aliases they introduce (b, c, cg, e, u, i,
    /// cat) are the ones the Name and Code expressions in Dimension refer to, so renaming one means
    /// changing both.
    /// </summary>
    private const string JoinBranch = "LEFT JOIN `TblBranch` b ON b.`Id` = f.`BranchId`";
    private const string JoinClient = "LEFT JOIN `TblClient` c ON c.`Id` = f.`CustomerId`";
    /// <summary>
    /// Reads alias c, so it must come after JoinClient; the CustomerGroup dimension lists them in
    /// that order.
    /// </summary>
    private const string JoinClientGroup = "LEFT JOIN `TblClientGroup` cg ON cg.`Id` = c.`ClientGroupId`";
    private const string JoinEmployee = "LEFT JOIN `TblEmployee` e ON e.`Id` = f.`SalesManId`";
    private const string JoinUser = "LEFT JOIN `TblAppUser` u ON u.`Id` = f.`UserIdAdd`";
    private const string JoinItem = "LEFT JOIN `TblItem` i ON i.`ItemId` = f.`ItemId`";
    /// <summary>
    /// Reads alias i from JoinItem and must follow it; ItemCategory lists JoinItem first, and
    /// Distinct in AggregateAsync keeps first-seen order.
    /// </summary>
    private const string JoinCategory = "LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`";
    private const int OpeningBalanceActive = 1;
    private const int PaymentConfirmed = 2;
    /// <summary>
    /// Shared WHERE clause for the parts of CollectionsByAsync; any query embedding it must bind
    /// Confirmed, BranchIds, FromDate and ToDateExclusive. The end bound is exclusive (the day
    /// after the last day), so payments with a time of day on the last day still count.
    /// </summary>
    private const string PaymentInRange = "p.`Status` = @Confirmed AND p.`BranchId` IN @BranchIds AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive";
    /// <summary>
    /// Row cap for the ABC list and the retention customer list; both apply it after their
    /// summaries are computed, so the summaries still cover every row.
    /// </summary>
    private const int MaxAbcRows = 2000;
    /// <summary>
    /// Account type ids that ToProfit and IsExpenseAccount compare with AccTypeId to split journal
    /// movements into cost of sales, other expenses and other income.
    /// </summary>
    private const int AccTypeCogs = 5;
    private const int AccTypeOtherExpense = 14;
    private const int AccTypeOtherIncome = 15;
    /// <summary>
    /// Master type ids that select the journal accounts ProfitMovementsAsync reads and that
    /// ToProfit uses to tell income from expense.
    /// </summary>
    private const int MasterTypeExpense = 4;
    private const int MasterTypeIncome = 5;
    /// <summary>
    /// Cumulative-share cut-offs in percent: an ABC entry whose cumulative share before it is under
    /// 80 is A, under 95 is B, otherwise C.
    /// </summary>
    private const decimal AbcThresholdA = 80m;
    private const decimal AbcThresholdB = 95m;
    /// <summary>
    /// Invoice statuses used for credit sales, the receivables trend, settlements and customer
    /// history; the same values AggregateAsync binds as SalesStatuses.
    /// </summary>
    private static readonly int[] ReceivableInvoiceStatuses = { 2, 5 };

    public AnalysisRepository(ITenantContext tenantContext, IReceivablesReportRepository receivables)
        : base(tenantContext)
    {
        _receivables = receivables;
    }

    /// <summary>
    /// SQL fragments for one grouping: Key is the grouping value as text, Name and Code are display
    /// expressions (the literal NULL when no code exists), and Joins are the join clauses those
    /// expressions need.
    /// </summary>
    private record DimensionSql(string Key, string Name, string Code, params string[] Joins);

    /// <summary>
    /// Keys are cast to CHAR so every dimension returns string keys usable in one dictionary type;
    /// nullable ids are coalesced to 0, so sales without a customer group, salesperson or category
    /// form one group keyed '0'. Brand has no id, so its trimmed text is both key and name, with
    /// blank and null merged under one label. Time keys are the bucket start as yyyy-MM-dd, weeks
    /// starting Monday via WEEKDAY; any member not listed, Month included, falls to the monthly
    /// key.
    /// </summary>
    private static DimensionSql Dimension(AnalysisDimension d) => d switch
    {
        AnalysisDimension.Branch => new("CAST(f.`BranchId` AS CHAR)", "b.`Name`", "b.`Code`", JoinBranch),
        AnalysisDimension.Customer => new("CAST(f.`CustomerId` AS CHAR)", "c.`ClientName`", "c.`ClientCode`", JoinClient),
        AnalysisDimension.CustomerGroup => new(
            "CAST(COALESCE(c.`ClientGroupId`, 0) AS CHAR)",
            "COALESCE(cg.`Name`, '(No group)')", "NULL", JoinClient, JoinClientGroup),
        AnalysisDimension.Salesman => new(
            "CAST(COALESCE(f.`SalesManId`, 0) AS CHAR)",
            "COALESCE(e.`Name`, '(No salesperson)')", "e.`Code`", JoinEmployee),
        AnalysisDimension.User => new(
            "CAST(f.`UserIdAdd` AS CHAR)", "COALESCE(u.`Name`, '(Unknown user)')", "NULL", JoinUser),
        AnalysisDimension.Item => new("CAST(f.`ItemId` AS CHAR)", "i.`ItemName`", "i.`ItemCode`", JoinItem),
        AnalysisDimension.ItemCategory => new(
            "CAST(COALESCE(i.`CatId`, 0) AS CHAR)",
            "COALESCE(cat.`Name`, '(Uncategorised)')", "NULL", JoinItem, JoinCategory),
        AnalysisDimension.ItemBrand => new(
            "COALESCE(NULLIF(TRIM(i.`ItemBrand`), ''), '(No brand)')",
            "COALESCE(NULLIF(TRIM(i.`ItemBrand`), ''), '(No brand)')", "NULL", JoinItem),
        AnalysisDimension.Day => Time("DATE_FORMAT(f.`DocDate`, '%Y-%m-%d')"),
        AnalysisDimension.Week => Time("DATE_FORMAT(DATE_SUB(DATE(f.`DocDate`), INTERVAL WEEKDAY(f.`DocDate`) DAY), '%Y-%m-%d')"),
        AnalysisDimension.Quarter => Time("CONCAT(YEAR(f.`DocDate`), '-', LPAD((QUARTER(f.`DocDate`) - 1) * 3 + 1, 2, '0'), '-01')"),
        AnalysisDimension.Year => Time("CONCAT(YEAR(f.`DocDate`), '-01-01')"),
        _ => Time("DATE_FORMAT(f.`DocDate`, '%Y-%m-01')"),
    };

    /// <summary>
    /// Key and name are the same date expression; AggregateAsync later replaces the name through
    /// TimeLabel, so the SQL name is only a placeholder.
    /// </summary>
    private static DimensionSql Time(string expr) => new(expr, expr, "NULL");

    /// <summary>
    /// Relies on declaration order: Day and every member declared after it count as time
    /// dimensions.
    /// </summary>
    public static bool IsTime(AnalysisDimension d) => d >= AnalysisDimension.Day;

    /// <summary>
    /// One row per revenue event. Parameters bound by every caller: @FromDate, @ToDateExclusive, @BranchIds,
    /// @SalesStatuses, @ReturnStatuses, @CancelledStatuses. Rows are produced at line grain
    /// (cost from TblStockLedger, which is maintained at line grain), so every dimension can
    /// group the fact list without double counting.
    /// </summary>
    private static string FactSql(bool includeTax)
    {
        // Amounts are converted with each document's ExchangeRate. Quantities are in base units
        // via Pack (1 without a TblItemUnit row): 2 boxes of Pack 6 give Qty 12, and if that line
        // has no stock entry while its delivery-note line's ledger shows 10 units at cost 5, the
        // fallback cost is 12 × 5 = 60. Credit-note rows carry negative Qty and Cost so sums net
        // out; cancelled invoices are dated by CancelledAt when set and add only to Cancelled. All
        // three UNION ALL branches must keep the same column order.
        string amount = includeTax ? "d.`LineAmountWithTax`" : "d.`LineTaxableAmount`";
        // Cost is the unit cost the stock ledger recorded at sale/return time.
        // Invoice lines without their own stock entries fall back to the cost of the
        // delivery note lines they were delivered through.
        return $@"
SELECT m.`VchDateTime` AS DocDate, m.`BranchId`, m.`CustomerId`, m.`SalesManId`, m.`UserIdAdd`, d.`ItemId`,
       m.`Id` AS InvoiceId, NULL AS CancelledInvoiceId,
       {amount} * m.`ExchangeRate` AS GrossSales, 0 AS Returns,
       d.`Qty` * COALESCE(iu.`Pack`, 1) AS Qty,
       COALESCE(
         (SELECT SUM(sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) FROM `TblStockLedger` sl
          WHERE sl.`RefType` = 'Invoice' AND sl.`RefTrId` = m.`Id` AND sl.`RefDtlId` = d.`Id` AND sl.`Flow` = -1),
         d.`Qty` * COALESCE(iu.`Pack`, 1) *
         (SELECT SUM(sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) / NULLIF(SUM(sl.`BaseQty`), 0)
          FROM `TblDeliveryNoteDetail` dd
          INNER JOIN `TblStockLedger` sl ON sl.`RefType` = 'DeliveryNote' AND sl.`RefTrId` = dd.`DeliveryNoteId` AND sl.`RefDtlId` = dd.`Id` AND sl.`Flow` = -1
          WHERE dd.`Id` = d.`SourceDeliveryNoteDetailId`),
         0) AS Cost,
       0 AS Cancelled
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE m.`Status` IN @SalesStatuses AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive

UNION ALL

SELECT m.`VchDateTime`, m.`BranchId`, m.`CustomerId`, m.`SalesManId`, m.`UserIdAdd`, d.`ItemId`,
       NULL, NULL,
       0, {amount} * m.`ExchangeRate`,
       -(d.`Qty` * COALESCE(iu.`Pack`, 1)),
       -COALESCE((SELECT SUM(sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) FROM `TblStockLedger` sl
                  WHERE sl.`RefType` = 'CreditNote' AND sl.`RefTrId` = m.`Id` AND sl.`RefDtlId` = d.`Id` AND sl.`Flow` = 1), 0),
       0
FROM `TblCreditNoteDetail` d
INNER JOIN `TblCreditNoteMaster` m ON m.`Id` = d.`CreditNoteId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE m.`Status` IN @ReturnStatuses AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive

UNION ALL

SELECT COALESCE(m.`CancelledAt`, m.`VchDateTime`), m.`BranchId`, m.`CustomerId`, m.`SalesManId`, m.`UserIdAdd`, d.`ItemId`,
       NULL, m.`Id`,
       0, 0, 0, 0,
       {amount} * m.`ExchangeRate`
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
WHERE m.`Status` IN @CancelledStatuses AND m.`BranchId` IN @BranchIds
  AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) >= @FromDate AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) < @ToDateExclusive";
    }

    /// <summary>Grouped totals of the fact list on (row dimension, optional column dimension).</summary>
    private async Task<List<FactAggregate>> AggregateAsync(DateTime from, DateTime to, List<int> branchIds, bool includeTax,
        AnalysisDimension? rows, AnalysisDimension? columns)
    {
        // No branches means no query; the empty list also makes TotalAsync fall back to zeroed
        // figures.
        if (!branchIds.Any()) return [];

        // A missing dimension contributes constant '' keys and no GROUP BY column; with both
        // missing the query has no GROUP BY and returns one grand-total row.
        var rowDim = rows.HasValue ? Dimension(rows.Value) : null;
        var colDim = columns.HasValue ? Dimension(columns.Value) : null;
        // Distinct drops a repeated join when both dimensions need the same table. Customer rows
        // with CustomerGroup columns, for example, both bring JoinClient, which would otherwise
        // declare alias c twice.
        var joins = (rowDim?.Joins ?? []).Concat(colDim?.Joins ?? []).Distinct();
        // The aliases GKey, GName, GCode, CKey and CName match the FactAggregate properties that
        // Dapper fills.
        var select = new List<string>
        {
            $"{rowDim?.Key ?? "''"} AS GKey", $"{rowDim?.Name ?? "''"} AS GName", $"{rowDim?.Code ?? "NULL"} AS GCode",
            $"{colDim?.Key ?? "''"} AS CKey", $"{colDim?.Name ?? "''"} AS CName",
        };
        // Groups by the output aliases rather than repeating the expressions; with only a column
        // dimension, rows still group by CKey and CName.
        var groups = new List<string>();
        if (rowDim != null) groups.AddRange(["GKey", "GName", "GCode"]);
        if (colDim != null) groups.AddRange(["CKey", "CName"]);

        // Invoices counts distinct sales invoice ids only, because the return and cancel branches
        // set InvoiceId to NULL. Customers counts customers with at least one sales-invoice row,
        // and CancelledInvoices counts distinct cancelled invoice ids.
        SqlQuery = $@"
SELECT {string.Join(", ", select)},
       COALESCE(SUM(f.`GrossSales`), 0) AS GrossSales,
       COALESCE(SUM(f.`Returns`), 0) AS Returns,
       COALESCE(SUM(f.`Cost`), 0) AS Cost,
       COALESCE(SUM(f.`Qty`), 0) AS Quantity,
       COUNT(DISTINCT f.`InvoiceId`) AS Invoices,
       COUNT(DISTINCT CASE WHEN f.`InvoiceId` IS NOT NULL THEN f.`CustomerId` END) AS Customers,
       COALESCE(SUM(f.`Cancelled`), 0) AS Cancelled,
       COUNT(DISTINCT f.`CancelledInvoiceId`) AS CancelledInvoices
FROM ({FactSql(includeTax)}) f
{string.Join("\n", joins)}
{(groups.Any() ? "GROUP BY " + string.Join(", ", groups) : "")};";

        // Dates are cut to whole days and the end bound is the day after to, so 1–31 Jan includes
        // a document timed 23:59 on 31 Jan. The three status arrays fill the placeholders FactSql
        // requires.
        var rowsData = (await GetDataListAsync<FactAggregate>(SqlQuery, new
        {
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
            BranchIds = branchIds,
            SalesStatuses = new[] { 2, 5 }, ReturnStatuses = new[] { 2, 3, 4 }, CancelledStatuses = new[] { 3, 4 },
        })).ToList();

        // Time buckets come back keyed by their start date; give them a readable label here.
        foreach (var r in rowsData)
        {
            // For example, a Month key '2024-03-01' becomes 'Mar 2024' and a Quarter key
            // '2024-04-01' becomes 'Q2 2024'; GKey and CKey keep the date form for matching.
            if (rows.HasValue && IsTime(rows.Value)) r.GName = TimeLabel(rows.Value, r.GKey);
            if (columns.HasValue && IsTime(columns.Value)) r.CName = TimeLabel(columns.Value, r.CKey);
        }
        return rowsData;
    }

    /// <summary>
    /// Grand totals: without dimensions AggregateAsync yields at most one row, and an empty result
    /// gives zeroed figures.
    /// </summary>
    private async Task<AnalysisFigures> TotalAsync(DateTime from, DateTime to, List<int> branchIds, bool includeTax) =>
        (await AggregateAsync(from, to, branchIds, includeTax, null, null))
            .FirstOrDefault()?.ToFigures() ?? new AnalysisFigures();

    /// <summary>
    /// Reads the dates and compare mode from the request.
    /// </summary>
    private static (DateTime From, DateTime To)? ComparisonRange(AnalysisRequest r) =>
        ComparisonRange(r.FromDate, r.ToDate, r.CompareMode);

    /// <summary>
    /// The window a period is compared against: whole calendar months against the same number
    /// of months immediately before, otherwise the same-length window immediately before; or
    /// the same dates a year earlier.
    /// </summary>
    private static (DateTime From, DateTime To)? ComparisonRange(DateTime fromDate, DateTime toDate, AnalysisCompareMode mode)
    {
        // Works on dates only. Branches are tried in order and the first match wins; a range of
        // whole calendar months compares with the same count of months just before it, so 1 Jan–31
        // Mar 2024 gives 1 Oct–31 Dec 2023.
        DateTime from = fromDate.Date, to = toDate.Date;
        switch (mode)
        {
            case AnalysisCompareMode.SamePeriodBefore:
                if (from.Day == 1 && to == new DateTime(to.Year, to.Month, 1).AddMonths(1).AddDays(-1))
                {
                    // Months spanned inclusively: January to March of one year gives 0 × 12 + 2 +
                    // 1 = 3.
                    int months = (to.Year - from.Year) * 12 + (to.Month - from.Month) + 1;
                    return (from.AddMonths(-months), from.AddDays(-1));
                }
                // A range starting on the 1st and ending inside that month shifts back one month;
                // AddMonths clamps the day, so 1–30 Mar 2023 compares with 1–28 Feb 2023.
                if (from.Day == 1 && to.Year == from.Year && to.Month == from.Month)
                    return (from.AddMonths(-1), to.AddMonths(-1));
                // A range starting on a quarter's first day and ending in that quarter shifts back
                // three months: 1 Apr–20 May gives 1 Jan–20 Feb. Ranges within one month were
                // taken by the previous branch.
                if (from.Day == 1 && (from.Month - 1) % 3 == 0 && to.Year == from.Year && (to.Month - 1) / 3 == (from.Month - 1) / 3)
                    return (from.AddMonths(-3), to.AddMonths(-3));
                // Year-to-date from 1 Jan; reached only when the range goes past March, because
                // shorter ranges matched the month or quarter branches first.
                if (from.Day == 1 && from.Month == 1 && to.Year == from.Year)
                    return (from.AddYears(-1), to.AddYears(-1));
                // Any other range compares with the same number of days ending the day before:
                // 10–19 Mar 2023 is 10 days and gives 28 Feb–9 Mar 2023.
                int width = (to - from).Days + 1;
                return (from.AddDays(-width), from.AddDays(-1));
            // Same dates one year back; AddYears turns 29 Feb into 28 Feb.
            case AnalysisCompareMode.SameMonthLastYear:
                return (from.AddYears(-1), to.AddYears(-1));
            // No comparison; callers then leave their compare fields null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Shows a single date when from equals to, otherwise a 'from – to' span. The invariant culture
    /// keeps month names independent of the server locale.
    /// </summary>
    private static AnalysisPeriodInfo PeriodInfo(DateTime from, DateTime to) => new()
    {
        FromDate = from, ToDate = to,
        Label = from == to
            ? from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)
            : $"{from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)} – {to.ToString("dd MMM yyyy", CultureInfo.InvariantCulture)}",
    };

    /// <summary>Trend grain chosen by the length of the period.</summary>
    private static AnalysisDimension TrendGrain(DateTime from, DateTime to)
    {
        // The inclusive day count picks the grain: up to 31 days daily, up to 92 weekly, up to 731
        // monthly, otherwise quarterly. 1 Jan–31 Mar 2024 is 91 days and so weekly; Year is never
        // chosen here.
        int days = (to - from).Days + 1;
        if (days <= 31) return AnalysisDimension.Day;
        if (days <= 92) return AnalysisDimension.Week;
        if (days <= 731) return AnalysisDimension.Month;
        return AnalysisDimension.Quarter;
    }

    /// <summary>
    /// Start of the bucket holding a day, matching the SQL keys in Dimension. (DayOfWeek + 6) % 7
    /// gives 0 for Monday and 6 for Sunday, as WEEKDAY does in SQL, and quarters start on the 1st
    /// of Jan, Apr, Jul or Oct.
    /// </summary>
    private static DateTime BucketStart(AnalysisDimension grain, DateTime day) => grain switch
    {
        AnalysisDimension.Day => day.Date,
        AnalysisDimension.Week => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)),
        AnalysisDimension.Quarter => new DateTime(day.Year, (day.Month - 1) / 3 * 3 + 1, 1),
        AnalysisDimension.Year => new DateTime(day.Year, 1, 1),
        _ => new DateTime(day.Year, day.Month, 1),
    };

    /// <summary>
    /// Steps from one bucket start to the next; must agree with BucketStart for each grain, and any
    /// other value steps by a month.
    /// </summary>
    private static DateTime NextBucket(AnalysisDimension grain, DateTime start) => grain switch
    {
        AnalysisDimension.Day => start.AddDays(1),
        AnalysisDimension.Week => start.AddDays(7),
        AnalysisDimension.Quarter => start.AddMonths(3),
        AnalysisDimension.Year => start.AddYears(1),
        _ => start.AddMonths(1),
    };

    /// <summary>Dense "yyyy-MM-dd" bucket keys covering the range, capped at 1000 buckets.</summary>
    private static List<string> BucketKeys(AnalysisDimension grain, DateTime from, DateTime to)
    {
        // Starts at the bucket holding from, which can precede it (a weekly range from Wed 3 Jan
        // 2024 starts at Mon 1 Jan 2024), and ends with the bucket holding to. Listing every
        // bucket keeps empty ones in trends and pivots.
        var keys = new List<string>();
        for (var b = BucketStart(grain, from); b <= to.Date && keys.Count < 1000; b = NextBucket(grain, b))
            keys.Add(b.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return keys;
    }

    private static string TimeLabel(AnalysisDimension grain, string key)
    {
        // A key that is not a yyyy-MM-dd date is returned unchanged as its own label.
        if (!DateTime.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return key;
        // Key 2024-04-01 reads '01 Apr' by day, 'Wk 01 Apr' by week, 'Q2 2024' by quarter, '2024'
        // by year and 'Apr 2024' by month.
        return grain switch
        {
            AnalysisDimension.Day => d.ToString("dd MMM", CultureInfo.InvariantCulture),
            AnalysisDimension.Week => "Wk " + d.ToString("dd MMM", CultureInfo.InvariantCulture),
            AnalysisDimension.Quarter => $"Q{(d.Month - 1) / 3 + 1} {d.Year}",
            AnalysisDimension.Year => d.Year.ToString(CultureInfo.InvariantCulture),
            _ => d.ToString("MMM yyyy", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Assembles headline figures and collections for the period and comparison, a trend at the
    /// grain the period length picks, and cancellation reasons.
    /// </summary>
    public async Task<AnalysisOverview> GetOverviewAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var compare = ComparisonRange(request);
        // The comparison trend uses this same grain even when the comparison window has a
        // different length.
        var grain = TrendGrain(from, to);

        var overview = new AnalysisOverview
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = compare.HasValue ? PeriodInfo(compare.Value.From, compare.Value.To) : null,
            TrendGrain = grain,
            Current = await TotalAsync(from, to, branchIds, request.IncludeTax),
            Collections = await CollectionsAsync(from, to, branchIds),
        };

        // Keyed by bucket start; buckets without facts are absent here and stay zero on their
        // trend point.
        var currentTrend = (await AggregateAsync(from, to, branchIds, request.IncludeTax, grain, null)).ToDictionary(a => a.GKey);
        Dictionary<string, FactAggregate>? prevTrend = null;
        List<string>? prevKeys = null;
        if (compare.HasValue)
        {
            // Comparison headline figures and collections use the comparison window's own dates.
            overview.Compare = await TotalAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax);
            overview.CompareCollections = await CollectionsAsync(compare.Value.From, compare.Value.To, branchIds);
            prevTrend = (await AggregateAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax, grain, null))
                .ToDictionary(a => a.GKey);
            // Comparison buckets are listed separately so they pair with current buckets by
            // position, not by date.
            prevKeys = BucketKeys(grain, compare.Value.From, compare.Value.To);
        }

        // Point i pairs current bucket i with comparison bucket i, e.g. Mar 2024 with Feb 2024 for
        // the previous month. When the comparison has fewer buckets, later points get no compare
        // label; when it has more, the extras are dropped.
        var keys = BucketKeys(grain, from, to);
        for (int i = 0; i < keys.Count; i++)
        {
            var point = new AnalysisTrendPoint { Label = TimeLabel(grain, keys[i]) };
            // NetSales and GrossProfit are read from figures built from the rounded aggregate.
            if (currentTrend.TryGetValue(keys[i], out var cur))
            {
                var f = cur.ToFigures();
                point.NetSales = f.NetSales;
                point.GrossProfit = f.GrossProfit;
            }
            if (prevKeys != null && i < prevKeys.Count)
            {
                point.CompareLabel = TimeLabel(grain, prevKeys[i]);
                // prevTrend is non-null whenever prevKeys is, since both are set in the same
                // compare block.
                if (prevTrend!.TryGetValue(prevKeys[i], out var prev))
                {
                    var f = prev.ToFigures();
                    point.CompareNetSales = f.NetSales;
                    point.CompareGrossProfit = f.GrossProfit;
                }
            }
            overview.Trend.Add(point);
        }

        overview.CancelReasons = await CancelReasonsAsync(from, to, branchIds, request.IncludeTax);
        return overview;
    }

    /// <summary>
    /// Confirmed receipts in the window, each converted by its payment's ExchangeRate and the sum
    /// rounded to 2 places; no branches gives 0 without a query.
    /// </summary>
    private async Task<decimal> CollectionsAsync(DateTime from, DateTime to, List<int> branchIds)
    {
        if (!branchIds.Any()) return 0;
        SqlQuery = @"
SELECT COALESCE(SUM(p.`AmountReceived` * p.`ExchangeRate`), 0) FROM `TblCustomerPaymentMaster` p
WHERE p.`Status` = @Confirmed AND p.`BranchId` IN @BranchIds
  AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive;";
        return Math.Round(await ExecuteScalarAsync<decimal>(SqlQuery, new
        {
            Confirmed = PaymentConfirmed,
            BranchIds = branchIds,
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
        }), 2);
    }

    /// <summary>
    /// Cancelled invoices in the period grouped by the reason given at cancellation.
    /// </summary>
    private async Task<List<AnalysisReasonRow>> CancelReasonsAsync(DateTime from, DateTime to, List<int> branchIds, bool includeTax)
    {
        if (!branchIds.Any()) return [];
        // Uses the invoice header totals, one value per cancelled invoice, with the same statuses
        // and date rule as the cancelled branch of FactSql.
        string amount = includeTax ? "m.`TotalAmountWithTax`" : "m.`TotalTaxableAmount`";
        SqlQuery = @"
SELECT m.`CancelReason`, " + amount + @" * m.`ExchangeRate` AS Value
FROM `TblInvoiceMaster` m
WHERE m.`Status` IN @CancelledStatuses AND m.`BranchId` IN @BranchIds
  AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) >= @FromDate AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) < @ToDateExclusive;";
        var cancelled = await GetDataListAsync<CancelledInvoice>(SqlQuery, new
        {
            CancelledStatuses = new[] { 3, 4 },
            BranchIds = branchIds,
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
        });
        // Free-text reasons pass through InvoiceCancelReasons.ReasonOf before grouping, so texts
        // mapping to the same reason merge; groups are ordered by value, largest first.
        return cancelled
            .GroupBy(r => InvoiceCancelReasons.ReasonOf(r.CancelReason))
            .Select(g => new AnalysisReasonRow { Reason = g.Key, Count = g.Count(), Value = Math.Round(g.Sum(r => r.Value), 2) })
            .OrderByDescending(r => r.Value)
            .ToList();
    }

    /// <summary>
    /// Ranks the groups of one dimension for the period, with optional per-group comparison figures
    /// and growth.
    /// </summary>
    public async Task<AnalysisBreakdown> GetBreakdownAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var compare = ComparisonRange(request);
        // Top is clamped to 1–500, so 0 or a negative request still returns one row.
        var top = Math.Clamp(request.Top, 1, 500);

        var result = new AnalysisBreakdown
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = compare.HasValue ? PeriodInfo(compare.Value.From, compare.Value.To) : null,
            Dimension = request.Dimension,
            Total = await TotalAsync(from, to, branchIds, request.IncludeTax),
        };

        // All groups are fetched; the top cut happens after ranking in memory.
        var current = await AggregateAsync(from, to, branchIds, request.IncludeTax, request.Dimension, null);
        Dictionary<string, FactAggregate>? previous = null;
        if (compare.HasValue)
        {
            result.CompareTotal = await TotalAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax);
            // Keyed by GKey so each current group finds its comparison by the same key.
            previous = (await AggregateAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax, request.Dimension, null))
                .ToDictionary(a => a.GKey);
        }

        // Time dimensions are chronological; the rest rank by net sales.
        var ordered = IsTime(request.Dimension)
            ? current.OrderBy(a => a.GKey).ToList()
            : current.OrderByDescending(a => a.GrossSales - a.Returns).ThenBy(a => a.GName).ToList();

        // Compared against the full group count before Take, so Truncated is true only when rows
        // were actually dropped.
        result.Truncated = ordered.Count > top;
        int rank = 0;
        foreach (var cur in ordered.Take(top))
        {
            // A blank name shows as '(Unknown)', as for an id with no matching row in the
            // left-joined table.
            var row = new AnalysisBreakdownRow
            {
                Key = cur.GKey,
                Name = string.IsNullOrWhiteSpace(cur.GName) ? "(Unknown)" : cur.GName!,
                Code = cur.GCode,
                Current = cur.ToFigures(),
                Rank = ++rank,
            };
            // Share of the period's total net sales, 2 decimals: 2,500 of 10,000 gives 25. A
            // positive group can exceed 100 when other groups are negative; a zero total gives 0.
            row.SharePercent = result.Total.NetSales != 0 ? Math.Round(row.Current.NetSales / result.Total.NetSales * 100, 2) : 0;
            if (previous != null)
            {
                // A group missing from the comparison gets zeroed figures, and so a null growth.
                row.Compare = previous.TryGetValue(cur.GKey, out var prev) ? prev.ToFigures() : new AnalysisFigures();
                row.GrowthPercent = Growth(row.Current.NetSales, row.Compare.NetSales);
            }
            result.Rows.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Change relative to the absolute previous value, 1 decimal; null when previous is zero. From
    /// −100 to 50 gives (50 − (−100)) / 100 × 100 = 150.
    /// </summary>
    private static decimal? Growth(decimal current, decimal previous) =>
        previous != 0 ? Math.Round((current - previous) / Math.Abs(previous) * 100, 1) : null;

    /// <summary>
    /// Cross-tab of one measure by a row and a column dimension, Month columns by default. When
    /// both are the same, the column switches to Branch for a time row or Month otherwise, since a
    /// dimension against itself only fills the diagonal.
    /// </summary>
    public async Task<AnalysisPivot> GetPivotAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var rowDim = request.Dimension;
        var colDim = request.ColumnDimension ?? AnalysisDimension.Month;
        if (colDim == rowDim) colDim = IsTime(rowDim) ? AnalysisDimension.Branch : AnalysisDimension.Month;
        // Top limits pivot rows only; columns are limited by MaxPivotColumns.
        var top = Math.Clamp(request.Top, 1, 500);

        var pivot = new AnalysisPivot
        {
            Period = PeriodInfo(from, to),
            RowDimension = rowDim, ColumnDimension = colDim, Measure = request.Measure,
        };

        // Cells come from grouping by both dimensions; per-row and per-column totals come from
        // separate single-dimension queries, the column one returning its keys in GKey.
        var cells = await AggregateAsync(from, to, branchIds, request.IncludeTax, rowDim, colDim);
        var rowTotals = await AggregateAsync(from, to, branchIds, request.IncludeTax, rowDim, null);
        var colTotals = await AggregateAsync(from, to, branchIds, request.IncludeTax, colDim, null);
        // The grand total covers all data, including rows and columns later cut from the grid.
        pivot.GrandTotal = (await TotalAsync(from, to, branchIds, request.IncludeTax)).Value(request.Measure);

        // Time rows run chronologically, the rest rank by net sales; keep the top ones.
        var rowAgg = IsTime(rowDim)
            ? rowTotals.OrderBy(a => a.GKey).ToList()
            : rowTotals.OrderByDescending(a => a.GrossSales - a.Returns).ThenBy(a => a.GName).ToList();
        // Truncated is set before the cut; the column checks below can only add to it.
        pivot.Truncated = rowAgg.Count > top;
        rowAgg = rowAgg.Take(top).ToList();

        List<AnalysisPivotHeader> colHeaders;
        // Time columns are dense bucket keys, so empty periods still appear: a month pivot over 1
        // Jan–31 Dec gives 12 columns.
        if (IsTime(colDim))
        {
            colHeaders = BucketKeys(colDim, from, to)
                .Select(k => new AnalysisPivotHeader { Key = k, Name = TimeLabel(colDim, k) })
                .ToList();
        }
        else
        {
            // Non-time columns are ranked by net sales, ties by name, and cut to MaxPivotColumns.
            var colAgg = colTotals
                .OrderByDescending(a => a.GrossSales - a.Returns).ThenBy(a => a.GName)
                .ToList();
            // Ored in so a row truncation already recorded is kept.
            pivot.Truncated |= colAgg.Count > MaxPivotColumns;
            colHeaders = colAgg.Take(MaxPivotColumns)
                .Select(a => new AnalysisPivotHeader { Key = a.GKey, Name = string.IsNullOrWhiteSpace(a.GName) ? "(Unknown)" : a.GName! })
                .ToList();
        }
        // Caps time headers too: a daily pivot over 60 days keeps the first 36 days and sets
        // Truncated.
        if (colHeaders.Count > MaxPivotColumns)
        {
            pivot.Truncated = true;
            colHeaders = colHeaders.Take(MaxPivotColumns).ToList();
        }

        pivot.Rows = rowAgg.Select(a => new AnalysisPivotHeader { Key = a.GKey, Name = string.IsNullOrWhiteSpace(a.GName) ? "(Unknown)" : a.GName! }).ToList();
        pivot.Columns = colHeaders;

        // Cells whose row or column was cut are dropped, so when Truncated is set the visible
        // cells don't add up to the grand total.
        var rowKeys = pivot.Rows.Select(r => r.Key).ToHashSet();
        var colKeys = colHeaders.Select(c => c.Key).ToHashSet();
        foreach (var cell in cells.Where(a => rowKeys.Contains(a.GKey) && colKeys.Contains(a.CKey)))
        {
            // Cells maps row key to column key to value; combinations without data stay absent
            // rather than zero.
            if (!pivot.Cells.TryGetValue(cell.GKey, out var bucket)) pivot.Cells[cell.GKey] = bucket = new();
            bucket[cell.CKey] = cell.ToFigures().Value(request.Measure);
        }
        // Row totals cover all columns of the row, including columns cut from the grid.
        foreach (var t in rowAgg) pivot.RowTotals[t.GKey] = t.ToFigures().Value(request.Measure);
        // Keyed by GKey because colTotals was grouped with the column dimension in the row
        // position.
        foreach (var t in colTotals.Where(a => colKeys.Contains(a.GKey))) pivot.ColumnTotals[t.GKey] = t.ToFigures().Value(request.Measure);

        return pivot;
    }

    /// <summary>
    /// Outstanding and aging are as at the period end (and the comparison end); credit sales,
    /// collection speed, the trend and collections by dimension cover each window's own
    /// transactions.
    /// </summary>
    public async Task<ReceivablesAnalysis> GetReceivablesAsync(ReceivablesRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var compare = ComparisonRange(from, to, request.CompareMode);
        // Aging interval in days clamped to 1–365 before it reaches the receivables repository and
        // the bucket labels.
        int interval = Math.Clamp(request.AgingInterval, 1, 365);
        var grain = TrendGrain(from, to);

        var result = new ReceivablesAnalysis
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = compare.HasValue ? PeriodInfo(compare.Value.From, compare.Value.To) : null,
            TrendGrain = grain,
            CollectionDimension = request.CollectionDimension,
        };

        // One open-item list feeds the figures, aging and top debtors, so those three agree with
        // each other.
        var openNow = await OpenItemsAsync(to, branchIds, interval);
        result.Current = await ReceivablesFiguresAsync(from, to, branchIds, openNow);

        List<OpenItemRow>? openThen = null;
        if (compare.HasValue)
        {
            // Comparison open items are taken as at the comparison window's last day.
            openThen = await OpenItemsAsync(compare.Value.To, branchIds, interval);
            result.Compare = await ReceivablesFiguresAsync(compare.Value.From, compare.Value.To, branchIds, openThen);
        }

        // Aging buckets as labelled by the party balance report; bucket 0 is not yet due.
        var brackets = PartyBalanceReportRepository.BucketLabels(interval);
        // One row per label; the comparison amount uses the same bucket index on the comparison
        // list.
        for (int b = 0; b < brackets.Length; b++)
        {
            // Items whose Bucket equals b; each aging row gets their rounded balance sum and
            // document count.
            var inBucket = openNow.Where(i => i.Bucket == b).ToList();
            result.Aging.Add(new AgingBucketRow
            {
                Bucket = b, Label = b == 0 ? "Not yet due" : brackets[b],
                Amount = Math.Round(inBucket.Sum(i => i.Balance), 2),
                Documents = inBucket.Count,
                CompareAmount = openThen == null ? null
                    : Math.Round(openThen.Where(i => i.Bucket == b).Sum(i => i.Balance), 2),
            });
        }

        // Groups current open items by party; name and code come from the party's first item,
        // Overdue sums only items past due, and OldestDaysOverdue is the largest days overdue. The
        // 15 largest outstanding balances are kept.
        result.TopDebtors = openNow
            .GroupBy(i => i.PartyId)
            .Select(g => new TopDebtorRow
            {
                CustomerId = g.Key,
                Name = g.First().PartyName ?? "", Code = g.First().PartyCode,
                Outstanding = Math.Round(g.Sum(i => i.Balance), 2),
                Overdue = Math.Round(g.Where(i => i.DaysOverdue > 0).Sum(i => i.Balance), 2),
                OldestDaysOverdue = g.Max(i => i.DaysOverdue),
            })
            .OrderByDescending(r => r.Outstanding).Take(15)
            .ToList();

        // The trend uses the period's grain and dense buckets, independent of the comparison mode.
        result.Trend = await ReceivablesTrendAsync(from, to, grain, branchIds, interval);

        // Collections by the selected dimension, with the same series for the comparison
        // window so both sides line up row by row; rows only the comparison had are
        // appended so nothing that was collected disappears from the picture.
        var collections = await CollectionsByAsync(from, to, branchIds, request.CollectionDimension);
        // Keyed by the same Key so each current row finds its comparison amount.
        var previous = compare.HasValue
            ? (await CollectionsByAsync(compare.Value.From, compare.Value.To, branchIds, request.CollectionDimension))
                .ToDictionary(c => c.Key, c => (c.Name, c.Amount))
            : null;
        // Share is of the current total over all keys: 300 of 1,200 gives 25.0.
        decimal total = collections.Sum(c => c.Amount);
        // Sorted by current amount, largest first. A key absent from the comparison shows 0
        // collected there and null growth; a comparison amount of 0 also gives null growth.
        result.Collections = collections.OrderByDescending(c => c.Amount).Select(c => new CollectionRow
        {
            Key = c.Key, Name = c.Name,
            Collected = Math.Round(c.Amount, 2),
            CompareCollected = previous != null ? Math.Round(previous.TryGetValue(c.Key, out var p) ? p.Amount : 0, 2) : null,
            GrowthPercent = previous != null && previous.TryGetValue(c.Key, out var prevAmount) ? Growth(c.Amount, prevAmount.Amount) : null,
            SharePercent = total != 0 ? Math.Round(c.Amount / total * 100, 1) : 0,
        }).ToList();
        if (previous != null)
        {
            // Keys collected only in the comparison window are appended after the sorted rows with
            // Collected left at its default; zero comparison amounts are skipped.
            foreach (var (key, prev) in previous.Where(p => !collections.Any(c => c.Key == p.Key) && p.Value.Amount != 0))
                result.Collections.Add(new CollectionRow { Key = key, Name = prev.Name, CompareCollected = Math.Round(prev.Amount, 2) });
        }

        return result;
    }

    /// <summary>
    /// Delegates to the receivables report repository with an as-at date and interval; that
    /// repository decides buckets, balances and days overdue.
    /// </summary>
    private Task<List<OpenItemRow>> OpenItemsAsync(DateTime asOf, List<int> branchIds, int interval) =>
        _receivables.GetAgingDetailsAsync(new PartyReportFilter { AsOfDate = asOf, AgingInterval = interval }, branchIds);

    /// <summary>
    /// Summary figures for one window. Outstanding comes from the open-item list (as at the
    /// window end); collected/credit-sales/DSO are for the window's own transactions.
    /// </summary>
    private async Task<ReceivablesFigures> ReceivablesFiguresAsync(DateTime from, DateTime to, List<int> branchIds, List<OpenItemRow> open)
    {
        // Outstanding and Overdue come from the supplied open items and are filled even with no
        // branches; only the SQL-based figures below are skipped then.
        var figures = new ReceivablesFigures
        {
            Outstanding = Math.Round(open.Sum(i => i.Balance), 2),
            Overdue = Math.Round(open.Where(i => i.DaysOverdue > 0).Sum(i => i.Balance), 2),
            Collections = await CollectionsAsync(from, to, branchIds),
        };
        if (!branchIds.Any()) return figures;

        // One parameter object is shared by both queries below.
        var range = new
        {
            BranchIds = branchIds, FromDate = from.Date, ToDateExclusive = to.Date.AddDays(1),
            Statuses = ReceivableInvoiceStatuses,
            Confirmed = PaymentConfirmed,
        };

        // Credit sales are invoices with InvoiceMode 2, at their amount including tax and
        // converted by ExchangeRate, regardless of the includeTax option.
        SqlQuery = @"
SELECT COALESCE(SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`), 0) FROM `TblInvoiceMaster` m
WHERE m.`Status` IN @Statuses AND m.`InvoiceMode` = 2 /* Credit */ AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive;";
        figures.CreditSales = Math.Round(await ExecuteScalarAsync<decimal>(SqlQuery, range), 2);

        // Average days from invoice to receipt, weighted by the amount received.
        SqlQuery = @"
SELECT COALESCE(SUM(a.`Amount` * a.`Days`) / NULLIF(SUM(a.`Amount`), 0), 0) FROM (
    SELECT (d.`PayAmount` - d.`WriteOffAmount`) * p.`ExchangeRate` AS Amount,
           GREATEST(DATEDIFF(p.`VchDateTime`, x.`VchDateTime`), 0) AS Days
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `TblInvoiceMaster` x ON x.`Id` = d.`InvoiceId`
    WHERE p.`Status` = @Confirmed AND p.`BranchId` IN @BranchIds
      AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
) a;";
        // Amount-weighted mean of days from invoice date to payment date, negatives floored at 0.
        // 100 collected after 10 days and 300 after 30 days give (1,000 + 9,000) / 400 = 25.0; no
        // receipts gives 0.
        figures.AverageDaysToCollect = Math.Round(await ExecuteScalarAsync<decimal>(SqlQuery, range), 1);

        // Days sales outstanding is outstanding divided by average daily credit sales. 30,000
        // outstanding against 90,000 credit sales over 30 days gives 30,000 / 3,000 = 10; no
        // credit sales gives 0.
        int days = (to - from).Days + 1;
        figures.DaysSalesOutstanding = figures.CreditSales > 0 ? Math.Round(figures.Outstanding / (figures.CreditSales / days), 0) : 0;
        return figures;
    }

    /// <summary>
    /// Outstanding balance at the end of each bucket: the open items before the period,
    /// plus what was invoiced, less what was settled.
    /// </summary>
    private async Task<List<ReceivablesTrendPoint>> ReceivablesTrendAsync(DateTime from, DateTime to,
        AnalysisDimension grain, List<int> branchIds, int interval)
    {
        // Dense bucket list; with no branches each bucket comes back labelled with zero amounts.
        var keys = BucketKeys(grain, from, to);
        if (!branchIds.Any()) return keys.Select(k => new ReceivablesTrendPoint { Label = TimeLabel(grain, k) }).ToList();

        // Opening balance is the open items as at the day before the period starts.
        var open = await OpenItemsAsync(from.AddDays(-1), branchIds, interval);
        decimal opening = open.Sum(i => i.Balance);

        // The time key expression reads f.DocDate, so both queries alias their date column
        // DocDate, and their keys line up with BucketKeys.
        string bucket = Dimension(grain).Key;
        var param = new
        {
            BranchIds = branchIds, FromDate = from.Date, ToDateExclusive = to.Date.AddDays(1),
            Statuses = ReceivableInvoiceStatuses, Confirmed = PaymentConfirmed, OpeningActive = OpeningBalanceActive,
        };

        // Credit invoices and customer opening balances raised in each bucket.
        SqlQuery = @"
SELECT " + bucket + @" AS GKey, SUM(f.`Amount`) AS Amount FROM (
    SELECT m.`VchDateTime` AS DocDate, m.`TotalAmountWithTax` * m.`ExchangeRate` AS Amount
    FROM `TblInvoiceMaster` m
    WHERE m.`Status` IN @Statuses AND m.`InvoiceMode` = 2 /* Credit */ AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
    UNION ALL
    SELECT o.`VchDateTime`, o.`Amount` * o.`ExchangeRate`
    FROM `TblCustomerOpeningBalance` o
    WHERE o.`Status` = @OpeningActive AND o.`Amount` > 0 AND o.`BranchId` IN @BranchIds AND o.`VchDateTime` >= @FromDate AND o.`VchDateTime` < @ToDateExclusive
) f
GROUP BY GKey;";
        // Amounts raised per bucket: qualifying credit invoices plus positive active opening
        // balances dated in the period.
        var invoiced = (await GetDataListAsync<BucketAmount>(SqlQuery, param))
            .ToDictionary(r => r.GKey, r => r.Amount);

        SqlQuery = @"
SELECT " + bucket + @" AS GKey, SUM(f.`Amount`) AS Amount FROM (
    SELECT p.`VchDateTime` AS DocDate, d.`PayAmount` * x.`ExchangeRate` AS Amount
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `TblInvoiceMaster` x ON x.`Id` = d.`InvoiceId`
    WHERE p.`Status` = @Confirmed AND x.`Status` IN @Statuses AND x.`BranchId` IN @BranchIds
      AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
    UNION ALL
    SELECT p.`VchDateTime`, d.`PayAmount` * x.`ExchangeRate`
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `TblCustomerOpeningBalance` x ON x.`Id` = d.`OpeningBalanceId`
    WHERE p.`Status` = @Confirmed AND x.`Status` = @OpeningActive AND x.`BranchId` IN @BranchIds
      AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
) f
GROUP BY GKey;";
        // Settled per bucket: payment detail amounts against qualifying invoices or active opening
        // balances, dated by the payment and converted with the invoice's or opening balance's
        // ExchangeRate.
        var settled = (await GetDataListAsync<BucketAmount>(SqlQuery, param))
            .ToDictionary(r => r.GKey, r => r.Amount);

        var points = new List<ReceivablesTrendPoint>();
        // Example: opening 1,000, then +500 −200 gives 1,300, then +0 −1,600 gives −300, shown as
        // 0, and the next bucket continues from −300.
        decimal running = opening;
        foreach (var key in keys)
        {
            decimal inv = invoiced.GetValueOrDefault(key);
            decimal paid = settled.GetValueOrDefault(key);
            running += inv - paid;
            points.Add(new ReceivablesTrendPoint
            {
                Label = TimeLabel(grain, key),
                Invoiced = Math.Round(inv, 2), Settled = Math.Round(paid, 2),
                // The running balance is never shown below zero.
                Outstanding = Math.Round(Math.Max(running, 0), 2),
            });
        }
        return points;
    }

    /// <summary>
    /// Confirmed receipts in the period by a dimension: invoice settlements and opening-balance
    /// settlements net of write-offs, less customer credit used, plus advances / excess.
    /// </summary>
    private async Task<List<CollectionAggregate>> CollectionsByAsync(DateTime from, DateTime to,
        List<int> branchIds, CollectionDimension dimension)
    {
        // No branches returns no rows without querying.
        if (!branchIds.Any()) return [];

        // For the salesperson grouping the inner query already supplies key and name, so no join
        // is needed; payments without a pay mode are keyed '0'.
        var (key, name, join) = dimension switch
        {
            CollectionDimension.Branch => ("CAST(f.`BranchId` AS CHAR)", "b.`Name`", JoinBranch),
            CollectionDimension.PaymentMethod => ("CAST(COALESCE(f.`PayModeId`, 0) AS CHAR)", "COALESCE(pm.`ModeName`, '(Credit only)')",
                "LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = f.`PayModeId`"),
            CollectionDimension.Customer => ("CAST(f.`CustomerId` AS CHAR)", "c.`ClientName`", JoinClient),
            _ => ("f.`SalesmanKey`", "f.`SalesmanName`", ""),
        };

        // Four signed parts are summed per key: invoice settlements net of write-offs,
        // opening-balance settlements net of write-offs, customer credit applied (negative) and
        // advance or excess amounts. Under the salesperson grouping the last three form their own
        // rows keyed 'opening', 'credit' and 'excess'. HAVING drops groups whose total rounds to
        // 0.00.
        SqlQuery = $@"
SELECT {key} AS `Key`, COALESCE({name}, '(Unknown)') AS Name, SUM(f.`Amount`) AS Amount FROM (
    SELECT p.`BranchId`, p.`PayModeId`, p.`CustomerId`,
           CAST(COALESCE(x.`SalesManId`, 0) AS CHAR) AS SalesmanKey, COALESCE(e.`Name`, '(No salesperson)') AS SalesmanName,
           (d.`PayAmount` - d.`WriteOffAmount`) * p.`ExchangeRate` AS Amount
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    INNER JOIN `TblInvoiceMaster` x ON x.`Id` = d.`InvoiceId`
    LEFT JOIN `TblEmployee` e ON e.`Id` = x.`SalesManId`
    WHERE {PaymentInRange}
    UNION ALL
    SELECT p.`BranchId`, p.`PayModeId`, p.`CustomerId`, 'opening', '(Opening balances)',
           (d.`PayAmount` - d.`WriteOffAmount`) * p.`ExchangeRate`
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    WHERE d.`OpeningBalanceId` IS NOT NULL AND {PaymentInRange}
    UNION ALL
    SELECT p.`BranchId`, p.`PayModeId`, p.`CustomerId`, 'credit', '(Customer credit used)', -p.`CreditApplied` * p.`ExchangeRate`
    FROM `TblCustomerPaymentMaster` p
    WHERE p.`CreditApplied` <> 0 AND {PaymentInRange}
    UNION ALL
    SELECT p.`BranchId`, p.`PayModeId`, p.`CustomerId`, 'excess', '(Advance / excess)', p.`ExcessAmount` * p.`ExchangeRate`
    FROM `TblCustomerPaymentMaster` p
    WHERE p.`ExcessAmount` <> 0 AND {PaymentInRange}
) f
{join}
GROUP BY `Key`, Name
HAVING ABS(SUM(f.`Amount`)) > 0.004;";
        return (await GetDataListAsync<CollectionAggregate>(SqlQuery, new
        {
            Confirmed = PaymentConfirmed,
            BranchIds = branchIds,
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
        })).ToList();
    }


    /// <summary>
    /// Classifies one dimension's groups into A, B and C by their cumulative share of positive net
    /// sales.
    /// </summary>
    public async Task<AbcAnalysis> GetAbcAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;

        var aggregates = await AggregateAsync(from, to, branchIds, request.IncludeTax, request.Dimension, null);
        // Net sales largest first, ties by name; ToFigures is computed once per group.
        var ordered = aggregates
            .Select(a => new { Agg = a, Figures = a.ToFigures() })
            .OrderByDescending(x => x.Figures.NetSales).ThenBy(x => x.Agg.GName)
            .ToList();
        // Only positive net sales form the 100% base; zero and negative groups are classed '–' and
        // get no share.
        decimal positiveTotal = ordered.Where(x => x.Figures.NetSales > 0).Sum(x => x.Figures.NetSales);

        var result = new AbcAnalysis
        {
            Period = PeriodInfo(from, to),
            Dimension = request.Dimension,
            ThresholdA = AbcThresholdA,
            ThresholdB = AbcThresholdB,
        };
        // Example: net sales 500, 300, 150, 50 (total 1,000) give shares 50, 30, 15, 5 and
        // cumulative-before values 0, 50, 80, 95, so classes A, A, B, C.
        decimal runningBefore = 0;
        foreach (var x in ordered)
        {
            var row = new AbcRow
            {
                Rank = result.Rows.Count + 1,
                Key = x.Agg.GKey,
                Name = string.IsNullOrWhiteSpace(x.Agg.GName) ? "(Unknown)" : x.Agg.GName!,
                Code = x.Agg.GCode,
                NetSales = x.Figures.NetSales,
                GrossProfit = x.Figures.GrossProfit,
            };
            if (x.Figures.NetSales > 0 && positiveTotal > 0)
            {
                // An entry is classed by the cumulative share before it, so the one that
                // crosses a threshold still takes the higher class.
                decimal runningAfter = runningBefore + x.Figures.NetSales / positiveTotal * 100;
                row.SharePercent = Math.Round(x.Figures.NetSales / positiveTotal * 100, 2);
                // Capped at 100 in case the summed shares overshoot slightly.
                row.CumulativePercent = Math.Round(Math.Min(runningAfter, 100), 2);
                row.Class = runningBefore < AbcThresholdA ? "A" : runningBefore < AbcThresholdB ? "B" : "C";
                runningBefore = runningAfter;
            }
            else row.Class = "–";
            result.Rows.Add(row);
        }

        // Summaries use all rows before the MaxAbcRows cut. A, B and C are always listed and '–'
        // only when some group has it; counts are percentages of all groups, '–' included.
        int total = result.Rows.Count;
        result.Classes = new[] { "A", "B", "C", "–" }
            .Select(c =>
            {
                var rowsInClass = result.Rows.Where(r => r.Class == c).ToList();
                return new AbcClassSummary
                {
                    Class = c,
                    Count = rowsInClass.Count,
                    CountPercent = total > 0 ? Math.Round((decimal)rowsInClass.Count / total * 100, 1) : 0,
                    NetSales = rowsInClass.Sum(r => r.NetSales),
                    SharePercent = positiveTotal > 0 && c != "–" ? Math.Round(rowsInClass.Sum(r => r.NetSales) / positiveTotal * 100, 1) : 0,
                };
            })
            .Where(s => s.Count > 0 || s.Class != "–")
            .ToList();

        // Only the detail list is cut; Classes already reflects every group.
        if (result.Rows.Count > MaxAbcRows)
        {
            result.Rows = result.Rows.Take(MaxAbcRows).ToList();
        }
        return result;
    }

    /// <summary>
    /// Classifies customers by comparing their sales in the period with a comparison window.
    /// </summary>
    public async Task<RetentionAnalysis> GetRetentionAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var mode = request.CompareMode == AnalysisCompareMode.None ? AnalysisCompareMode.SamePeriodBefore : request.CompareMode;
        // CompareMode None is replaced by SamePeriodBefore just above, so a window exists.
        var compare = ComparisonRange(from, to, mode)!.Value;

        var result = new RetentionAnalysis
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = PeriodInfo(compare.From, compare.To),
        };
        // The result keeps its period labels and empty lists when there are no branches.
        if (!branchIds.Any()) return result;

        // Per-customer aggregates for both windows keyed by the customer id as text.
        var now = (await AggregateAsync(from, to, branchIds, request.IncludeTax, AnalysisDimension.Customer, null))
            .ToDictionary(a => a.GKey);
        var then = (await AggregateAsync(compare.From, compare.To, branchIds, request.IncludeTax, AnalysisDimension.Customer, null))
            .ToDictionary(a => a.GKey);

        // First and last qualifying invoice per customer over all history up to the period end,
        // not limited to either window.
        SqlQuery = @"
SELECT m.`CustomerId`, MIN(m.`VchDateTime`) AS FirstInvoice, MAX(m.`VchDateTime`) AS LastInvoice
FROM `TblInvoiceMaster` m
WHERE m.`Status` IN @Statuses AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` < @ToDateExclusive
GROUP BY m.`CustomerId`;";
        // Keyed by the id's string form to match the CAST(... AS CHAR) keys of the Customer
        // dimension.
        var history = (await GetDataListAsync<CustomerHistory>(SqlQuery, new
        {
            Statuses = ReceivableInvoiceStatuses,
            BranchIds = branchIds,
            ToDateExclusive = to.Date.AddDays(1),
        })).ToDictionary(h => h.CustomerId.ToString());

        // Union of customers seen in either window; those with no sales invoice in both, only
        // returns or cancellations, are skipped.
        foreach (var key in now.Keys.Union(then.Keys))
        {
            now.TryGetValue(key, out var cur);
            then.TryGetValue(key, out var prev);
            bool invoicedNow = cur?.Invoices > 0;
            bool invoicedBefore = prev?.Invoices > 0;
            if (!invoicedNow && !invoicedBefore) continue;

            history.TryGetValue(key, out var h);
            // Checked in order: no invoice now gives Lapsed; first-ever invoice on or after from
            // gives New; invoiced now but not in the comparison window gives Returning; otherwise
            // Retained.
            RetentionStatus status =
                !invoicedNow ? RetentionStatus.Lapsed :
                h != null && h.FirstInvoice.Date >= from ? RetentionStatus.New :
                !invoicedBefore ? RetentionStatus.Returning :
                RetentionStatus.Retained;

            // Name and code come from the current aggregate, or from the comparison one for lapsed
            // customers.
            var source = cur ?? prev!;
            result.Customers.Add(new RetentionCustomerRow
            {
                CustomerId = int.TryParse(key, out var id) ? id : 0,
                Name = string.IsNullOrWhiteSpace(source.GName) ? "(Unknown)" : source.GName!,
                Code = source.GCode,
                Status = status,
                NetSales = cur?.ToFigures().NetSales ?? 0,
                CompareNetSales = prev?.ToFigures().NetSales ?? 0,
                FirstInvoiceDate = h?.FirstInvoice,
                LastInvoiceDate = h?.LastInvoice,
            });
        }

        // One summary per RetentionStatus member, including statuses with no customers.
        result.Summary = Enum.GetValues<RetentionStatus>()
            .Select(s => new RetentionStatusSummary
            {
                Status = s,
                Customers = result.Customers.Count(c => c.Status == s),
                NetSales = result.Customers.Where(c => c.Status == s).Sum(c => c.NetSales),
                CompareNetSales = result.Customers.Where(c => c.Status == s).Sum(c => c.CompareNetSales),
            })
            .ToList();

        // Of the customers invoiced in the comparison window, the share who invoiced again in the period.
        int comparePopulation = result.Customers.Count(c => c.Status == RetentionStatus.Retained || c.Status == RetentionStatus.Lapsed);
        // Example: 30 retained and 10 lapsed give 30 / 40 × 100 = 75.0; no retained or lapsed
        // customers gives 0.
        int retainedCount = result.Customers.Count(c => c.Status == RetentionStatus.Retained);
        result.RetentionPercent = comparePopulation > 0 ? Math.Round((decimal)retainedCount / comparePopulation * 100, 1) : 0;

        // Lapsed customers first, ranked by comparison sales, then the rest by current sales; the
        // cap applies after the summary and percentage are computed.
        result.Customers = result.Customers
            .OrderBy(c => c.Status != RetentionStatus.Lapsed ? 1 : 0)
            .ThenByDescending(c => c.Status == RetentionStatus.Lapsed ? c.CompareNetSales : c.NetSales)
            .Take(MaxAbcRows)
            .ToList();

        return result;
    }

    /// <summary>
    /// Journal movements on income and expense accounts, per trend bucket and account.
    /// </summary>
    private async Task<List<AccountBucket>> ProfitMovementsAsync(DateTime from, DateTime to,
        AnalysisDimension grain, List<int> branchIds)
    {
        // No branches returns no rows without querying.
        if (!branchIds.Any()) return [];

        // Sums debits and credits per bucket and account for the two profit master types; the
        // bucket key reads the DocDate alias, as in the sales facts.
        SqlQuery = @"
SELECT " + Dimension(grain).Key + @" AS GKey, a.`Id` AS AccId, a.`AccNumber`, a.`AccName`, a.`AccTypeId`, at.`TypeName`, at.`MasterType`, at.`ValueIncreaseBy`,
       SUM(f.`DrAmount`) AS Dr, SUM(f.`CrAmount`) AS Cr
FROM (
    SELECT je.`TranDate` AS DocDate, je.`AccId`, je.`DrAmount`, je.`CrAmount`
    FROM `TblJournalEntry` je
    WHERE je.`BranchId` IN @BranchIds AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive
) f
INNER JOIN `TblAccount` a ON a.`Id` = f.`AccId`
INNER JOIN `TblAccountTypes` at ON at.`Id` = a.`AccTypeId`
WHERE at.`MasterType` IN @ProfitMasterTypes
GROUP BY GKey, a.`Id`, a.`AccNumber`, a.`AccName`, a.`AccTypeId`, at.`TypeName`, at.`MasterType`, at.`ValueIncreaseBy`;";
        return (await GetDataListAsync<AccountBucket>(SqlQuery, new
        {
            BranchIds = branchIds,
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
            ProfitMasterTypes = new[] { MasterTypeIncome, MasterTypeExpense },
        })).ToList();
    }

    /// <summary>
    /// Each account's natural movement goes to one line: income types to Income unless it is the
    /// other-income type; the rest to CostOfSales for the COGS type, OtherExpenses for the
    /// other-expense type, else OperatingExpenses. Sums stay unrounded until the end.
    /// </summary>
    private static ProfitFigures ToProfit(IEnumerable<AccountBucket> rows)
    {
        var f = new ProfitFigures();
        foreach (var acct in rows)
        {
            if (acct.MasterType == MasterTypeIncome)
            {
                if (acct.AccTypeId == AccTypeOtherIncome) f.OtherIncome += acct.Natural;
                else f.Income += acct.Natural;
            }
            else
            {
                if (acct.AccTypeId == AccTypeCogs) f.CostOfSales += acct.Natural;
                else if (acct.AccTypeId == AccTypeOtherExpense) f.OtherExpenses += acct.Natural;
                else f.OperatingExpenses += acct.Natural;
            }
        }
        f.Income = Math.Round(f.Income, 2);
        f.CostOfSales = Math.Round(f.CostOfSales, 2);
        f.OperatingExpenses = Math.Round(f.OperatingExpenses, 2);
        f.OtherIncome = Math.Round(f.OtherIncome, 2);
        f.OtherExpenses = Math.Round(f.OtherExpenses, 2);
        return f;
    }

    /// <summary>
    /// Accounts shown in the per-account expense list: expense master type except cost of sales.
    /// </summary>
    private static bool IsExpenseAccount(AccountBucket r) => r.MasterType == MasterTypeExpense && r.AccTypeId != AccTypeCogs;

    /// <summary>
    /// Profit figures from journal entries: period and comparison totals, a per-bucket trend, and a
    /// per-account expense list.
    /// </summary>
    public async Task<ProfitAnalysis> GetProfitAsync(AnalysisRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var compare = ComparisonRange(request);
        var grain = TrendGrain(from, to);

        // Rows are per bucket and account; every total below re-aggregates them through ToProfit.
        var current = await ProfitMovementsAsync(from, to, grain, branchIds);
        var compareRaw = compare.HasValue ? await ProfitMovementsAsync(compare.Value.From, compare.Value.To, grain, branchIds) : null;

        var result = new ProfitAnalysis
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = compare.HasValue ? PeriodInfo(compare.Value.From, compare.Value.To) : null,
            TrendGrain = grain,
            Current = ToProfit(current),
            Compare = compareRaw == null ? null : ToProfit(compareRaw),
        };

        var keys = BucketKeys(grain, from, to);
        var compareKeys = compare.HasValue ? BucketKeys(grain, compare.Value.From, compare.Value.To) : null;
        // Trend bucket i pairs with comparison bucket i by position; buckets past the comparison's
        // length get 0 comparison profit.
        for (int i = 0; i < keys.Count; i++)
        {
            var bucket = ToProfit(current.Where(r => r.GKey == keys[i]));
            result.Trend.Add(new ProfitTrendPoint
            {
                Label = TimeLabel(grain, keys[i]),
                Income = bucket.Income + bucket.OtherIncome,
                Expenses = bucket.CostOfSales + bucket.OperatingExpenses + bucket.OtherExpenses,
                NetProfit = bucket.NetProfit,
                CompareNetProfit = compareKeys != null && i < compareKeys.Count
                    ? ToProfit(compareRaw!.Where(r => r.GKey == compareKeys[i])).NetProfit : 0,
            });
        }

        // Per-account totals over all buckets, keeping the first row for the account's details.
        var byAccount = current.Where(IsExpenseAccount)
            .GroupBy(r => r.AccId).ToDictionary(g => g.Key, g => (Row: g.First(), Amount: g.Sum(r => r.Natural)));
        var compareByAccount = compareRaw?.Where(IsExpenseAccount)
            .GroupBy(r => r.AccId).ToDictionary(g => g.Key, g => (Row: g.First(), Amount: g.Sum(r => r.Natural)));
        // The share base is operating plus other expenses, which are the accounts IsExpenseAccount
        // keeps.
        decimal totalExpense = result.Current.OperatingExpenses + result.Current.OtherExpenses;
        // Accounts from either window; one found only in the comparison shows Amount 0 beside its
        // comparison figures.
        foreach (var accountId in byAccount.Keys.Union(compareByAccount?.Keys ?? Enumerable.Empty<int>()))
        {
            bool present = byAccount.TryGetValue(accountId, out var cur);
            (AccountBucket Row, decimal Amount) prev = default;
            bool inPrev = compareByAccount != null && compareByAccount.TryGetValue(accountId, out prev);
            var acct = present ? cur.Row : prev.Row;
            var amount = present ? Math.Round(cur.Amount, 2) : 0m;
            // Skips accounts whose amount rounds to zero in both windows.
            if (amount == 0 && (!inPrev || Math.Round(prev.Amount, 2) == 0)) continue;
            result.Expenses.Add(new ExpenseAccountRow
            {
                AccId = accountId, AccNumber = acct.AccNumber, AccName = acct.AccName ?? "", TypeName = acct.TypeName ?? "",
                Amount = amount,
                CompareAmount = compareByAccount != null ? Math.Round(inPrev ? prev.Amount : 0, 2) : null,
                GrowthPercent = compareByAccount != null ? Growth(amount, inPrev ? prev.Amount : 0) : null,
                SharePercent = totalExpense != 0 ? Math.Round(amount / totalExpense * 100, 1) : 0,
                PercentOfIncome = result.Current.Income != 0 ? Math.Round(amount / result.Current.Income * 100, 1) : 0,
            });
        }
        // Largest current expense first.
        result.Expenses = result.Expenses.OrderByDescending(e => e.Amount).ToList();

        return result;
    }

    // ------------------------------------------------------------------ Purchases

    private static string PurchaseFactSql(bool includeTax)
    {
        // Bill lines add to Purchases with positive base-unit Qty, vendor credit lines to Returns
        // with negative Qty. DocDate, BranchId and ItemId keep the names the shared Dimension
        // fragments read, and BillId is NULL on credits so only bills are counted.
        string amount = includeTax ? "d.`LineAmountWithTax`" : "d.`LineTaxableAmount`";
        return $@"
SELECT m.`VchDateTime` AS DocDate, m.`BranchId`, m.`VendorId`, d.`ItemId`, m.`Id` AS BillId,
       {amount} * m.`ExchangeRate` AS Purchases, 0 AS Returns, d.`Qty` * COALESCE(iu.`Pack`, 1) AS Qty
FROM `TblBillDetail` d
INNER JOIN `TblBillMaster` m ON m.`Id` = d.`BillId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE m.`Status` IN @BillStatuses AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
UNION ALL
SELECT m.`VchDateTime`, m.`BranchId`, m.`VendorId`, d.`ItemId`, NULL,
       0, {amount} * m.`ExchangeRate`, -(d.`Qty` * COALESCE(iu.`Pack`, 1))
FROM `TblVendorCreditDetail` d
INNER JOIN `TblVendorCreditMaster` m ON m.`Id` = d.`VendorCreditId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE m.`Status` IN @CreditStatuses AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive";
    }

    /// <summary>
    /// Reuses the sales dimension SQL for item, category, brand and branch, which reads the same
    /// fact column names; vendors join TblClient as alias v. Any other value groups by month.
    /// </summary>
    private static DimensionSql PurchaseDimensionSql(PurchaseDimension d) => d switch
    {
        PurchaseDimension.Vendor => new("CAST(f.`VendorId` AS CHAR)", "v.`ClientName`", "v.`ClientCode`", "LEFT JOIN `TblClient` v ON v.`Id` = f.`VendorId`"),
        PurchaseDimension.Item => Dimension(AnalysisDimension.Item),
        PurchaseDimension.ItemCategory => Dimension(AnalysisDimension.ItemCategory),
        PurchaseDimension.ItemBrand => Dimension(AnalysisDimension.ItemBrand),
        PurchaseDimension.Branch => Dimension(AnalysisDimension.Branch),
        _ => Dimension(AnalysisDimension.Month),
    };

    /// <summary>
    /// Same shape as AggregateAsync for one optional dimension; without one it returns a single
    /// totals row.
    /// </summary>
    private async Task<List<PurchaseAggregate>> PurchaseAggregateAsync(DateTime from, DateTime to, List<int> branchIds, bool includeTax, PurchaseDimension? dimension)
    {
        if (!branchIds.Any()) return [];
        var dim = dimension.HasValue ? PurchaseDimensionSql(dimension.Value) : null;
        SqlQuery = $@"
SELECT {dim?.Key ?? "''"} AS GKey, {dim?.Name ?? "''"} AS GName, {dim?.Code ?? "NULL"} AS GCode,
       COALESCE(SUM(f.`Purchases`), 0) AS Purchases, COALESCE(SUM(f.`Returns`), 0) AS Returns, COALESCE(SUM(f.`Qty`), 0) AS Quantity,
       COUNT(DISTINCT f.`BillId`) AS Bills,
       COUNT(DISTINCT CASE WHEN f.`BillId` IS NOT NULL THEN f.`VendorId` END) AS Vendors
FROM ({PurchaseFactSql(includeTax)}) f
{string.Join("\n", dim?.Joins ?? [])}
{(dim != null ? "GROUP BY GKey, GName, GCode" : "")};";
        // The status arrays fill the placeholders PurchaseFactSql requires; the end bound is the
        // day after to.
        var rows = (await GetDataListAsync<PurchaseAggregate>(SqlQuery, new
        {
            FromDate = from.Date,
            ToDateExclusive = to.Date.AddDays(1),
            BranchIds = branchIds,
            BillStatuses = new[] { 2 },
            CreditStatuses = new[] { 2, 3, 4 },
        })).ToList();
        // Month keys get readable labels, e.g. '2024-03-01' becomes 'Mar 2024'.
        if (dimension == PurchaseDimension.Month)
        {
            foreach (var r in rows) r.GName = TimeLabel(AnalysisDimension.Month, r.GKey);
        }
        return rows;
    }

    /// <summary>
    /// Ranks purchases by one dimension with optional comparison; Month is listed chronologically,
    /// the rest by net purchases.
    /// </summary>
    public async Task<PurchaseAnalysis> GetPurchasesAsync(PurchaseRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var compare = ComparisonRange(from, to, request.CompareMode);
        // Top is clamped to 1–500.
        var top = Math.Clamp(request.Top, 1, 500);

        var result = new PurchaseAnalysis
        {
            Period = PeriodInfo(from, to),
            ComparePeriod = compare.HasValue ? PeriodInfo(compare.Value.From, compare.Value.To) : null,
            Dimension = request.Dimension,
            Total = (await PurchaseAggregateAsync(from, to, branchIds, request.IncludeTax, null)).FirstOrDefault()?.ToFigures() ?? new(),
        };

        var current = await PurchaseAggregateAsync(from, to, branchIds, request.IncludeTax, request.Dimension);
        Dictionary<string, PurchaseAggregate>? previous = null;
        if (compare.HasValue)
        {
            result.CompareTotal = (await PurchaseAggregateAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax, null)).FirstOrDefault()?.ToFigures() ?? new();
            previous = (await PurchaseAggregateAsync(compare.Value.From, compare.Value.To, branchIds, request.IncludeTax, request.Dimension)).ToDictionary(a => a.GKey);
        }

        var ordered = request.Dimension == PurchaseDimension.Month
            ? current.OrderBy(a => a.GKey).ToList()
            : current.OrderByDescending(a => a.Purchases - a.Returns).ThenBy(a => a.GName).ToList();

        // Set from the full count before the top cut.
        result.Truncated = ordered.Count > top;
        int rank = 0;
        foreach (var cur in ordered.Take(top))
        {
            var row = new PurchaseRow
            {
                Key = cur.GKey,
                Name = string.IsNullOrWhiteSpace(cur.GName) ? "(Unknown)" : cur.GName!,
                Code = cur.GCode,
                Rank = ++rank,
                Current = cur.ToFigures(),
            };
            // Share of total net purchases, 2 decimals; 0 when the total is 0.
            row.SharePercent = result.Total.NetPurchases != 0 ? Math.Round(row.Current.NetPurchases / result.Total.NetPurchases * 100, 2) : 0;
            if (previous != null)
            {
                row.Compare = previous.TryGetValue(cur.GKey, out var prev) ? prev.ToFigures() : new PurchaseFigures();
                row.GrowthPercent = Growth(row.Current.NetPurchases, row.Compare.NetPurchases);
            }
            result.Rows.Add(row);
        }
        return result;
    }

    // ------------------------------------------------------------------ targets

    private async Task<List<TargetLineInfo>> TargetLinesAsync(SalesTargetType type, List<int> branchIds)
    {
        // Lines a target type can have: the caller's branches by name, active employees meeting
        // the salesperson conditions in the query, or one company line with RefId 0.
        switch (type)
        {
            case SalesTargetType.Branch:
                if (!branchIds.Any()) return [];
                SqlQuery = "SELECT `Id` AS RefId, `Name` FROM `TblBranch` WHERE `Id` IN @BranchIds ORDER BY `Name`;";
                return (await GetDataListAsync<TargetLineInfo>(SqlQuery, new { BranchIds = branchIds })).ToList();
            case SalesTargetType.Salesman:
                SqlQuery = "SELECT `Id` AS RefId, `Name` FROM `TblEmployee` WHERE `IsActive` = 1 AND (`IsSalesMan` = 1 OR `EmployeeType` = 2) ORDER BY `Name`;";
                return (await GetDataListAsync<TargetLineInfo>(SqlQuery, null)).ToList();
            default:
                return [new TargetLineInfo { RefId = 0, Name = "Company" }];
        }
    }

    /// <summary>The lines the year grid shows: every active salesperson for salesman targets,
    /// plus anyone targeted that year who is no longer in that list.</summary>
    public async Task<SalesTargetYear> GetTargetYearAsync(int year, SalesTargetType type, List<int> branchIds)
    {
        // Lines come first so saved targets can be placed on them.
        var result = new SalesTargetYear { Year = year, TargetType = type };
        var lines = await TargetLinesAsync(type, branchIds);

        SqlQuery = "SELECT * FROM `TblSalesTarget` WHERE `TargetYear` = @Year AND `TargetType` = @Type;";
        var saved = (await GetDataListAsync<SalesTarget>(SqlQuery, new { Year = year, Type = (int)type })).ToList();

        if (type == SalesTargetType.Salesman)
        {
            // Saved salesperson ids missing from the active list are looked up and appended so
            // their targets still appear.
            var unknown = saved.Select(s => s.RefId).Distinct().Where(id => lines.All(l => l.RefId != id)).ToList();
            if (unknown.Any())
            {
                SqlQuery = "SELECT `Id` AS RefId, `Name` FROM `TblEmployee` WHERE `Id` IN @Ids;";
                lines.AddRange(await GetDataListAsync<TargetLineInfo>(SqlQuery, new { Ids = unknown }));
            }
        }

        foreach (var l in lines)
        {
            var line = new SalesTargetLine { RefId = l.RefId, Name = l.Name };
            // Months outside 1–12 are ignored; month m fills index m − 1.
            foreach (var t in saved.Where(s => s.RefId == l.RefId && s.TargetMonth is >= 1 and <= 12))
            {
                line.NetSales[t.TargetMonth - 1] = t.NetSalesTarget;
                line.GrossProfit[t.TargetMonth - 1] = t.GrossProfitTarget;
            }
            result.Lines.Add(line);
        }
        return result;
    }

    public async Task SaveTargetYearAsync(SalesTargetYear targets, int userId, List<int> branchIds)
    {
        // Year and type are checked before anything is read or written.
        if (targets.Year is < 2000 or > 2100) throw new InvalidOperationException("Choose a year between 2000 and 2100.");
        if (!Enum.IsDefined(typeof(SalesTargetType), targets.TargetType)) throw new InvalidOperationException("Unknown target type.");

        // Allowed ids are the lines the type offers now, plus, for salespeople, anyone already
        // holding a target that year.
        var validLines = await TargetLinesAsync(targets.TargetType, branchIds);
        var allowed = validLines.Select(l => l.RefId).ToHashSet();
        if (targets.TargetType == SalesTargetType.Salesman)
        {
            // Editing a year's targets must not be blocked by a salesperson who has since been
            // deactivated and so no longer appears in the active list.
            SqlQuery = "SELECT `RefId` FROM `TblSalesTarget` WHERE `TargetYear` = @Year AND `TargetType` = @Type;";
            foreach (var id in await GetDataListAsync<int>(SqlQuery, new { Year = targets.Year, Type = (int)targets.TargetType }))
                allowed.Add(id);
        }

        // One connection and transaction so every delete and upsert of the save commits together.
        using var cn = DapperConnection();
        if (cn.State == ConnectionState.Closed) cn.Open();
        using var transaction = cn.BeginTransaction();
        // Any exception inside, including the validation throws below, rolls back the writes
        // already made and is rethrown.
        try
        {
            foreach (var line in targets.Lines)
            {
                // One line outside the allowed set aborts the whole save.
                if (!allowed.Contains(line.RefId)) throw new InvalidOperationException($"You cannot set targets for {line.Name}.");
                // Always writes 12 months; months missing from shorter arrays count as 0.
                for (int month = 0; month < 12; month++)
                {
                    // Rounded to 4 decimals before the sign check and the write.
                    decimal net = month < line.NetSales.Length ? Math.Round(line.NetSales[month], 4) : 0;
                    decimal gp = month < line.GrossProfit.Length ? Math.Round(line.GrossProfit[month], 4) : 0;
                    if (net < 0 || gp < 0) throw new InvalidOperationException("Targets cannot be negative.");
                    var p = new { Year = targets.Year, Month = month + 1, Type = (int)targets.TargetType, RefId = line.RefId };
                    // A month with both targets zero is deleted rather than stored.
                    if (net == 0 && gp == 0)
                    {
                        await cn.ExecuteAsync("DELETE FROM `TblSalesTarget`\r\nWHERE `TargetYear` = @Year AND `TargetMonth` = @Month AND `TargetType` = @Type AND `RefId` = @RefId;", p, transaction);
                        continue;
                    }
                    // Inserts, or on a duplicate unique or primary key updates the two targets and
                    // the modifying user.
                    await cn.ExecuteAsync(@"
INSERT INTO `TblSalesTarget` (`TargetYear`, `TargetMonth`, `TargetType`, `RefId`, `NetSalesTarget`, `GrossProfitTarget`, `UserIdModify`)
VALUES (@Year, @Month, @Type, @RefId, @NetSales, @GrossProfit, @UserId)
ON DUPLICATE KEY UPDATE `NetSalesTarget` = @NetSales, `GrossProfitTarget` = @GrossProfit, `UserIdModify` = @UserId;",
                        new { Year = targets.Year, Month = month + 1, Type = (int)targets.TargetType, RefId = line.RefId, NetSales = net, GrossProfit = gp, UserId = userId }, transaction);
                }
            }
            transaction.Commit();
        }
        catch { transaction.Rollback(); throw; }
    }

    /// <summary>
    /// Compares targets with actual net sales and gross profit, prorating monthly targets by the
    /// days the period covers.
    /// </summary>
    public async Task<TargetAchievement> GetTargetAchievementAsync(TargetAchievementRequest request, List<int> branchIds)
    {
        var from = request.FromDate.Date;
        var to = request.ToDate.Date;
        var result = new TargetAchievement
        {
            Period = PeriodInfo(from, to),
            TargetType = request.TargetType,
        };

        // Target months overlapping the period, each weighted by the share of its days the period covers.
        var months = new List<(int Year, int Month, decimal Factor)>();
        // Factor is covered days over days in the month. For 10 Jan–15 Feb 2024, January covers 22
        // of 31 days (0.7097) and February 15 of 29 (0.5172).
        for (var month = new DateTime(from.Year, from.Month, 1); month <= to; month = month.AddMonths(1))
        {
            var monthEnd = month.AddMonths(1).AddDays(-1);
            var overlapFrom = from > month ? from : month;
            var overlapTo = to < monthEnd ? to : monthEnd;
            decimal days = (overlapTo - overlapFrom).Days + 1;
            months.Add((month.Year, month.Month, days / DateTime.DaysInMonth(month.Year, month.Month)));
        }

        // Targets for the years spanned, then kept only for months in the list.
        SqlQuery = @"SELECT * FROM `TblSalesTarget` WHERE `TargetType` = @Type AND `TargetYear` BETWEEN @FromYear AND @ToYear;";
        var targets = (await GetDataListAsync<SalesTarget>(SqlQuery, new
        {
            Type = (int)request.TargetType,
            FromYear = from.Year, ToYear = to.Year,
        })).Where(t => months.Any(m => m.Year == t.TargetYear && m.Month == t.TargetMonth)).ToList();
        // Set before the branch filter below.
        result.HasTargets = targets.Any();

        var lines = await TargetLinesAsync(request.TargetType, branchIds);
        var names = lines.ToDictionary(l => l.RefId, l => l.Name);
        // Branch targets are limited to the caller's branches; company and salesperson targets are
        // not filtered by branch here.
        if (request.TargetType == SalesTargetType.Branch)
            targets = targets.Where(t => branchIds.Contains(t.RefId)).ToList();

        // Achievement is measured at the same grain as the target: whole company, per branch,
        // or per salesperson on the invoice.
        Dictionary<int, FiscalApp.Models.ReportModels.AnalysisFigures> actuals;
        // Company actuals are the grand total under key 0, matching the company line's RefId 0.
        if (request.TargetType == SalesTargetType.Company)
            actuals = new() { [0] = await TotalAsync(from, to, branchIds, request.IncludeTax) };
        else
        {
            var dim = request.TargetType == SalesTargetType.Branch ? AnalysisDimension.Branch : AnalysisDimension.Salesman;
            // Branch or salesperson actuals keyed by the parsed id; sales without a salesperson
            // land under 0.
            actuals = (await AggregateAsync(from, to, branchIds, request.IncludeTax, dim, null))
                .Where(a => int.TryParse(a.GKey, out _))
                .ToDictionary(a => int.Parse(a.GKey), a =>
                {
                    // The Where above ensures GKey parses; ids absent from the target lines take
                    // their name from the aggregate.
                    if (!names.ContainsKey(int.Parse(a.GKey))) names[int.Parse(a.GKey)] = a.GName ?? "(Unknown)";
                    return a.ToFigures();
                });
        }

        // Union of ids with targets and ids with sales, so sellers without targets and targets
        // without sales both appear.
        foreach (var refId in targets.Select(t => t.RefId).Union(actuals.Keys))
        {
            var lineTargets = targets.Where(t => t.RefId == refId).ToList();
            var row = new TargetAchievementRow
            {
                RefId = refId,
                Name = names.GetValueOrDefault(refId) ?? (refId == 0 ? "(No salesperson)" : "(Unknown)"),
                NetSalesTarget = Math.Round(lineTargets.Sum(t => t.NetSalesTarget * months.First(m => m.Year == t.TargetYear && m.Month == t.TargetMonth).Factor), 2),
                GrossProfitTarget = Math.Round(lineTargets.Sum(t => t.GrossProfitTarget * months.First(m => m.Year == t.TargetYear && m.Month == t.TargetMonth).Factor), 2),
                FullMonthsNetSalesTarget = lineTargets.Sum(t => t.NetSalesTarget),
            };
            // Ids without actuals keep zero net sales and gross profit.
            if (actuals.TryGetValue(refId, out var actual))
            {
                row.NetSales = actual.NetSales;
                row.GrossProfit = actual.GrossProfit;
            }
            // Percent only when the prorated target is positive: 8,000 against 10,000 gives 80.0.
            row.NetSalesAchievedPercent = row.NetSalesTarget > 0 ? Math.Round(row.NetSales / row.NetSalesTarget * 100, 1) : null;
            row.GrossProfitAchievedPercent = row.GrossProfitTarget > 0 ? Math.Round(row.GrossProfit / row.GrossProfitTarget * 100, 1) : null;
            // Rows with no target and no sales are dropped.
            if (row.NetSalesTarget == 0 && row.GrossProfitTarget == 0 && row.NetSales == 0 && row.GrossProfit == 0) continue;
            result.Rows.Add(row);
        }
        // Rows with a net-sales target first, then by achievement with missing percentages last,
        // then by net sales.
        result.Rows = result.Rows.OrderByDescending(r => r.NetSalesTarget > 0).ThenByDescending(r => r.NetSalesAchievedPercent ?? -1).ThenByDescending(r => r.NetSales).ToList();
        return result;
    }

    /// <summary>
    /// Row shape of AggregateAsync; property names match the SQL aliases Dapper maps.
    /// </summary>
    private class FactAggregate
    {
        public string GKey { get; set; } = "";
        public string? GName { get; set; }
        public string? GCode { get; set; }
        public string CKey { get; set; } = "";
        public string? CName { get; set; }
        public decimal GrossSales { get; set; }
        public decimal Returns { get; set; }
        public decimal Cost { get; set; }
        public decimal Quantity { get; set; }
        public int Invoices { get; set; }
        public int Customers { get; set; }
        public decimal Cancelled { get; set; }
        public int CancelledInvoices { get; set; }

        /// <summary>
        /// Money is rounded to 2 places and quantity to 4; counts pass through unchanged.
        /// </summary>
        public AnalysisFigures ToFigures() => new()
        {
            GrossSales = Math.Round(GrossSales, 2),
            Returns = Math.Round(Returns, 2),
            Cost = Math.Round(Cost, 2),
            Quantity = Math.Round(Quantity, 4),
            Invoices = Invoices,
            Customers = Customers,
            Cancelled = Math.Round(Cancelled, 2),
            CancelledInvoices = CancelledInvoices,
        };
    }

    /// <summary>
    /// One cancelled invoice's raw reason text and converted amount.
    /// </summary>
    private class CancelledInvoice
    {
        public string? CancelReason { get; set; }
        public decimal Value { get; set; }
    }

    /// <summary>
    /// One bucket total from the receivables trend queries.
    /// </summary>
    private class BucketAmount
    {
        public string GKey { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// One collections group: key, display name and summed amount.
    /// </summary>
    private class CollectionAggregate
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// First and last qualifying invoice dates per customer, used by the retention status.
    /// </summary>
    private class CustomerHistory
    {
        public int CustomerId { get; set; }
        public DateTime FirstInvoice { get; set; }
        public DateTime? LastInvoice { get; set; }
    }

    /// <summary>
    /// Journal sums per bucket and account, with the account type data ToProfit needs.
    /// </summary>
    private class AccountBucket
    {
        public string GKey { get; set; } = "";
        public int AccId { get; set; }
        public string? AccNumber { get; set; }
        public string? AccName { get; set; }
        public int AccTypeId { get; set; }
        public string? TypeName { get; set; }
        public int MasterType { get; set; }
        public string ValueIncreaseBy { get; set; } = "";
        public decimal Dr { get; set; }
        public decimal Cr { get; set; }
        /// <summary>
        /// Movement in the account's own direction: with ValueIncreaseBy "Debit", Dr 500 and Cr 100
        /// give 400; any other value gives Cr − Dr, so the same sums give −400.
        /// </summary>
        public decimal Natural => ValueIncreaseBy == "Debit" ? Dr - Cr : Cr - Dr;
    }

    /// <summary>
    /// Row shape of PurchaseAggregateAsync.
    /// </summary>
    private class PurchaseAggregate
    {
        public string GKey { get; set; } = "";
        public string? GName { get; set; }
        public string? GCode { get; set; }
        public decimal Purchases { get; set; }
        public decimal Returns { get; set; }
        public decimal Quantity { get; set; }
        public int Bills { get; set; }
        public int Vendors { get; set; }

        /// <summary>
        /// Rounds money to 2 places and quantity to 4, as FactAggregate does.
        /// </summary>
        public PurchaseFigures ToFigures() => new()
        {
            Purchases = Math.Round(Purchases, 2),
            Returns = Math.Round(Returns, 2),
            Quantity = Math.Round(Quantity, 4),
            Bills = Bills,
            Vendors = Vendors,
        };
    }

    /// <summary>
    /// Id and display name of one target line.
    /// </summary>
    private class TargetLineInfo
    {
        public int RefId { get; set; }
        public string Name { get; set; } = "";
    }
}
