/*
 * Checks through the real purchase repositories that taking too much from an order or receipt,
 * paying too much, spending credit that does not exist, or cancelling a document others depend on
 * is refused. Each refusal is an exception whose message names the limit, and the refused call
 * leaves stored stock, balances and statuses as they were. Each test builds its own item and
 * vendor, so data from earlier tests in the shared tenant cannot change its figures. Documents are
 * saved in dependency order, source before the document drawing on it. PurchaseSetup prices every
 * line with 5% VAT, so a 10 × 10 bill is due 105.00.
 */
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Purchases
{
    // The limits the purchase jobs rest on: quantities taken from an order or a receipt, amounts paid against a bill,
    // and documents that others already depend on.
    [Collection("tenant")]
    public class PurchaseRuleTests
    {
        /// <summary>
        /// The fixture is shared by every class in the "tenant" collection, so all these tests work
        /// inside one company and create fresh items and vendors rather than trusting company-wide
        /// totals.
        /// </summary>
        private readonly TenantFixture _t;
        public PurchaseRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Receiving_or_billing_more_than_an_order_or_receipt_line_has_left_is_refused()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "OVR");
            var (orders, receipts, bills) = (PurchaseSetup.Orders(ctx), PurchaseSetup.Receipts(ctx), PurchaseSetup.Bills(ctx));
            // The order line is 10 at 8; the receipt of 6 below leaves 4 on it for later receipts
            // or direct bills.
            var order = PurchaseSetup.NewOrder(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, qty: 10, rate: 8);
            Assert.True(await orders.AddAsync(order));
            var receipt = PurchaseSetup.NewReceipt(ctx, order, qty: 6);
            Assert.True(await receipts.AddAsync(receipt));

            // 6 already received plus 5 more would pass the 10 ordered, so the second receipt is
            // refused, and the message quotes the 4 still open.
            var overReceipt = await Assert.ThrowsAsync<Exception>(() => receipts.AddAsync(PurchaseSetup.NewReceipt(ctx, order, qty: 5)));
            Assert.Contains("only 4.00 remaining on the source Purchase Order line", overReceipt.Message);

            // A bill that skips the receipt and points straight at the order line draws on the
            // same remaining 4, so 5 is refused here too.
            var direct = PurchaseSetup.NewBill(ctx, order.VendorId, item, qty: 5, rate: 8);
            // NewBill leaves its line unlinked, so the link to the order line is set by hand to
            // make the bill count against that line.
            direct.Details[0].SourcePurchaseOrderDetailId = order.Details[0].Id;
            var overBill = await Assert.ThrowsAsync<Exception>(() => bills.AddAsync(direct));
            Assert.Contains("only 4.00 remaining on the source Purchase Order line", overBill.Message);

            // A bill of the receipt is capped by the 6 the receipt received, not by the order's
            // 10, so 7 is refused.
            var overBilledReceipt = await Assert.ThrowsAsync<Exception>(() => bills.AddAsync(PurchaseSetup.BillOf(ctx, receipt, qty: 7)));
            Assert.Contains("only 6.00 remaining on the source Goods Receipt line", overBilledReceipt.Message);

            // nothing of the refused documents reached stock or the order
            Assert.Equal((6m, 48m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            // The order line shows the 6 received and 0 converted to a direct bill, so the refused
            // bill left no partial count behind.
            var po = await orders.GetByIdAsync(order.Id);
            Assert.Equal((6m, 0m), (po.Details[0].ConvertedQtyToGR, po.Details[0].ConvertedQtyToDirectBill));
        }

        [Fact]
        public async Task Paying_more_than_is_due_or_spending_credit_the_vendor_does_not_hold_is_refused()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "PAY");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            // 10 at 10 plus 5% VAT makes the bill 105.00; the payment of 100 below leaves 5.00
            // due.
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            var payments = new VendorPaymentRepository(ctx);
            Assert.True(await payments.AddAsync(PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 100, bill.Id, payAmount: 100)));

            // 6 against the 5.00 still due is refused.
            var overpaid = await Assert.ThrowsAsync<Exception>(() => payments.AddAsync(PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 6, bill.Id, payAmount: 6)));
            Assert.Contains("exceeds its due amount 5.00", overpaid.Message);

            // Nothing is paid in cash and 5 of vendor credit is applied instead; this vendor has
            // no returns, so no credit is available.
            var onCredit = PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 0, bill.Id, payAmount: 5);
            onCredit.CreditApplied = 5;
            var noCredit = await Assert.ThrowsAsync<Exception>(() => payments.AddAsync(onCredit));
            Assert.Contains("only 0.00 is available", noCredit.Message);

            // A cash refund of vendor credit is capped by the same available credit, which is
            // still zero.
            var refund = new VendorCreditRefund { VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PaidFromAccId = StockSetup.Cash, RefundAmount = 5, UserIdAdd = _t.Login.TenantAppUserId };
            var noRefund = await Assert.ThrowsAsync<Exception>(() => new VendorCreditRefundRepository(ctx).AddAsync(refund));
            Assert.Contains("only 0.00 of credit is available", noRefund.Message);

            // The refused payment and refund changed nothing: the bill is still the vendor's only
            // unpaid bill and still owes 5.00.
            Assert.Equal(5m, (await payments.GetUnpaidBillsAsync(vendorId)).Single().DueAmount);
        }

        [Fact]
        public async Task Documents_that_others_depend_on_cannot_be_cancelled_until_those_are()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "DEP");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var (receipts, bills, credits) = (PurchaseSetup.Receipts(ctx), PurchaseSetup.Bills(ctx), PurchaseSetup.VendorCredits(ctx));

            // a paid bill
            var paid = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await bills.AddAsync(paid));
            // Even a part payment of 40 against the 105.00 bill is enough to block cancelling it.
            var payment = PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 40, paid.Id, payAmount: 40);
            Assert.True(await new VendorPaymentRepository(ctx).AddAsync(payment));
            Assert.Contains("has payments", (await Assert.ThrowsAsync<Exception>(() => bills.CancelAsync(paid.Id, "x", user))).Message);

            // a return whose credit was refunded
            var credit = PurchaseSetup.NewReturn(ctx, paid, qty: 1);
            Assert.True(await credits.AddAsync(credit));
            Assert.True(await new VendorCreditRefundRepository(ctx).AddAsync(new VendorCreditRefund
            {
                VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PaidFromAccId = StockSetup.Cash, RefundAmount = 10.5m, UserIdAdd = user
            }));
            Assert.Contains("already been partially or fully used", (await Assert.ThrowsAsync<Exception>(() => credits.CancelAsync(credit.Id, "x", user))).Message);

            // a billed goods receipt
            var order = PurchaseSetup.NewOrder(ctx, vendorId, item, qty: 5, rate: 10);
            Assert.True(await PurchaseSetup.Orders(ctx).AddAsync(order));
            var receipt = PurchaseSetup.NewReceipt(ctx, order, qty: 5);
            Assert.True(await receipts.AddAsync(receipt));
            var billed = PurchaseSetup.BillOf(ctx, receipt, qty: 5);
            Assert.True(await bills.AddAsync(billed));
            Assert.Contains("has been billed", (await Assert.ThrowsAsync<Exception>(() => receipts.CancelAsync(receipt.Id, "x", user))).Message);

            // the goods bill and the freight bill of a landed cost
            var freight = PurchaseSetup.NewBill(ctx, vendorId, await PurchaseSetup.NewFreightAsync(ctx), qty: 1, rate: 20);
            Assert.True(await bills.AddAsync(freight));
            var landed = new LandedCostRepository(ctx);
            var preview = await landed.PreviewAllocationAsync(billed.Id, freight.Id, 20, LandedCostDistributionMethod.ByLineAmount);
            Assert.True(await landed.AddAsync(new LandedCostAllocation
            {
                VchDateTime = DateTime.Today, BranchId = 1, TargetBillId = billed.Id, SourceExpenseBillId = freight.Id, AllocatedAmount = 20,
                DistributionMethod = LandedCostDistributionMethod.ByLineAmount, UserIdAdd = user, Details = preview.Details
            }));
            // Both ends of the allocation are locked: the bill that received the cost and the
            // freight bill it came from.
            Assert.Contains("landed cost has been allocated", (await Assert.ThrowsAsync<Exception>(() => bills.CancelAsync(billed.Id, "x", user))).Message);
            Assert.Contains("used as a landed cost source", (await Assert.ThrowsAsync<Exception>(() => bills.CancelAsync(freight.Id, "x", user))).Message);

            // The refused cancels left their documents as they were: the paid bill still approved
            // and the receipt still billed.
            Assert.Equal(BillStatus.Approved, (await bills.GetByIdAsync(paid.Id)).Status);
            Assert.Equal(GoodsReceiptStatus.Billed, (await receipts.GetByIdAsync(receipt.Id)).Status);
        }

        [Fact]
        public async Task A_vendor_credit_debits_payables_net_of_its_document_discount_and_a_draft_posted_by_an_edit_is_stored_posted()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "VCDRAFT");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            var credits = PurchaseSetup.VendorCredits(ctx);

            // Returning 4 at 10 is 40 and the fixed discount of 20 leaves 20, with 1.00 of VAT at
            // 5%. Payables are debited 21 and input VAT credited 1 (a net debit of −1), so VAT is
            // worked out after the document discount.
            var discounted = PurchaseSetup.NewReturn(ctx, bill, qty: 4);
            discounted.DocumentDiscountType = DiscountType.Fixed;
            discounted.DocumentDiscountValue = 20;
            Assert.True(await credits.AddAsync(discounted));
            var je = await PurchaseSetup.JournalAsync(ctx, "VendorCredit", discounted.Id);
            Assert.Equal((21m, -1m), (je[PurchaseSetup.Payable], je[PurchaseSetup.InputVat]));

            // The return starts as a draft and is posted only through UpdateAsync; it must read
            // back as Posted, not stay a draft.
            var draft = PurchaseSetup.NewReturn(ctx, bill, qty: 1);
            draft.Status = VendorCreditStatus.Draft;
            Assert.True(await credits.AddAsync(draft));
            var edited = await credits.GetByIdAsync(draft.Id);
            edited.Status = VendorCreditStatus.Posted;
            edited.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await credits.UpdateAsync(edited));
            Assert.Equal(VendorCreditStatus.Posted, (await credits.GetByIdAsync(draft.Id)).Status);
        }
    }
}
