/*
 * Creates an overdue, back-dated invoice with a part payment, a low-stock item and one failed
 * sign-in, then reads MonitorRepository's feed, summary, alerts and logins. Every setup step must
 * run before the reads, since each one produces a figure or an alert that is checked. Touching the
 * session must come before listing logins, so that the session shows as online.
 */
using FiscalApp.Lib.Repositories.ReportRepo.MonitorRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    // The monitor watches the whole company (today's figures, every overdue document), so it reads a company of its own.
    public class MonitorTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public MonitorTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_monitor_feeds_todays_activity_and_raises_overdue_low_stock_back_dated_and_failed_sign_in_alerts()
        {
            var ctx = _t.SignIn();
            // A reorder level of 50 against 20 received puts the item on the low-stock alert.
            var item = await StockSetup.NewItemAsync(ctx, "MONITOR", configure: i => i.ReorderLevel = 50);
            await StockSetup.ReceiveAsync(ctx, item, 20, 10, DateTime.Today.AddDays(-30));
            var customerId = await StockSetup.CustomerAsync(ctx);
            // entered today, dated 15 days ago and due 5 days ago; 30.00 of its 84.00 received today
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            (invoice.VchDateTime, invoice.DueDate) = (DateTime.Today.AddDays(-15), DateTime.Today.AddDays(-5));
            // 4 × 20 is 80, plus 5% tax, giving 84.
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 30, (invoice, 30))));
            // A wrong password for the owner throws, and that failed attempt is what the
            // failed-logins alert reports.
            await Assert.ThrowsAnyAsync<Exception>(() => _t.Master.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, "not the password"));
            var branches = new List<int> { 1 };
            var monitor = new MonitorRepository(ctx);

            var feed = await monitor.GetFeedAsync(new MonitorFeedRequest { Take = 50, RefType = "Invoice", Action = "Created" }, branches);
            // The feed returns the invoice's document date, 15 days back, rather than the day it
            // was entered.
            Assert.Equal((invoice.FullVchNo, "Dubai Branch", invoice.VchDateTime.Date), feed.Select(r => (r.DocumentNo, r.BranchName, r.DocumentDate!.Value.Date)).Single());
            var summary = await monitor.GetSummaryAsync(branches, 0);
            // Sales and the invoice count are zero because the invoice is dated 15 days back,
            // while the 30 received today counts.
            Assert.Equal((0m, 0, 30m, 1), (summary.SalesAmount, summary.InvoiceCount, summary.ReceivedAmount, summary.ActiveUsers));

            var alerts = (await monitor.GetAlertsAsync(new MonitorAlertSettings { RecentDays = 30, DraftAgeDays = 7, ExpiryDays = 30, DiscountPercent = 20, FailedLoginHours = 24 },
                branches, new List<int> { 1 })).ToDictionary(g => g.Key);
            Assert.All(alerts.Values, g => Assert.Null(g.Note));
            // 84 less 30 received leaves 54, and a due date 5 days ago gives the badge.
            Assert.Equal((1, 54m, "5 days overdue"), (alerts["overdue-invoices"].Count, alerts["overdue-invoices"].Amount, alerts["overdue-invoices"].Items[0].Badge));
            Assert.Equal(item.ItemId, Assert.Single(alerts["low-stock"].Items).RefId);
            Assert.Equal((invoice.Id, "15 days back"), alerts["back-dated"].Items.Where(i => i.RefType == "Invoice").Select(i => (i.RefId, i.Badge)).Single());
            Assert.Equal((_t.Login.TenantAppUserId, "1 attempt"), alerts["failed-logins"].Items.Select(i => (i.RefId, i.Badge)).Single());

            // Marks the session active before the logins are read.
            await monitor.TouchLoginAsync(_t.Login.LoginSessionId, _t.Login.TenantAppUserId);
            var logins = await monitor.GetLoginsAsync(new MonitorLoginRequest { Take = 10, IncludeFailed = true }, branches, 0);
            Assert.True(logins.Single(l => l.Id == _t.Login.LoginSessionId).IsOnline);
            // Exactly one login row is a failure: the wrong password above.
            Assert.Single(logins, l => !l.Succeeded);
        }
    }
}
