/*
 * Builds the period summary report, its trend chart and its day-book detail from one set of SQL
 * sources, each selecting one activity's documents from its own master table in a shared column
 * shape. Each public method unions some of those sources, binds the same branch and date
 * parameters, and lets the database aggregate or list the rows. The summary and trend methods then
 * fold the grouped rows in memory into report rows, in a fixed section order or by period. Each
 * method assigns the inherited SqlQuery and passes it straight to GetDataListAsync, so those two
 * steps belong together.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;
using System.Globalization;

namespace FiscalApp.Lib.Repositories.ReportRepo.PeriodSummaryRepo
{
    /// <summary>
    /// Period Summary report (Income Statement + Statement of Cash Receipts and Payments).
    /// Every activity is aggregated from its own master table, filtered by its status list and mode.
    ///
    /// Expenses are one set, sliced by expense account only, so the account rows sum exactly to the
    /// Expenses total and the statement ties out.
    /// </summary>
    public class PeriodSummaryRepository : MasterBase, IPeriodSummaryRepository
    {
        /// <summary>
        /// The tenant context goes to the base class, which supplies the SqlQuery property and
        /// GetDataListAsync used by every query here.
        /// </summary>
        public PeriodSummaryRepository(ITenantContext tenantContext) : base(tenantContext) { }

        // masters store naive local DateTimes — filter on the date part
        private const string Period = "AND m.`BranchId` IN @BranchIds AND m.`VchDateTime` >= @FromDate AND m.`VchDateTime` < @ToDateExclusive";
        /// <summary>
        /// Trade sources multiply the stored taxable, tax and with-tax totals by the document's
        /// ExchangeRate; Src then rounds each to 4 decimals, so a total of 100.00 at a rate of
        /// 3.6725 yields 367.2500.
        /// </summary>
        private const string TradeAmount = "m.`TotalTaxableAmount` * m.`ExchangeRate`";
        private const string TradeTax = "m.`TotalTaxAmount` * m.`ExchangeRate`";
        private const string TradeTotal = "m.`TotalAmountWithTax` * m.`ExchangeRate`";

        /// <summary>
        /// In turns these enum members into an inline list of integers that goes into the WHERE
        /// text, not into a parameter; invoices count when posted or partially paid.
        /// </summary>
        private static readonly string InvoiceStatuses = In(InvoiceStatus.Posted, InvoiceStatus.PartiallyPaid);
        private static readonly string CreditNoteStatuses = In(CreditNoteStatus.Approved, CreditNoteStatus.PartiallyRefunded, CreditNoteStatus.FullyRefunded);
        private static readonly string VendorCreditStatuses = In(VendorCreditStatus.Approved, VendorCreditStatus.PartiallyRefunded, VendorCreditStatus.FullyRefunded);
        /// <summary>
        /// Post-dated cheques count as received once deposited or cleared, and as paid once issued
        /// or cleared.
        /// </summary>
        private static readonly string PdcReceiptStatuses = In(PDCReceiptStatus.Deposited, PDCReceiptStatus.Cleared);
        private static readonly string PdcPaymentStatuses = In(PDCPaymentStatus.Issued, PDCPaymentStatus.Cleared);

        // Each source is one activity, projected to a common shape. Only the amount expression (optionally
        // exchange-rate-adjusted), the tax expression, the presence of a party column and the status/mode
        // filter differ between them.
        private record Source(string Kind, string RefType, string Sql);

        /// <summary>
        /// Builds one SELECT whose columns match every other source in count and order, which UNION
        /// ALL needs. A null partyColumn gives a NULL PartyId, and subId defaults to the literal 0,
        /// so only expenses carry a real sub-key, their expense account. The where text must not be
        /// empty, because the appended Period text begins with AND. The kind, table and expression
        /// pieces are pasted into the SQL as text; branches and dates stay parameters.
        /// </summary>
        private static Source Src(string kind, string refType, string table, string partyColumn, string where,
            string amount, string tax, string total, string subId = "0")
            => new(kind, refType, $@"
SELECT '{kind}' AS Kind, '{refType}' AS RefType, m.`Id` AS RefTrId, m.`VchDateTime`, m.`FullVchNo` AS DocumentNo,
       {(partyColumn == null ? "NULL" : "m.`" + partyColumn + "`")} AS PartyId, m.`BranchId`,
       ROUND({amount}, 4) AS Amount, ROUND({tax}, 4) AS Tax, ROUND({total}, 4) AS Total, {subId} AS SubId
FROM `{table}` m
WHERE {where} {Period}");

        /// <summary>
        /// The same immediate-mode invoices appear twice: as CashSales with amount and tax, and as
        /// CashSaleReceipts with only their gross total, so the summary shows them both as a sale
        /// and as a receipt. Cash-only sources select 0 for Amount and Tax and put their value in
        /// Total. Vendor refunds, customer refunds, bank deposits and fund transfers take their
        /// amount without any exchange rate. A kind added here shows in the summary only with a
        /// matching Add call in GetSummaryAsync.
        /// </summary>
        private static readonly Source[] Sources =
        {
            Src("CashSales",      "Invoice",              "TblInvoiceMaster",            "CustomerId", $"m.`Status` IN {InvoiceStatuses} AND m.`InvoiceMode` = {(int)InvoiceMode.Immediate}",  TradeAmount, TradeTax, TradeTotal),
            Src("CreditSales",    "Invoice",              "TblInvoiceMaster",            "CustomerId", $"m.`Status` IN {InvoiceStatuses} AND m.`InvoiceMode` <> {(int)InvoiceMode.Immediate}", TradeAmount, TradeTax, TradeTotal),
            Src("SalesReturns",   "CreditNote",           "TblCreditNoteMaster",         "CustomerId", $"m.`Status` IN {CreditNoteStatuses}",                                                TradeAmount, TradeTax, TradeTotal),
            Src("Purchases",      "Bill",                 "TblBillMaster",               "VendorId",   $"m.`Status` = {(int)BillStatus.Approved}",                                              TradeAmount, TradeTax, TradeTotal),
            Src("PurchaseReturns","VendorCredit",         "TblVendorCreditMaster",       "VendorId",   $"m.`Status` IN {VendorCreditStatuses}",                                              TradeAmount, TradeTax, TradeTotal),
            Src("Expenses",       "Expense",              "TblExpense",                  "VendorId",   $"m.`Status` = {(int)ExpenseStatus.Approved}",                                             "m.`Amount` * m.`ExchangeRate`", "m.`TaxAmount` * m.`ExchangeRate`", "m.`TotalAmount` * m.`ExchangeRate`", "m.`ExpenseAccId`"),
            Src("CustomerReceipts","CustomerPayment",     "TblCustomerPaymentMaster",    "CustomerId", $"m.`Status` = {(int)CustomerPaymentStatus.Received}",                                      "0", "0", "m.`AmountReceived` * m.`ExchangeRate`"),
            Src("CashSaleReceipts","Invoice",             "TblInvoiceMaster",            "CustomerId", $"m.`Status` IN {InvoiceStatuses} AND m.`InvoiceMode` = {(int)InvoiceMode.Immediate}",     "0", "0", "m.`TotalAmountWithTax` * m.`ExchangeRate`"),
            Src("PdcReceived",    "PDCReceipt",           "TblPDCReceipt",               "CustomerId", $"m.`Status` IN {PdcReceiptStatuses}",                                                "0", "0", "m.`Amount` * m.`ExchangeRate`"),
            Src("VendorRefunds",  "VendorCreditRefund",   "TblVendorCreditRefund",       "VendorId",   $"m.`Status` = {(int)VendorCreditRefundStatus.Completed}",                                    "0", "0", "m.`RefundAmount`"),
            Src("VendorPayments", "VendorPayment",        "TblVendorPaymentMaster",      "VendorId",   $"m.`Status` = {(int)VendorPaymentStatus.Paid}",                                          "0", "0", "m.`AmountPaid` * m.`ExchangeRate`"),
            Src("PdcIssued",      "PDCPayment",           "TblPDCPayment",               "VendorId",   $"m.`Status` IN {PdcPaymentStatuses}",                                               "0", "0", "m.`Amount` * m.`ExchangeRate`"),
            Src("CustomerRefunds","CustomerCreditRefund", "TblCustomerCreditRefund",     "CustomerId", $"m.`Status` = {(int)CustomerCreditRefundStatus.Completed}",                                      "0", "0", "m.`RefundAmount`"),
            Src("BankDeposits",   "BankDeposit",          "TblBankDeposit",              null,         $"m.`Status` = {(int)BankDepositStatus.Recorded}",                                              "0", "0", "m.`NetDepositedAmount`"),
            Src("FundTransfers",  "FundTransfer",         "TblFundTransfer",             null,         $"m.`Status` = {(int)FundTransferStatus.Posted}",                                              "0", "0", "m.`Amount`"),
            Src("JournalVouchers","JournalVoucher",       "TblJournalVoucherMaster",     null,         $"m.`Status` = {(int)JournalVoucherStatus.Posted}",                                              "0", "0", "m.`TotalDebit` * m.`ExchangeRate`"),
        };

        /// <summary>
        /// Holds one grouped row from the summary query, and also the sums and differences built in
        /// memory from those rows.
        /// </summary>
        private class KindTotal
        {
            /// <summary>
            /// Expense account id for Expenses rows, 0 for every other kind.
            /// </summary>
            public int SubId { get; set; }
            /// <summary>
            /// Account name from the left join; null for non-expense kinds or when no account row
            /// matches the id.
            /// </summary>
            public string SubName { get; set; }
            /// <summary>
            /// Number of documents in the group; left 0 on results of Subtract.
            /// </summary>
            public int Count { get; set; }
            public decimal Amount { get; set; }
            public decimal Tax { get; set; }
            public decimal Total { get; set; }
            public string Kind { get; set; } = "";
        }

        /// <summary>
        /// Holds one grouped row of the trend query: a period bucket and a kind.
        /// </summary>
        private class TrendTotal
        {
            /// <summary>
            /// First day of the month, or the day itself, already cast to DATE in SQL.
            /// </summary>
            public DateTime PeriodStart { get; set; }
            public decimal Amount { get; set; }
            public decimal Total { get; set; }
            public string Kind { get; set; } = "";
        }

        /// <summary>
        /// Converts each member to its integer value and joins them in parentheses; two members
        /// with values 3 and 5 give "(3, 5)".
        /// </summary>
        private static string In(params System.Enum[] statuses) => "(" + string.Join(", ", statuses.Select(s => System.Convert.ToInt32(s))) + ")";

        /// <summary>
        /// Each source's SQL starts with a newline, so the joined text reads "UNION ALL" then a new
        /// SELECT line; UNION ALL keeps every row, including the same invoice arriving under two
        /// kinds.
        /// </summary>
        private static string UnionSql(IEnumerable<Source> sources) => string.Join("\nUNION ALL", sources.Select(s => s.Sql));

        /// <summary>
        /// Shared parameters for all three queries. FromDate is cut to midnight and matched with
        /// &gt;=, while the end is moved to midnight after ToDate and matched with &lt;, so a
        /// ToDate of 14:00 still includes documents stamped 23:59 that day. Dapper expands the
        /// BranchIds list for the IN clause; ExpenseAccountId is read only by the day-book query.
        /// </summary>
        private static object Params(PeriodSummaryFilter filter, List<int> branchIds) => new
        {
            BranchIds = branchIds,
            FromDate = filter.FromDate.Date,
            ToDateExclusive = filter.ToDate.Date.AddDays(1),
            ExpenseAccountId = filter.ExpenseAccountId
        };

        // ------------------------------------------------------------------- Income Statement + Statement of Cash R&P

        public async Task<List<PeriodSummaryRow>> GetSummaryAsync(PeriodSummaryFilter filter, List<int> branchIds)
        {
            // With no branches, the method returns an empty list without querying, so not even
            // section or total rows appear.
            if (!branchIds.Any())
                return new List<PeriodSummaryRow>();

            // Groups the whole union by kind and sub-key: non-expense kinds all have SubId 0 and
            // give one row each, while expenses give one row per account. The account join is
            // limited to Expenses rows, so the 0 of other kinds never picks up an account name;
            // MIN only carries the one joined name through the grouping.
            SqlQuery = $@"
SELECT s.`Kind`, s.`SubId`, MIN(a.`AccName`) AS SubName, COUNT(*) AS Count,
       SUM(s.`Amount`) AS Amount, SUM(s.`Tax`) AS Tax, SUM(s.`Total`) AS Total
FROM ({UnionSql(Sources)}
) s
LEFT JOIN `TblAccount` a ON s.`Kind` = '{PeriodSummaryKinds.Expenses}' AND a.`Id` = s.`SubId`
GROUP BY s.`Kind`, s.`SubId`;";

            var result = new List<PeriodSummaryRow>();
            // A kind with no documents in the period has no row here; Sum below treats that as
            // zero.
            var totals = (await GetDataListAsync<KindTotal>(SqlQuery, Params(filter, branchIds))).ToList();

            // Adds up Count, Amount, Tax and Total over all rows of the given kinds, merging every
            // account row for Expenses; with no matching rows all four are 0.
            KindTotal Sum(params string[] kinds) => new()
            {
                Count = totals.Where(t => kinds.Contains(t.Kind)).Sum(r => r.Count),
                Amount = totals.Where(t => kinds.Contains(t.Kind)).Sum(r => r.Amount),
                Tax = totals.Where(t => kinds.Contains(t.Kind)).Sum(r => r.Tax),
                Total = totals.Where(t => kinds.Contains(t.Kind)).Sum(r => r.Total)
            };

            // Appends one report row and returns it so the caller can set more fields. Count shows
            // only on Line rows; trade false blanks Amount and Tax for cash kinds, whose Amount
            // and Tax are 0 anyway; sign -1 negates the shown values for Less lines, so returns of
            // 100 show as -100.
            PeriodSummaryRow Add(string section, string description, KindTotal t, string kind = null, string rowType = "Line",
                int sign = 1, bool trade = true)
            {
                var row = new PeriodSummaryRow
                {
                    Section = section, Description = description, Kind = kind, RowType = rowType,
                    Count = rowType == "Line" ? t.Count : null,
                    Amount = trade ? sign * t.Amount : null,
                    Tax = trade ? sign * t.Tax : null,
                    Total = sign * t.Total
                };
                // The list keeps the order of the Add calls below, and nothing sorts it
                // afterwards.
                result.Add(row);
                return row;
            }

            // Field-by-field difference for net figures; Count stays 0, which Add hides because
            // these results go only to Subtotal and Total rows.
            KindTotal Subtract(KindTotal a, KindTotal b) => new() { Amount = a.Amount - b.Amount, Tax = a.Tax - b.Tax, Total = a.Total - b.Total };

            // ---------------------------------------------------------------- Income Statement
            Add("Sales", PeriodSummaryKinds.Labels[PeriodSummaryKinds.CashSales], Sum(PeriodSummaryKinds.CashSales), PeriodSummaryKinds.CashSales);
            Add("Sales", PeriodSummaryKinds.Labels[PeriodSummaryKinds.CreditSales], Sum(PeriodSummaryKinds.CreditSales), PeriodSummaryKinds.CreditSales);
            var grossSales = Sum(PeriodSummaryKinds.CashSales, PeriodSummaryKinds.CreditSales);
            Add("Sales", "Gross Sales", grossSales, rowType: "Subtotal");
            var salesReturns = Sum(PeriodSummaryKinds.SalesReturns);
            Add("Sales", "Less: " + PeriodSummaryKinds.Labels[PeriodSummaryKinds.SalesReturns], salesReturns, PeriodSummaryKinds.SalesReturns, sign: -1);
            // Subtracts the unsigned returns: gross sales of 1000 and returns of 100 give net
            // sales of 900, while the returns line itself showed -100.
            var netSales = Subtract(grossSales, salesReturns);
            Add("Sales", "Net Sales", netSales, rowType: "Total");

            var purchases = Sum(PeriodSummaryKinds.Purchases);
            Add("Purchases", PeriodSummaryKinds.Labels[PeriodSummaryKinds.Purchases], purchases, PeriodSummaryKinds.Purchases);
            var purchaseReturns = Sum(PeriodSummaryKinds.PurchaseReturns);
            Add("Purchases", "Less: " + PeriodSummaryKinds.Labels[PeriodSummaryKinds.PurchaseReturns], purchaseReturns, PeriodSummaryKinds.PurchaseReturns, sign: -1);
            // Same pattern as net sales: purchases of 600 with returns of 100 give net purchases
            // of 500.
            var netPurchases = Subtract(purchases, purchaseReturns);
            Add("Purchases", "Net Purchases", netPurchases, rowType: "Total");

            // one Expenses line per expense account, so the rows always sum to the Expenses total
            foreach (var row in totals.Where(t => t.Kind == PeriodSummaryKinds.Expenses).OrderByDescending(t => t.Amount))
                Add("Expenses", row.SubName ?? $"Account #{row.SubId}", row, PeriodSummaryKinds.Expenses).ExpenseAccountId = row.SubId;
            // Sums exactly the rows the loop above printed, so the account lines always add up to
            // this total.
            var expenses = Sum(PeriodSummaryKinds.Expenses);
            Add("Expenses", "Total Expenses", expenses, rowType: "Total");

            // ------------------------------------------------------- Statement of Cash Receipts and Payments
            Add("Receipts", PeriodSummaryKinds.Labels[PeriodSummaryKinds.CashSaleReceipts], Sum(PeriodSummaryKinds.CashSaleReceipts), PeriodSummaryKinds.CashSaleReceipts, trade: false);
            Add("Receipts", PeriodSummaryKinds.Labels[PeriodSummaryKinds.CustomerReceipts], Sum(PeriodSummaryKinds.CustomerReceipts), PeriodSummaryKinds.CustomerReceipts, trade: false);
            Add("Receipts", PeriodSummaryKinds.Labels[PeriodSummaryKinds.PdcReceived], Sum(PeriodSummaryKinds.PdcReceived), PeriodSummaryKinds.PdcReceived, trade: false);
            Add("Receipts", PeriodSummaryKinds.Labels[PeriodSummaryKinds.VendorRefunds], Sum(PeriodSummaryKinds.VendorRefunds), PeriodSummaryKinds.VendorRefunds, trade: false);
            // Immediate-mode invoices are counted here in full through CashSaleReceipts, next to
            // their sale line in the Sales section.
            var totalReceipts = Sum(PeriodSummaryKinds.CashSaleReceipts, PeriodSummaryKinds.CustomerReceipts, PeriodSummaryKinds.PdcReceived, PeriodSummaryKinds.VendorRefunds);
            Add("Receipts", "Total Receipts", totalReceipts, rowType: "Total", trade: false);

            Add("Payments", PeriodSummaryKinds.Labels[PeriodSummaryKinds.VendorPayments], Sum(PeriodSummaryKinds.VendorPayments), PeriodSummaryKinds.VendorPayments, trade: false);
            Add("Payments", PeriodSummaryKinds.Labels[PeriodSummaryKinds.PdcIssued], Sum(PeriodSummaryKinds.PdcIssued), PeriodSummaryKinds.PdcIssued, trade: false);
            Add("Payments", PeriodSummaryKinds.Labels[PeriodSummaryKinds.CustomerRefunds], Sum(PeriodSummaryKinds.CustomerRefunds), PeriodSummaryKinds.CustomerRefunds, trade: false);
            var totalPayments = Sum(PeriodSummaryKinds.VendorPayments, PeriodSummaryKinds.PdcIssued, PeriodSummaryKinds.CustomerRefunds);
            Add("Payments", "Total Payments", totalPayments, rowType: "Total", trade: false);

            // Banking and journal kinds are listed for information only; this section gets no
            // total, and none of these kinds enters the Summary.
            Add("Banking & Journals", PeriodSummaryKinds.Labels[PeriodSummaryKinds.BankDeposits], Sum(PeriodSummaryKinds.BankDeposits), PeriodSummaryKinds.BankDeposits, trade: false);
            Add("Banking & Journals", PeriodSummaryKinds.Labels[PeriodSummaryKinds.FundTransfers], Sum(PeriodSummaryKinds.FundTransfers), PeriodSummaryKinds.FundTransfers, trade: false);
            Add("Banking & Journals", PeriodSummaryKinds.Labels[PeriodSummaryKinds.JournalVouchers], Sum(PeriodSummaryKinds.JournalVouchers), PeriodSummaryKinds.JournalVouchers, trade: false);

            // ---------------------------------------------------------------------------------------------- Summary
            Add("Summary", "Net Sales", netSales, rowType: "Subtotal");
            // Subtotal rows carry no Count, and sign -1 shows net purchases as a negative figure
            // in Amount, Tax and Total.
            Add("Summary", "Less: Net Purchases", netPurchases, rowType: "Subtotal", sign: -1);
            Add("Summary", "Less: Expenses", expenses, rowType: "Subtotal", sign: -1);
            // Worked on Amount, Tax and Total separately: net sales of 900, net purchases of 500
            // and expenses of 150 give 250.
            var bookProfit = Subtract(Subtract(netSales, netPurchases), expenses);
            Add("Summary", "Sales less Purchases and Expenses", bookProfit, rowType: "Total");

            Add("Summary", "Total Receipts", totalReceipts, rowType: "Subtotal", trade: false);
            Add("Summary", "Less: Total Payments", totalPayments, rowType: "Subtotal", sign: -1, trade: false);
            // Uses the gross Total of approved expenses as the amount paid, because Sources has no
            // kind for expense payments.
            Add("Summary", "Less: Expenses Paid", expenses, rowType: "Subtotal", sign: -1, trade: false);
            // Built from Total alone, since only the cash column is shown: receipts of 5000,
            // payments of 3000 and expenses of 500 give 1500.
            Add("Summary", "Net Receipts after Payments and Expenses",
                new KindTotal { Total = totalReceipts.Total - totalPayments.Total - expenses.Total },
                rowType: "Total", trade: false);

            return result;
        }

        // ------------------------------------------------------------------------------------------------- Trend

        public async Task<List<PeriodTrendRow>> GetTrendAsync(PeriodSummaryFilter filter, List<int> branchIds)
        {
            // An empty branch list returns no points without querying.
            if (!branchIds.Any())
                return new List<PeriodTrendRow>();

            // Any GroupBy other than "day", in any letter case and including null, gives monthly
            // buckets.
            var byMonth = !string.Equals(filter.GroupBy, "day", StringComparison.OrdinalIgnoreCase);
            // The monthly bucket formats each timestamp as the first of its month, and the query
            // casts that text back to DATE; the daily bucket keeps only the date part.
            var bucket = byMonth ? "DATE_FORMAT(s.`VchDateTime`, '%Y-%m-01')" : "DATE(s.`VchDateTime`)";

            // the kinds for the chart — expenses, payments and receipts are taken regardless of account
            var kinds = new[] { PeriodSummaryKinds.CashSales, PeriodSummaryKinds.CreditSales, PeriodSummaryKinds.SalesReturns,
                PeriodSummaryKinds.Purchases, PeriodSummaryKinds.PurchaseReturns, PeriodSummaryKinds.Expenses,
                PeriodSummaryKinds.CashSaleReceipts, PeriodSummaryKinds.CustomerReceipts, PeriodSummaryKinds.PdcReceived, PeriodSummaryKinds.VendorRefunds,
                PeriodSummaryKinds.VendorPayments, PeriodSummaryKinds.PdcIssued, PeriodSummaryKinds.CustomerRefunds };

            // Only the listed kinds are unioned, so bank deposits, fund transfers and journal
            // vouchers never reach the chart. A bucket with no documents produces no row, so the
            // result skips empty periods rather than showing zeros.
            SqlQuery = $@"
SELECT CAST({bucket} AS DATE) AS PeriodStart, s.`Kind`, SUM(s.`Amount`) AS Amount, SUM(s.`Total`) AS Total
FROM ({UnionSql(Sources.Where(src => kinds.Contains(src.Kind)))}
) s
GROUP BY PeriodStart, s.`Kind`;";

            var totals = await GetDataListAsync<TrendTotal>(SqlQuery, Params(filter, branchIds));

            // Regroups the per-kind rows of each bucket into one chart point, oldest period first.
            return totals.GroupBy(t => t.PeriodStart.Date).OrderBy(g => g.Key).Select(g =>
            {
                // K sums Amount, which only trade kinds carry; Tot sums Total and is used for cash
                // kinds, whose Amount is always 0.
                decimal K(params string[] k) => g.Where(t => k.Contains(t.Kind)).Sum(t => t.Amount);
                decimal Tot(params string[] k) => g.Where(t => k.Contains(t.Kind)).Sum(t => t.Total);
                // Sales and purchase figures are exchange-rate-adjusted taxable amounts. NetCash
                // matches the summary's Net Receipts line and subtracts the gross expense total,
                // and the label uses invariant culture, so month names don't follow the server
                // locale.
                return new PeriodTrendRow
                {
                    PeriodStart = g.Key,
                    Period = g.Key.ToString(byMonth ? "MMM yyyy" : "dd MMM yyyy", CultureInfo.InvariantCulture),
                    Sales = K(PeriodSummaryKinds.CashSales, PeriodSummaryKinds.CreditSales),
                    SalesReturns = K(PeriodSummaryKinds.SalesReturns),
                    Purchases = K(PeriodSummaryKinds.Purchases),
                    PurchaseReturns = K(PeriodSummaryKinds.PurchaseReturns),
                    Expenses = K(PeriodSummaryKinds.Expenses),
                    Receipts = Tot(PeriodSummaryKinds.CashSaleReceipts, PeriodSummaryKinds.CustomerReceipts, PeriodSummaryKinds.PdcReceived, PeriodSummaryKinds.VendorRefunds),
                    Payments = Tot(PeriodSummaryKinds.VendorPayments, PeriodSummaryKinds.PdcIssued, PeriodSummaryKinds.CustomerRefunds),
                    NetSales = K(PeriodSummaryKinds.CashSales, PeriodSummaryKinds.CreditSales) - K(PeriodSummaryKinds.SalesReturns),
                    NetPurchases = K(PeriodSummaryKinds.Purchases) - K(PeriodSummaryKinds.PurchaseReturns),
                    NetCash = Tot(PeriodSummaryKinds.CashSaleReceipts, PeriodSummaryKinds.CustomerReceipts, PeriodSummaryKinds.PdcReceived, PeriodSummaryKinds.VendorRefunds)
                        - Tot(PeriodSummaryKinds.VendorPayments, PeriodSummaryKinds.PdcIssued, PeriodSummaryKinds.CustomerRefunds)
                        - Tot(PeriodSummaryKinds.Expenses)
                };
            }).ToList();
        }

        // ------------------------------------------------------------------------------------------- Day Book detail

        public async Task<List<DayBookRow>> GetDayBookAsync(PeriodSummaryFilter filter, List<int> branchIds)
        {
            // An empty branch list returns no rows without querying.
            if (!branchIds.Any())
                return new List<DayBookRow>();

            // without a kind, cash sale receipts are left out — they are the same documents as the cash sales
            var sources = filter.Kind == null
                ? Sources.Where(s => s.Kind != PeriodSummaryKinds.CashSaleReceipts).ToArray()
                : Sources.Where(s => s.Kind == filter.Kind).ToArray();
            // A Kind that matches no source returns nothing here, since an empty union would leave
            // the FROM subquery with no SELECT.
            if (!sources.Any())
                return new List<DayBookRow>();

            // an expense account filter keeps only the expenses booked to that account
            SqlQuery = $@"
SELECT s.`Kind`, s.`RefType`, s.`RefTrId`, s.`VchDateTime`, s.`DocumentNo`, c.`ClientName` AS PartyName, b.`Name` AS BranchName,
       a.`AccName` AS Detail, s.`Amount`, s.`Tax`, s.`Total`
FROM ({UnionSql(sources)}
) s
LEFT JOIN `TblClient` c ON c.`Id` = s.`PartyId`
LEFT JOIN `TblBranch` b ON b.`Id` = s.`BranchId`
LEFT JOIN `TblAccount` a ON s.`Kind` = '{PeriodSummaryKinds.Expenses}' AND a.`Id` = s.`SubId`
WHERE (@ExpenseAccountId IS NULL OR (s.`Kind` = '{PeriodSummaryKinds.Expenses}' AND s.`SubId` = @ExpenseAccountId))
ORDER BY s.`VchDateTime`, s.`DocumentNo`;";

            // An ExpenseAccountId removes every non-expense row and any expense of another
            // account, so with a non-expense Kind the result is empty. Rows come sorted by time
            // and then by document number, and PartyName is null for sources without a party
            // column.
            var rows = (await GetDataListAsync<DayBookRow>(SqlQuery, Params(filter, branchIds))).ToList();
            foreach (var row in rows)
            {
                // An unknown kind falls back to its raw kind string as the label.
                row.KindLabel = PeriodSummaryKinds.Labels.GetValueOrDefault(row.Kind, row.Kind);
                // Cash kinds come back with Amount 0, so their Total is copied into Amount to fill
                // that column; trade kinds keep their taxable Amount.
                if (!TradeKinds.Contains(row.Kind)) row.Amount = row.Total;
            }
            return rows;
        }

        /// <summary>
        /// The six kinds whose Amount and Tax hold real figures; every other source selects 0 for
        /// both.
        /// </summary>
        private static readonly HashSet<string> TradeKinds = new() { PeriodSummaryKinds.CashSales, PeriodSummaryKinds.CreditSales,
            PeriodSummaryKinds.SalesReturns, PeriodSummaryKinds.Purchases, PeriodSummaryKinds.PurchaseReturns, PeriodSummaryKinds.Expenses };
    }
}
