/*
 * Drives each purchase document through its repository and checks its status, its stock and its
 * ledger effect, including what its cancel undoes. StockSetup makes an item and PurchaseSetup
 * makes the vendors, documents and repositories. PurchaseSetup.StockAsync returns an item's
 * quantity and value, and JournalAsync returns a document's journal nets per account as debit
 * minus credit. A cancel is checked by those nets returning to zero, or by the stock and the open
 * credits returning to what they were before. The tests that chain documents (order to receipt to
 * bill, bill to credit, refund or landed cost) create them in that order, since each later
 * document is built from the earlier one.
 */
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.PurchaseModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Purchases
{
    // Each purchase job through its repository as a host calls it, with its stock and ledger effect.
    [Collection("tenant")]
    public class PurchaseJobTests
    {
        private readonly TenantFixture _t;
        public PurchaseJobTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_purchase_order_is_numbered_and_totalled_can_be_edited_and_cancelled_and_moves_no_stock_or_ledger()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "PO");
            var orders = PurchaseSetup.Orders(ctx);

            var order = PurchaseSetup.NewOrder(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, qty: 10, rate: 8);
            // AddAsync fills order.Id, which every later lookup on the order depends on.
            Assert.True(await orders.AddAsync(order));
            var saved = await orders.GetByIdAsync(order.Id);
            Assert.StartsWith("PO-", saved.FullVchNo);
            // Ten units at 8 give 80 net plus 4 tax, so the total with tax is 84.
            Assert.Equal((PurchaseOrderStatus.Open, 84m), (saved.Status, saved.TotalAmountWithTax));

            // The quantity is edited on the copy read back from the repository, and a modifying
            // user is set before the update.
            saved.Details[0].Qty = 12;
            saved.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await orders.UpdateAsync(saved));
            // Twelve units at 8 give 96 net plus 4.8 tax, which is 100.8.
            Assert.Equal(100.8m, (await orders.GetByIdAsync(order.Id)).TotalAmountWithTax);

            Assert.True(await orders.CancelAsync(order.Id, "Supplier out of stock", _t.Login.TenantAppUserId));
            Assert.Equal(PurchaseOrderStatus.Cancelled, (await orders.GetByIdAsync(order.Id)).Status);
            // An order never stocks in, so after its cancel the item still has zero quantity and
            // zero value.
            Assert.Equal((0m, 0m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            // A purchase order posts nothing, so there are no journal lines under its reference at
            // all.
            Assert.Empty(await PurchaseSetup.JournalAsync(ctx, "PurchaseOrder", order.Id));
        }

        [Fact]
        public async Task A_goods_receipt_from_an_order_stocks_in_against_GRNI_and_its_bill_clears_GRNI_and_both_track_converted_quantities()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "GRN");
            var (orders, receipts, bills) = (PurchaseSetup.Orders(ctx), PurchaseSetup.Receipts(ctx), PurchaseSetup.Bills(ctx));
            var order = PurchaseSetup.NewOrder(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, qty: 10, rate: 8);
            Assert.True(await orders.AddAsync(order));

            // Receives 6 of the 10 ordered, so the order stays open for the other 4.
            var receipt = PurchaseSetup.NewReceipt(ctx, order, qty: 6);
            Assert.True(await receipts.AddAsync(receipt));
            // Six units at 8 put 48 into stock.
            Assert.Equal((6m, 48m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            var je = await PurchaseSetup.JournalAsync(ctx, "GoodsReceipt", receipt.Id);
            // The receipt debits inventory 48 and credits goods received not invoiced (GRNI) the
            // same 48, because no vendor bill exists yet.
            Assert.Equal((48m, -48m), (je[StockSetup.Inventory], je[PurchaseSetup.GoodsReceivedNotInvoiced]));
            var po = await orders.GetByIdAsync(order.Id);
            Assert.Equal((PurchaseOrderStatus.PartiallyConverted, 6m), (po.Status, po.Details[0].ConvertedQtyToGR));

            // The bill is made from the receipt for its 6 units, so it clears GRNI instead of
            // stocking in again.
            var bill = PurchaseSetup.BillOf(ctx, receipt, qty: 6);
            Assert.True(await bills.AddAsync(bill));
            je = await PurchaseSetup.JournalAsync(ctx, "Bill", bill.Id);
            // The bill debits GRNI 48 and input VAT 2.4, and credits the vendor payable 50.4.
            Assert.Equal((48m, 2.4m, -50.4m), (je[PurchaseSetup.GoodsReceivedNotInvoiced], je[PurchaseSetup.InputVat], je[PurchaseSetup.Payable]));
            var gr = await receipts.GetByIdAsync(receipt.Id);
            Assert.Equal((GoodsReceiptStatus.Billed, 6m), (gr.Status, gr.Details[0].ConvertedQtyToBill));
            // Stock is unchanged by the bill, because the receipt already brought the goods in.
            Assert.Equal((6m, 48m), await PurchaseSetup.StockAsync(ctx, item.ItemId));

            // the bill's cancel gives the receipt its quantity back; the receipt's cancel gives it back to the order
            Assert.True(await bills.CancelAsync(bill.Id, "Wrong vendor invoice", user));
            gr = await receipts.GetByIdAsync(receipt.Id);
            // With the bill cancelled, the receipt's billed quantity drops back to 0 and it
            // returns to Received.
            Assert.Equal((GoodsReceiptStatus.Received, 0m), (gr.Status, gr.Details[0].ConvertedQtyToBill));
            Assert.True(await receipts.CancelAsync(receipt.Id, "Goods sent back", user));
            po = await orders.GetByIdAsync(order.Id);
            // With the receipt cancelled as well, the order's received quantity returns to 0 and
            // the order is Open again.
            Assert.Equal((PurchaseOrderStatus.Open, 0m), (po.Status, po.Details[0].ConvertedQtyToGR));
            Assert.Equal((0m, 0m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            // The receipt's reversal posts under the same reference, so every account nets to
            // zero.
            Assert.All((await PurchaseSetup.JournalAsync(ctx, "GoodsReceipt", receipt.Id)).Values, n => Assert.Equal(0m, n));
        }

        [Fact]
        public async Task A_bill_stocks_in_at_cost_credits_payables_with_input_VAT_and_its_cancel_reverses_both()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "BILL");
            var bills = PurchaseSetup.Bills(ctx);

            // A bill made straight from the vendor, with no receipt, stocks the goods itself.
            var bill = PurchaseSetup.NewBill(ctx, await PurchaseSetup.NewVendorAsync(ctx), item, qty: 10, rate: 10);
            Assert.True(await bills.AddAsync(bill));

            // Ten units at 10 give a stock value of 100.
            Assert.Equal((10m, 100m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            var je = await PurchaseSetup.JournalAsync(ctx, "Bill", bill.Id);
            // Inventory 100 and input VAT 5 are debited against a payable credit of 105.
            Assert.Equal((100m, 5m, -105m), (je[StockSetup.Inventory], je[PurchaseSetup.InputVat], je[PurchaseSetup.Payable]));
            var saved = await bills.GetByIdAsync(bill.Id);
            // PaymentStatus is held as an int on the bill, hence the cast of the enum.
            Assert.Equal((BillStatus.Approved, (int)PaymentStatus.Unpaid, 105m), (saved.Status, saved.PaymentStatus, saved.TotalAmountWithTax));

            Assert.True(await bills.CancelAsync(bill.Id, "Duplicate entry", _t.Login.TenantAppUserId));
            Assert.Equal((0m, 0m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            // The cancel's reversing lines share the bill's reference, so each account nets to
            // zero.
            Assert.All((await PurchaseSetup.JournalAsync(ctx, "Bill", bill.Id)).Values, n => Assert.Equal(0m, n));
            Assert.Equal(BillStatus.Cancelled, (await bills.GetByIdAsync(bill.Id)).Status);
        }

        [Fact]
        public async Task A_vendor_credit_returns_stock_debits_payables_reverses_input_VAT_and_leaves_a_credit_until_cancelled()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "VCREDIT");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            var credits = PurchaseSetup.VendorCredits(ctx);

            // Returns 2 of the 10 billed units against that bill.
            var credit = PurchaseSetup.NewReturn(ctx, bill, qty: 2);
            Assert.True(await credits.AddAsync(credit));

            // Stock drops by 2 units at their cost of 10, leaving 8 units worth 80.
            Assert.Equal((8m, 80m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            var je = await PurchaseSetup.JournalAsync(ctx, "VendorCredit", credit.Id);
            // The payable is debited 21, which is 20 of goods plus 1 of VAT, against credits to
            // inventory and input VAT.
            Assert.Equal((21m, -20m, -1m), (je[PurchaseSetup.Payable], je[StockSetup.Inventory], je[PurchaseSetup.InputVat]));
            var open = (await new VendorPaymentRepository(ctx).GetOpenCreditsAsync(vendorId)).Single();
            // The 21 stays open as a vendor credit until it is used up or cancelled.
            Assert.Equal((VendorCreditSourceType.VendorCredit, 21m), (open.SourceType, open.RemainingAmount));

            Assert.True(await credits.CancelAsync(credit.Id, "Vendor refused the return", _t.Login.TenantAppUserId));
            // The cancel puts the 2 units back, restoring 10 units worth 100, and removes the open
            // credit.
            Assert.Equal((10m, 100m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            Assert.Empty(await new VendorPaymentRepository(ctx).GetOpenCreditsAsync(vendorId));
            Assert.Equal(VendorCreditStatus.Void, (await credits.GetByIdAsync(credit.Id)).Status);
        }

        [Fact]
        public async Task Vendor_payments_settle_a_bill_set_its_payment_status_and_keep_an_overpayment_as_credit()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "VPAYMENT");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bills = PurchaseSetup.Bills(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await bills.AddAsync(bill));
            var payments = new VendorPaymentRepository(ctx);

            // Pays 50 of the 105 bill, so 55 is left due.
            Assert.True(await payments.AddAsync(PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 50, bill.Id, payAmount: 50)));
            Assert.Equal((int)PaymentStatus.PartialPaid, (await bills.GetByIdAsync(bill.Id)).PaymentStatus);
            Assert.Equal(55m, (await payments.GetUnpaidBillsAsync(vendorId)).Single().DueAmount);

            // 70 is paid but only 55 is applied to the bill; the extra 15 stays open as
            // overpayment credit.
            var rest = PurchaseSetup.NewPayment(ctx, vendorId, amountPaid: 70, bill.Id, payAmount: 55);
            Assert.True(await payments.AddAsync(rest));
            Assert.Equal((int)PaymentStatus.Paid, (await bills.GetByIdAsync(bill.Id)).PaymentStatus);
            Assert.Empty(await payments.GetUnpaidBillsAsync(vendorId));
            var je = await PurchaseSetup.JournalAsync(ctx, "VendorPayment", rest.Id);
            // The ledger moves the whole 70 paid, not just the 55 applied.
            Assert.Equal((70m, -70m), (je[PurchaseSetup.Payable], je[StockSetup.Cash]));
            Assert.Equal(15m, (await payments.GetOpenCreditsAsync(vendorId)).Single(c => c.SourceType == VendorCreditSourceType.OverPayment).RemainingAmount);

            // Cancelling the second payment leaves the first payment's 50 in place, so the bill
            // goes back to partly paid and the 15 credit disappears.
            Assert.True(await payments.CancelAsync(rest.Id, "Cheque bounced", _t.Login.TenantAppUserId));
            Assert.Equal((int)PaymentStatus.PartialPaid, (await bills.GetByIdAsync(bill.Id)).PaymentStatus);
            Assert.Empty(await payments.GetOpenCreditsAsync(vendorId));
            Assert.All((await PurchaseSetup.JournalAsync(ctx, "VendorPayment", rest.Id)).Values, n => Assert.Equal(0m, n));
        }

        [Fact]
        public async Task A_vendor_credit_refund_uses_up_the_credit_debits_cash_and_its_cancel_gives_the_credit_back()
        {
            var ctx = _t.SignIn();
            var item = await StockSetup.NewItemAsync(ctx, "VREFUND");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bill = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await PurchaseSetup.Bills(ctx).AddAsync(bill));
            // A return of 2 units leaves a credit of 21 (20 of goods plus 1 of VAT), which is the
            // amount refunded below.
            Assert.True(await PurchaseSetup.VendorCredits(ctx).AddAsync(PurchaseSetup.NewReturn(ctx, bill, qty: 2)));
            var refunds = new VendorCreditRefundRepository(ctx);
            Assert.Equal(21m, await refunds.GetAvailableCreditAsync(vendorId));

            var refund = new VendorCreditRefund
            {
                VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, PaidFromAccId = StockSetup.Cash, RefundAmount = 21, UserIdAdd = _t.Login.TenantAppUserId
            };
            // The refund takes the whole 21 of credit back in cash.
            Assert.True(await refunds.AddAsync(refund));

            Assert.Equal(0m, await refunds.GetAvailableCreditAsync(vendorId));
            var je = await PurchaseSetup.JournalAsync(ctx, "VendorCreditRefund", refund.Id);
            // Cash is debited 21 and payable is credited 21, which uses up the debit the vendor
            // credit had left on payables.
            Assert.Equal((21m, -21m), (je[StockSetup.Cash], je[PurchaseSetup.Payable]));
            Assert.StartsWith("VCR-", (await refunds.GetByIdAsync(refund.Id)).FullVchNo);

            Assert.True(await refunds.CancelAsync(refund.Id, "Refund cheque not received", _t.Login.TenantAppUserId));
            // The cancel makes the full 21 available again.
            Assert.Equal(21m, await refunds.GetAvailableCreditAsync(vendorId));
            Assert.Equal(VendorCreditRefundStatus.Cancelled, (await refunds.GetByIdAsync(refund.Id)).Status);
        }

        [Fact]
        public async Task Landed_cost_from_an_expense_bill_revalues_the_stock_still_held_sends_the_rest_to_cogs_and_its_cancel_reverses_it()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var item = await StockSetup.NewItemAsync(ctx, "LANDED");
            var vendorId = await PurchaseSetup.NewVendorAsync(ctx);
            var bills = PurchaseSetup.Bills(ctx);
            // Ten units at 10 give 100 of stock from the goods bill.
            var goods = PurchaseSetup.NewBill(ctx, vendorId, item, qty: 10, rate: 10);
            Assert.True(await bills.AddAsync(goods));
            await StockSetup.ReceiveAsync(ctx, item, newQty: 6, rate: 10); // 4 of the 10 counted out before the freight bill comes
            // The freight bill is for a separate item at 50, and it is assigned to the goods bill
            // before any allocation.
            var freight = PurchaseSetup.NewBill(ctx, vendorId, await PurchaseSetup.NewFreightAsync(ctx), qty: 1, rate: 50);
            Assert.True(await bills.AddAsync(freight));
            var landed = new LandedCostRepository(ctx);
            Assert.Contains(await landed.GetEligibleExpenseBillsAsync(), b => b.Id == freight.Id);
            // Assigning the freight bill is needed before it can be previewed and allocated
            // against the goods bill.
            Assert.True(await landed.AssignExpenseBillAsync(goods.Id, freight.Id, user));

            // The preview splits the 50 by line amount, and its details are reused as the
            // allocation's details.
            var preview = await landed.PreviewAllocationAsync(goods.Id, freight.Id, 50, LandedCostDistributionMethod.ByLineAmount);
            var allocation = new LandedCostAllocation
            {
                VchDateTime = DateTime.Today, BranchId = 1, TargetBillId = goods.Id, SourceExpenseBillId = freight.Id, AllocatedAmount = 50,
                DistributionMethod = LandedCostDistributionMethod.ByLineAmount, Note = "Sea freight", UserIdAdd = user, Details = preview.Details
            };
            Assert.True(await landed.AddAsync(allocation));

            // Only 6 of the 10 units are still held, so 6/10 × 50 = 30 is added to stock, which
            // becomes 60 + 30 = 90.
            Assert.Equal((6m, 90m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            var je = await PurchaseSetup.JournalAsync(ctx, "LandedCostAllocation", allocation.Id);
            // The remaining 4/10 × 50 = 20 goes to COGS, and the freight account is credited the
            // full 50.
            Assert.Equal((30m, 20m, -50m), (je[StockSetup.Inventory], je[StockSetup.Cogs], je[PurchaseSetup.Freight]));
            // All 50 of the assignment has been allocated, so nothing remains.
            Assert.Equal(0m, (await landed.GetAssignmentsForBillAsync(goods.Id)).Single().RemainingUnallocated);

            Assert.True(await landed.CancelAsync(allocation.Id, "Freight belongs to another shipment", user));
            // The cancel takes the 30 back out of stock, leaving 6 units worth 60.
            Assert.Equal((6m, 60m), await PurchaseSetup.StockAsync(ctx, item.ItemId));
            Assert.All((await PurchaseSetup.JournalAsync(ctx, "LandedCostAllocation", allocation.Id)).Values, n => Assert.Equal(0m, n));
        }
    }
}
