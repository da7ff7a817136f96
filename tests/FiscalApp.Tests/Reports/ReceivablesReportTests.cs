/*
 * Sets up one customer's open position and checks that every receivables report in
 * ReceivablesReportRepository reads it back consistently. The invoice is 4 units at 20, which is
 * 84.00 with tax, on 30-day terms. Against it there is a 30.00 receipt and a one-unit credit note
 * of 21.00. The aging, outstanding statement and party balance reports read as of AsOfDate. The
 * ledger, transactions and trial balance use the FromDate/ToDate range or no date at all.
 */
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class ReceivablesReportTests
    {
        private readonly TenantFixture _t;
        public ReceivablesReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Receivables_age_what_a_customer_still_owes_and_list_its_receipt_credit_and_ledger()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RECEIVABLE");
            // Stock is received 60 days back so that the 50-day-old sale has units to sell.
            await StockSetup.ReceiveAsync(ctx, item, 10, 10, DateTime.Today.AddDays(-60));
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Receivables customer");
            // 84.00 on 30 days' terms, dated 50 days ago: 20 days overdue
            var invoice = StockSetup.NewInvoice(ctx, customerId, item, 4, 20);
            (invoice.VchDateTime, invoice.DueDate) = (DateTime.Today.AddDays(-50), DateTime.Today.AddDays(-20));
            Assert.True(await StockSetup.Invoices(ctx).AddAsync(invoice));
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, customerId, 30, (invoice, 30))));
            var note = SalesSetup.ReturnOf(ctx, invoice, 1);
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(note));
            var filter = new PartyReportFilter
            {
                PartyId = customerId, AsOfDate = DateTime.Today, FromDate = DateTime.Today.AddDays(-60), ToDate = DateTime.Today, AgingInterval = 30
            };
            var branches = new List<int> { 1 };
            var reports = new ReceivablesReportRepository(ctx);

            // The aging summary holds only the invoice's 84 - 30 = 54, all in the 1-30 band. The
            // credit note's 21 is not netted into the buckets.
            var aging = Assert.Single(await reports.GetAgingSummaryAsync(filter, branches));
            Assert.Equal((0m, 54m, 54m), (aging.Current, aging.Bucket1, aging.Total));
            var statement = await reports.GetOutstandingStatementAsync(filter, branches);
            Assert.Equal((84m, 30m, 54m, 20, "1-30 Days", "Partially Paid"),
                statement.Where(r => !r.IsCredit).Select(r => (r.Amount, r.Paid, r.Balance, r.DaysOverdue, r.BucketLabel, r.StatusText)).Single());
            // The credit note appears as its own row on the statement, with a negative balance of
            // -21.
            Assert.Equal((note.FullVchNo, -21m), statement.Where(r => r.IsCredit).Select(r => (r.FullVchNo, r.Balance)).Single());
            // Only the party balance nets the two: 54 owed less 21 of credit leaves 33.
            Assert.Equal((54m, 21m, 33m), (await reports.GetPartyBalancesAsync(filter, branches)).Select(r => (r.DocumentBalance, r.AvailableCredits, r.NetBalance)).Single());

            // the day before the receipt the whole invoice was open
            filter.AsOfDate = DateTime.Today.AddDays(-1);
            Assert.Equal(84m, Assert.Single(await reports.GetAgingSummaryAsync(filter, branches)).Total);

            // The ledger reads FromDate/ToDate rather than AsOfDate, so it still sees all three
            // documents. Its running balance goes 84, then 84 - 30 = 54, then 54 - 21 = 33.
            var ledger = await reports.GetLedgerAsync(filter, branches);
            Assert.Equal(new[] { ("Opening", 0m), ("Invoice", 84m), ("CustomerPayment", 54m), ("CreditNote", 33m) }, ledger.Select(r => (r.RefType, r.Balance)));
            var transactions = await reports.GetCustomerTransactionsAsync(customerId, branches, includeCashSales: true);
            Assert.Equal(new[] { 84m, -30m, -21m }, transactions.Select(r => r.Amount));
            // The trial balance shows no opening balance, 84 debit and 30 + 21 = 51 credit, for a
            // closing debit of 84 - 51 = 33.
            Assert.Equal((33m, 0m, 84m, 51m), (await reports.GetTrialBalanceAsync(filter, branches)).Select(r => (r.ClosingDebit, r.OpeningDebit, r.Debit, r.Credit)).Single());
        }
    }
}
