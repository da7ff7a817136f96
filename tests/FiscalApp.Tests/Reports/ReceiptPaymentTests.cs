/*
 * Records a cash sale, a draft cash sale, an invoice with a receipt of 30 and a vendor bill with a
 * payment of 50, all today. It then reads ReceiptPaymentRepository on the receipts side (true) and
 * the payments side (false). The search tag narrows every report to this test's parties, so other
 * tests' documents on the same day do not change the totals.
 */
using FiscalApp.Lib.Repositories.ReportRepo.ReceiptPaymentRepo;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class ReceiptPaymentTests
    {
        private readonly TenantFixture _t;
        public ReceiptPaymentTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Receipts_and_payments_list_a_cash_sale_a_receipt_and_a_vendor_payment_by_mode_account_and_day()
        {
            var ctx = _t.SignIn();
            // This tag is used both in the party names and as the search text.
            var tag = "RP" + Guid.NewGuid().ToString("N")[..6];
            var item = await StockSetup.NewItemAsync(ctx, "RECPAY");
            await StockSetup.ReceiveAsync(ctx, item, 20, 10);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Receipts " + tag);
            // a cash sale of 42.00 and a draft one that has taken no money yet
            var cashSale = StockSetup.NewInvoice(ctx, customerId, item, 2, 20);
            (cashSale.InvoiceMode, cashSale.PayModeId, cashSale.PayTermId) = (InvoiceMode.Cash, 1, null);
            // 2 × 20 is 40, plus 5% tax, giving 42 received at once.
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(cashSale));
            var draft = StockSetup.NewInvoice(ctx, customerId, item, 1, 20);
            (draft.InvoiceMode, draft.PayModeId, draft.PayTermId, draft.Status) = (InvoiceMode.Cash, 1, null, InvoiceStatus.Draft);
            // A draft takes no money, so it must not appear among the receipts.
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(draft));
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            // A receipt of 30 applied to the invoice.
            var receipt = SalesSetup.Receipt(ctx, customerId, 30, (invoice, 30));
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(receipt));
            var vendorId = await StockSetup.NewClientAsync(ctx, 'V', "Payments " + tag);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, 5, 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            Assert.True(await new VendorPaymentRepository(ctx).AddAsync(PurchaseSetup.NewPayment(ctx, vendorId, 50, bill.Id, 50)));
            var filter = new ReceiptPaymentFilter { FromDate = DateTime.Today, ToDate = DateTime.Today, Search = tag };
            var branches = new List<int> { 1 };
            var reports = new ReceiptPaymentRepository(ctx);

            var receipts = await reports.GetDetailsAsync(true, filter, branches);
            Assert.Equal(new[] { (cashSale.FullVchNo, "CashSaleReceipts", 42m), (receipt.FullVchNo, "CustomerReceipts", 30m) },
                receipts.OrderBy(r => r.Kind).Select(r => (r.DocumentNo, r.Kind, r.Amount)));
            Assert.All(receipts, r => Assert.Equal("Cash", r.PayModeName));
            var summary = await reports.GetSummaryAsync(true, filter, branches);
            // 42 + 30 = 72.
            Assert.Equal(72m, summary.Single(r => r.Section == "By Document Type" && r.RowType == "Total").Amount);
            // Both receipts are in cash, so the payment-mode section has one row.
            Assert.Equal((2, 72m), summary.Where(r => r.Section == "By Payment Mode" && r.RowType != "Total").Select(r => (r.Count, r.Amount)).Single());
            // ByMode is keyed by the payment mode's name.
            Assert.Equal(72m, Assert.Single(await reports.GetDayModeAsync(true, filter, branches)).ByMode["Cash"]);

            var payment = Assert.Single(await reports.GetDetailsAsync(false, filter, branches));
            Assert.Equal(("VendorPayments", 50m, "Payments " + tag), (payment.Kind, payment.Net, payment.PartyName));
            filter.Kind = "Expenses";
            // The kind filter excludes the vendor payment, leaving no rows.
            Assert.Empty(await reports.GetDetailsAsync(false, filter, branches));
        }
    }
}
