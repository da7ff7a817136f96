using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Sales
{
    // Customer receipts, group receipts and credit refunds: the cash side of a sale.
    [Collection("tenant")]
    public class ReceiptTests
    {
        private readonly TenantFixture _t;
        public ReceiptTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_receipt_settles_an_invoice_in_part_then_in_full_debiting_cash_against_receivables()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "C7");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Receipt customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            var payments = SalesSetup.Payments(ctx);

            var first = SalesSetup.Receipt(ctx, customerId, 50, (invoice, 50));
            Assert.True(await payments.AddAsync(first));

            var je = await SalesSetup.JournalAsync(ctx, "CustomerPayment", first.Id);
            Assert.Equal((50m, -50m), (je[StockSetup.Cash], je[StockSetup.Receivable]));
            Assert.Equal(PaymentStatus.Partial, await PaymentStatusOf(ctx, invoice.Id));
            Assert.Equal(34m, Assert.Single(await payments.GetUnpaidDueItemsAsync(customerId)).DueAmount);

            Assert.True(await payments.AddAsync(SalesSetup.Receipt(ctx, customerId, 34, (invoice, 34))));

            Assert.Equal(PaymentStatus.Paid, await PaymentStatusOf(ctx, invoice.Id));
            Assert.Empty(await payments.GetUnpaidDueItemsAsync(customerId));
        }

        [Fact]
        public async Task A_group_receipt_pays_the_invoices_of_a_client_groups_members_in_one_journal_and_its_cancel_reopens_them()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "C8");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var groups = new ClientGroupRepository(ctx);
            var groupName = "Group receipt " + Guid.NewGuid().ToString("N")[..6];
            Assert.True(await groups.AddAsync(new ClientGroup { Name = groupName, IsActive = true }));
            var groupId = (await groups.GetAllAsync()).Single(g => g.Name == groupName).Id;
            var (a, b) = (await StockSetup.NewClientAsync(ctx, 'C', "Group member A"), await StockSetup.NewClientAsync(ctx, 'C', "Group member B"));
            Assert.True(await groups.AssignClientsAsync(groupId, new List<int> { a, b }, _t.Login.TenantAppUserId));
            var (invoiceA, invoiceB) = (await SalesSetup.InvoicedAsync(ctx, a, item), await SalesSetup.InvoicedAsync(ctx, b, item, qty: 2));
            var units = new UnitRepository(ctx);
            var receipts = new GroupReceiptRepository(ctx, new ItemRepository(ctx, units), units);
            Assert.Equal(new[] { invoiceA.Id, invoiceB.Id }.Order(), (await receipts.GetGroupDueItemsAsync(groupId)).Select(d => d.Id).Order());

            var id = await receipts.AddGroupReceiptAsync(new GroupReceiptMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, ClientGroupId = groupId, PayModeId = 1, DepositAccId = StockSetup.Cash, CurrencyId = 5, ExchangeRate = 1,
                AmountReceived = 136, UserIdAdd = _t.Login.TenantAppUserId,
                Lines = new List<GroupReceiptLine>
                {
                    new() { CustomerId = a, InvoiceId = invoiceA.Id, PayAmount = 84 },
                    new() { CustomerId = b, InvoiceId = invoiceB.Id, PayAmount = 42 }
                }
            });

            var receipt = (await receipts.GetGroupReceiptByIdAsync(id))!;
            Assert.Equal((126m, 10m, a), (receipt.AmountAdjusted, receipt.ExcessAmount, receipt.ExcessCustomerId));
            Assert.Equal(2, receipt.Lines.Select(l => l.PaymentId).Distinct().Count());
            var je = await SalesSetup.JournalAsync(ctx, "GroupReceipt", id);
            Assert.Equal((136m, -136m), (je[StockSetup.Cash], je[StockSetup.Receivable]));
            Assert.Equal((PaymentStatus.Paid, PaymentStatus.Paid), (await PaymentStatusOf(ctx, invoiceA.Id), await PaymentStatusOf(ctx, invoiceB.Id)));
            Assert.Equal(10m, Assert.Single(await receipts.GetOpenCreditsAsync(a)).RemainingAmount);

            Assert.True(await receipts.CancelGroupReceiptAsync(id, "Cheque returned", _t.Login.TenantAppUserId));

            Assert.All((await SalesSetup.JournalAsync(ctx, "GroupReceipt", id)).Values, v => Assert.Equal(0m, v));
            Assert.Equal((PaymentStatus.Unpaid, PaymentStatus.Unpaid), (await PaymentStatusOf(ctx, invoiceA.Id), await PaymentStatusOf(ctx, invoiceB.Id)));
            Assert.Empty(await receipts.GetOpenCreditsAsync(a));
        }

        [Fact]
        public async Task A_credit_refund_pays_out_part_of_a_customers_credit_and_its_cancel_gives_the_credit_back()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "C9");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Refund customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(SalesSetup.ReturnOf(ctx, invoice, 2)));
            var refunds = new CustomerCreditRefundRepository(ctx);
            CustomerCreditRefund Refund(decimal amount) => new()
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, PaidFromAccId = StockSetup.Cash, RefundAmount = amount,
                Note = "Refund", UserIdAdd = _t.Login.TenantAppUserId
            };

            var refund = Refund(30);
            Assert.True(await refunds.AddAsync(refund));

            var je = await SalesSetup.JournalAsync(ctx, "CustomerCreditRefund", refund.Id);
            Assert.Equal((30m, -30m), (je[StockSetup.Receivable], je[StockSetup.Cash]));
            Assert.Equal(12m, await refunds.GetAvailableCreditAsync(customerId));
            Assert.Equal(refund.Id, Assert.Single(await refunds.GetForCustomerAsync(customerId)).Id);
            await Assert.ThrowsAnyAsync<Exception>(() => refunds.AddAsync(Refund(20)));

            Assert.True(await refunds.CancelAsync(refund.Id, "Paid twice", _t.Login.TenantAppUserId));

            Assert.Equal(42m, await refunds.GetAvailableCreditAsync(customerId));
            Assert.All((await SalesSetup.JournalAsync(ctx, "CustomerCreditRefund", refund.Id)).Values, v => Assert.Equal(0m, v));
        }

        internal static async Task<PaymentStatus> PaymentStatusOf(Lib.Repositories.MultiTenancyRep.TenantContext ctx, int invoiceId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return (PaymentStatus)await cn.ExecuteScalarAsync<int>("SELECT PaymentStatus FROM TblInvoiceMaster WHERE Id = @invoiceId", new { invoiceId });
        }
    }
}
