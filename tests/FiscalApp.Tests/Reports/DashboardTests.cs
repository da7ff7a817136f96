/*
 * Seeds a company of its own with a stock receipt, an overdue invoice, a current invoice partly
 * paid in cash and a vendor bill, then checks each dashboard query against the sums those
 * documents imply. Amounts include 5% VAT, so 2 at 20 is 42.00 and a 5 × 10 bill is 52.50. Dates
 * are set relative to today: the receipt (60 days back) and the overdue invoice (40 days back)
 * always fall in an earlier month, so only today's documents count as this month's trade.
 */
using FiscalApp.Lib.Repositories.DashBoardRepo;
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    // The dashboard sums the whole company, so it reads a company of its own.
    public class DashboardTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public DashboardTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_dashboard_shows_what_is_owed_both_ways_the_cash_this_months_trade_and_the_overdue_and_low_stock_lists()
        {
            var ctx = _t.SignIn();
            // A reorder level of 50 is far above anything the item will hold, so it has to appear
            // among the low-stock items.
            var item = await StockSetup.NewItemAsync(ctx, "DASHBOARD", configure: i => i.ReorderLevel = 50);
            await StockSetup.ReceiveAsync(ctx, item, 20, 10, DateTime.Today.AddDays(-60));
            var customerId = await StockSetup.CustomerAsync(ctx);
            // 42.00 from 40 days ago, due 10 days ago; 84.00 today, 30.00 of it received in cash
            var overdue = StockSetup.NewInvoice(ctx, customerId, item, 2, 20);
            (overdue.VchDateTime, overdue.DueDate) = (DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-10));
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(overdue));
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 30, (invoice, 30))));
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(PurchaseSetup.NewBill(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, 5, 10)));
            var branches = new List<int> { 1 };
            var dashboard = new DashboardRepository(ctx, new ReceivablesReportRepository(ctx), new PayablesReportRepository(ctx));

            var overview = await dashboard.GetFinancialOverviewAsync(branches);
            // Receivable is 42 + 84 − 30 = 96, payable is the one 52.50 bill, and cash is the 30
            // received.
            Assert.Equal((96m, 52.5m, 30m), (overview.TotalReceivable, overview.TotalPayable, overview.CashAndBankBalance));
            // The 42.00 invoice is from an earlier month, so only today's 84 counts as this
            // month's sales.
            Assert.Equal((84m, 52.5m), (overview.ThisMonthSales, overview.ThisMonthPurchases));
            Assert.Equal((StockSetup.Cash, 30m), (await dashboard.GetCashBankDetailsAsync(branches)).Select(r => (r.AccId, r.Balance)).Single());
            Assert.Equal(invoice.FullVchNo, Assert.Single(await dashboard.GetMonthDocumentsAsync(false, branches)).FullVchNo);
            // The trend's last point is the current month.
            Assert.Equal((84m, 52.5m), (await dashboard.GetSalesPurchaseTrendAsync(branches)).Select(p => (p.Sales, p.Purchases)).Last());
            // Due 10 days ago gives 10 days overdue, for the full 42 since nothing was paid on it.
            Assert.Equal((overdue.FullVchNo, 42m, 10), (await dashboard.GetOverdueInvoicesAsync(branches)).Select(r => (r.Label, r.Amount, r.DaysOverdue)).Single());
            Assert.Equal((item.ItemId, 19m), (await dashboard.GetLowStockItemsAsync(new List<int> { 1 })).Select(r => (r.RefId, r.Amount)).Single());
            Assert.Contains(await dashboard.GetRecentActivityAsync(branches), a => a.RefType == "Invoice" && a.RefTrId == invoice.Id);
        }
    }
}
