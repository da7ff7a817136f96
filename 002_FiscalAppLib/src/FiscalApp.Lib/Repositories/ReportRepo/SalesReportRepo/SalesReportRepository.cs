/*
 * Builds sales report rows from the invoice, credit note and customer payment tables with
 * parameterised SQL, then finishes the totals in C#. Most report methods run two queries: one over
 * invoices with the sales statuses and a matching one over credit notes with the return statuses.
 * Both queries share the filter fragments and the Params object, and their results are merged by a
 * key (period, group or item) to derive returns, net sales and share of total. Each amount is
 * multiplied by its document's ExchangeRate inside the SQL. Every public method returns an empty
 * list at once when no branch ids are given, and the monthly trend widens the caller's filter
 * dates while its queries run, then puts them back.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;
using FiscalApp.Models.TransModels.SalesModels;
using System.Data;
using System.Globalization;

namespace FiscalApp.Lib.Repositories.ReportRepo.SalesReportRepo
{
    /// <summary>
    /// Each method writes its SQL into the inherited SqlQuery and passes it to GetDataListAsync
    /// together with a parameter object. The column aliases in the SQL are what bind each result
    /// column to a property of the row type.
    /// </summary>
    public class SalesReportRepository : MasterBase, ISalesReportRepository
    {
        public SalesReportRepository(ITenantContext tenantContext) : base(tenantContext) { }

        private static readonly int[] SalesInvoiceStatuses = { 2, 5 };
        /// <summary>
        /// Status codes a credit note must have to count as a return; every returns query binds
        /// these instead of the invoice statuses.
        /// </summary>
        private static readonly int[] ReturnCreditNoteStatuses = { 2, 3, 4 };

        private const string MasterFilter = @"
  m.`Status` IN @Statuses
  AND m.`BranchId` IN @BranchIds
  AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive
  AND (@CustomerId IS NULL OR m.`CustomerId` = @CustomerId)
  AND (@SalesManId IS NULL OR m.`SalesManId` = @SalesManId)";

        private const string InvoiceModeFilter = @"
  AND (@InvoiceMode IS NULL OR (m.`InvoiceMode` = 1) = (@InvoiceMode = 1))";

        /// <summary>A credit note carries no InvoiceMode of its own; its mode is its source invoice's.</summary>
        private const string ReturnModeFilter = @"
  AND (@InvoiceMode IS NULL OR EXISTS (
        SELECT 1 FROM `TblInvoiceMaster` si
        WHERE si.`Id` = m.`SourceInvoiceId` AND (si.`InvoiceMode` = 1) = (@InvoiceMode = 1)))";

        /// <summary>
        /// Needs a detail row aliased d and an item row aliased i. Each null parameter switches its
        /// test off, and the three tests combine with AND.
        /// </summary>
        private const string LineFilter = @"
  AND (@ItemId IS NULL OR d.`ItemId` = @ItemId)
  AND (@CategoryId IS NULL OR i.`CatId` = @CategoryId)
  AND (@SubCategoryId IS NULL OR i.`SubCatId` = @SubCategoryId)";

        /// <summary>At most this many months in a single monthly-trend view.</summary>
        public const int MaxTrendMonths = 24;

        /// <summary>
        /// Builds the parameter object for every query that uses MasterFilter. FromDate drops the
        /// time, and ToDateExclusive is the day after ToDate, so the whole of the last day is
        /// included: a ToDate at 15:00 on some day becomes midnight at the start of the next day.
        /// Line-filter values are always supplied, even where the SQL does not use them.
        /// </summary>
        private static object Params(SalesReportFilter f, List<int> branchIds, int[] statuses) => new
        {
            Statuses = statuses,
            BranchIds = branchIds,
            FromDate = f.FromDate.Date,
            ToDateExclusive = f.ToDate.Date.AddDays(1),
            f.CustomerId,
            f.SalesManId,
            InvoiceMode = (int?)f.InvoiceMode,
            f.ItemId,
            f.CategoryId,
            f.SubCategoryId
        };

        /// <summary>
        /// The SQL groups by calendar day only; PeriodStart then rolls the days up into the
        /// requested period in C#. The item, category and sub-category filters are not part of
        /// these two queries.
        /// </summary>
        public async Task<List<SalesSummaryRow>> GetSalesSummaryAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<SalesSummaryRow>();

            SqlQuery = $@"
SELECT DATE(m.`VchDateTime`) AS Day,
       COUNT(*) AS InvoiceCount,
       SUM(m.`TotalDiscountAmount` * m.`ExchangeRate`) AS Discount,
       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Sales,
       SUM(m.`TotalTaxAmount` * m.`ExchangeRate`) AS Tax,
       SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`) AS SalesWithTax
FROM `TblInvoiceMaster` m
WHERE {MasterFilter} {InvoiceModeFilter}
GROUP BY DATE(m.`VchDateTime`);";

            // The SUMs are taken per row after the exchange-rate multiply, so documents in
            // different currencies add up in the same converted terms.
            var invoicesByDay = await GetDataListAsync<DailySales>(SqlQuery, Params(filter, branchIds, SalesInvoiceStatuses));

            // Only Day and Returns are read from this query, so the other DailySales properties
            // stay zero on these rows.
            SqlQuery = $@"
SELECT DATE(m.`VchDateTime`) AS Day, SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Returns
FROM `TblCreditNoteMaster` m
WHERE {MasterFilter} {ReturnModeFilter}
GROUP BY DATE(m.`VchDateTime`);";

            var returnsByDay = await GetDataListAsync<DailySales>(SqlQuery, Params(filter, branchIds, ReturnCreditNoteStatuses));

            var rows = new Dictionary<DateTime, SalesSummaryRow>();

            // Finds or creates the row for the period that contains the given day, keyed by the
            // period's start date. This lets several days fold into one week, month, quarter or
            // year row. A period with returns but no sales still gets a row, and its sales figures
            // stay zero.
            SalesSummaryRow Row(DateTime day)
            {
                var start = PeriodStart(day, filter.Period);
                if (!rows.TryGetValue(start, out var row))
                {
                    row = new SalesSummaryRow { PeriodStart = start, Period = PeriodLabel(start, filter.Period) };
                    rows[start] = row;
                }
                return row;
            }

            // Values are added with += because several daily rows can land in the same period.
            foreach (var d in invoicesByDay)
            {
                var row = Row(d.Day);
                row.InvoiceCount += d.InvoiceCount;
                row.Discount += d.Discount;
                row.Sales += d.Sales;
                row.Tax += d.Tax;
                row.SalesWithTax += d.SalesWithTax;
            }

            foreach (var d in returnsByDay)
                Row(d.Day).Returns += d.Returns;

            // Derived only after both loops so that every period includes all its days. GrossSales
            // adds the discount back onto the taxable sales, and NetSales subtracts only the
            // taxable return amounts.
            foreach (var r in rows.Values)
            {
                r.GrossSales = r.Sales + r.Discount;
                r.NetSales = r.Sales - r.Returns;
            }

            // Sorting by PeriodStart gives chronological order; dictionary order is not relied on.
            return rows.Values.OrderBy(r => r.PeriodStart).ToList();
        }

        /// <summary>
        /// Returns the first day of the period holding the given day; the time of day is dropped in
        /// every case. Month is the fallback for any other period value. Quarter example: month 8
        /// gives (7 / 3) * 3 + 1 = 7, so the quarter starts on 1 July.
        /// </summary>
        private static DateTime PeriodStart(DateTime day, SalesReportPeriod period) => period switch
        {
            SalesReportPeriod.Day => day.Date,
            // Weeks start on Monday; DayOfWeek.Monday = 1 .. Sunday = 0, so Monday maps to 0 days back.
            SalesReportPeriod.Week => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7)),
            SalesReportPeriod.Quarter => new DateTime(day.Year, ((day.Month - 1) / 3) * 3 + 1, 1),
            SalesReportPeriod.Year => new DateTime(day.Year, 1, 1),
            _ => new DateTime(day.Year, day.Month, 1)
        };

        /// <summary>
        /// Invariant culture keeps month names and digits the same whatever the server culture is.
        /// The quarter label recomputes the quarter number from the start month, so a start month
        /// of 7 gives Q3.
        /// </summary>
        private static string PeriodLabel(DateTime start, SalesReportPeriod period) => period switch
        {
            SalesReportPeriod.Day => start.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            SalesReportPeriod.Week => "Week of " + start.ToString("dd MMM yyyy", CultureInfo.InvariantCulture),
            SalesReportPeriod.Quarter => $"Q{(start.Month - 1) / 3 + 1} {start.Year}",
            SalesReportPeriod.Year => start.Year.ToString(CultureInfo.InvariantCulture),
            _ => start.ToString("MMM yyyy", CultureInfo.InvariantCulture)
        };

        /// <summary>
        /// Customer rows use an INNER JOIN, so a document whose customer id matches no client row
        /// drops out of the result.
        /// </summary>
        public Task<List<SalesByGroupRow>> GetSalesByCustomerAsync(SalesReportFilter filter, List<int> branchIds)
            => GetSalesByMasterGroupAsync(filter, branchIds,
                "m.`CustomerId` AS GroupId, g.`ClientCode` AS GroupCode, g.`ClientName` AS GroupName",
                "INNER JOIN `TblClient` g ON g.`Id` = m.`CustomerId`",
                "m.`CustomerId`, g.`ClientCode`, g.`ClientName`");

        /// <summary>
        /// The LEFT JOIN plus COALESCE to 0 puts all documents without a salesperson into one group
        /// with id 0, named '(No Salesperson)'. The same expression appears in the GROUP BY so that
        /// it matches the selected GroupId.
        /// </summary>
        public Task<List<SalesByGroupRow>> GetSalesBySalespersonAsync(SalesReportFilter filter, List<int> branchIds)
            => GetSalesByMasterGroupAsync(filter, branchIds,
                "COALESCE(m.`SalesManId`, 0) AS GroupId, g.`Code` AS GroupCode, COALESCE(g.`Name`, '(No Salesperson)') AS GroupName",
                "LEFT JOIN `TblEmployee` g ON g.`Id` = m.`SalesManId`",
                "COALESCE(m.`SalesManId`, 0), g.`Code`, g.`Name`");

        /// <summary>
        /// Branch names come through an INNER JOIN on the branch id, which keeps the same drop-out
        /// rule as the customer report.
        /// </summary>
        public Task<List<SalesByGroupRow>> GetSalesByBranchAsync(SalesReportFilter filter, List<int> branchIds)
            => GetSalesByMasterGroupAsync(filter, branchIds,
                "m.`BranchId` AS GroupId, g.`Code` AS GroupCode, g.`Name` AS GroupName",
                "INNER JOIN `TblBranch` g ON g.`Id` = m.`BranchId`",
                "m.`BranchId`, g.`Code`, g.`Name`");

        /// <summary>Shared shape for the by-customer / by-salesperson / by-branch reports — 'item'
        /// and 'category' need detail lines and are grouped separately.</summary>
        private async Task<List<SalesByGroupRow>> GetSalesByMasterGroupAsync(
            SalesReportFilter filter, List<int> branchIds, string groupSelect, string groupJoin, string groupBy)
        {
            // The caller supplies three SQL pieces. groupSelect must alias GroupId, GroupCode and
            // GroupName, groupJoin must join the table aliased g, and groupBy must repeat the
            // selected non-aggregate expressions. The same pieces are used for both the sales
            // query and the returns query, so that GroupId values line up in MergeGroups.
            if (!branchIds.Any())
                return new List<SalesByGroupRow>();

            SqlQuery = $@"
SELECT {groupSelect},
       COUNT(*) AS InvoiceCount,
       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Sales,
       SUM(m.`TotalTaxAmount` * m.`ExchangeRate`) AS Tax,
       SUM(m.`TotalAmountWithTax` * m.`ExchangeRate`) AS SalesWithTax
FROM `TblInvoiceMaster` m
{groupJoin}
WHERE {MasterFilter} {InvoiceModeFilter}
GROUP BY {groupBy};";

            // COUNT(*) here counts invoices because the query reads master rows only; no detail
            // rows are joined.
            var sales = await GetDataListAsync<SalesByGroupRow>(SqlQuery, Params(filter, branchIds, SalesInvoiceStatuses));

            SqlQuery = $@"
SELECT {groupSelect},
       SUM(m.`TotalTaxableAmount` * m.`ExchangeRate`) AS Returns
FROM `TblCreditNoteMaster` m
{groupJoin}
WHERE {MasterFilter} {ReturnModeFilter}
GROUP BY {groupBy};";

            var returnsRows = await GetDataListAsync<SalesByGroupRow>(SqlQuery, Params(filter, branchIds, ReturnCreditNoteStatuses));

            return MergeGroups(sales, returnsRows);
        }

        /// <summary>
        /// Works on detail lines, so amounts are line totals and the line filters narrow which
        /// lines are summed. An item with no category row falls into group 0, named
        /// '(Uncategorised)'.
        /// </summary>
        public async Task<List<SalesByGroupRow>> GetSalesByCategoryAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<SalesByGroupRow>();

            // COUNT(DISTINCT m.Id) is needed because the detail join repeats each invoice once per
            // line. An invoice with lines in two categories is counted once in each of those two
            // groups.
            SqlQuery = $@"
SELECT COALESCE(i.`CatId`, 0) AS GroupId, NULL AS GroupCode, COALESCE(cat.`Name`, '(Uncategorised)') AS GroupName,
       COUNT(DISTINCT m.`Id`) AS InvoiceCount,
       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Sales,
       SUM(d.`LineTaxAmount` * m.`ExchangeRate`) AS Tax,
       SUM(d.`LineAmountWithTax` * m.`ExchangeRate`) AS SalesWithTax
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
WHERE {MasterFilter} {InvoiceModeFilter} {LineFilter}
GROUP BY COALESCE(i.`CatId`, 0), cat.`Name`;";

            var sales = await GetDataListAsync<SalesByGroupRow>(SqlQuery, Params(filter, branchIds, SalesInvoiceStatuses));

            SqlQuery = $@"
SELECT COALESCE(i.`CatId`, 0) AS GroupId, NULL AS GroupCode, COALESCE(cat.`Name`, '(Uncategorised)') AS GroupName,
       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Returns
FROM `TblCreditNoteDetail` d
INNER JOIN `TblCreditNoteMaster` m ON m.`Id` = d.`CreditNoteId`
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
WHERE {MasterFilter} {ReturnModeFilter} {LineFilter}
GROUP BY COALESCE(i.`CatId`, 0), cat.`Name`;";

            // Returns are grouped by the same category key as sales, so MergeGroups can match the
            // two result sets by GroupId.
            var returnsRows = await GetDataListAsync<SalesByGroupRow>(SqlQuery, Params(filter, branchIds, ReturnCreditNoteStatuses));

            return MergeGroups(sales, returnsRows);
        }

        /// <summary>Combines per-group sales lines with per-group return lines, then adds the share-of-sales column.</summary>
        private static List<SalesByGroupRow> MergeGroups(IEnumerable<SalesByGroupRow> sales, IEnumerable<SalesByGroupRow> returns)
        {
            // ToDictionary throws on a repeated key, so each GroupId may appear only once in the
            // sales rows, which the GROUP BY on the key provides.
            var rows = sales.ToDictionary(r => r.GroupId);

            foreach (var r in returns)
            {
                // Returns are assigned rather than added because each group appears once in the
                // returns query. A group with returns but no sales is added with zero sales and
                // zero invoices, so its NetSales is negative.
                if (rows.TryGetValue(r.GroupId, out var existing))
                    existing.Returns = r.Returns;
                else
                    rows[r.GroupId] = new SalesByGroupRow { GroupId = r.GroupId, GroupCode = r.GroupCode, GroupName = r.GroupName, Returns = r.Returns };
            }

            foreach (var r in rows.Values)
                r.NetSales = r.Sales - r.Returns;

            // The total is taken over net figures, so large returns can push a group's share below
            // zero or above 100.
            var total = rows.Values.Sum(r => r.NetSales);

            // Example: a group netting 300 out of a total of 1200 gets 300 / 1200 * 100 = 25.00. A
            // zero total gives every group a share of 0 instead of dividing by zero.
            foreach (var r in rows.Values)
                r.SharePercent = total != 0 ? Math.Round(r.NetSales / total * 100, 2) : 0;

            return rows.Values.OrderByDescending(r => r.NetSales).ThenBy(r => r.GroupName).ToList();
        }

        /// <summary>
        /// Merges per-item sales and returns into one row per item id, with quantities expressed in
        /// the item's base unit.
        /// </summary>
        public async Task<List<SalesByItemRow>> GetSalesByItemAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<SalesByItemRow>();

            // The 'Base Unit' column is always the item's base unit (TblItem.BaseUnitId), and
            // quantities are converted through the line's own packaging factor, so sales and
            // returns made in different units of the same item still summarise together.
            SqlQuery = $@"
SELECT d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
       SUM(d.`Qty` * COALESCE(iu.`Pack`, 1)) AS Qty,
       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Amount
FROM `TblInvoiceDetail` d
INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE {MasterFilter} {InvoiceModeFilter} {LineFilter}
GROUP BY d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`;";

            var sales = await GetDataListAsync<ItemAggregate>(SqlQuery, Params(filter, branchIds, SalesInvoiceStatuses));

            SqlQuery = $@"
SELECT d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name` AS CategoryName, bu.`Code` AS BaseUnitCode,
       SUM(d.`Qty` * COALESCE(iu.`Pack`, 1)) AS Qty,
       SUM(d.`LineTaxableAmount` * m.`ExchangeRate`) AS Amount
FROM `TblCreditNoteDetail` d
INNER JOIN `TblCreditNoteMaster` m ON m.`Id` = d.`CreditNoteId`
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
INNER JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE {MasterFilter} {ReturnModeFilter} {LineFilter}
GROUP BY d.`ItemId`, i.`ItemCode`, i.`ItemName`, cat.`Name`, bu.`Code`;";

            var returnRows = await GetDataListAsync<ItemAggregate>(SqlQuery, Params(filter, branchIds, ReturnCreditNoteStatuses));

            var rows = new Dictionary<int, SalesByItemRow>();

            // Creates the item row from whichever query first returns that item. Descriptive
            // columns come from that first query, and a null name becomes an empty string so that
            // sorting by name works.
            SalesByItemRow Row(ItemAggregate a)
            {
                if (!rows.TryGetValue(a.ItemId, out var row))
                {
                    row = new SalesByItemRow { ItemId = a.ItemId, ItemCode = a.ItemCode, ItemName = a.ItemName ?? "", CategoryName = a.CategoryName, BaseUnitCode = a.BaseUnitCode };
                    rows[a.ItemId] = row;
                }
                return row;
            }

            foreach (var a in sales)
            {
                var row = Row(a);
                // Quantities and amounts are assigned, not added, because each query returns one
                // row per item.
                row.QtySold = a.Qty;
                row.Sales = a.Amount;
            }

            foreach (var a in returnRows)
            {
                var row = Row(a);
                row.QtyReturned = a.Qty;
                row.Returns = a.Amount;
            }

            foreach (var row in rows.Values)
            {
                // The average price is taken over sold quantity only. For example, 1000 over 36
                // gives 27.7778, and an item with returns but no sales gets 0.
                row.AveragePrice = row.QtySold != 0 ? Math.Round(row.Sales / row.QtySold, 4) : 0;
                row.NetQty = row.QtySold - row.QtyReturned;
                row.NetSales = row.Sales - row.Returns;
            }

            // Share of total is computed the same way as in MergeGroups, but over item net sales.
            var total = rows.Values.Sum(r => r.NetSales);
            foreach (var row in rows.Values)
                row.SharePercent = total != 0 ? Math.Round(row.NetSales / total * 100, 2) : 0;

            return rows.Values.OrderByDescending(r => r.NetSales).ThenBy(r => r.ItemName).ToList();
        }

        /// <summary>
        /// Returns the SQL expression used as GroupId in the trend query; Item is the fallback.
        /// Sub-category and salesperson map null ids to 0. The same id is what
        /// GetTrendGroupNamesAsync looks up for the group's name.
        /// </summary>
        private static string TrendGroupKey(SalesTrendGroupBy groupBy) => groupBy switch
        {
            SalesTrendGroupBy.Category => "i.`CatId`",
            SalesTrendGroupBy.SubCategory => "COALESCE(i.`SubCatId`, 0)",
            SalesTrendGroupBy.Customer => "m.`CustomerId`",
            SalesTrendGroupBy.Salesperson => "COALESCE(m.`SalesManId`, 0)",
            SalesTrendGroupBy.Branch => "m.`BranchId`",
            _ => "d.`ItemId`"
        };

        /// <summary>
        /// Sales by any single dimension, pivoted into calendar months — columns are the months,
        /// held in <see cref="MonthlyTrendRow.Months"/>. On top of the month range,
        /// every product-detail filter applies (category, sub category, customer, item, salesperson
        /// and branch), and an optional prior period (or prior year) is returned per group.
        /// </summary>
        public async Task<List<MonthlyTrendRow>> GetMonthlyTrendAsync(SalesReportFilter filter, List<int> branchIds)
        {
            // Rows are cells of group by calendar month, spread into a fixed-length array per
            // group. The array has compareOffset leading slots for the comparison window, followed
            // by the months actually shown.
            if (!branchIds.Any())
                return new List<MonthlyTrendRow>();

            // Only year and month of each caller date count; days are set aside when working out
            // the month range.
            var firstMonth = new DateTime(filter.FromDate.Year, filter.FromDate.Month, 1);
            var lastMonth = new DateTime(filter.ToDate.Year, filter.ToDate.Month, 1);

            if (lastMonth < firstMonth)
                throw new InvalidOperationException("The 'to' month is before the 'from' month.");

            // Months in the range, counting both ends. Example: November of one year through
            // February of the next gives (1) * 12 + 2 - 11 + 1 = 4.
            var monthCount = (lastMonth.Year - firstMonth.Year) * 12 + lastMonth.Month - firstMonth.Month + 1;

            if (monthCount > MaxTrendMonths)
                throw new InvalidOperationException($"Choose at most {MaxTrendMonths} months.");

            var groupBy = filter.TrendGroupBy;
            // Quantity is only meaningful per item (one unit across a category is not a real measure).
            var isQty = filter.Measure == SalesTrendMeasure.Quantity && groupBy == SalesTrendGroupBy.Item;
            // The offset is 12 for the same period last year and 1 otherwise. With 1, each shown
            // month is paired with the month right before it.
            var compareOffset = filter.Compare == SalesTrendCompare.SamePeriodLastYear ? 12 : 1;

            // Pull the comparison window (leading, when present) too, so every cell can be pivoted
            // against its same calendar month.
            var callerFromDate = filter.FromDate;
            var callerToDate = filter.ToDate;
            // The filter object passed in is changed while the queries run. It now starts offset
            // months before the first month and ends on the last day of the last month, so whole
            // months are read even when the caller's dates fall mid-month.
            filter.FromDate = firstMonth.AddMonths(-compareOffset);
            filter.ToDate = lastMonth.AddMonths(1).AddDays(-1);

            var key = TrendGroupKey(groupBy);
            // With the quantity measure, quantities are converted to base units through the line's
            // Pack, as in the item report. Any other combination sums converted taxable amounts,
            // even when Quantity was asked for with a non-item grouping.
            var measure = isQty
                ? "SUM(d.`Qty` * COALESCE(iu.`Pack`, 1))"
                : "SUM(d.`LineTaxableAmount` * m.`ExchangeRate`)";

            // Builds the same grid query for either invoices or credit notes. Only the detail
            // table, master table, the detail column that links to the master, and the mode filter
            // change between the two.
            string Grid(string detailTable, string masterTable, string masterKey, string modeFilter) => $@"
SELECT {key} AS GroupId, YEAR(m.`VchDateTime`) AS Yr, MONTH(m.`VchDateTime`) AS Mo, {measure} AS Amount
FROM `{detailTable}` d
INNER JOIN `{masterTable}` m ON m.`Id` = d.`{masterKey}`
INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
LEFT JOIN `TblItemUnit` iu ON iu.`ItemId` = d.`ItemId` AND iu.`UnitId` = d.`UnitId`
WHERE {MasterFilter} {modeFilter} {LineFilter}
GROUP BY {key}, YEAR(m.`VchDateTime`), MONTH(m.`VchDateTime`);";

            var sales = await GetDataListAsync<GroupMonthAmount>(Grid("TblInvoiceDetail", "TblInvoiceMaster", "InvoiceId", InvoiceModeFilter), Params(filter, branchIds, SalesInvoiceStatuses));

            // Credit notes are read only when NetOfReturns is set; otherwise the grid holds gross
            // sales.
            IEnumerable<GroupMonthAmount> returnsRows = filter.NetOfReturns
                ? await GetDataListAsync<GroupMonthAmount>(Grid("TblCreditNoteDetail", "TblCreditNoteMaster", "CreditNoteId", ReturnModeFilter), Params(filter, branchIds, ReturnCreditNoteStatuses))
                : Enumerable.Empty<GroupMonthAmount>();

            // Both queries have run by this point, so the caller's original dates are put back
            // before the method returns.
            filter.FromDate = callerFromDate;
            filter.ToDate = callerToDate;

            var slots = monthCount + compareOffset;
            var amounts = new Dictionary<int, decimal[]>();

            // Maps a calendar month to its array slot, counted from the start of the comparison
            // window. Example with offset 12 and a first month of January: January of the year
            // before lands at (-1) * 12 + 1 - 1 + 12 = 0, and the first shown January lands at 12.
            // Cells outside the slots are ignored, and a group's array is created on its first
            // cell.
            void Add(int groupId, int yr, int mo, decimal amount)
            {
                var index = (yr - firstMonth.Year) * 12 + mo - firstMonth.Month + compareOffset;
                if (index < 0 || index >= slots)
                    return;

                if (!amounts.TryGetValue(groupId, out var months))
                    amounts[groupId] = months = new decimal[slots];

                months[index] += amount;
            }

            foreach (var m in sales)
                Add(m.GroupId, m.Yr, m.Mo, m.Amount);
            // Returns are added as negatives so each cell ends up holding net sales.
            foreach (var m in returnsRows)
                Add(m.GroupId, m.Yr, m.Mo, -m.Amount);

            // A group is kept only if it has a nonzero value in a shown month. Groups with
            // activity only in the comparison window are dropped.
            var groupIds = amounts
                .Where(a => a.Value.Skip(compareOffset).Any(v => v != 0))
                .Select(a => a.Key)
                .ToList();

            // Returning early avoids a name lookup with an empty id list.
            if (!groupIds.Any())
                return new List<MonthlyTrendRow>();

            var names = await GetTrendGroupNamesAsync(groupBy, groupIds);

            MonthlyTrendRow Map(int id)
            {
                // Values are rounded to 4 places before totals are taken, so Total is the sum of
                // the rounded cells.
                var months = amounts[id].Select(v => Math.Round(v, 4)).ToArray();
                // shown holds the monthCount displayed months. compare holds the monthCount values
                // starting offset slots earlier, so compare[k] lines up with shown[k]: the same
                // month a year earlier, or the month before.
                var shown = months.Skip(compareOffset).ToList();
                var compare = months.Take(monthCount).ToList();
                // A missing name, such as id 0 from a COALESCE, leaves n null. The row then takes
                // the placeholder from EmptyGroupName and null code, sub-text and unit.
                names.TryGetValue(id, out var n);

                return new MonthlyTrendRow
                {
                    GroupId = id,
                    GroupCode = n?.Code,
                    GroupName = n?.Name ?? EmptyGroupName(groupBy),
                    SubText = n?.SubText,
                    UnitCode = isQty ? n?.UnitCode : null,
                    Months = shown,
                    CompareMonths = compare,
                    Total = shown.Sum(),
                    CompareTotal = compareOffset == 12 ? months.Take(monthCount).Sum() : 0,
                    AveragePerMonth = Math.Round(shown.Sum() / monthCount, 4)
                };
            }

            var result = groupIds.Select(Map).ToList();

            // Share is taken over the shown totals of all returned groups. A zero grand total
            // gives every group a share of 0.
            var grandTotal = result.Sum(r => r.Total);
            foreach (var r in result)
                r.SharePercent = grandTotal != 0 ? Math.Round(r.Total / grandTotal * 100, 2) : 0;

            return result.OrderByDescending(r => r.Total).ThenBy(r => r.GroupName).ToList();
        }

        /// <summary>
        /// Placeholder name for a group whose id has no name row. Customer, branch and item fall to
        /// '(Unknown)'.
        /// </summary>
        private static string EmptyGroupName(SalesTrendGroupBy groupBy) => groupBy switch
        {
            SalesTrendGroupBy.SubCategory => "(No sub category)",
            SalesTrendGroupBy.Salesperson => "(No salesperson)",
            SalesTrendGroupBy.Category => "(Uncategorised)",
            _ => "(Unknown)"
        };

        /// <summary>
        /// Each branch of the switch selects Id, Code, Name, SubText and UnitCode, so all of them
        /// map to TrendGroupName.
        /// </summary>
        private async Task<Dictionary<int, TrendGroupName>> GetTrendGroupNamesAsync(SalesTrendGroupBy groupBy, List<int> ids)
        {
            var sql = groupBy switch
            {
                SalesTrendGroupBy.Category => "SELECT `Id`, NULL AS Code, `Name`, NULL AS SubText, NULL AS UnitCode FROM `TblItemCategory` WHERE `Id` IN @Ids;",
                SalesTrendGroupBy.SubCategory => @"SELECT s.`Id`, NULL AS Code, s.`Name`, c.`Name` AS SubText, NULL AS UnitCode
FROM `TblItemSubCategory` s INNER JOIN `TblItemCategory` c ON c.`Id` = s.`CatId` WHERE s.`Id` IN @Ids;",
                SalesTrendGroupBy.Customer => "SELECT `Id`, `ClientCode` AS Code, `ClientName` AS Name, NULL AS SubText, NULL AS UnitCode FROM `TblClient` WHERE `Id` IN @Ids;",
                SalesTrendGroupBy.Salesperson => "SELECT `Id`, `Code`, `Name`, NULL AS SubText, NULL AS UnitCode FROM `TblEmployee` WHERE `Id` IN @Ids;",
                SalesTrendGroupBy.Branch => "SELECT `Id`, `Code`, `Name`, NULL AS SubText, NULL AS UnitCode FROM `TblBranch` WHERE `Id` IN @Ids;",
                _ => @"SELECT i.`ItemId` AS Id, i.`ItemCode` AS Code, i.`ItemName` AS Name,
       CASE WHEN sc.`Name` IS NULL THEN cat.`Name` ELSE CONCAT(cat.`Name`, ' / ', sc.`Name`) END AS SubText, bu.`Code` AS UnitCode
FROM `TblItem` i
LEFT JOIN `TblItemCategory` cat ON cat.`Id` = i.`CatId`
LEFT JOIN `TblItemSubCategory` sc ON sc.`Id` = i.`SubCatId`
LEFT JOIN `TblUnits` bu ON bu.`Id` = i.`BaseUnitId`
WHERE i.`ItemId` IN @Ids;"
            };

            var names = await GetDataListAsync<TrendGroupName>(sql, new { Ids = ids });

            return names.ToDictionary(n => n.Id);
        }

        /// <summary>
        /// Returns one row per invoice with its amounts paid and outstanding. The line filters only
        /// decide which invoices are included; they do not change the totals.
        /// </summary>
        public async Task<List<InvoiceDetailsRow>> GetInvoiceDetailsAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<InvoiceDetailsRow>();

            // Paid sums PayAmount over payment details whose payment has Status 2, grouped per
            // invoice. It is then multiplied by the invoice's own ExchangeRate. For mode 1
            // invoices, Paid is the whole invoice total instead.
            SqlQuery = $@"
SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`DueDate`,
       c.`ClientName` AS CustomerName, e.`Name` AS SalesManName, b.`Name` AS BranchName,
       m.`Status`, m.`PaymentStatus`, m.`InvoiceMode`, cur.`Code` AS CurrencyCode,
       m.`TotalTaxableAmount` * m.`ExchangeRate` AS Sales,
       m.`TotalTaxAmount` * m.`ExchangeRate` AS Tax,
       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Total,
       -- A cash invoice is paid at the sale (posted straight to cash/bank, no payment document).
       CASE WHEN m.`InvoiceMode` = 1 THEN m.`TotalAmountWithTax`
            ELSE COALESCE(paid.`Amount`, 0) END * m.`ExchangeRate` AS Paid
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
INNER JOIN `TblCurrency` cur ON cur.`Id` = m.`CurrencyId`
LEFT JOIN `TblEmployee` e ON e.`Id` = m.`SalesManId`
LEFT JOIN (
    SELECT d.`InvoiceId`, SUM(d.`PayAmount`) AS Amount
    FROM `TblCustomerPaymentDetail` d
    INNER JOIN `TblCustomerPaymentMaster` p ON p.`Id` = d.`PaymentId`
    WHERE d.`InvoiceId` IS NOT NULL AND p.`Status` = 2
    GROUP BY d.`InvoiceId`
) paid ON paid.`InvoiceId` = m.`Id`
WHERE {MasterFilter} {InvoiceModeFilter}
  AND (@ItemId IS NULL AND @CategoryId IS NULL AND @SubCategoryId IS NULL OR EXISTS (
        SELECT 1 FROM `TblInvoiceDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
        WHERE d.`InvoiceId` = m.`Id` {LineFilter}))
ORDER BY m.`VchDateTime`, m.`Id`;";

            var rows = (await GetDataListAsync<InvoiceDetailsRow>(SqlQuery, Params(filter, branchIds, SalesInvoiceStatuses))).ToList();

            // Overdue days are measured against the date on the machine running this code.
            var today = DateTime.Today;

            foreach (var r in rows)
            {
                // The balance is clamped at 0, so an overpaid invoice shows no balance.
                r.BalanceDue = Math.Max(0, r.Total - r.Paid);
                // Example: a due date 10 days before today with money still owing gives 10.
                // Without a due date, or when the balance is cleared, it gives 0.
                r.DaysOverdue = r.BalanceDue > 0 && r.DueDate.HasValue && r.DueDate.Value.Date < today
                    ? (today - r.DueDate.Value.Date).Days
                    : 0;
                // Checks are taken in order, so an overdue invoice that is part paid shows
                // 'Overdue' rather than 'Partially Paid'.
                r.StatusText = r.BalanceDue <= 0 ? "Paid"
                    : r.DaysOverdue > 0 ? "Overdue"
                    : r.Paid > 0 ? "Partially Paid"
                    : "Unpaid";
            }

            return rows;
        }

        /// <summary>
        /// Lists credit notes with their source invoice number. A credit note without a source
        /// invoice keeps an empty InvoiceNo through the LEFT JOIN. Balance is RemainingAmount
        /// converted by the note's rate.
        /// </summary>
        public async Task<List<SalesReturnRow>> GetSalesReturnsAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<SalesReturnRow>();

            SqlQuery = $@"
SELECT m.`Id` AS CreditNoteId, m.`FullVchNo`, m.`VchDateTime`, c.`ClientName` AS CustomerName,
       inv.`FullVchNo` AS InvoiceNo, b.`Name` AS BranchName, m.`Reason`, m.`Status`,
       m.`TotalTaxableAmount` * m.`ExchangeRate` AS Amount,
       m.`TotalTaxAmount` * m.`ExchangeRate` AS Tax,
       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Total,
       m.`RemainingAmount` * m.`ExchangeRate` AS Balance
FROM `TblCreditNoteMaster` m
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblInvoiceMaster` inv ON inv.`Id` = m.`SourceInvoiceId`
WHERE {MasterFilter} {ReturnModeFilter}
  AND (@ItemId IS NULL AND @CategoryId IS NULL AND @SubCategoryId IS NULL OR EXISTS (
        SELECT 1 FROM `TblCreditNoteDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
        WHERE d.`CreditNoteId` = m.`Id` {LineFilter}))
ORDER BY m.`VchDateTime`, m.`Id`;";

            var rows = (await GetDataListAsync<SalesReturnRow>(SqlQuery, Params(filter, branchIds, ReturnCreditNoteStatuses))).ToList();

            // The status number is cast to CreditNoteStatus and shown by its enum name, with a
            // space added only for PartiallyApplied. A number with no enum member prints as
            // digits.
            foreach (var r in rows)
                r.StatusText = ((CreditNoteStatus)r.Status) == CreditNoteStatus.PartiallyApplied ? "Partially Applied" : ((CreditNoteStatus)r.Status).ToString();

            return rows;
        }

        /// <summary>
        /// The date window and the ordering use CancelledAt, falling back to VchDateTime when
        /// CancelledAt is null. This is why MasterFilter's date test is written out here instead of
        /// reused.
        /// </summary>
        public async Task<List<CancelledInvoiceRow>> GetCancelledInvoicesAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<CancelledInvoiceRow>();

            SqlQuery = $@"
SELECT m.`Id` AS InvoiceId, m.`FullVchNo`, m.`VchDateTime`, m.`CancelledAt`, m.`CancelReason`,
       c.`ClientName` AS CustomerName, b.`Name` AS BranchName, sm.`Name` AS SalesmanName,
       ua.`Name` AS CreatedByName, uc.`Name` AS CancelledByName,
       m.`TotalTaxableAmount` * m.`ExchangeRate` AS Amount,
       m.`TotalTaxAmount` * m.`ExchangeRate` AS Tax,
       m.`TotalAmountWithTax` * m.`ExchangeRate` AS Total
FROM `TblInvoiceMaster` m
INNER JOIN `TblClient` c ON c.`Id` = m.`CustomerId`
INNER JOIN `TblBranch` b ON b.`Id` = m.`BranchId`
LEFT JOIN `TblEmployee` sm ON sm.`Id` = m.`SalesManId`
LEFT JOIN `TblAppUser` ua ON ua.`Id` = m.`UserIdAdd`
LEFT JOIN `TblAppUser` uc ON uc.`Id` = m.`CancelledBy`
WHERE m.`Status` IN @Statuses
  AND m.`BranchId` IN @BranchIds
  AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) >= @FromDate AND COALESCE(m.`CancelledAt`, m.`VchDateTime`) < @ToDateExclusive
  AND (@CustomerId IS NULL OR m.`CustomerId` = @CustomerId)
  AND (@SalesManId IS NULL OR m.`SalesManId` = @SalesManId) {InvoiceModeFilter}
  AND (@ItemId IS NULL AND @CategoryId IS NULL AND @SubCategoryId IS NULL OR EXISTS (
        SELECT 1 FROM `TblInvoiceDetail` d INNER JOIN `TblItem` i ON i.`ItemId` = d.`ItemId`
        WHERE d.`InvoiceId` = m.`Id` {LineFilter}))
ORDER BY COALESCE(m.`CancelledAt`, m.`VchDateTime`), m.`Id`;";

            // Binds status codes 3 and 4 in place of the sales statuses. The remaining parameters
            // come from Params in the usual way.
            var rows = (await GetDataListAsync<CancelledInvoiceRow>(SqlQuery, Params(filter, branchIds, new[] { 3, 4 }))).ToList();

            // ReasonGroup is derived from the free-text CancelReason by
            // InvoiceCancelReasons.ReasonOf.
            foreach (var r in rows)
                r.ReasonGroup = InvoiceCancelReasons.ReasonOf(r.CancelReason);

            return rows;
        }

        /// <summary>
        /// Reads payment headers only, with branch, date and customer filters. The salesperson,
        /// mode and line filters do not apply here.
        /// </summary>
        public async Task<List<PaymentReceivedRow>> GetPaymentsReceivedAsync(SalesReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
                return new List<PaymentReceivedRow>();

            SqlQuery = @"
SELECT p.`Id` AS PaymentId, p.`FullVchNo`, p.`VchDateTime`, c.`ClientName` AS CustomerName, b.`Name` AS BranchName,
       pm.`ModeName` AS PayModeName, acc.`AccName` AS DepositAccName, cur.`Code` AS CurrencyCode,
       p.`AmountReceived` * p.`ExchangeRate` AS AmountReceived,
       p.`AmountAdjusted` * p.`ExchangeRate` AS AmountApplied,
       p.`ExcessAmount` * p.`ExchangeRate` AS Unused,
       p.`Note`
FROM `TblCustomerPaymentMaster` p
INNER JOIN `TblClient` c ON c.`Id` = p.`CustomerId`
INNER JOIN `TblBranch` b ON b.`Id` = p.`BranchId`
INNER JOIN `TblCurrency` cur ON cur.`Id` = p.`CurrencyId`
LEFT JOIN `TblPaymentMode` pm ON pm.`Id` = p.`PayModeId`
LEFT JOIN `TblAccount` acc ON acc.`Id` = p.`DepositAccId`
WHERE p.`Status` = @Confirmed
  AND p.`BranchId` IN @BranchIds
  AND p.`VchDateTime` >= @FromDate AND p.`VchDateTime` < @ToDateExclusive
  AND (@CustomerId IS NULL OR p.`CustomerId` = @CustomerId)
ORDER BY p.`VchDateTime`, p.`Id`;";

            // Builds its own parameter object because the query uses @Confirmed in place of
            // @Statuses. The date bounds follow the same half-open rule as Params.
            return (await GetDataListAsync<PaymentReceivedRow>(SqlQuery, new
            {
                Confirmed = 2,
                BranchIds = branchIds,
                FromDate = filter.FromDate.Date,
                ToDateExclusive = filter.ToDate.Date.AddDays(1),
                filter.CustomerId
            })).ToList();
        }

        /// <summary>
        /// Result row for both summary queries; the returns query fills only Day and Returns.
        /// </summary>
        private class DailySales
        {
            public DateTime Day { get; set; }
            public int InvoiceCount { get; set; }
            public decimal Discount { get; set; }
            public decimal Sales { get; set; }
            public decimal Tax { get; set; }
            public decimal SalesWithTax { get; set; }
            public decimal Returns { get; set; }
        }

        /// <summary>
        /// One cell of the trend grid: a group id, calendar year and month, and the summed measure.
        /// </summary>
        private class GroupMonthAmount
        {
            public int GroupId { get; set; }
            public int Yr { get; set; }
            public int Mo { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// Display details looked up for a trend group id; any property may be null.
        /// </summary>
        private class TrendGroupName
        {
            public int Id { get; set; }
            public string? Code { get; set; }
            public string? Name { get; set; }
            public string? SubText { get; set; }
            public string? UnitCode { get; set; }
        }

        /// <summary>
        /// Per-item totals, used for both the sales query and the returns query in the item report.
        /// </summary>
        private class ItemAggregate
        {
            public int ItemId { get; set; }
            public string? ItemCode { get; set; }
            public string? ItemName { get; set; }
            public string? CategoryName { get; set; }
            public string? BaseUnitCode { get; set; }
            public decimal Qty { get; set; }
            public decimal Amount { get; set; }
        }
    }
}
