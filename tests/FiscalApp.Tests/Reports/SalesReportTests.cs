/*
 * Builds one customer's day of sales and checks which documents each SalesReportRepository report
 * counts. The setup is an invoice of 4 units (84.00 with tax), a second 2-unit invoice that is
 * cancelled, a one-unit return and a 30.00 receipt. The cancelled invoice shows only in its own
 * list. The return is netted into sales and quantities. The receipt shows only in the payments
 * list and the invoice's paid figure.
 */
using FiscalApp.Lib.Repositories.ReportRepo.SalesReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class SalesReportTests
    {
        private readonly TenantFixture _t;
        public SalesReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Sales_reports_net_a_customers_invoice_of_its_return_and_list_its_receipt_and_cancelled_invoice()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "SALES");
            await StockSetup.ReceiveAsync(ctx, item, 20, 10);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Sales report customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            var cancelled = await SalesSetup.InvoicedAsync(ctx, customerId, item, qty: 2);
            // Cancelling takes a reason and the user id; the reason is read back later from the
            // cancelled-invoices report.
            Assert.True(await StockSetup.Invoices(ctx).CancelAsync(cancelled.Id, "Entered twice", _t.Login.TenantAppUserId));
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(SalesSetup.ReturnOf(ctx, invoice, 1)));
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 30, (invoice, 30))));
            var filter = new SalesReportFilter { CustomerId = customerId, FromDate = DateTime.Today, ToDate = DateTime.Today };
            var branches = new List<int> { 1 };
            var reports = new SalesReportRepository(ctx);

            var summary = Assert.Single(await reports.GetSalesSummaryAsync(filter, branches));
            // The cancelled invoice is left out, leaving one invoice with 80 sales and 4 tax. The
            // return deducts its 20 before tax, so net sales are 80 - 20 = 60.
            Assert.Equal((1, 80m, 4m, 20m, 60m), (summary.InvoiceCount, summary.Sales, summary.Tax, summary.Returns, summary.NetSales));
            var byItem = Assert.Single(await reports.GetSalesByItemAsync(filter, branches));
            // Net quantity is 4 sold less 1 returned, giving 3; the cancelled invoice's 2 units do
            // not count.
            Assert.Equal((item.ItemId, 4m, 1m, 3m, 20m), (byItem.ItemId, byItem.QtySold, byItem.QtyReturned, byItem.NetQty, byItem.AveragePrice));
            Assert.Equal(60m, Assert.Single(await reports.GetSalesByCustomerAsync(filter, branches)).NetSales);
            var details = Assert.Single(await reports.GetInvoiceDetailsAsync(filter, branches));
            // The balance due is 84 - 30 = 54, so the 21.00 credit note does not reduce it.
            Assert.Equal((invoice.FullVchNo, 84m, 30m, 54m, "Partially Paid"), (details.FullVchNo, details.Total, details.Paid, details.BalanceDue, details.StatusText));
            Assert.Equal((cancelled.FullVchNo, "Entered twice"), (await reports.GetCancelledInvoicesAsync(filter, branches)).Select(r => (r.FullVchNo, r.CancelReason)).Single());
            // The returns report lists the return under its source invoice at the tax-inclusive
            // 21, unlike the summary's 20 before tax.
            Assert.Equal((invoice.FullVchNo, 21m), (await reports.GetSalesReturnsAsync(filter, branches)).Select(r => (r.InvoiceNo, r.Total)).Single());
            Assert.Equal(30m, Assert.Single(await reports.GetPaymentsReceivedAsync(filter, branches)).AmountReceived);

            // With NetOfReturns set, the trend shows the item's 80 less the 20 returned, grouped
            // by item name.
            filter.NetOfReturns = true;
            var trend = Assert.Single(await reports.GetMonthlyTrendAsync(filter, branches));
            Assert.Equal((item.ItemName, 60m), (trend.GroupName, trend.Total));
        }
    }
}
