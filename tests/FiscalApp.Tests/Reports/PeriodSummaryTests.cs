/*
 * Posts two expenses and a fund transfer in September 2017 and a journal voucher in October. It
 * checks PeriodSummaryRepository's September summary, then widens ToDate to October for the trend
 * and the day book. Finally it narrows the day book with ExpenseAccountId, so later calls depend
 * on the earlier changes to the filter.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.PeriodSummaryRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Finance;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class PeriodSummaryTests
    {
        private readonly TenantFixture _t;
        public PeriodSummaryTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_period_summary_trend_and_day_book_count_the_documents_of_the_period()
        {
            var ctx = _t.SignIn();
            // a quarter of 2017 that only this test posts to
            await FinanceSetup.ExpenseAsync(ctx, new DateTime(2017, 9, 5), FinanceSetup.Rent, StockSetup.Cash, 600, 30);
            await FinanceSetup.ExpenseAsync(ctx, new DateTime(2017, 9, 20), FinanceSetup.OfficeSupplies, StockSetup.Cash, 200);
            await FinanceSetup.TransferAsync(ctx, new DateTime(2017, 9, 12), FinanceSetup.Bank, FinanceSetup.PettyCash, 800);
            // Dated in October, outside the first range.
            await FinanceSetup.JournalVoucherAsync(ctx, new DateTime(2017, 10, 3), FinanceSetup.Bank, FinanceSetup.ShareCapital, 5000);
            var filter = new PeriodSummaryFilter { FromDate = new DateTime(2017, 9, 1), ToDate = new DateTime(2017, 9, 30) };
            var branches = new List<int> { 1 };
            var reports = new PeriodSummaryRepository(ctx);

            var summary = await reports.GetSummaryAsync(filter, branches);
            var expenses = summary.Single(r => r.Description == "Total Expenses");
            // 600 + 200 = 800 of expenses, plus 30 tax, gives 830.
            Assert.Equal((800m, 30m, 830m), (expenses.Amount, expenses.Tax, expenses.Total));
            Assert.Equal((600m, 1), summary.Where(r => r.ExpenseAccountId == FinanceSetup.Rent).Select(r => (r.Amount!.Value, r.Count!.Value)).Single());
            Assert.Equal(800m, summary.Single(r => r.Kind == PeriodSummaryKinds.FundTransfers).Total);
            // The only journal voucher is in October, so September's total is 0.
            Assert.Equal(0m, summary.Single(r => r.Kind == PeriodSummaryKinds.JournalVouchers).Total);

            filter.ToDate = new DateTime(2017, 10, 31);
            var trend = await reports.GetTrendAsync(filter, branches);
            // Only September gets a trend row; net cash is −830, with the transfer left out.
            Assert.Equal(("Sep 2017", 800m, -830m), trend.Select(r => (r.Period, r.Expenses, r.NetCash)).Single());

            var dayBook = await reports.GetDayBookAsync(filter, branches);
            // Rows run by date: expense on 5 Sep, transfer on 12 Sep, expense on 20 Sep, voucher
            // on 3 Oct.
            Assert.Equal(new[] { "Expenses", "FundTransfers", "Expenses", "JournalVouchers" }, dayBook.Select(r => r.Kind));
            filter.ExpenseAccountId = FinanceSetup.OfficeSupplies;
            // Filtering by expense account leaves only the office supplies expense.
            Assert.Equal((200m, "Office Supplies and Stationery"), (await reports.GetDayBookAsync(filter, branches)).Select(r => (r.Amount, r.Detail)).Single());
        }
    }
}
