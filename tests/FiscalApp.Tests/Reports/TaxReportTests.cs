/*
 * Posts one month of VAT activity and checks it against the VAT return boxes and the other
 * TaxReportRepository summaries. The activity is a sale with a standard and a zero-rated line, a
 * one-unit return, a 10-unit bill, a two-unit vendor credit and a 200.00 expense with 10.00 tax.
 * The output side nets to 3 of tax and the input side to 14, so the net position is -11.
 */
using FiscalApp.Lib.Repositories.ReportRepo.TaxReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Finance;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class TaxReportTests
    {
        /// <summary>
        /// The tax id given to the zero-rated invoice line.
        /// </summary>
        private const int ZeroRated = 3;
        private readonly TenantFixture _t;
        public TaxReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_vat_return_boxes_add_up_one_months_sales_returns_bills_expenses_and_vendor_credits()
        {
            var ctx = _t.SignIn();
            // May 2016, a month only this test posts to
            var day = new DateTime(2016, 5, 10);
            var item = await StockSetup.NewItemAsync(ctx, "VAT");
            // Stock is received the month before so the May sale has units on hand.
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, new DateTime(2016, 4, 1));
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "VAT customer");
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            invoice.VchDateTime = day;
            // Adds a second line of 1 unit at 50 under the zero-rated tax.
            invoice.Details.Add(new InvoiceDetail { ItemId = item.ItemId, UnitId = item.BaseUnitId, TaxId = ZeroRated, Qty = 1, Rate = 50 });
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            var note = SalesSetup.ReturnOf(ctx, invoice, 1);
            note.VchDateTime = day;
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, 10, 10);
            bill.VchDateTime = day;
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            var vendorCredit = PurchaseSetup.NewReturn(ctx, bill, 2);
            vendorCredit.VchDateTime = day;
            Assert.True(await PurchaseSetup.VendorCredits(ctx).AddAsync(vendorCredit));
            await FinanceSetup.ExpenseAsync(ctx, day, FinanceSetup.Rent, StockSetup.Cash, 200, 10);
            var filter = new TaxReportFilter { FromDate = new DateTime(2016, 5, 1), ToDate = new DateTime(2016, 5, 31) };
            var branches = new List<int> { 1 };
            var reports = new TaxReportRepository(ctx);

            var boxes = (await reports.GetVatReturnAsync(filter, branches)).ToDictionary(r => r.Box, r => (r.TaxableAmount, r.TaxAmount));
            // Box 1 is the standard-rated sale, 4 × 20 = 80 with 4 tax. Box 2 is the return of one
            // of those units, shown negative.
            Assert.Equal((80m, 4m), boxes["1"]);
            Assert.Equal((-20m, -1m), boxes["2"]);
            // Box 3 holds the zero-rated 50, with no tax.
            Assert.Equal((50m, 0m), boxes["3"]);
            // Box 5 sums boxes 1 to 3: 80 - 20 + 50 = 110 taxable and 4 - 1 + 0 = 3 tax.
            Assert.Equal((110m, 3m), boxes["5"]);
            // Boxes 6 to 8 are the input side. Box 6 is the bill's 10 × 10 = 100 with 5 tax and
            // box 7 the expense's 200 with 10. Box 8 is the vendor credit's two units back, -20
            // with -1 tax.
            Assert.Equal((100m, 5m), boxes["6"]);
            Assert.Equal((200m, 10m), boxes["7"]);
            Assert.Equal((-20m, -1m), boxes["8"]);
            // Box 14 has no taxable amount. Its tax is the output 3 less the input 5 + 10 - 1 =
            // 14, giving -11.
            Assert.Equal((null, -11m), boxes["14"]);

            var sales = await reports.GetSummaryAsync(TaxReportSource.CustomerInvoices, filter, branches);
            Assert.Equal(new[] { ("Standard Rated", 80m, 4m), ("Zero Rated", 50m, 0m) }, sales.Select(r => (r.Category, r.TaxableAmount, r.TaxAmount)));
            var customer = Assert.Single(await reports.GetCustomerTaxAsync(filter, branches));
            // The customer line splits the invoice tax of 4 from the return's 1, netting to 3.
            Assert.Equal((customerId, 4m, 1m, 3m), (customer.PartyId, customer.TaxAmount, customer.ReturnTaxAmount, customer.NetTaxAmount));
            var month = Assert.Single(await reports.GetMonthlySummaryAsync(filter, branches));
            // The month's figures match box 14: 3 output, 14 input and -11 net.
            Assert.Equal(("May 2016", 3m, 14m, -11m), (month.Period, month.OutputTax, month.InputTax, month.NetTax));
            filter.AccountId = StockSetup.OutputVat;
            // Filtered to the output VAT account, the return's 1 is a debit and the sale's 4 a
            // credit. Together they move the balance by 1 - 4 = -3.
            Assert.Equal((1m, 4m, -3m), (await reports.GetTaxAccountSummaryAsync(filter, branches)).Select(r => (r.Debit, r.Credit, r.ClosingBalance - r.OpeningBalance)).Single());
        }
    }
}
