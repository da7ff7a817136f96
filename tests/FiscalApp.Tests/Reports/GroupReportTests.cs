/*
 * Creates a client group with a unique name and assigns it one new customer and one new vendor. It
 * then posts a bill to the vendor and an invoice to the customer, both dated today. Finally it
 * checks the GroupReportRepository reports against those two documents. The group repository is
 * built on the receivables and payables report repositories, and every report reads one filter
 * whose dates are all today.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.ReportRepo.GroupReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.PayablesReportRepo;
using FiscalApp.Lib.Repositories.ReportRepo.ReceivablesReportRepo;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.ReportModels;
using FiscalApp.Tests.Purchases;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Reports
{
    [Collection("tenant")]
    public class GroupReportTests
    {
        private readonly TenantFixture _t;
        public GroupReportTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_client_group_reports_what_its_customer_owes_and_its_vendor_is_owed_with_sales_and_a_statement()
        {
            var ctx = _t.SignIn();
            var groups = new ClientGroupRepository(ctx);
            // The random suffix keeps the name unique, so the lookup by name below finds exactly
            // one group.
            var name = "Group report " + Guid.NewGuid().ToString("N")[..6];
            Assert.True(await groups.AddAsync(new ClientGroup { Name = name, IsActive = true }));
            // AddAsync returns only success, so the new group's id is found by its name.
            var groupId = (await groups.GetAllAsync()).Single(g => g.Name == name).Id;
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Group customer");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            Assert.True(await groups.AssignClientsAsync(groupId, new List<int> { customerId, vendorId }, _t.Login.TenantAppUserId));
            var item = await StockSetup.NewItemAsync(ctx, "GROUP");
            // 10 units at 10 is 100 net; with 5% tax the vendor is owed 105.
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, 10, 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            var filter = new GroupReportFilter
            {
                GroupId = groupId, AsOfDate = DateTime.Today, FromDate = DateTime.Today, ToDate = DateTime.Today, AgingInterval = 30
            };
            var branches = new List<int> { 1 };
            var reports = new GroupReportRepository(ctx, new ReceivablesReportRepository(ctx), new PayablesReportRepository(ctx));

            var balance = Assert.Single(await reports.GetGroupBalancesAsync(filter, branches));
            // Net is receivable less payable: 84 − 105 = −21.
            Assert.Equal((name, 1, 1, 84m, 105m, -21m), (balance.GroupName, balance.CustomerCount, balance.VendorCount, balance.Receivable, balance.Payable, balance.Net));
            // Ordering by PartyType puts the customer row before the vendor row.
            Assert.Equal(new[] { (customerId, 84m, 0m), (vendorId, 0m, 105m) },
                (await reports.GetMemberBalancesAsync(filter, branches)).OrderBy(r => r.PartyType).Select(r => (r.PartyId, r.Receivable, r.Payable)));
            // The invoice's 84 splits into 80 of sales and 4 of tax.
            Assert.Equal((1, 80m, 4m), (await reports.GetSalesByGroupAsync(filter, branches)).Select(r => (r.InvoiceCount, r.Sales, r.Tax)).Single());
            Assert.Equal(100m, Assert.Single(await reports.GetPurchasesByGroupAsync(filter, branches)).NetSales);
            // Switching Side makes the aging read the vendor side, where the 105 is current
            // because the bill is dated today.
            filter.Side = GroupReportSide.Payable;
            Assert.Equal((105m, 1), (await reports.GetAgingSummaryAsync(filter, branches)).Select(r => (r.Current, r.MemberCount)).Single());

            var statement = await reports.GetStatementAsync(filter, branches);
            // The running balance starts at 0, falls to −105 with the bill, then rises by 84 with
            // the invoice to end at −21.
            Assert.Equal(new[] { ("Opening", 0m), ("Bill", -105m), ("Invoice", -21m) }, statement.Select(r => (r.RefType, r.Balance)));
            Assert.Equal(invoice.FullVchNo, statement[^1].DocumentNo);
        }
    }
}
