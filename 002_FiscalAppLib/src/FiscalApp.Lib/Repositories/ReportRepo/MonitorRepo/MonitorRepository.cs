/*
 * Builds the data for a monitoring screen over the tenant's database: a paged activity feed,
 * today's summary figures, a set of alert groups and a login-session list, all through Dapper
 * queries run by the MasterBase helpers. A static table of document sources turns a log entry's
 * RefType and RefTrId into that document's branch, number and date through generated SQL CASE
 * expressions. The same table drives the union queries for old drafts and back-dated documents.
 * Most queries are limited to the caller's BranchIds or WarehouseIds, and day boundaries are
 * worked out in the tenant's clock from a UTC offset in minutes. Alerts run one after another
 * through AlertAsync, while the dispatch and packing alerts are built in memory from rows the
 * caller supplies.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.ReportModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.ReportRepo.MonitorRepo
{
    /// <summary>
    /// Inherits SqlQuery, GetDataListAsync, GetDataSingleAsync and ExecuteAsync from MasterBase;
    /// GetFeedAsync, GetLoginsAsync and TouchLoginAsync assign their SQL to the shared SqlQuery
    /// property before running it, while the summary and alert queries pass their SQL directly.
    /// </summary>
    public class MonitorRepository : MasterBase, IMonitorRepository
    {
        /// <summary>
        /// Upper bound on the items listed in each alert group; the group's Count and Amount still
        /// cover every matching row.
        /// </summary>
        const int AlertItems = 20;
        /// <summary>
        /// Width of the online window: a successful session with no logout counts as online while
        /// its LastSeenAt is within this many minutes of the current UTC time.
        /// </summary>
        const int OnlineMinutes = 5;

        public MonitorRepository(ITenantContext tenantContext) : base(tenantContext) { }

        #region Document sources

        /// <summary>
        /// Every document type the activity log refers to, mapped to enough to show the user what it
        /// is: where its branch, number and date are found, and which status marks a draft.
        /// </summary>
        static readonly List<DocumentSource> Documents = new()
        {
            new("Estimate", "TblEstimateMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Estimate"),
            new("SalesOrder", "TblSalesOrderMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Sales order"),
            new("DeliveryNote", "TblDeliveryNoteMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Delivery note"),
            new("PostDeliveryNote", "TblPostDeliveryNoteMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Post delivery note"),
            new("Invoice", "TblInvoiceMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Invoice"),
            new("CreditNote", "TblCreditNoteMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Credit note"),
            new("CustomerPayment", "TblCustomerPaymentMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Customer payment"),
            new("CustomerCreditRefund", "TblCustomerCreditRefund", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "Customer credit refund"),
            new("PurchaseOrder", "TblPurchaseOrderMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Purchase order"),
            new("GoodsReceipt", "TblGoodsReceiptMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Goods receipt"),
            new("Bill", "TblBillMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Bill"),
            new("VendorCredit", "TblVendorCreditMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Vendor credit"),
            new("VendorPayment", "TblVendorPaymentMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Vendor payment"),
            new("VendorCreditRefund", "TblVendorCreditRefund", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "Vendor credit refund"),
            new("LandedCostAllocation", "TblLandedCostAllocation", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "Landed cost"),
            new("JournalVoucher", "TblJournalVoucherMaster", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Journal voucher"),
            new("Expense", "TblExpense", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Expense"),
            new("FundTransfer", "TblFundTransfer", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "Fund transfer"),
            new("BankDeposit", "TblBankDeposit", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Bank deposit"),
            new("BankReconciliation", "TblBankReconciliation", "d.`BranchId`", "d.`FullVchNo`", "StatementDate", 1, "Bank reconciliation", false),
            new("PDCReceipt", "TblPDCReceipt", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "PDC receipt"),
            new("PDCPayment", "TblPDCPayment", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", null, "PDC payment"),
            new("InventoryAdjustment", "TblInventoryAdjustment", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Stock adjustment"),
            new("InventoryUsage", "TblInventoryUsage", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Stock usage"),
            new("InventoryRequest", "TblInventoryRequest", "d.`RequestingBranchId`", "d.`FullVchNo`", "VchDateTime", null, "Stock request"),
            new("StockTransfer", "TblStockTransfer", "d.`SourceBranchId`", "d.`FullVchNo`", "VchDateTime", null, "Stock transfer"),
            new("BuildAssembly", "TblBuildAssembly", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Build assembly"),
            new("AssemblyRequest", "TblAssemblyRequest", "d.`BranchId`", "d.`FullVchNo`", "VchDateTime", 1, "Assembly request", false),
            new("PackingRecord", "TblPackingRecord", "(SELECT w.`BranchId` FROM `TblWarehouse` w WHERE w.`Id` = d.`WarehouseId`)", "CONCAT('#', d.`Id`)", "VchDateTime", null, "Packing", false),
            new("Warehouse", "TblWarehouse", "d.`BranchId`", "d.`Name`", null, null, "Warehouse", false),
        };

        /// <summary>
        /// BranchExpr and NumberExpr are SQL fragments that read the document row under the alias
        /// d, while DateColumn is a bare column name. A null DateColumn leaves the document out of
        /// DocumentDate, old drafts and back-dating; a null DraftStatus leaves it out of old
        /// drafts; CheckBackDating false leaves it out of back-dating only. A log row whose RefType
        /// matches no entry falls through the CASE to NULL.
        /// </summary>
        record DocumentSource(string RefType, string Table, string BranchExpr, string NumberExpr, string DateColumn,
                              int? DraftStatus, string Name, bool CheckBackDating = true);

        /// <summary>
        /// Target of AlertAsync's SELECT * over each alert's inner SQL, so every inner query
        /// aliases its columns to these property names.
        /// </summary>
        class AlertRow
        {
            public int RefId { get; set; }
            public string Label { get; set; }
            public string SubLabel { get; set; }
            /// <summary>
            /// Null for groups whose rows carry no amount; SUM over the inner query skips null
            /// values.
            /// </summary>
            public decimal? Amount { get; set; }
            /// <summary>
            /// Usually a day count, but the failed-logins group stores the number of attempts here.
            /// </summary>
            public int? Days { get; set; }
            public string RefType { get; set; }
        }

        /// <summary>Matching SQL: a CASE over REF_TYPE that reads the one column the document needs.</summary>
        static string DocumentExpr(string refTypeColumn, string refIdColumn, Func<DocumentSource, string> valueExpr)
        {
            // Builds one WHEN branch per document whose chosen expression is not null, each a
            // correlated subquery on that document's table keyed by the id column. For Invoice and
            // BranchExpr this gives WHEN 'Invoice' THEN (SELECT d.`BranchId` FROM
            // `TblInvoiceMaster` d WHERE d.`Id` = al.`RefTrId` LIMIT 1).
            var whens = Documents.Select(d => (doc: d, expr: valueExpr(d))).Where(x => x.expr is not null)
                .Select(x => $" WHEN '{x.doc.RefType}' THEN (SELECT {x.expr} FROM `{x.doc.Table}` d WHERE d.`Id` = {refIdColumn} LIMIT 1)");
            // A RefType with no WHEN branch, or an id with no row in its table, yields NULL; for
            // the branch expression that NULL makes the entry visible to every caller through
            // BranchVisible.
            return $"(CASE {refTypeColumn}{string.Join("", whens)} ELSE NULL END)";
        }

        /// <summary>
        /// Resolves the branch of whatever document a log row points to; the arguments must name
        /// the log's RefType and id columns under the alias used in the surrounding query.
        /// </summary>
        static string BranchOf(string refTypeColumn, string refIdColumn) =>
            DocumentExpr(refTypeColumn, refIdColumn, d => d.BranchExpr);

        /// <summary>
        /// An action with no branch at all — a login, a user change — is visible to everyone.
        /// </summary>
        static string BranchVisible(string branchExpr) => $"({branchExpr} IS NULL OR {branchExpr} IN @BranchIds)";

        internal static string ActivityBranchFilter => BranchVisible(BranchOf("al.`RefType`", "al.`RefTrId`"));

        /// <summary>Quantities are stored in the transaction's unit; unit cost belongs in the base unit.</summary>
        static string PackOf(string itemIdColumn, string unitIdColumn) =>
            $"COALESCE((SELECT MAX(iu.`Pack`) FROM `TblItemUnit` iu WHERE iu.`ItemId` = {itemIdColumn} AND iu.`UnitId` = {unitIdColumn}), 1)";

        /// <summary>The tenant's own calendar today. The server's clock is in UTC and is often not the day the user works in.</summary>
        static DateTime LocalNow(int utcOffsetMinutes) => DateTime.UtcNow.AddMinutes(utcOffsetMinutes);

        /// <summary>
        /// Loads every branch's Id and Name with no branch filter, so GetFeedAsync can label its
        /// rows in memory.
        /// </summary>
        async Task<Dictionary<int, string>> BranchNamesAsync() =>
            (await GetDataListAsync<(int Id, string Name)>("SELECT `Id`, `Name` FROM `TblBranch`;"))
            .ToDictionary(b => b.Id, b => b.Name);

        #endregion

        #region Activity

        /// <summary>
        /// Returns activity-log rows newest first, each with the branch, number and date of the
        /// document it refers to. AfterId fetches entries newer than a known id and BeforeId pages
        /// toward older ones; both compare against the log's own Id. Filters left empty, zero or
        /// null are switched off by the parameter mapping below, while the branch visibility test
        /// always applies.
        /// </summary>
        public async Task<List<MonitorActivityRow>> GetFeedAsync(MonitorFeedRequest request, List<int> branchIds)
        {
            // Used three times in the query: as the BranchId column, in the visibility test
            // against BranchIds and in the optional single-branch filter, so each use repeats the
            // full CASE of correlated subqueries.
            var branch = BranchOf("al.`RefType`", "al.`RefTrId`");

            // A day's boundaries in the tenant's clock, not the server's.
            var offset = TimeSpan.FromMinutes(request.UtcOffsetMinutes);

            // DocumentDate reads the raw date column of the referenced row, so it is in the
            // document's own calendar; documents without a DateColumn, such as Warehouse, give
            // NULL.
            SqlQuery = $@"
SELECT al.`Id`, al.`RefType`, al.`RefTrId`, al.`Action`, al.`Description`, al.`UserId`, u.`Name` AS UserName, al.`CreatedAt`,
       {branch} AS BranchId,
       {DocumentExpr("al.`RefType`", "al.`RefTrId`", d => d.NumberExpr)} AS DocumentNo,
       {DocumentExpr("al.`RefType`", "al.`RefTrId`", d => d.DateColumn is null ? null : $"d.`{d.DateColumn}`")} AS DocumentDate
FROM `TblActivityLog` al
LEFT JOIN `TblAppUser` u ON u.`Id` = al.`UserId`
WHERE al.`Id` > @AfterId
  AND (@BeforeId IS NULL OR al.`Id` < @BeforeId)
  AND (@UserId IS NULL OR al.`UserId` = @UserId)
  AND (@RefType IS NULL OR al.`RefType` = @RefType)
  AND (@Action IS NULL OR al.`Action` = @Action)
  AND (@FromUtc IS NULL OR al.`CreatedAt` >= @FromUtc)
  AND (@ToUtc IS NULL OR al.`CreatedAt` < @ToUtc)
  AND {BranchVisible(branch)}
  AND (@BranchId IS NULL OR {branch} = @BranchId)
ORDER BY al.`Id` DESC
LIMIT @Take;";

            // Nulls switch the matching SQL condition off: a UserId or BranchId of zero or less
            // and a blank RefType or Action become null, and a missing FromDate or ToDate stays
            // null through the lifted subtraction. Dates are local calendar days turned into UTC
            // bounds, with ToDate made exclusive by adding a day. With an offset of 240 minutes,
            // From and To both set to day D give FromUtc D−1 20:00 and ToUtc D 20:00. Take is held
            // between 1 and 500.
            var rows = (await GetDataListAsync<MonitorActivityRow>(SqlQuery, new
            {
                request.AfterId,
                request.BeforeId,
                UserId = request.UserId > 0 ? request.UserId : null,
                RefType = string.IsNullOrWhiteSpace(request.RefType) ? null : request.RefType,
                Action = string.IsNullOrWhiteSpace(request.Action) ? null : request.Action,
                FromUtc = request.FromDate?.Date - offset,
                ToUtc = request.ToDate?.Date.AddDays(1) - offset,
                BranchIds = branchIds,
                BranchId = request.BranchId > 0 ? request.BranchId : null,
                Take = Math.Clamp(request.Take, 1, 500),
            })).ToList();

            // Rows whose BranchId is null or not found among the branches keep BranchName unset.
            var names = await BranchNamesAsync();
            foreach (var r in rows)
                if (r.BranchId is { } id && names.TryGetValue(id, out var name)) r.BranchName = name;
            return rows;
        }

        #endregion

        #region Summary

        /// <summary>
        /// Computes today's headline figures for the given branches: sales, receipts and payments
        /// in converted amounts, documents created and cancelled, and counts of active and online
        /// users. Money totals compare document dates with the tenant's local day, while log-based
        /// figures compare UTC timestamps with that day's UTC start.
        /// </summary>
        public async Task<MonitorSummary> GetSummaryAsync(List<int> branchIds, int utcOffsetMinutes)
        {
            var today = LocalNow(utcOffsetMinutes).Date;

            // Today and Tomorrow bound the local calendar day for the document date columns;
            // TodayStartUtc is the same midnight in UTC for log timestamps. With an offset of 330
            // minutes, local midnight falls at 18:30 UTC on the previous day. The status numbers
            // are passed as parameters named for the state each query selects.
            var p = new
            {
                BranchIds = branchIds,
                Today = today,
                Tomorrow = today.AddDays(1),
                TodayStartUtc = today.AddMinutes(-utcOffsetMinutes),
                OnlineSinceUtc = DateTime.UtcNow.AddMinutes(-OnlineMinutes),
                InvoiceOpen = 2,
                InvoiceClosed = 5,
                CustomerPaymentConfirmed = 2,
                VendorPaymentConfirmed = 2,
            };

            // Each invoice's taxable total is multiplied by its ExchangeRate before summing; with
            // no matching invoices COALESCE gives 0 and COUNT gives 0.
            var summary = new MonitorSummary();
            (summary.SalesAmount, summary.InvoiceCount) = await GetDataSingleAsync<(decimal Sales, int Invoices)>(@"
SELECT COALESCE(SUM(i.`TotalTaxableAmount` * i.`ExchangeRate`), 0), COUNT(*)
FROM `TblInvoiceMaster` i
WHERE i.`Status` IN (@InvoiceOpen, @InvoiceClosed) AND i.`BranchId` IN @BranchIds
  AND i.`VchDateTime` >= @Today AND i.`VchDateTime` < @Tomorrow;", p);

            // Confirmed customer receipts dated today, converted by ExchangeRate the same way.
            summary.ReceivedAmount = await GetDataSingleAsync<decimal>(@"
SELECT COALESCE(SUM(m.`AmountReceived` * m.`ExchangeRate`), 0) FROM `TblCustomerPaymentMaster` m
WHERE m.`Status` = @CustomerPaymentConfirmed AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @Today AND m.`VchDateTime` < @Tomorrow;", p);

            // Confirmed vendor payments dated today. The created and cancelled counts that follow
            // add one for each log row whose Action matches, since MySQL evaluates the comparison
            // as 1 or 0.
            summary.PaidAmount = await GetDataSingleAsync<decimal>(@"
SELECT COALESCE(SUM(m.`AmountPaid` * m.`ExchangeRate`), 0) FROM `TblVendorPaymentMaster` m
WHERE m.`Status` = @VendorPaymentConfirmed AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @Today AND m.`VchDateTime` < @Tomorrow;", p);

            // The log is written in UTC, so the boundaries are UTC.
            (summary.DocumentsCreated, summary.DocumentsCancelled) = await GetDataSingleAsync<(int, int)>(@"
SELECT COALESCE(SUM(al.`Action` = 'Created'), 0), COALESCE(SUM(al.`Action` = 'Cancelled'), 0)
FROM `TblActivityLog` al
WHERE al.`CreatedAt` >= @TodayStartUtc AND " + ActivityBranchFilter + ";", p);

            // Any user with a log entry since local midnight counts as active; this query has no
            // branch filter, so it counts users across all branches.
            var active = await GetDataListAsync<int>("SELECT DISTINCT `UserId` FROM `TblActivityLog` WHERE `CreatedAt` >= @TodayStartUtc;", p);
            // A set, so a user found in both the activity log and the login log counts once.
            var activeUsers = active.ToHashSet();
            // Both login-log queries share one try: if either throws, the empty catch discards the
            // error, ActiveUsers keeps whatever was gathered up to that point and OnlineUsers
            // keeps the value the new MonitorSummary gave it.
            try
            {
                // Adds users who signed in successfully since local midnight, even when they
                // logged no activity.
                activeUsers.UnionWith(await GetDataListAsync<int>(
                    "SELECT DISTINCT `UserId` FROM `TblUserLoginLog` WHERE `Succeeded` = 1 AND `LoginAt` >= @TodayStartUtc;", p));

                // Counts distinct users with a successful, open session seen within the last
                // OnlineMinutes; a session last seen six minutes ago is no longer counted.
                summary.OnlineUsers = await GetDataSingleAsync<int>(@"
SELECT COUNT(DISTINCT `UserId`) FROM `TblUserLoginLog`
WHERE `Succeeded` = 1 AND `LogoutAt` IS NULL AND `LastSeenAt` >= @OnlineSinceUtc;", p);
            }
            catch
            {
            }
            summary.ActiveUsers = activeUsers.Count;
            return summary;
        }

        #endregion

        #region Alerts

        /// <summary>
        /// Runs one alert's inner query twice: first wrapped in COUNT and SUM over every row, then
        /// ordered by orderBy and cut to AlertItems rows for display. orderBy names the inner
        /// query's aliases, such as Days or Amount. Any exception is caught and recorded in Note,
        /// so a failing alert still returns its group and the remaining alerts still run. With
        /// sumAmount false the group's Amount is set to null.
        /// </summary>
        async Task<MonitorAlertGroup> AlertAsync(string key, string title, string severity,
                                                 string innerSql, string orderBy, object param,
                                                 Func<AlertRow, string> badge, bool sumAmount = true)
        {
            var group = new MonitorAlertGroup { Key = key, Title = title, Severity = severity };
            try
            {
                (group.Count, group.Amount) = await GetDataSingleAsync<(int Count, decimal? Amount)>(
                    $"SELECT COUNT(*), SUM(x.`Amount`) FROM ({innerSql}) x;", param);

                // SUM over no rows or only null amounts is null, so Amount can be null even when
                // sumAmount is true.
                group.Amount = sumAmount ? group.Amount : null;
                // With nothing to show, the second query is skipped and Items is not assigned.
                if (group.Count == 0) return group;

                // SELECT * maps the inner aliases onto AlertRow by name; the row limit is the
                // constant written into the SQL text, not a parameter.
                var rows = await GetDataListAsync<AlertRow>($"SELECT * FROM ({innerSql}) x ORDER BY {orderBy} LIMIT {AlertItems};", param);
                // A null Label becomes an empty string; the badge text comes from the caller's
                // delegate, which may return null.
                group.Items = rows.Select(r => new MonitorAlertItem
                {
                    Label = r.Label ?? "",
                    SubLabel = r.SubLabel,
                    Amount = r.Amount,
                    Badge = badge(r),
                    RefType = r.RefType,
                    RefId = r.RefId,
                }).ToList();
            }
            catch (Exception ex)
            {
                // Count, Amount or Items set before the failure stay on the group alongside this
                // note.
                group.Note = "Could not be checked: " + ex.Message;
            }
            return group;
        }

        /// <summary>
        /// Formats a day count with singular or plural and a suffix: Days(1, " overdue") gives "1
        /// day overdue", Days(3, " late") gives "3 days late" and null gives an empty string. Zero
        /// and negative counts are formatted as given, so callers that want other wording test for
        /// them first.
        /// </summary>
        static string Days(int? days, string suffix) => days is null ? "" : $"{days} day{(days == 1 ? "" : "s")}{suffix}";

        /// <summary>
        /// Builds every alert group for the given branches and warehouses from the settings in s,
        /// one AlertAsync call per database alert, and returns them in the order added.
        /// </summary>
        public async Task<List<MonitorAlertGroup>> GetAlertsAsync(MonitorAlertSettings s, List<int> branchIds, List<int> warehouseIds)
        {
            var now = LocalNow(s.UtcOffsetMinutes);
            var today = now.Date;

            // Negative day settings are raised to 0 and FailedLoginHours to at least 1 before use.
            // ExpiryLimit, DraftCutoff and RecentFrom are local dates for document date columns;
            // RecentFromUtc and FailedFromUtc are UTC bounds for timestamp columns. With
            // RecentDays 7 and offset 60, RecentFrom is local midnight seven days back and
            // RecentFromUtc is one hour before it. Offset is passed as minutes for DATE_ADD, which
            // shifts stored UTC timestamps to local time inside SQL.
            var p = new
            {
                BranchIds = branchIds,
                WarehouseIds = warehouseIds,
                Today = today,
                Offset = s.UtcOffsetMinutes,
                ExpiryLimit = today.AddDays(Math.Max(0, s.ExpiryDays)),
                DraftCutoff = today.AddDays(-Math.Max(0, s.DraftAgeDays)),
                RecentFrom = today.AddDays(-Math.Max(0, s.RecentDays)),
                RecentFromUtc = today.AddDays(-Math.Max(0, s.RecentDays)).AddMinutes(-s.UtcOffsetMinutes),
                FailedFromUtc = DateTime.UtcNow.AddHours(-Math.Max(1, s.FailedLoginHours)),
                DiscountPercent = s.DiscountPercent,
                InvoiceOpen = 2,
                InvoiceClosed = 5,
                BillOpen = 2,
            };

            // Groups are awaited one at a time and each is added even when its count is zero or it
            // recorded a Note. In the below-cost group, a line's cost is its quantity times the
            // unit's pack size from PackOf times the weighted average cost of the outgoing
            // stock-ledger lines for that invoice line or its source delivery-note line: 4 units
            // of pack 12 at an average of 2.50 give 120.
            var groups = new List<MonitorAlertGroup>();

            // Receivable / payable.

            groups.Add(await AlertAsync("overdue-invoices", "Overdue invoices", "error", @"
SELECT i.`Id` AS RefId, i.`FullVchNo` AS Label, c.`ClientName` AS SubLabel,
       (i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) * i.`ExchangeRate` AS Amount,
       DATEDIFF(@Today, i.`DueDate`) AS Days, 'Invoice' AS RefType
FROM `TblInvoiceMaster` i
LEFT JOIN `TblClient` c ON c.`Id` = i.`CustomerId`
LEFT JOIN (SELECT pd.`InvoiceId`, SUM(pd.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` pd
           INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = pd.`PaymentId` AND pm.`Status` <> 3 GROUP BY pd.`InvoiceId`) paid ON paid.`InvoiceId` = i.`Id`
WHERE i.`Status` = @InvoiceOpen AND i.`InvoiceMode` = 2 /* Credit */ AND i.`BranchId` IN @BranchIds AND i.`DueDate` < @Today
  AND i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0) > 0.005", "Days DESC", p, r => Days(r.Days, " overdue")));

            // Outstanding is the bill total minus payment detail lines whose payment master does
            // not have status 3, converted by ExchangeRate; remainders of 0.005 or less are
            // ignored. The invoice group above works the same way but also requires InvoiceMode 2.
            // A bill due yesterday shows Days 1 and the badge "1 day overdue".
            groups.Add(await AlertAsync("overdue-bills", "Overdue bills", "error", @"
SELECT b.`Id` AS RefId, b.`FullVchNo` AS Label, v.`ClientName` AS SubLabel,
       (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) * b.`ExchangeRate` AS Amount,
       DATEDIFF(@Today, b.`DueDate`) AS Days, 'Bill' AS RefType
FROM `TblBillMaster` b
LEFT JOIN `TblClient` v ON v.`Id` = b.`VendorId`
LEFT JOIN (SELECT pd.`BillId`, SUM(pd.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` pd
           INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = pd.`PaymentId` AND pm.`Status` <> 3 GROUP BY pd.`BillId`) paid ON paid.`BillId` = b.`Id`
WHERE b.`Status` = @BillOpen AND b.`BranchId` IN @BranchIds AND b.`DueDate` < @Today
  AND b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0) > 0.005", "Days DESC", p, r => Days(r.Days, " overdue")));

            // Sums each customer's converted outstanding on open credit invoices within the given
            // branches and lists customers whose total exceeds a positive CreditLimit, with the
            // excess as Amount. A limit of 10,000 against 12,500 outstanding shows an Amount of
            // 2,500, and larger excesses come first.
            groups.Add(await AlertAsync("credit-limit", "Customers over credit limit", "warning", @"
SELECT c.`Id` AS RefId, c.`ClientName` AS Label,
       CONCAT('Limit ', FORMAT(c.`CreditLimit`, 2), ' · outstanding ', FORMAT(o.`Outstanding`, 2)) AS SubLabel,
       o.`Outstanding` - c.`CreditLimit` AS Amount, NULL AS Days, 'Customer' AS RefType
FROM `TblClient` c
INNER JOIN (
    SELECT i.`CustomerId`, SUM((i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) * i.`ExchangeRate`) AS Outstanding
    FROM `TblInvoiceMaster` i
    LEFT JOIN (SELECT pd.`InvoiceId`, SUM(pd.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` pd
               INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = pd.`PaymentId` AND pm.`Status` <> 3 GROUP BY pd.`InvoiceId`) paid ON paid.`InvoiceId` = i.`Id`
    WHERE i.`Status` = @InvoiceOpen AND i.`InvoiceMode` = 2 /* Credit */ AND i.`BranchId` IN @BranchIds
    GROUP BY i.`CustomerId`
) o ON o.`CustomerId` = c.`Id`
WHERE c.`TypeCode` = 'C' AND c.`CreditLimit` > 0 AND o.`Outstanding` > c.`CreditLimit`", "Amount DESC", p, r => "over limit"));

            // Sales, cost and prices.

            groups.Add(await AlertAsync("below-cost", "Sales below cost", "error", @"
SELECT i.`Id` AS RefId, CONCAT(i.`FullVchNo`, ' · ', it.`ItemName`) AS Label,
       CONCAT('Sold ', FORMAT(x.`Sale`, 2), ' · cost ', FORMAT(x.`Cost`, 2)) AS SubLabel,
       x.`Cost` - x.`Sale` AS Amount, DATEDIFF(@Today, DATE(i.`VchDateTime`)) AS Days, 'Invoice' AS RefType
FROM (
    SELECT d.`InvoiceId`, d.`ItemId`, d.`LineTaxableAmount` * m.`ExchangeRate` AS Sale,
           d.`Qty` * " + PackOf("d.`ItemId`", "d.`UnitId`") + @" * COALESCE((
               SELECT SUM(sl.`BaseQty` * COALESCE(sl.`UnitCost`, 0)) / NULLIF(SUM(sl.`BaseQty`), 0)
               FROM `TblStockLedger` sl
               WHERE sl.`Flow` = -1
                 AND ((sl.`RefType` = 'Invoice' AND sl.`RefDtlId` = d.`Id`)
                   OR (d.`SourceDeliveryNoteDetailId` IS NOT NULL AND sl.`RefType` = 'DeliveryNote' AND sl.`RefDtlId` = d.`SourceDeliveryNoteDetailId`))
           ), 0) AS Cost
    FROM `TblInvoiceDetail` d
    INNER JOIN `TblInvoiceMaster` m ON m.`Id` = d.`InvoiceId`
    WHERE m.`Status` IN (@InvoiceOpen, @InvoiceClosed) AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @RecentFrom
) x
INNER JOIN `TblInvoiceMaster` i ON i.`Id` = x.`InvoiceId`
INNER JOIN `TblItem` it ON it.`ItemId` = x.`ItemId`
WHERE x.`Cost` > 0 AND x.`Sale` < x.`Cost` - 0.005", "Amount DESC", p, r => r.Days == 0 ? "today" : Days(r.Days, " ago")));

            // Lists invoices from RecentFrom onward whose discount exceeds DiscountPercent of
            // TotalAmount; the TotalAmount > 0 condition keeps the division away from zero. A
            // discount of 150 on 1,000 is 15%, listed when the setting is 10. Amount is the
            // discount converted by ExchangeRate, and a same-day invoice shows the badge "today".
            groups.Add(await AlertAsync("big-discounts", $"Discounts above {s.DiscountPercent:0.##}%", "warning", @"
SELECT i.`Id` AS RefId, i.`FullVchNo` AS Label,
       CONCAT(COALESCE(c.`ClientName`, ''), ' · ', FORMAT(i.`TotalDiscountAmount` / i.`TotalAmount` * 100, 1), '% off') AS SubLabel,
       i.`TotalDiscountAmount` * i.`ExchangeRate` AS Amount, DATEDIFF(@Today, DATE(i.`VchDateTime`)) AS Days, 'Invoice' AS RefType
FROM `TblInvoiceMaster` i
LEFT JOIN `TblClient` c ON c.`Id` = i.`CustomerId`
WHERE i.`Status` IN (@InvoiceOpen, @InvoiceClosed) AND i.`BranchId` IN @BranchIds AND i.`VchDateTime` >= @RecentFrom
  AND i.`TotalAmount` > 0 AND i.`TotalDiscountAmount` / i.`TotalAmount` * 100 > @DiscountPercent", "Amount DESC", p,
                r => r.Days == 0 ? "today" : Days(r.Days, " ago")));

            // Stock.

            groups.Add(await AlertAsync("low-stock", "Low stock", "warning", @"
SELECT i.`ItemId` AS RefId, i.`ItemName` AS Label,
       CONCAT(i.`ItemCode`, ' · on hand ', FORMAT(COALESCE(s.`OnHand`, 0), 2), ' / reorder at ', FORMAT(i.`ReorderLevel`, 2)) AS SubLabel,
       NULL AS Amount, NULL AS Days, 'Item' AS RefType
FROM `TblItem` i
LEFT JOIN (
    SELECT `ItemId`, SUM(CASE `Flow` WHEN 1 THEN `BaseQty` ELSE -`BaseQty` END) AS OnHand
    FROM `TblStockLedger` WHERE `WarehouseId` IN @WarehouseIds AND `StockStatus` = 1 GROUP BY `ItemId`
) s ON s.`ItemId` = i.`ItemId`
WHERE i.`TypeId` IN (2, 3) AND i.`IsActive` = 1 AND i.`ReorderLevel` > 0 AND COALESCE(s.`OnHand`, 0) <= i.`ReorderLevel`", "Label", p, _ => null, sumAmount: false));

            // Nets each item, warehouse and batch through the stock ledger, adding Flow 1 rows and
            // subtracting all others, and keeps batches with quantity left whose latest ExpiryDate
            // is on or before ExpiryLimit. Batches already past expiry are included with negative
            // Days and the badge "expired". Value weights each ledger row by its UnitCost, and
            // rows are ordered soonest first.
            groups.Add(await AlertAsync("near-expiry", $"Batches expiring within {s.ExpiryDays} days", "warning", @"
SELECT x.`ItemId` AS RefId, i.`ItemName` AS Label,
       CONCAT('Batch ', x.`BatchNumber`, ' · ', COALESCE(w.`Name`, ''), ' · ', FORMAT(x.`Qty`, 2), ' ', COALESCE(u.`Code`, '')) AS SubLabel,
       x.`Value` AS Amount, DATEDIFF(x.`MaxExpiry`, @Today) AS Days, 'Item' AS RefType
FROM (
    SELECT `ItemId`, `WarehouseId`, `BatchNumber`, MAX(`ExpiryDate`) AS MaxExpiry,
           SUM(CASE `Flow` WHEN 1 THEN `BaseQty` ELSE -`BaseQty` END) AS Qty,
           SUM(CASE `Flow` WHEN 1 THEN `BaseQty` ELSE -`BaseQty` END * COALESCE(`UnitCost`, 0)) AS Value
    FROM `TblStockLedger`
    WHERE `WarehouseId` IN @WarehouseIds AND `BatchNumber` IS NOT NULL AND `BatchNumber` <> ''
    GROUP BY `ItemId`, `WarehouseId`, `BatchNumber`
    HAVING Qty > 0 AND MaxExpiry IS NOT NULL AND MaxExpiry <= @ExpiryLimit
) x
INNER JOIN `TblItem` i ON i.`ItemId` = x.`ItemId`
LEFT JOIN `TblWarehouse` w ON w.`Id` = x.`WarehouseId`
LEFT JOIN `TblUnits` u ON u.`Id` = i.`BaseUnitId`", "Days", p,
                r => r.Days < 0 ? "expired" : r.Days == 0 ? "today" : "in " + Days(r.Days, "")));

            // A transfer in status 1 is listed when either its source or its destination warehouse
            // is in WarehouseIds, ordered by how long it has waited.
            groups.Add(await AlertAsync("transfers", "Stock transfers waiting to be accepted", "warning", @"
SELECT t.`Id` AS RefId, t.`FullVchNo` AS Label, CONCAT(COALESCE(sw.`Name`, ''), ' → ', COALESCE(dw.`Name`, '')) AS SubLabel,
       NULL AS Amount, DATEDIFF(@Today, DATE(t.`VchDateTime`)) AS Days, 'StockTransfer' AS RefType
FROM `TblStockTransfer` t
LEFT JOIN `TblWarehouse` sw ON sw.`Id` = t.`SourceWarehouseId`
LEFT JOIN `TblWarehouse` dw ON dw.`Id` = t.`DestWarehouseId`
WHERE t.`Status` = 1 AND (t.`DestWarehouseId` IN @WarehouseIds OR t.`SourceWarehouseId` IN @WarehouseIds)", "Days DESC", p,
                r => r.Days == 0 ? "today" : Days(r.Days, " waiting"), sumAmount: false));

            // Requests still in one of the three statuses named in the SubLabel whose TargetDate
            // is before today; Days counts days past the target, so the badge starts at "1 day
            // late".
            groups.Add(await AlertAsync("assembly-requests-late", "Assembly requests not produced by target date", "error", @"
SELECT r.`Id` AS RefId, CONCAT(r.`FullVchNo`, ' · ', i.`ItemName`) AS Label,
       CONCAT(FORMAT(r.`Qty`, 2), ' ', COALESCE(u.`Code`, ''), ' · ', COALESCE(w.`Name`, ''), ' · ',
              CASE r.`Status` WHEN 1 THEN 'Draft' WHEN 2 THEN 'Posted' WHEN 3 THEN 'In production' END,
              ' · due ', DATE_FORMAT(r.`TargetDate`, '%d %b %Y')) AS SubLabel,
       NULL AS Amount, DATEDIFF(@Today, r.`TargetDate`) AS Days, 'AssemblyRequest' AS RefType
FROM `TblAssemblyRequest` r
INNER JOIN `TblItem` i ON i.`ItemId` = r.`ItemToProduceId`
LEFT JOIN `TblUnits` u ON u.`Id` = r.`UnitId`
LEFT JOIN `TblWarehouse` w ON w.`Id` = r.`WarehouseId`
WHERE r.`Status` IN (1, 2, 3) AND r.`TargetDate` < @Today AND r.`BranchId` IN @BranchIds", "Days DESC", p,
                r => Days(r.Days, " late"), sumAmount: false));

            // Receipts and payments are combined with UNION ALL, and the second SELECT takes its
            // column names from the first. Cheques dated today get Days 0 and the badge "due
            // today"; older ones count days overdue.
            groups.Add(await AlertAsync("pdc-due", "Post-dated cheques due", "warning", @"
SELECT r.`Id` AS RefId, r.`FullVchNo` AS Label, CONCAT('Receipt · ', COALESCE(c.`ClientName`, ''), ' · cheque ', r.`ChequeNumber`) AS SubLabel,
       r.`Amount` * r.`ExchangeRate` AS Amount, DATEDIFF(@Today, r.`ChequeDate`) AS Days, 'PDCReceipt' AS RefType
FROM `TblPDCReceipt` r LEFT JOIN `TblClient` c ON c.`Id` = r.`CustomerId`
WHERE r.`Status` = 1 AND r.`ChequeDate` <= @Today AND r.`BranchId` IN @BranchIds
UNION ALL
SELECT q.`Id`, q.`FullVchNo`, CONCAT('Payment · ', COALESCE(v.`ClientName`, ''), ' · cheque ', q.`ChequeNumber`),
       q.`Amount` * q.`ExchangeRate`, DATEDIFF(@Today, q.`ChequeDate`), 'PDCPayment'
FROM `TblPDCPayment` q LEFT JOIN `TblClient` v ON v.`Id` = q.`VendorId`
WHERE q.`Status` = 1 AND q.`ChequeDate` <= @Today AND q.`BranchId` IN @BranchIds", "Days DESC", p,
                r => r.Days == 0 ? "due today" : Days(r.Days, " overdue")));

            // Branch comes from the referenced invoice or credit note; a record pointing at any
            // other RefType has a null branch, which IN does not match, so it is not listed. Days
            // counts from SubmittedAt, or CreatedAt when that is null, using the stored date
            // without the offset.
            groups.Add(await AlertAsync("einvoice-failed", "E-invoices that failed", "error", @"
SELECT e.`RefTrId` AS RefId, COALESCE(i.`FullVchNo`, cn.`FullVchNo`, CONCAT(e.`RefType`, ' #', e.`RefTrId`)) AS Label,
       CONCAT(e.`RefType`, ' · not accepted by the tax authority') AS SubLabel, NULL AS Amount,
       DATEDIFF(@Today, DATE(COALESCE(e.`SubmittedAt`, e.`CreatedAt`))) AS Days, e.`RefType` AS RefType
FROM `TblEInvoiceRecord` e
LEFT JOIN `TblInvoiceMaster` i ON e.`RefType` = 'Invoice' AND i.`Id` = e.`RefTrId`
LEFT JOIN `TblCreditNoteMaster` cn ON e.`RefType` = 'CreditNote' AND cn.`Id` = e.`RefTrId`
WHERE e.`Status` = 4 AND COALESCE(i.`BranchId`, cn.`BranchId`) IN @BranchIds", "Days", p,
                r => r.Days == 0 ? "today" : Days(r.Days, " ago"), sumAmount: false));

            // Email log rows are resolved to a branch through the same document CASE as the
            // activity feed, with the l alias; an email whose document yields no branch is visible
            // to every caller.
            var emailBranch = BranchOf("l.`RefType`", "l.`RefTrId`");
            // SentAt is shifted by Offset before its date is taken, so Days follows the tenant's
            // calendar. When ErrorMessage is null the inner CONCAT is null and COALESCE drops the
            // separator; otherwise its first 120 characters are shown.
            groups.Add(await AlertAsync("emails-failed", "Emails that failed", "warning", @"
SELECT l.`RefTrId` AS RefId, CONCAT(l.`RefType`, ' · ', l.`Subject`) AS Label,
       CONCAT('To ', l.`ToEmail`, COALESCE(CONCAT(' · ', LEFT(l.`ErrorMessage`, 120)), '')) AS SubLabel,
       NULL AS Amount, DATEDIFF(@Today, DATE(DATE_ADD(l.`SentAt`, INTERVAL @Offset MINUTE))) AS Days, l.`RefType` AS RefType
FROM `TblEmailLog` l
WHERE l.`Status` = 2 AND l.`SentAt` >= @RecentFromUtc AND " + BranchVisible(emailBranch), "Days", p,
                r => r.Days == 0 ? "today" : Days(r.Days, " ago"), sumAmount: false));

            // Generates one SELECT per document that has both a DraftStatus and a DateColumn and
            // joins them with UNION ALL, splicing the table, expressions and name from Documents
            // into the SQL. The back-dated group after it is built the same way from documents
            // with CheckBackDating and a DateColumn, comparing the local date of CreatedAt with
            // the document date: entered on day D+3 and dated day D gives Days 3, shown as "3 days
            // back", while a one-day gap is not listed.
            groups.Add(await AlertAsync("old-drafts", $"Drafts older than {s.DraftAgeDays} days", "info",
                string.Join("\nUNION ALL\n", Documents.Where(d => d.DraftStatus is not null && d.DateColumn is not null).Select(d => $@"
SELECT d.`Id` AS RefId, {d.NumberExpr} AS Label, '{d.Name}' AS SubLabel, NULL AS Amount,
       DATEDIFF(@Today, DATE(d.`{d.DateColumn}`)) AS Days, '{d.RefType}' AS RefType
FROM `{d.Table}` d
WHERE d.`Status` = {d.DraftStatus} AND d.`{d.DateColumn}` < @DraftCutoff AND {d.BranchExpr} IN @BranchIds")),
                "Days DESC", p, r => Days(r.Days, " old"), sumAmount: false));

            // Documents entered more than a day after the date they carry.
            groups.Add(await AlertAsync("back-dated", "Back-dated documents", "warning",
                string.Join("\nUNION ALL\n", Documents.Where(d => d.CheckBackDating && d.DateColumn is not null).Select(d => $@"
SELECT d.`Id` AS RefId, {d.NumberExpr} AS Label,
       CONCAT('{d.Name} dated ', DATE_FORMAT(d.`{d.DateColumn}`, '%d %b %Y'), ', entered ',
              DATE_FORMAT(DATE_ADD(d.`CreatedAt`, INTERVAL @Offset MINUTE), '%d %b %Y')) AS SubLabel, NULL AS Amount,
       DATEDIFF(DATE(DATE_ADD(d.`CreatedAt`, INTERVAL @Offset MINUTE)), DATE(d.`{d.DateColumn}`)) AS Days, '{d.RefType}' AS RefType
FROM `{d.Table}` d
WHERE d.`CreatedAt` >= @RecentFromUtc AND {d.BranchExpr} IN @BranchIds
  AND DATEDIFF(DATE(DATE_ADD(d.`CreatedAt`, INTERVAL @Offset MINUTE)), DATE(d.`{d.DateColumn}`)) > 1")),
                "Days DESC", p, r => Days(r.Days, " back"), sumAmount: false));

            // Groups failed attempts since FailedFromUtc by user and stores the attempt count in
            // Days, so the badge reads "1 attempt" or "n attempts". Users are filtered through
            // UserVisible rather than by a document branch, and the last attempt is shown in local
            // time.
            groups.Add(await AlertAsync("failed-logins", $"Failed sign-ins (last {s.FailedLoginHours} hours)", "error", @"
SELECT u.`Id` AS RefId, u.`Name` AS Label,
       CONCAT(u.`Email`, ' · last attempt ', DATE_FORMAT(DATE_ADD(MAX(l.`LoginAt`), INTERVAL @Offset MINUTE), '%d %b %H:%i')) AS SubLabel,
       NULL AS Amount, COUNT(*) AS Days, 'User' AS RefType
FROM `TblUserLoginLog` l
INNER JOIN `TblAppUser` u ON u.`Id` = l.`UserId`
WHERE l.`Succeeded` = 0 AND l.`LoginAt` >= @FailedFromUtc AND " + UserVisible("u") + @"
GROUP BY u.`Id`, u.`Name`, u.`Email`", "Days DESC", p,
                r => $"{r.Days} attempt{(r.Days == 1 ? "" : "s")}", sumAmount: false));

            return groups;
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Builds the dispatch alert in memory from rows the caller has already loaded; today
        /// should be the tenant's local date, since the badge subtracts each VchDateTime's date
        /// from it. Count covers all rows while Items lists the oldest AlertItems, and Amount is
        /// not set. A row dated two days before today shows "2 days waiting"; one dated today shows
        /// "0 days waiting".
        /// </summary>
        public MonitorAlertGroup BuildDispatchAlert(List<DispatchDocumentRow> rows, DateTime today) => new()
        {
            Key = "dispatch",
            Title = "Waiting to be dispatched",
            Severity = "warning",
            Count = rows.Count,
            Items = rows.OrderBy(r => r.VchDateTime).Take(AlertItems).Select(r => new MonitorAlertItem
            {
                Label = r.FullVchNo + " · " + r.DocumentTypeName,
                SubLabel = $"{r.PartyName} · {r.WarehouseName} · {r.DispatchedLineCount}/{r.LineCount} lines" +
                           (r.Status == DispatchStatus.OverDispatched ? " · over-dispatched" : ""),
                Badge = Days((today - r.VchDateTime.Date).Days, " waiting"),
                RefType = "Dispatch",
                RefId = r.RefTrId,
            }).ToList(),
        };

        #endregion

        #region Awaiting packing

        /// <summary>
        /// Amount totals Value over every row, not only the listed ones. Items are ordered by
        /// DaysWaiting descending with null treated as 0, and a null DaysWaiting gives an empty
        /// badge.
        /// </summary>
        public MonitorAlertGroup BuildAwaitingPackingAlert(List<AwaitingPackingRow> rows) => new()
        {
            Key = "awaiting-packing",
            Title = "Stock waiting to be packed",
            Severity = "info",
            Count = rows.Count,
            Amount = rows.Sum(r => r.Value),
            Items = rows.OrderByDescending(r => r.DaysWaiting ?? 0).Take(AlertItems).Select(r => new MonitorAlertItem
            {
                Label = r.ItemName ?? "",
                SubLabel = $"Batch {r.BatchNumber} · {r.WarehouseName} · {r.Qty:N2} {r.BaseUnitCode}",
                Amount = r.Value,
                Badge = Days(r.DaysWaiting, " waiting"),
                RefType = "Item",
                RefId = r.ItemId,
            }).ToList(),
        };

        #endregion

        #region Logins

        /// <summary>A user is visible when they can reach every branch or any of the given ones.</summary>
        static string UserVisible(string userAlias) => $@"
({userAlias}.`HasAllBranchAccess` = 1
 OR EXISTS (SELECT 1 FROM `TblUserBranchAccess` uba WHERE uba.`UserId` = {userAlias}.`Id` AND uba.`BranchId` IN @BranchIds))";

        /// <summary>
        /// Returns login sessions that started since FromDate, which defaults to today in the
        /// tenant's calendar, plus any session online now however long ago it started; failed
        /// attempts appear only when IncludeFailed is set. Each row's IsOnline uses the same test
        /// as the summary's online count, and only users visible through BranchIds are included.
        /// </summary>
        public async Task<List<LoginSessionRow>> GetLoginsAsync(MonitorLoginRequest request, List<int> branchIds, int utcOffsetMinutes)
        {
            var fromLocal = LocalNow(utcOffsetMinutes).Date;

            // The OR keeps a long-running online session in the list even when its LoginAt is
            // before FromUtc.
            SqlQuery = @"
SELECT l.`Id`, l.`UserId`, u.`Name` AS UserName, u.`Email` AS UserEmail, l.`LoginAt`, l.`LastSeenAt`, l.`LogoutAt`,
       l.`Succeeded`, l.`IpAddress`, l.`UserAgent`,
       (l.`Succeeded` = 1 AND l.`LogoutAt` IS NULL AND l.`LastSeenAt` >= @OnlineSinceUtc) AS IsOnline
FROM `TblUserLoginLog` l
INNER JOIN `TblAppUser` u ON u.`Id` = l.`UserId`
WHERE (l.`LoginAt` >= @FromUtc OR (l.`Succeeded` = 1 AND l.`LogoutAt` IS NULL AND l.`LastSeenAt` >= @OnlineSinceUtc))
  AND (@UserId IS NULL OR l.`UserId` = @UserId)
  AND (@IncludeFailed = 1 OR l.`Succeeded` = 1)
  AND " + UserVisible("u") + @"
ORDER BY l.`LoginAt` DESC
LIMIT @Take;";

            // FromUtc is local midnight of the chosen day moved back by the offset; with an offset
            // of −300 minutes, local midnight becomes 05:00 UTC the same day. Take is held between
            // 1 and 1000.
            var rows = await GetDataListAsync<LoginSessionRow>(SqlQuery, new
            {
                FromUtc = (request.FromDate?.Date ?? fromLocal).AddMinutes(-utcOffsetMinutes),
                OnlineSinceUtc = DateTime.UtcNow.AddMinutes(-OnlineMinutes),
                UserId = request.UserId > 0 ? request.UserId : null,
                IncludeFailed = request.IncludeFailed ? 1 : 0,
                BranchIds = branchIds,
                Take = Math.Clamp(request.Take, 1, 1000),
            });
            return rows.ToList();
        }

        /// <summary>
        /// Also resurrects a session that idled out, as long as it was never logged out.
        /// </summary>
        public async Task TouchLoginAsync(long loginSessionId, int userId)
        {
            // Only a session that belongs to the given user and has no LogoutAt is updated;
            // UTC_TIMESTAMP keeps LastSeenAt in UTC to match the OnlineSinceUtc comparisons.
            SqlQuery = @"
UPDATE `TblUserLoginLog` SET `LastSeenAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id AND `UserId` = @UserId AND `LogoutAt` IS NULL;";
            // The result of ExecuteAsync is not inspected here, so a call that matches no session
            // is not reported to the caller.
            await ExecuteAsync(SqlQuery, new { Id = loginSessionId, UserId = userId });
        }

        #endregion
    }
}
