/*
 * Builds financial reports from journal entries: profit and loss, balance sheet, cash flow, trial
 * balance, general ledger, account transactions, journal listings and a per-account-type summary.
 * Most reports start from GetMovementsAsync, which totals debits and credits per posting account
 * over a date window, a branch list and an optional project. The statement methods then group
 * those totals by master type and account type id and lay them out as rows through
 * StatementBuilder. A comparison column comes from a second window, paired with the first per
 * account by Merge. Each query is written into the inherited SqlQuery member just before the base
 * class's data method reads it.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;

namespace FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo
{
    /// <summary>
    /// Generates the core financial statements — Profit &amp; Loss, Balance Sheet and Cash Flow —
    /// directly from the double-entry journal.
    /// </summary>
    public class FinancialStatementRepository : MasterBase, IFinancialStatementRepository
    {
        /// <summary>
        /// These ids are compared with an account's AccTypeId, so they must match the Id values of
        /// the account type table; the statement layouts below pick accounts by them.
        /// </summary>
        private const int TypeAccountsPayable = 1;
        private const int TypeAccountsReceivable = 2;
        private const int TypeEquity = 3;
        private const int TypeChequeSaving = 4;
        private const int TypeCogs = 5;
        private const int TypeCreditCard = 6;
        private const int TypeExpense = 7;
        private const int TypeFixedAsset = 8;
        private const int TypeIncome = 9;
        private const int TypeLongTermLiability = 10;
        private const int TypeOtherAsset = 11;
        private const int TypeOtherCurrentAsset = 12;
        private const int TypeOtherCurrentLiability = 13;
        private const int TypeOtherExpense = 14;
        private const int TypeOtherIncome = 15;
        private const int TypeBank = 16;
        private const int TypeBankLoan = 17;

        /// <summary>
        /// Always used with the invariant culture, so month abbreviations do not follow the server
        /// locale.
        /// </summary>
        private const string DateFormat = "dd MMM yyyy";

        /// <summary>
        /// Accounts of these two types count as cash in the cash flow statement: they are left out
        /// of every reconciling section, and their own movement is the change in cash.
        /// </summary>
        private static readonly int[] CashTypes = { TypeBank, TypeChequeSaving };

        public FinancialStatementRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        // ------------------------------------------------------------------ shared base data

        /// <summary>Posted journal totals per account, for every posting account in scope.</summary>
        private class AccountMovement
        {
            public int AccId { get; set; }
            public string? AccNumber { get; set; }
            public string? AccName { get; set; }
            public int AccTypeId { get; set; }
            public string TypeName { get; set; } = "";
            public int MasterType { get; set; }
            public int TypeSort { get; set; }
            /// <summary>
            /// Sums of DrAmount and CrAmount over the query window; both are gross totals, not a
            /// net figure.
            /// </summary>
            public decimal Dr { get; set; }
            public decimal Cr { get; set; }

            /// <summary>
            /// Only the exact text "Debit" marks a debit-natural type; any other value, including
            /// different casing, is treated as credit-natural.
            /// </summary>
            public bool IsDebitType => ValueIncreaseBy == "Debit";
            /// <summary>
            /// Balance in the account's own direction: for Dr 500 and Cr 200, a debit-natural
            /// account gives 300 and a credit-natural account gives -300.
            /// </summary>
            public decimal Natural => IsDebitType ? Dr - Cr : Cr - Dr;

            /// <summary>Income and Expense accounts flow into retained earnings.</summary>
            public bool IsProfitAndLoss => MasterType is (int)AccountMasterType.Income or (int)AccountMasterType.Expense;

            /// <summary>
            /// If a query leaves this column unset, the default makes the account debit-natural, so
            /// Natural becomes Dr minus Cr.
            /// </summary>
            public string ValueIncreaseBy { get; set; } = "Debit";
        }

        /// <param name="toExclusive">Exclusive upper bound, so the caller keeps inclusive date ranges.</param>
        private async Task<List<AccountMovement>> GetMovementsAsync(DateTime? from, DateTime toExclusive, List<int> branchIds, int? projectId)
        {
            // An empty branch list returns no movements before any query runs, which also keeps an
            // empty list out of the IN clause.
            if (!branchIds.Any())
            {
                return new List<AccountMovement>();
            }

            // Returns one row per account with at least one journal line in the window; accounts
            // without postings are absent, so callers treat a missing account as zero. A null
            // FromDate drops the lower bound and gives all history before toExclusive, which is
            // how opening and as-of balances are built.
            SqlQuery = @"
SELECT a.`Id` AS AccId, a.`AccNumber`, a.`AccName`, a.`AccTypeId`, at.`TypeName`, at.`MasterType`, at.`ValueIncreaseBy`, at.`SortOrder` AS TypeSort,
       SUM(je.`DrAmount`) AS Dr, SUM(je.`CrAmount`) AS Cr
FROM `TblJournalEntry` je
INNER JOIN `TblAccount` a ON a.`Id` = je.`AccId`
INNER JOIN `TblAccountTypes` at ON at.`Id` = a.`AccTypeId`
WHERE je.`BranchId` IN @BranchIds
  AND (@FromDate IS NULL OR je.`TranDate` >= @FromDate)
  AND je.`TranDate` < @ToDateExclusive
  AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
  AND at.`MasterType` <> @NonPosting
GROUP BY a.`Id`, a.`AccNumber`, a.`AccName`, a.`AccTypeId`, at.`TypeName`, at.`MasterType`, at.`ValueIncreaseBy`, at.`SortOrder`;";

            // Master type 99 is filtered out as non-posting. FromDate is cut to midnight, while
            // toExclusive is passed as given; callers add one day to their inclusive end date.
            return (await GetDataListAsync<AccountMovement>(SqlQuery, new
            {
                BranchIds = branchIds,
                FromDate = from.HasValue ? from.Value.Date : (DateTime?)null,
                ToDateExclusive = toExclusive,
                ProjectId = projectId,
                NonPosting = 99
            })).ToList();
        }

        /// <summary>
        /// Formats an inclusive period label as the two dates joined by a dash, each shown as day,
        /// abbreviated month and year.
        /// </summary>
        private static string Range(DateTime from, DateTime to)
            => $"{from.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)} - {to.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}";

        // ---------------------------------------------------------------- statement assembly

        private class StatementBuilder
        {
            /// <summary>
            /// _compare decides whether rows carry a CompareAmount; _hideZero lets Accounts drop
            /// account rows that are zero in both columns.
            /// </summary>
            private readonly bool _compare;
            private readonly bool _hideZero;

            /// <summary>
            /// Rows appear in the order added, so callers build a statement by calling Heading,
            /// Line and Accounts in display order.
            /// </summary>
            public readonly List<StatementRow> Rows = new List<StatementRow>();

            public StatementBuilder(bool compare, bool hideZero)
            {
                _compare = compare;
                _hideZero = hideZero;
            }

            public void Heading(StatementRowType type, int level, string label)
            {
                Rows.Add(new StatementRow { RowType = type, Level = level, Label = label });
            }

            /// <summary>
            /// When comparison is off, the compareAmount argument is ignored and CompareAmount is
            /// null rather than zero.
            /// </summary>
            public void Line(StatementRowType type, int level, string label, decimal amount, decimal compareAmount, int? accId = null, string? accNumber = null)
            {
                Rows.Add(new StatementRow
                {
                    RowType = type,
                    Level = level,
                    Label = label,
                    AccId = accId,
                    AccNumber = accNumber,
                    Amount = amount,
                    CompareAmount = _compare ? compareAmount : (decimal?)null
                });
            }

            /// <summary>Account lines for a section, optionally hiding rows that never moved.</summary>
            public (decimal Current, decimal Compare) Accounts(int level, IEnumerable<(int AccId, string AccNumber, string AccName, decimal Current, decimal Compare)> accounts)
            {
                // Totals are added before the hide-zero check. A row is hidden only when both of
                // its amounts are zero, so hiding never changes a section total.
                decimal current = 0;
                decimal compare = 0;

                // Accounts are listed by account number, then by name; a null number sorts before
                // any other number.
                foreach (var item in accounts.OrderBy(a => a.AccNumber).ThenBy(a => a.AccName))
                {
                    current += item.Current;
                    compare += item.Compare;

                    if (_hideZero && item.Current == 0 && item.Compare == 0)
                    {
                        continue;
                    }

                    // A blank account number gives a label of the name alone; otherwise the label
                    // is "number - name".
                    string label = string.IsNullOrWhiteSpace(item.AccNumber) ? (item.AccName ?? "") : $"{item.AccNumber} - {item.AccName}";
                    Line(StatementRowType.Account, level, label, item.Current, item.Compare, item.AccId, item.AccNumber);
                }

                return (current, compare);
            }
        }

        // ------------------------------------------------------------- Profit & Loss

        public async Task<FinancialStatementResult> GetProfitAndLossAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Time parts are dropped so the period covers whole days; the exclusive bound
            // to.AddDays(1) takes in all of the last day.
            var from = filter.FromDate.Date;
            var to = filter.ToDate.Date;

            var current = await GetMovementsAsync(from, to.AddDays(1), branchIds, filter.ProjectId);

            List<AccountMovement>? compare = null;
            // PreviousPeriod takes the same number of days just before the period: a 10-day range
            // from day 11 to day 20 has (to - from).Days = 9, so the comparison starts 10 days
            // earlier, on day 1, and ends on day 10. PreviousYear moves both ends back one year,
            // with AddYears turning 29 February into 28 February. Any other mode means no
            // comparison.
            var comparePeriod = filter.Compare switch
            {
                FinancialCompareMode.PreviousPeriod => (from: from.AddDays(-(to - from).Days - 1), to: from.AddDays(-1)),
                FinancialCompareMode.PreviousYear => (from: from.AddYears(-1), to: to.AddYears(-1)),
                _ => ((DateTime from, DateTime to)?)null
            };

            if (comparePeriod.HasValue)
            {
                compare = await GetMovementsAsync(comparePeriod.Value.from, comparePeriod.Value.to.AddDays(1), branchIds, filter.ProjectId);
            }

            // Only income and expense accounts take part. Merge pairs the two periods per account,
            // so an account that moved in only one period still gets a single row.
            var rows = Merge(current.Where(m => m.IsProfitAndLoss).ToList(), compare?.Where(m => m.IsProfitAndLoss).ToList());
            // A comparison column is shown only when a comparison period was chosen.
            var b = new StatementBuilder(comparePeriod.HasValue, filter.HideZero);

            // Each Section returns natural-sign totals, so expense sections come back positive and
            // are subtracted below. Operating income is every income account except the
            // other-income type; COGS is picked by type id alone.
            var (revenue, prevRevenue) = Section("Operating Income", rows, a => a.MasterType == (int)AccountMasterType.Income && a.AccTypeId != TypeOtherIncome, ref b);
            var (cogs, prevCogs) = Section("Cost of Goods Sold", rows, a => a.AccTypeId == TypeCogs, ref b);

            var gross = (Current: revenue - cogs, Compare: prevRevenue - prevCogs);
            b.Line(StatementRowType.Total, 0, "Gross Profit", gross.Current, gross.Compare);

            // Operating expense leaves out the COGS and other-expense types, which have their own
            // sections, so an account falls into at most one of the three expense sections.
            var (expense, prevExpense) = Section("Operating Expense", rows, a => a.MasterType == (int)AccountMasterType.Expense && a.AccTypeId != TypeCogs && a.AccTypeId != TypeOtherExpense, ref b);

            var operating = (Current: gross.Current - expense, Compare: gross.Compare - prevExpense);
            b.Line(StatementRowType.Total, 0, "Operating Profit", operating.Current, operating.Compare);

            var (otherIncome, prevOtherIncome) = Section("Non Operating Income", rows, a => a.AccTypeId == TypeOtherIncome, ref b);
            var (otherExpense, prevOtherExpense) = Section("Non Operating Expense", rows, a => a.AccTypeId == TypeOtherExpense, ref b);

            // Net profit for both columns is operating profit plus other income minus other
            // expense: operating 1,000, other income 200 and other expense 50 give 1,150.
            var net = (Current: operating.Current + otherIncome - otherExpense, Compare: operating.Compare + prevOtherIncome - prevOtherExpense);
            b.Line(StatementRowType.Total, 0, "Net Profit/Loss", net.Current, net.Compare);

            return new FinancialStatementResult
            {
                Rows = b.Rows,
                Period = Range(from, to),
                ComparePeriod = comparePeriod.HasValue ? Range(comparePeriod.Value.from, comparePeriod.Value.to) : null
            };
        }

        /// <summary>
        /// Writes a section heading, one level-1 row per matching account and a "Total for"
        /// subtotal, then returns that subtotal to the caller.
        /// </summary>
        private static (decimal Current, decimal Compare) Section(string title, List<(AccountMovement A, decimal Cur, decimal Prv)> rows, Func<AccountMovement, bool> where, ref StatementBuilder b)
        {
            b.Heading(StatementRowType.Section, 0, title);
            var total = b.Accounts(1, Pick(rows, where));
            b.Line(StatementRowType.Subtotal, 0, $"Total for {title}", total.Current, total.Compare);
            return total;
        }

        /// <summary>
        /// Pairs the current period with the comparison period, so an account that net-zero in one
        /// period but not the other still appears once with both amounts.
        /// </summary>
        private static List<(AccountMovement A, decimal Cur, decimal Prv)> Merge(List<AccountMovement> current, List<AccountMovement>? compare)
        {
            // AccId keys are unique because GetMovementsAsync groups by account id. The current
            // period fills Cur, and Prv starts at zero.
            var byAccount = current.ToDictionary(m => m.AccId, m => (A: m, Cur: m.Natural, Prv: 0m));

            foreach (var m in compare ?? new List<AccountMovement>())
            {
                // An account found in both periods keeps its current-period details and gains the
                // comparison amount. An account seen only in the comparison period enters with Cur
                // 0. Accounts missing from both lists produce no row.
                if (byAccount.TryGetValue(m.AccId, out var existing))
                {
                    byAccount[m.AccId] = (existing.A, existing.Cur, m.Natural);
                }
                else
                {
                    byAccount[m.AccId] = (m, 0m, m.Natural);
                }
            }

            return byAccount.Values.ToList();
        }

        private static IEnumerable<(int AccId, string AccNumber, string AccName, decimal Current, decimal Compare)> Pick(List<(AccountMovement A, decimal Cur, decimal Prv)> rows, Func<AccountMovement, bool> where)
        {
            // Projects merged rows into the tuple shape that StatementBuilder.Accounts takes,
            // keeping the natural-sign current and comparison amounts.
            return rows.Where(r => where(r.A)).Select(r => (r.A.AccId, r.A.AccNumber, r.A.AccName, r.Cur, r.Prv));
        }

        // -------------------------------------------------------------- Balance Sheet

        public async Task<FinancialStatementResult> GetBalanceSheetAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Only AsOfDate is used here. The comparison date is one month or one year earlier,
            // and AddMonths clamps to the end of the month, so the 31st becomes the last day of a
            // shorter month.
            var asOf = filter.AsOfDate.Date;
            var compareAsOf = filter.Compare switch
            {
                FinancialCompareMode.PreviousPeriod => asOf.AddMonths(-1),
                FinancialCompareMode.PreviousYear => asOf.AddYears(-1),
                _ => (DateTime?)null
            };

            // Each call runs two movement queries: one for all history up to the date and one for
            // the year to date.
            var current = await BalanceSheetBalancesAsync(asOf, branchIds, filter.ProjectId);
            var compare = compareAsOf.HasValue ? await BalanceSheetBalancesAsync(compareAsOf.Value, branchIds, filter.ProjectId) : null;

            // Only balance-sheet accounts reach Merge, because income and expense are already
            // folded into the two earnings lines.
            var rows = Merge(current.Accounts, compare?.Accounts);
            var b = new StatementBuilder(compareAsOf.HasValue, filter.HideZero);

            b.Heading(StatementRowType.Section, 0, "Assets");
            // Current assets are asset-master accounts of the other-current-asset, receivable,
            // cheque/saving or bank types; the "is ... or ..." pattern applies to AccTypeId only,
            // after the master type check. Other assets take each remaining asset-master account
            // that is not a fixed asset, so every asset-master account lands in exactly one of the
            // three groups.
            var currentAssets = Balance("Current Assets", rows, a => a.MasterType == (int)AccountMasterType.Asset && a.AccTypeId is TypeOtherCurrentAsset or TypeAccountsReceivable or TypeChequeSaving or TypeBank, ref b);
            var fixedAssets = Balance("Fixed Assets", rows, a => a.AccTypeId == TypeFixedAsset, ref b);
            var otherAssets = Balance("Other Assets", rows, a => a.MasterType == (int)AccountMasterType.Asset && !(a.AccTypeId is TypeOtherCurrentAsset or TypeAccountsReceivable or TypeChequeSaving or TypeBank or TypeFixedAsset), ref b);
            var totalAssets = (Current: currentAssets.Current + fixedAssets.Current + otherAssets.Current, Compare: currentAssets.Compare + fixedAssets.Compare + otherAssets.Compare);
            b.Line(StatementRowType.Total, 0, "Total Assets", totalAssets.Current, totalAssets.Compare);

            b.Heading(StatementRowType.Section, 0, "Liabilities");
            // Liability-master accounts split into long-term ones, chosen by the long-term
            // liability and bank loan type ids, and current ones, which are all the others.
            var currentLiabilities = Balance("Current Liabilities", rows, a => a.MasterType == (int)AccountMasterType.Liability && a.AccTypeId != TypeLongTermLiability && a.AccTypeId != TypeBankLoan, ref b);
            var longTerm = Balance("Long Term Liabilities", rows, a => a.AccTypeId == TypeLongTermLiability || a.AccTypeId == TypeBankLoan, ref b);
            var totalLiabilities = (Current: currentLiabilities.Current + longTerm.Current, Compare: currentLiabilities.Compare + longTerm.Compare);
            b.Line(StatementRowType.Subtotal, 0, "Total Liabilities", totalLiabilities.Current, totalLiabilities.Compare);

            b.Heading(StatementRowType.Section, 0, "Equity");
            // Equity accounts are listed through Accounts with no sub-heading. The two earnings
            // lines that follow are never hidden, because Line skips the hide-zero check.
            var equity = b.Accounts(1, Pick(rows, a => a.MasterType == (int)AccountMasterType.Equity));
            var retained = (Current: current.RetainedEarnings, Compare: compare?.RetainedEarnings ?? 0m);
            var currentYear = (Current: current.CurrentYearEarnings, Compare: compare?.CurrentYearEarnings ?? 0m);
            b.Line(StatementRowType.Account, 1, "Retained Earnings", retained.Current, retained.Compare);
            b.Line(StatementRowType.Account, 1, "Current Year Earnings", currentYear.Current, currentYear.Compare);
            var totalEquity = (Current: equity.Current + retained.Current + currentYear.Current, Compare: equity.Compare + retained.Compare + currentYear.Compare);
            b.Line(StatementRowType.Subtotal, 0, "Total Equity", totalEquity.Current, totalEquity.Compare);

            // When the books balance, total assets equal this total; the gap is checked for the
            // current column only.
            var totalLiabilitiesAndEquity = (Current: totalLiabilities.Current + totalEquity.Current, Compare: totalLiabilities.Compare + totalEquity.Compare);
            b.Line(StatementRowType.Total, 0, "Total Liabilities & Equity", totalLiabilitiesAndEquity.Current, totalLiabilitiesAndEquity.Compare);

            // A difference smaller than 0.01 in either direction counts as balanced and leaves
            // Note null; otherwise the note reports the signed difference to two decimals.
            var difference = totalAssets.Current - totalLiabilitiesAndEquity.Current;

            return new FinancialStatementResult
            {
                Rows = b.Rows,
                Period = $"As of {asOf.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}",
                ComparePeriod = compareAsOf.HasValue ? $"As of {compareAsOf.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture)}" : null,
                Note = Math.Abs(difference) < 0.01m ? null : $"Assets differ from Liabilities & Equity by {difference.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}. Check for unbalanced journal postings."
            };
        }

        /// <summary>
        /// Works like Section one level deeper: a sub-section heading at level 1, accounts at level
        /// 2 and a "Total" subtotal at level 1.
        /// </summary>
        private static (decimal Current, decimal Compare) Balance(string title, List<(AccountMovement A, decimal Cur, decimal Prv)> rows, Func<AccountMovement, bool> where, ref StatementBuilder b)
        {
            b.Heading(StatementRowType.SubSection, 1, title);
            var total = b.Accounts(2, Pick(rows, where));
            b.Line(StatementRowType.Subtotal, 1, $"Total {title}", total.Current, total.Compare);
            return total;
        }

        /// <summary>
        /// Balance-sheet account totals as of a date, plus earnings split into prior years and the
        /// current calendar year.
        /// </summary>
        private record BalanceSheetBalances(List<AccountMovement> Accounts, decimal RetainedEarnings, decimal CurrentYearEarnings);

        private async Task<BalanceSheetBalances> BalanceSheetBalancesAsync(DateTime asOf, List<int> branchIds, int? projectId)
        {
            // all covers every posting up to and including asOf; ytd starts on the first day of
            // asOf's calendar year, so the earnings split follows the calendar year.
            var all = await GetMovementsAsync(null, asOf.AddDays(1), branchIds, projectId);
            var start = new DateTime(asOf.Year, 1, 1);
            var ytd = await GetMovementsAsync(start, asOf.AddDays(1), branchIds, projectId);

            // Retained earnings are everything before the current calendar year; the rest is the
            // current year's net income carried beside equity until year end.
            decimal earnings(List<AccountMovement> m)
            {
                // Gives income minus expense in natural signs: income of 5,000 and expense of
                // 3,800 give 1,200.
                return m.Where(a => a.MasterType == (int)AccountMasterType.Income).Sum(a => a.Natural)
                    - m.Where(a => a.MasterType == (int)AccountMasterType.Expense).Sum(a => a.Natural);
            }

            var income = earnings(all);
            var ytdIncome = earnings(ytd);

            // Retained earnings are all-time earnings minus year-to-date earnings: 1,000 all-time
            // and 300 year to date give 700 retained and 300 current year. Income and expense
            // accounts are dropped from the account list because these two figures replace them.
            return new BalanceSheetBalances(all.Where(a => !a.IsProfitAndLoss).ToList(), income - ytdIncome, ytdIncome);
        }

        // --------------------------------------------------------------------- Cash Flow

        public async Task<FinancialStatementResult> GetCashFlowAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            var from = filter.FromDate.Date;
            var to = filter.ToDate.Date;

            // movements covers the inclusive period. beforeStart covers all history before
            // FromDate and is used only for the opening cash balance.
            var movements = await GetMovementsAsync(from, to.AddDays(1), branchIds, filter.ProjectId);
            var beforeStart = await GetMovementsAsync(null, from, branchIds, filter.ProjectId);

            // The cash flow statement has no comparison column, so compare is off and every
            // compare amount passed below is ignored.
            var b = new StatementBuilder(false, filter.HideZero);

            // The same natural-sign net income as the balance sheet's earnings, for the period
            // only.
            var netIncome = movements.Where(a => a.MasterType == (int)AccountMasterType.Income).Sum(a => a.Natural)
                - movements.Where(a => a.MasterType == (int)AccountMasterType.Expense).Sum(a => a.Natural);

            // Indirect method: start from net income, then reconcile every balance-sheet account
            // other than cash itself into operating, investing or financing.
            b.Heading(StatementRowType.Section, 0, "Cash Flows from Operating Activities");
            b.Line(StatementRowType.Account, 1, "Net Income", netIncome, 0);
            // Operating takes every balance-sheet account that is neither cash, investing nor
            // financing, each signed Cr minus Dr by Movements.
            var operating = b.Accounts(1, Movements(movements, a => !a.IsProfitAndLoss && !CashTypes.Contains(a.AccTypeId) && !IsInvesting(a) && !IsFinancing(a)));
            var operatingTotal = netIncome + operating.Current;
            b.Line(StatementRowType.Subtotal, 0, "Net Cash from Operating Activities", operatingTotal, 0);

            b.Heading(StatementRowType.Section, 0, "Cash Flows from Investing Activities");
            // Investing and financing are each picked by their own predicate, and operating leaves
            // out both.
            var investing = b.Accounts(1, Movements(movements, a => !a.IsProfitAndLoss && !CashTypes.Contains(a.AccTypeId) && IsInvesting(a)));
            b.Line(StatementRowType.Subtotal, 0, "Net Cash from Investing Activities", investing.Current, 0);

            b.Heading(StatementRowType.Section, 0, "Cash Flows from Financing Activities");
            var financing = b.Accounts(1, Movements(movements, a => !a.IsProfitAndLoss && !CashTypes.Contains(a.AccTypeId) && IsFinancing(a)));
            b.Line(StatementRowType.Subtotal, 0, "Net Cash from Financing Activities", financing.Current, 0);

            // The net change is operating (net income plus working-capital movements) plus
            // investing plus financing.
            var netChange = operatingTotal + investing.Current + financing.Current;

            // Cash accounts' own movement over the period, compared against the implied headline.
            var cashBefore = beforeStart.Where(a => CashTypes.Contains(a.AccTypeId)).Sum(a => a.Dr - a.Cr);
            // Both cash figures use raw Dr minus Cr rather than Natural, so they read as debit
            // balances whatever the cash types' ValueIncreaseBy. cashAfter is the period's
            // movement, not a closing balance.
            var cashAfter = movements.Where(a => CashTypes.Contains(a.AccTypeId)).Sum(a => a.Dr - a.Cr);

            b.Line(StatementRowType.Total, 0, "Net Change in Cash", netChange, 0);
            b.Line(StatementRowType.Account, 0, "Cash at Beginning of Period", cashBefore, 0);
            // Closing cash is opening cash plus the period's cash movement: 2,000 opening and 500
            // movement give 2,500.
            b.Line(StatementRowType.Total, 0, "Cash at End of Period", cashBefore + cashAfter, 0);

            // With income credit-natural and expense debit-natural, net income equals Cr minus Dr
            // over the P&L accounts, so netChange is Cr minus Dr over every non-cash account. When
            // the period's postings balance, that equals the cash accounts' Dr minus Cr, and the
            // difference is zero.
            var difference = netChange - cashAfter;

            // Below 0.01 the note only states what counts as cash; otherwise it reports the gap to
            // two decimals.
            return new FinancialStatementResult
            {
                Rows = b.Rows,
                Period = Range(from, to),
                Note = Math.Abs(difference) < 0.01m ? "Cash means accounts of type Bank and Cheque or Saving." : $"Cash flow differs from the change in cash accounts by {difference.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}. Check for unbalanced journal postings."
            };
        }

        /// <summary>
        /// Accounts of the fixed-asset and other-asset types count as investing.
        /// </summary>
        private static bool IsInvesting(AccountMovement a)
        {
            return a.AccTypeId == TypeFixedAsset || a.AccTypeId == TypeOtherAsset;
        }

        /// <summary>
        /// Any equity-master account, plus the long-term liability and bank loan types, counts as
        /// financing.
        /// </summary>
        private static bool IsFinancing(AccountMovement a)
        {
            return a.MasterType == (int)AccountMasterType.Equity || a.AccTypeId == TypeLongTermLiability || a.AccTypeId == TypeBankLoan;
        }

        /// <summary>
        /// The indirect method adds back non-cash balance sheet movement line by line. The signs
        /// are the natural ones: more <em>assets</em> moving us away from cash reduce it, more
        /// <em>liabilities and equity</em> balances increase it.
        /// </summary>
        private static IEnumerable<(int AccId, string AccNumber, string AccName, decimal Current, decimal Compare)> Movements(List<AccountMovement> movements, Func<AccountMovement, bool> where)
        {
            // Every line is Cr minus Dr: an asset that grows by 600 (Dr 1,000, Cr 400) shows -600,
            // and a liability that grows by 300 shows +300. The compare amount is always zero.
            return movements.Where(where).Select(a => (a.AccId, a.AccNumber, a.AccName, a.Cr - a.Dr, 0m));
        }

        // ------------------------------------------------------------- Trial Balance / ledger

        public async Task<List<TrialBalanceReportRow>> GetTrialBalanceAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Built from the same ledger rows as the general ledger, so HideZero and ordering
            // behave the same way.
            var ledger = await LedgerRowsAsync(filter, branchIds);

            return ledger
                .Select(l =>
                {
                    var row = new TrialBalanceReportRow
                    {
                        AccId = l.Row.AccId,
                        AccNumber = l.Row.AccNumber,
                        AccName = l.Row.AccName,
                        TypeName = l.Row.TypeName,
                        PeriodDr = l.Row.Debit,
                        PeriodCr = l.Row.Credit
                    };

                    // Opening/closing are natural balances; the trial balance themselves always
                    // appear as signed debits and credits.
                    decimal signed(decimal natural) => l.DebitType ? natural : -natural;
                    // Natural balances are turned into debit-positive signs. A credit-natural
                    // account with natural 500 becomes -500 and shows as a 500 credit, and a
                    // debit-natural account with natural -200 shows as a 200 credit. At most one
                    // of each Dr/Cr pair is non-zero.
                    var open = signed(l.Row.Opening);
                    var close = signed(l.Row.Closing);

                    row.OpeningDr = open > 0 ? open : 0;
                    row.OpeningCr = open < 0 ? -open : 0;
                    row.ClosingDr = close > 0 ? close : 0;
                    row.ClosingCr = close < 0 ? -close : 0;

                    return row;
                })
                .ToList();
        }

        public async Task<List<LedgerSummaryRow>> GetGeneralLedgerAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            var ledger = await LedgerRowsAsync(filter, branchIds);
            // Returns the ledger rows alone, dropping the debit-type flag.
            return ledger.Select(l => l.Row).ToList();
        }

        private async Task<List<(LedgerSummaryRow Row, bool DebitType)>> LedgerRowsAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Two queries: all history before FromDate for opening balances, and the inclusive
            // period for debits and credits.
            var from = filter.FromDate.Date;
            var opening = await GetMovementsAsync(null, from, branchIds, filter.ProjectId);
            var period = await GetMovementsAsync(from, filter.ToDate.Date.AddDays(1), branchIds, filter.ProjectId);

            // Keyed by account id; each entry holds the row and whether the account is
            // debit-natural, which the closing calculation needs.
            var rows = new Dictionary<int, (LedgerSummaryRow Row, bool DebitType)>();

            // Returns the row for an account and creates it the first time the account is seen.
            // The row object is shared with the dictionary, so setting its properties updates the
            // stored entry.
            LedgerSummaryRow rep(AccountMovement m)
            {
                if (!rows.TryGetValue(m.AccId, out var e))
                {
                    rows[m.AccId] = e = (new LedgerSummaryRow
                    {
                        AccId = m.AccId,
                        AccNumber = m.AccNumber,
                        AccName = m.AccName,
                        TypeName = m.TypeName
                    }, m.IsDebitType);
                }

                return e.Row;
            }

            // An account with postings only before the period gets an Opening but zero Debit and
            // Credit; an account with postings only in the period keeps Opening at zero.
            foreach (var m in opening)
            {
                rep(m).Opening = m.Natural;
            }

            foreach (var m in period)
            {
                var r = rep(m);
                r.Debit = m.Dr;
                r.Credit = m.Cr;
            }

            foreach (var (Row, DebitType) in rows.Values)
            {
                // Closing is opening plus the period's movement in the account's natural
                // direction: a debit-natural account with opening 100, Dr 50 and Cr 30 gives 120.
                Row.Closing = Row.Opening + (DebitType ? Row.Debit - Row.Credit : Row.Credit - Row.Debit);
            }

            // With HideZero set, an account is dropped only when opening, debits, credits and
            // closing are all zero. The output is ordered by account number, then by name.
            return rows.Values
                .Where(e => !filter.HideZero || e.Row.Opening != 0 || e.Row.Debit != 0 || e.Row.Credit != 0 || e.Row.Closing != 0)
                .OrderBy(e => e.Row.AccNumber).ThenBy(e => e.Row.AccName)
                .ToList();
        }

        // ------------------------------------------------------------ Transactional vouchers

        /// <summary>One row per posting account of every document in the period, i.e. the journal.</summary>
        private string TransactionSql(string orderBy)
        {
            // orderBy is spliced into the SQL text, and callers pass only fixed ordering
            // fragments. Lines with both amounts zero are skipped, and the LEFT JOINs keep lines
            // that have no client or branch.
            return $@"
SELECT je.`Id` AS JournalId, je.`TranDate`, je.`AccId`, a.`AccNumber`, a.`AccName`, je.`RefType`, je.`RefTrId`, je.`Narration`,
       je.`DrAmount` AS Debit, je.`CrAmount` AS Credit, c.`ClientName` AS PartyName, b.`Name` AS BranchName,
       {JournalDocumentNumbers.Sql("je")} AS DocumentNo
FROM `TblJournalEntry` je
INNER JOIN `TblAccount` a ON a.`Id` = je.`AccId`
LEFT JOIN `TblClient` c ON c.`Id` = je.`ClientId`
LEFT JOIN `TblBranch` b ON b.`Id` = je.`BranchId`
WHERE je.`BranchId` IN @BranchIds
  AND je.`TranDate` >= @FromDate AND je.`TranDate` < @ToDateExclusive
  AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
  AND (@AccountId IS NULL OR je.`AccId` = @AccountId)
  AND (je.`DrAmount` <> 0 OR je.`CrAmount` <> 0)
ORDER BY {orderBy};";
        }

        /// <summary>
        /// Shared by the transaction queries. An AccountId that is null, zero or negative becomes
        /// null, which the SQL reads as all accounts.
        /// </summary>
        private object TransactionParams(FinancialReportFilter filter, List<int> branchIds)
        {
            return new
            {
                BranchIds = branchIds,
                FromDate = filter.FromDate.Date,
                ToDateExclusive = filter.ToDate.Date.AddDays(1),
                ProjectId = filter.ProjectId,
                AccountId = filter.AccountId > 0 ? filter.AccountId : (int?)null
            };
        }

        public async Task<List<AccountTransactionRow>> GetAccountTransactionsAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // No branches means no rows and no opening line.
            if (!branchIds.Any())
            {
                return new List<AccountTransactionRow>();
            }

            // Chronological for the ledger, which labels each line with its own invoice/payment
            // number; voucher order reads better once, for the whole document.
            SqlQuery = TransactionSql(JournalDocumentNumbers.ChronologicalOrderSql("je"));
            var rows = (await GetDataListAsync<AccountTransactionRow>(SqlQuery, TransactionParams(filter, branchIds))).ToList();

            // Without a single account there is no running balance to compute, so the rows are
            // returned as queried with Balance unset.
            if (!filter.AccountId.HasValue || filter.AccountId.Value <= 0)
            {
                return rows;
            }

            // Gets the opening balance for the chosen account. The LEFT JOIN keeps the account
            // even when it has no journal lines, COALESCE turns the empty sums into 0, and only
            // lines dated before FromDate are summed.
            SqlQuery = @"
SELECT a.`Id` AS AccId, a.`AccNumber`, a.`AccName`, at.`ValueIncreaseBy`,
       COALESCE(SUM(CASE WHEN je.`TranDate` < @FromDate THEN je.`DrAmount` END), 0) AS Dr,
       COALESCE(SUM(CASE WHEN je.`TranDate` < @FromDate THEN je.`CrAmount` END), 0) AS Cr
FROM `TblAccount` a
INNER JOIN `TblAccountTypes` at ON at.`Id` = a.`AccTypeId`
LEFT JOIN `TblJournalEntry` je ON je.`AccId` = a.`Id` AND je.`BranchId` IN @BranchIds
     AND (@ProjectId IS NULL OR je.`ProjectId` = @ProjectId)
WHERE a.`Id` = @AccountId
GROUP BY a.`Id`, a.`AccNumber`, a.`AccName`, at.`ValueIncreaseBy`;";

            // AccountMovement is reused as the result shape; only id, number, name,
            // ValueIncreaseBy, Dr and Cr are filled here.
            var opening = await GetDataSingleAsync<AccountMovement>(SqlQuery, TransactionParams(filter, branchIds));

            // The result is null when no account has that id, and the rows are then returned
            // without an opening line.
            if (opening == null)
            {
                return rows;
            }

            // The list starts with an opening row dated FromDate; its RefType "Opening" lets
            // GetLedgerDetailsAsync tell it apart.
            var balance = opening.Natural;
            var result = new List<AccountTransactionRow>
            {
                new AccountTransactionRow
                {
                    TranDate = filter.FromDate.Date,
                    AccId = opening.AccId,
                    AccNumber = opening.AccNumber,
                    AccName = opening.AccName,
                    RefType = "Opening",
                    DocumentNo = "Opening Balance",
                    Balance = balance
                }
            };

            foreach (var row in rows)
            {
                // Running balance in the account's natural direction: a debit-natural account
                // opening at 100 reaches 150 after Dr 50 and 120 after Cr 30.
                balance += opening.IsDebitType ? row.Debit - row.Credit : row.Credit - row.Debit;
                row.Balance = balance;
                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Debit and credit totals of one account within one document, where a document is
        /// identified by RefType and RefTrId.
        /// </summary>
        private class DocumentAccountLine
        {
            public string RefType { get; set; } = "";
            public int RefTrId { get; set; }
            public int AccId { get; set; }
            public string? AccNumber { get; set; }
            public string? AccName { get; set; }
            public decimal Dr { get; set; }
            public decimal Cr { get; set; }
        }

        public async Task<List<AccountTransactionRow>> GetLedgerDetailsAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Starts from the account transaction rows, which include an opening row when a single
            // account is filtered.
            var rows = await GetAccountTransactionsAsync(filter, branchIds);
            // There is nothing to annotate when the list is empty or holds only the opening row;
            // All returns true for an empty list.
            if (rows.All(r => r.RefType == "Opening"))
            {
                return rows;
            }

            // Fetches every line of each document that has at least one line matching the filters.
            // The outer lines are not limited by branch, date, project or account, so the full
            // document is seen.
            SqlQuery = @"
SELECT je.`RefType`, je.`RefTrId`, je.`AccId`, a.`AccNumber`, a.`AccName`,
       SUM(je.`DrAmount`) AS Dr, SUM(je.`CrAmount`) AS Cr
FROM `TblJournalEntry` je
INNER JOIN `TblAccount` a ON a.`Id` = je.`AccId`
WHERE EXISTS (
    SELECT 1 FROM `TblJournalEntry` x
    WHERE x.`RefType` = je.`RefType` AND x.`RefTrId` = je.`RefTrId`
      AND x.`BranchId` IN @BranchIds
      AND x.`TranDate` >= @FromDate AND x.`TranDate` < @ToDateExclusive
      AND (@ProjectId IS NULL OR x.`ProjectId` = @ProjectId)
      AND (@AccountId IS NULL OR x.`AccId` = @AccountId))
GROUP BY je.`RefType`, je.`RefTrId`, je.`AccId`, a.`AccNumber`, a.`AccName`;";

            // Lines are grouped by document so each transaction row can find the other lines of
            // its own document.
            var lines = (await GetDataListAsync<DocumentAccountLine>(SqlQuery, TransactionParams(filter, branchIds)))
                .ToLookup(l => (l.RefType, l.RefTrId));

            foreach (var row in rows)
            {
                if (row.RefType == "Opening")
                {
                    continue;
                }

                // A row with a net debit looks for lines on the credit side, and the reverse; a
                // row that nets to zero is treated as the credit side.
                bool isDebit = (row.Debit - row.Credit) > 0;
                // Counterparts are the document's other accounts whose net amount is on the
                // opposite side, largest first. A 100 debit to a bank account in a document that
                // credits a receivable 100 lists the receivable.
                var counterparts = lines[(row.RefType, row.RefTrId)]
                    .Where(l => l.AccId != row.AccId)
                    .Select(l => new { Line = l, Side = isDebit ? l.Cr - l.Dr : l.Dr - l.Cr })
                    .Where(c => c.Side > 0)
                    .OrderByDescending(c => c.Side)
                    .Select(c => c.Line)
                    .ToList();

                if (counterparts.Count > 0)
                {
                    // Several counterparts are joined with "; ", and rows with none keep their
                    // PostedAcc fields unset.
                    row.PostedAccNumber = string.Join("; ", counterparts.Select(c => c.AccNumber));
                    row.PostedAccName = string.Join("; ", counterparts.Select(c => c.AccName));
                }
            }

            return rows;
        }

        public async Task<List<AccountTransactionRow>> GetJournalAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            if (!branchIds.Any())
            {
                return new List<AccountTransactionRow>();
            }

            // Journal order: by date, then by document, with debit lines before credit lines
            // within a document and the entry id breaking ties.
            SqlQuery = TransactionSql("je.`TranDate`, je.`RefType`, je.`RefTrId`, je.`DrAmount` DESC, je.`Id`");
            return (await GetDataListAsync<AccountTransactionRow>(SqlQuery, TransactionParams(filter, branchIds))).ToList();
        }

        // ------------------------------------------------------------------- Account types

        public async Task<List<AccountTypeSummaryRow>> GetAccountTypeSummaryAsync(FinancialReportFilter filter, List<int> branchIds)
        {
            // Uses period movements only; opening balances play no part in this summary.
            var movements = await GetMovementsAsync(filter.FromDate.Date, filter.ToDate.Date.AddDays(1), branchIds, filter.ProjectId);

            // The extra key fields all come from the same account type row as AccTypeId, so the
            // groups are one per type, and the fields are kept in the key so they can be read
            // back. Net is in the type's natural direction, and rows sort by master type order,
            // then by the type's SortOrder.
            return movements
                .GroupBy(m => new { m.AccTypeId, m.TypeName, m.MasterType, m.TypeSort, m.IsDebitType })
                .Select(g => new SortableTypeRow
                {
                    MasterTypeName = MasterTypeName(g.Key.MasterType),
                    TypeName = g.Key.TypeName,
                    Debit = g.Sum(m => m.Dr),
                    Credit = g.Sum(m => m.Cr),
                    Net = g.Key.IsDebitType ? g.Sum(m => m.Dr - m.Cr) : g.Sum(m => m.Cr - m.Dr),
                    SortKey = (MasterTypeOrder(g.Key.MasterType), g.Key.TypeSort)
                })
                .OrderBy(r => r.SortKey)
                .Select(r => (AccountTypeSummaryRow)r)
                .ToList();
        }

        /// <summary>
        /// Unknown master types are labelled Other.
        /// </summary>
        private static string MasterTypeName(int masterType) => masterType switch
        {
            (int)AccountMasterType.Asset => "Asset",
            (int)AccountMasterType.Liability => "Liability",
            (int)AccountMasterType.Equity => "Equity",
            (int)AccountMasterType.Income => "Income",
            (int)AccountMasterType.Expense => "Expense",
            _ => "Other"
        };

        /// <summary>
        /// Fixes the order asset, liability, equity, income, expense, with unknown master types
        /// last.
        /// </summary>
        private static int MasterTypeOrder(int masterType) => masterType switch
        {
            (int)AccountMasterType.Asset => 1,
            (int)AccountMasterType.Liability => 2,
            (int)AccountMasterType.Equity => 3,
            (int)AccountMasterType.Income => 4,
            (int)AccountMasterType.Expense => 5,
            _ => 6
        };

        /// <summary>
        /// Carries the sort key only while rows are ordered; the rows are returned typed as
        /// AccountTypeSummaryRow.
        /// </summary>
        private class SortableTypeRow : AccountTypeSummaryRow
        {
            public (int Master, int Type) SortKey { get; set; }
        }
    }
}
