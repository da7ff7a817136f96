/*
 * Posts four documents in June 2018, then runs every FinancialStatementRepository report over one
 * filter and branch list and checks the figures against those postings. The same filter object is
 * changed between calls: AccountId is set for the ledger details, then cleared to null and to 0
 * for the journal. Later asserts therefore depend on the order of the calls. The amounts hold
 * because no other test in the collection posts to that month.
 */
using FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Finance;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class FinancialStatementTests
    {
        private const int OtherSalesIncome = 70;
        private readonly TenantFixture _t;
        public FinancialStatementTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Statements_ledgers_and_the_journal_follow_one_month_of_postings()
        {
            var ctx = _t.SignIn();
            // one month of 2018 that only this test posts to
            await FinanceSetup.JournalVoucherAsync(ctx, new DateTime(2018, 6, 1), FinanceSetup.Bank, FinanceSetup.ShareCapital, 10000);
            var rent = await FinanceSetup.ExpenseAsync(ctx, new DateTime(2018, 6, 10), FinanceSetup.Rent, FinanceSetup.Bank, 2500);
            await FinanceSetup.JournalVoucherAsync(ctx, new DateTime(2018, 6, 15), FinanceSetup.Bank, OtherSalesIncome, 4000);
            await FinanceSetup.TransferAsync(ctx, new DateTime(2018, 6, 20), FinanceSetup.Bank, FinanceSetup.PettyCash, 500);
            // FromDate and ToDate bound the period reports, and AsOfDate dates the balance sheet.
            var filter = new FinancialReportFilter { FromDate = new DateTime(2018, 6, 1), ToDate = new DateTime(2018, 6, 30), AsOfDate = new DateTime(2018, 6, 30), HideZero = true };
            var branches = new List<int> { 1 };
            var reports = new FinancialStatementRepository(ctx);
            // Single throws if a label is missing or repeated, so each statement must carry
            // exactly one row with that label.
            static decimal Row(FinancialStatementResult r, string label) => r.Rows.Single(x => x.Label == label).Amount;

            // 4000 income less 2500 rent gives a net profit of 1500.
            Assert.Equal(1500m, Row(await reports.GetProfitAndLossAsync(filter, branches), "Net Profit/Loss"));
            var sheet = await reports.GetBalanceSheetAsync(filter, branches);
            Assert.Equal(Row(sheet, "Total Assets"), Row(sheet, "Total Liabilities & Equity"));
            var cash = await reports.GetCashFlowAsync(filter, branches);
            // 10000 + 4000 in, less 2500 rent, gives 11500; the 500 moved from bank to petty cash
            // leaves the total unchanged. The note must not contain "differs".
            Assert.Equal(11500m, Row(cash, "Net Change in Cash"));
            Assert.DoesNotContain("differs", cash.Note);

            var bank = (await reports.GetGeneralLedgerAsync(filter, branches)).Single(r => r.AccId == FinanceSetup.Bank);
            // Bank debits are 10000 + 4000 = 14000, and its credits are 2500 rent + 500 transfer =
            // 3000. It closes 11000 above its opening balance.
            Assert.Equal((14000m, 3000m, bank.Opening + 11000), (bank.Debit, bank.Credit, bank.Closing));
            Assert.Equal((14000m, 3000m), (await reports.GetTrialBalanceAsync(filter, branches)).Where(r => r.AccId == FinanceSetup.Bank).Select(r => (r.PeriodDr, r.PeriodCr)).Single());
            Assert.Equal(2500m, (await reports.GetAccountTypeSummaryAsync(filter, branches)).Single(r => r.TypeName == "Expense").Net);

            // Ledger details read the single account named here.
            filter.AccountId = FinanceSetup.Bank;
            var ledger = await reports.GetLedgerDetailsAsync(filter, branches);
            // An opening row comes first, followed by the four bank postings, giving 5 rows.
            Assert.Equal(("Opening", 5), (ledger[0].RefType, ledger.Count));
            Assert.Equal(ledger[0].Balance + 11000, ledger[^1].Balance);
            // The rent line is matched by its document type and the id returned by ExpenseAsync.
            var rentLine = ledger.Single(r => r.RefType == "Expense" && r.RefTrId == rent.Id);
            Assert.Equal(("Rent", rent.FullVchNo), (rentLine.PostedAccName, rentLine.DocumentNo));

            filter.AccountId = null;
            // Eight rows is two for each of the four documents.
            Assert.Equal(8, (await reports.GetJournalAsync(filter, branches)).Count);
            filter.AccountId = 0;   // no account chosen, as a screen sends it
            Assert.Equal(8, (await reports.GetJournalAsync(filter, branches)).Count);
        }
    }
}
