/*
 * Posts a bill dated 40 days ago to a new vendor, a payment of 50 against it and a return of 2
 * units. It then checks the PayablesReportRepository reports and the vendor ledger and pending
 * bills from ClientReportRepository. The return is not applied to the bill, so it shows as an
 * available credit. That is why the document balance (55) and the net balance (34) differ.
 */
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.VendorReportRepo;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class PayablesReportTests
    {
        private readonly TenantFixture _t;
        public PayablesReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Payables_age_what_is_owed_to_a_vendor_and_list_its_purchases_payment_return_and_ledger()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "PAYABLE");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            // 105.00 dated 40 days ago, due 10 days ago
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, 10, 10);
            (bill.VchDateTime, bill.DueDate) = (DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-10));
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            // Pays 50 and applies all of it to the bill.
            var payment = PurchaseSetup.NewPayment(ctx, vendorId, 50, bill.Id, 50);
            Assert.True(await new VendorPaymentRepository(ctx).AddAsync(payment));
            // Returning 2 units at 10 is 20, plus 5% tax, giving a credit of 21.
            Assert.True(await PurchaseSetup.VendorCredits(ctx).AddAsync(PurchaseSetup.NewReturn(ctx, bill, 2)));
            var filter = new PartyReportFilter
            {
                PartyId = vendorId, AsOfDate = DateTime.Today, FromDate = DateTime.Today.AddDays(-40), ToDate = DateTime.Today, AgingInterval = 30
            };
            var branches = new List<int> { 1 };
            var reports = new PayablesReportRepository(ctx);

            var aging = Assert.Single(await reports.GetAgingSummaryAsync(filter, branches));
            // 105 − 50 = 55 falls in the first bucket, since the bill is 10 days past due and the
            // interval is 30.
            Assert.Equal((0m, 55m, 55m), (aging.Current, aging.Bucket1, aging.Total));
            // 55 owed on the bill, less 21 of unapplied credit, leaves 34.
            Assert.Equal((55m, 21m, 34m), (await reports.GetPartyBalancesAsync(filter, branches)).Select(r => (r.DocumentBalance, r.AvailableCredits, r.NetBalance)).Single());
            // 100 bought less 20 returned is 80, before tax.
            Assert.Equal((100m, 20m, 80m), (await reports.GetPurchasesByVendorAsync(filter, branches)).Select(r => (r.Sales, r.Returns, r.NetSales)).Single());
            Assert.Equal((payment.FullVchNo, 50m), (await reports.GetPaymentsMadeAsync(filter, branches)).Select(r => (r.FullVchNo, r.AmountReceived)).Single());
            // Credits are the 105 bill; debits are 50 paid plus 21 returned, which is 71; 105 − 71
            // leaves 34.
            Assert.Equal((105m, 71m, 34m), (await reports.GetTrialBalanceAsync(filter, branches)).Select(r => (r.Credit, r.Debit, r.ClosingCredit)).Single());

            var vendors = new ClientReportRepository(ctx);
            var ledger = await vendors.GetVendorLedgerAsync(vendorId, filter.FromDate, filter.ToDate);
            // The running balance goes from 0 to 105 with the bill, then to 55 with the payment.
            Assert.Equal(new[] { ("Opening Balance", 0m), (bill.FullVchNo!, 105m), (payment.FullVchNo!, 55m) }, ledger.Take(3).Select(r => (r.FullVchNo, r.RunningBalance)));
            Assert.Equal(34m, ledger[^1].RunningBalance);
            // The return does not reduce the bill's own balance, which stays 55, 10 days overdue.
            Assert.Equal((105m, 50m, 55m, 10), (await vendors.GetPendingBillsAsync(vendorId)).Select(r => (r.BillAmount, r.PaidAmount, r.BalanceDue, r.DaysOverdue)).Single());
        }
    }
}
