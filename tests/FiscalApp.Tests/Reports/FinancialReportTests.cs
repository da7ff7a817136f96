/*
 * Posts three vouchers in March 2019 through the FinanceSetup helpers, then reads each report from
 * one FinancialReportRepository and checks that the reports agree with those postings and with
 * each other. The postings must come first, because every report reads what they wrote. The class
 * shares the "tenant" collection with the other report tests, so its fixed amounts hold only for
 * the month it posts to.
 */
using ClosedXML.Excel;
using FiscalApp.Lib.Repositories.ReportRepo.FinancialReportRepo;
using FiscalApp.Tests.Finance;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class FinancialReportTests
    {
        /// <summary>
        /// Used as the credit side of the sale voucher below; the income statement counts it as
        /// revenue.
        /// </summary>
        private const int OtherSalesIncome = 70;
        private readonly TenantFixture _t;
        public FinancialReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_trial_balance_income_statement_and_balance_sheet_agree_with_the_journal()
        {
            var ctx = _t.SignIn();
            // one month of 2019 that only this test posts to
            var (from, to) = (new DateTime(2019, 3, 1), new DateTime(2019, 3, 31));
            await FinanceSetup.JournalVoucherAsync(ctx, new DateTime(2019, 3, 5), StockSetup.Cash, FinanceSetup.ShareCapital, 5000);
            await FinanceSetup.ExpenseAsync(ctx, new DateTime(2019, 3, 10), FinanceSetup.Rent, StockSetup.Cash, 1200);
            // Crediting account 70 gives revenue of 2000; less the 1200 rent, net income is 800.
            await FinanceSetup.JournalVoucherAsync(ctx, new DateTime(2019, 3, 12), StockSetup.Cash, OtherSalesIncome, 2000);
            var reports = new FinancialReportRepository(ctx);

            var income = await reports.GetIncomeStatementAsync(from, to, null);
            Assert.Equal((2000m, 1200m, 800m), (income.TotalRevenue, income.TotalExpense, income.NetIncome));
            Assert.Equal(1200m, income.ExpenseLines.Single(l => l.AccId == FinanceSetup.Rent).NetAmount);

            var trial = await reports.GetTrialBalanceAsync(from, to, 1);
            // Cash is debited 5000 + 2000 = 7000 and credited 1200 for the rent.
            Assert.Equal((7000m, 1200m), trial.Where(r => r.AccId == StockSetup.Cash).Select(r => (r.PeriodDr, r.PeriodCr)).Single());
            // Debits are 5000 cash + 1200 rent + 2000 cash = 8200; credits are 5000 share capital
            // + 1200 cash + 2000 income = 8200.
            Assert.Equal((8200m, 8200m), (trial.Sum(r => r.PeriodDr), trial.Sum(r => r.PeriodCr)));
            Assert.Equal(trial.Sum(r => r.ClosingDr), trial.Sum(r => r.ClosingCr));
            // This report takes only an end date, not the month, so the test checks that its sides
            // balance rather than fixed amounts.
            var basic = (await reports.GetTrialBalanceBasicAsync(to, null)).ToList();
            Assert.Equal(basic.Sum(r => r.TotalDr), basic.Sum(r => r.TotalCr));

            var sheet = await reports.GetBalanceSheetAsync(to, null);
            Assert.Equal(sheet.TotalAssets, sheet.TotalLiabilities + sheet.TotalEquity);

            // The export returns workbook bytes, which ClosedXML loads from memory; the sheet
            // holds a title in A1 and account names in column 2.
            using var book = new XLWorkbook(new MemoryStream(await reports.ExportTrialBalanceToExcelAsync(from, to, 1)));
            var ws = book.Worksheet("Trial Balance");
            Assert.Equal("Trial Balance", ws.Cell(1, 1).GetString());
            Assert.Contains(ws.Column(2).CellsUsed(), c => c.GetString() == "Rent");
        }
    }
}
