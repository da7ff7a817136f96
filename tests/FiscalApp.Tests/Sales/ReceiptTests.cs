/*
 * Each test stocks a new item with 10 units at a cost of 12.5 and invoices new customers 4 units
 * at 20 (84.00 with tax) or 2 units (42.00). Each then exercises one way money comes in or goes
 * back: part and full receipts, a group receipt over two members, a refund of a return's credit,
 * an over-receipt held as credit, a receipt cancel and the credit limit. Results are read back
 * through SalesSetup and the repositories as journal amounts per account, invoice payment status,
 * due items and open credits.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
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
            var item = await StockSetup.NewItemAsync(ctx, "RECEIPT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Receipt customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            var payments = SalesSetup.Payments(ctx);

            // Receipt takes the amount received followed by (invoice, amount) allocations.
            var first = SalesSetup.Receipt(ctx, customerId, 50, (invoice, 50));
            Assert.True(await payments.AddAsync(first));

            var je = await SalesSetup.JournalAsync(ctx, "CustomerPayment", first.Id);
            // Cash is debited and receivables credited the 50 received.
            Assert.Equal((50m, -50m), (je[StockSetup.Cash], je[StockSetup.Receivable]));
            Assert.Equal(PaymentStatus.Partial, await SalesSetup.PaymentStatusAsync(ctx, invoice.Id));
            // 84 - 50 leaves 34 due, and the invoice is Partial.
            Assert.Equal(34m, Assert.Single(await payments.GetUnpaidDueItemsAsync(customerId)).DueAmount);

            // A second receipt for the remaining 34 settles the invoice: it becomes Paid and
            // nothing is left due.
            Assert.True(await payments.AddAsync(SalesSetup.Receipt(ctx, customerId, 34, (invoice, 34))));

            Assert.Equal(PaymentStatus.Paid, await SalesSetup.PaymentStatusAsync(ctx, invoice.Id));
            Assert.Empty(await payments.GetUnpaidDueItemsAsync(customerId));
        }

        [Fact]
        public async Task A_group_receipt_pays_the_invoices_of_a_client_groups_members_in_one_journal_and_its_cancel_reopens_them()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "GROUPRCPT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var groups = new ClientGroupRepository(ctx);
            var groupName = "Group receipt " + Guid.NewGuid().ToString("N")[..6];
            Assert.True(await groups.AddAsync(new ClientGroup { Name = groupName, IsActive = true }));
            // The group is reread by its tagged name to get its Id.
            var groupId = (await groups.GetAllAsync()).Single(g => g.Name == groupName).Id;
            var (a, b) = (await StockSetup.NewClientAsync(ctx, 'C', "Group member A"), await StockSetup.NewClientAsync(ctx, 'C', "Group member B"));
            Assert.True(await groups.AssignClientsAsync(groupId, new List<int> { a, b }, _t.Login.TenantAppUserId));
            var (invoiceA, invoiceB) = (await SalesSetup.InvoicedAsync(ctx, a, item), await SalesSetup.InvoicedAsync(ctx, b, item, qty: 2));
            var units = new UnitRepository(ctx);
            var receipts = new GroupReceiptRepository(ctx, new ItemRepository(ctx, units), units);
            // The group's due items are the open invoices of all members, compared as sorted id
            // lists.
            Assert.Equal(new[] { invoiceA.Id, invoiceB.Id }.Order(), (await receipts.GetGroupDueItemsAsync(groupId)).Select(d => d.Id).Order());

            // 136 is received against 84 + 42 = 126 of allocations, leaving 10 over.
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
            // The 10 of excess is recorded against customer a.
            Assert.Equal((126m, 10m, a), (receipt.AmountAdjusted, receipt.ExcessAmount, receipt.ExcessCustomerId));
            // Each customer line gets its own payment record, so there are two distinct payment
            // ids.
            Assert.Equal(2, receipt.Lines.Select(l => l.PaymentId).Distinct().Count());
            var je = await SalesSetup.JournalAsync(ctx, "GroupReceipt", id);
            // One GroupReceipt journal carries the whole 136, excess included, from receivables to
            // cash.
            Assert.Equal((136m, -136m), (je[StockSetup.Cash], je[StockSetup.Receivable]));
            Assert.Equal((PaymentStatus.Paid, PaymentStatus.Paid), (await SalesSetup.PaymentStatusAsync(ctx, invoiceA.Id), await SalesSetup.PaymentStatusAsync(ctx, invoiceB.Id)));
            Assert.Equal(10m, Assert.Single(await receipts.GetOpenCreditsAsync(a)).RemainingAmount);

            // Cancelling reverses that journal, reopens both invoices and removes a's credit.
            Assert.True(await receipts.CancelGroupReceiptAsync(id, "Cheque returned", _t.Login.TenantAppUserId));

            Assert.All((await SalesSetup.JournalAsync(ctx, "GroupReceipt", id)).Values, v => Assert.Equal(0m, v));
            Assert.Equal((PaymentStatus.Unpaid, PaymentStatus.Unpaid), (await SalesSetup.PaymentStatusAsync(ctx, invoiceA.Id), await SalesSetup.PaymentStatusAsync(ctx, invoiceB.Id)));
            Assert.Empty(await receipts.GetOpenCreditsAsync(a));
        }

        [Fact]
        public async Task A_credit_refund_pays_out_part_of_a_customers_credit_and_its_cancel_gives_the_credit_back()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "REFUND");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Refund customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            // Returning 2 of the 4 units leaves a 42.00 credit.
            Assert.True(await SalesSetup.CreditNotes(ctx).AddAsync(SalesSetup.ReturnOf(ctx, invoice, 2)));
            var refunds = new CustomerCreditRefundRepository(ctx);
            // Local builder for a refund of the given amount, paid from cash.
            CustomerCreditRefund Refund(decimal amount) => new()
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, PaidFromAccId = StockSetup.Cash, RefundAmount = amount,
                Note = "Refund", UserIdAdd = _t.Login.TenantAppUserId
            };

            var refund = Refund(30);
            Assert.True(await refunds.AddAsync(refund));

            var je = await SalesSetup.JournalAsync(ctx, "CustomerCreditRefund", refund.Id);
            // A refund debits receivables and credits cash the 30 paid out.
            Assert.Equal((30m, -30m), (je[StockSetup.Receivable], je[StockSetup.Cash]));
            // 42 - 30 leaves 12 of credit, so a refund of 20 exceeds it and throws.
            Assert.Equal(12m, await refunds.GetAvailableCreditAsync(customerId));
            Assert.Equal(refund.Id, Assert.Single(await refunds.GetForCustomerAsync(customerId)).Id);
            await Assert.ThrowsAnyAsync<Exception>(() => refunds.AddAsync(Refund(20)));

            Assert.True(await refunds.CancelAsync(refund.Id, "Paid twice", _t.Login.TenantAppUserId));

            // The cancel gives the 30 back, restoring 42.
            Assert.Equal(42m, await refunds.GetAvailableCreditAsync(customerId));
            Assert.All((await SalesSetup.JournalAsync(ctx, "CustomerCreditRefund", refund.Id)).Values, v => Assert.Equal(0m, v));
        }

        [Fact]
        public async Task A_receipt_cannot_settle_more_than_is_due_and_its_excess_is_held_as_credit_that_pays_the_next_invoice()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "EXCESS");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Over-receipt customer");
            var (first, second) = (await SalesSetup.InvoicedAsync(ctx, customerId, item), await SalesSetup.InvoicedAsync(ctx, customerId, item));
            var payments = SalesSetup.Payments(ctx);

            // A line may not settle more than its invoice's 84.00 due.
            var over = await Assert.ThrowsAnyAsync<Exception>(() => payments.AddAsync(SalesSetup.Receipt(ctx, customerId, 90, (first, 90))));
            Assert.Contains("exceeds its due amount 84.00", over.Message);

            // Receiving 100 while allocating 84 leaves 16 as excess.
            var receipt = SalesSetup.Receipt(ctx, customerId, 100, (first, 84));
            Assert.True(await payments.AddAsync(receipt));
            Assert.Equal(16m, receipt.ExcessAmount);
            var je = await SalesSetup.JournalAsync(ctx, "CustomerPayment", receipt.Id);
            // The journal still moves the whole 100; the excess sits in receivables as the
            // customer's credit.
            Assert.Equal((100m, -100m), (je[StockSetup.Cash], je[StockSetup.Receivable]));
            Assert.Equal(16m, Assert.Single(await payments.GetOpenCreditsAsync(customerId)).RemainingAmount);

            // 68 of cash plus the 16 credit together settle the second 84.00 invoice.
            var withCredit = SalesSetup.Receipt(ctx, customerId, 68, (second, 84));
            withCredit.CreditApplied = 16;
            Assert.True(await payments.AddAsync(withCredit));

            Assert.Equal(PaymentStatus.Paid, await SalesSetup.PaymentStatusAsync(ctx, second.Id));
            Assert.Empty(await payments.GetOpenCreditsAsync(customerId));
            // Only the 68 of cash reaches the cash account; applying the credit moves no cash.
            Assert.Equal(68m, (await SalesSetup.JournalAsync(ctx, "CustomerPayment", withCredit.Id))[StockSetup.Cash]);
            // Once its excess has been spent, the first receipt can no longer be cancelled.
            var locked = await Assert.ThrowsAnyAsync<Exception>(() => payments.CancelAsync(receipt.Id, "Bounced", _t.Login.TenantAppUserId));
            Assert.Contains("already been used", locked.Message);
        }

        [Fact]
        public async Task Cancelling_a_receipt_reverses_its_journal_and_makes_the_invoice_due_again()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "RCPTCANCEL");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', "Receipt cancel customer");
            var invoice = await SalesSetup.InvoicedAsync(ctx, customerId, item);
            var payments = SalesSetup.Payments(ctx);
            var receipt = SalesSetup.Receipt(ctx, customerId, 84, (invoice, 84));
            Assert.True(await payments.AddAsync(receipt));

            Assert.True(await payments.CancelAsync(receipt.Id, "Cheque bounced", _t.Login.TenantAppUserId));

            // The cancel's reversing entries zero every account the receipt touched.
            Assert.All((await SalesSetup.JournalAsync(ctx, "CustomerPayment", receipt.Id)).Values, v => Assert.Equal(0m, v));
            Assert.Equal(PaymentStatus.Unpaid, await SalesSetup.PaymentStatusAsync(ctx, invoice.Id));
            Assert.Equal(84m, Assert.Single(await payments.GetUnpaidDueItemsAsync(customerId)).DueAmount);
            // The receipt is kept, with Cancelled status.
            Assert.Equal(CustomerPaymentStatus.Cancelled, (await payments.GetByIdAsync(receipt.Id))!.Status);
        }

        [Fact]
        public async Task An_invoice_over_the_customers_credit_limit_is_refused_until_a_receipt_brings_the_balance_down()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "CREDLIMIT");
            await StockSetup.ReceiveAsync(ctx, item, 10, 12.5m);
            // A credit limit of 150 allows one open 84.00 invoice but not two, which would make
            // 168.
            var client = new Client
            {
                TypeCode = 'C', ClientTypeId = 1, ClientName = "Credit limit customer", CountryId = 784, CityId = await StockSetup.CityAsync(ctx), CurrencyId = 5,
                AllowCashInvoice = true, AllowCreditInvoice = true, CreditLimit = 150, IsActive = true, UserIdAdd = _t.Login.TenantAppUserId
            };
            Assert.True(await new ClientRepository(ctx).AddAsync(client));
            var first = await SalesSetup.InvoicedAsync(ctx, client.Id, item);
            var invoices = StockSetup.Invoices(ctx);

            var refused = await Assert.ThrowsAnyAsync<Exception>(() => invoices.AddAsync(StockSetup.NewInvoice(ctx, client.Id, item, 4, 20)));
            // The refusal may reach the caller wrapped, so the inner exception is checked when
            // there is one.
            Assert.IsType<CreditLimitExceededException>(refused.InnerException ?? refused);

            // Paying the first invoice in full brings the balance to 0, so another 84 fits under
            // 150 again.
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(SalesSetup.Receipt(ctx, client.Id, 84, (first, 84))));
            Assert.True(await invoices.AddAsync(StockSetup.NewInvoice(ctx, client.Id, item, 4, 20)));
        }
    }
}
