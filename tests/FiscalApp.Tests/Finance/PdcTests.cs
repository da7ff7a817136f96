/*
 * Builds post-dated cheques that each settle one whole opening balance and tests three paths
 * through them. A received cheque moves the debt from receivables to PDC receivable, and clearing
 * it brings the money into the bank. An issued cheque moves payables to PDC payable, and clearing
 * it pays from the bank. Bouncing either kind nets its journal to zero, sets the opening balance
 * back to Unpaid and makes a later clear fail.
 */
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    // Post-dated cheques received from customers and issued to vendors, settling opening balances.
    [Collection("tenant")]
    public class PdcTests
    {
        private readonly TenantFixture _t;
        public PdcTests(TenantFixture t) => _t = t;

        /// <summary>
        /// The cheque is dated 30 days ahead. Its single allocation pays the whole amount against
        /// the given opening balance.
        /// </summary>
        private PDCReceiptMaster Received(int customerId, int openingBalanceId, decimal amount) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, CurrencyId = 5, ExchangeRate = 1, ChequeNumber = "100245",
            ChequeDate = DateTime.Today.AddDays(30), DraweeBankName = "Emirates NBD", Amount = amount, UserIdAdd = _t.Login.TenantAppUserId,
            Allocations = new List<PDCReceiptDetail> { new() { OpeningBalanceId = openingBalanceId, PayAmount = amount } }
        };

        /// <summary>
        /// Mirrors Received for a vendor, with the cheque dated 45 days ahead.
        /// </summary>
        private PDCPaymentMaster Issued(int vendorId, int openingBalanceId, decimal amount) => new()
        {
            VchDateTime = DateTime.Today, BranchId = 1, VendorId = vendorId, CurrencyId = 5, ExchangeRate = 1, ChequeNumber = "000871",
            ChequeDate = DateTime.Today.AddDays(45), DraweeBankName = "Mashreq", Amount = amount, UserIdAdd = _t.Login.TenantAppUserId,
            Allocations = new List<PDCPaymentDetail> { new() { OpeningBalanceId = openingBalanceId, PayAmount = amount } }
        };

        /// <summary>
        /// Reads the opening balance's PaymentStatus straight from the named table. The table name
        /// comes only from the literals these tests pass.
        /// </summary>
        private Task<int> ObStatusAsync(string table, int id) =>
            FinanceSetup.ScalarAsync<int>(_t.Tenant, $"SELECT PaymentStatus FROM {table} WHERE Id = @id", new { id });

        [Fact]
        public async Task A_received_cheque_moves_the_receivable_to_pdc_and_clearing_it_moves_it_to_the_bank()
        {
            var ctx = _t.SignIn();
            var (customerId, obId) = await FinanceSetup.CustomerOwingAsync(ctx, 900);
            var cheques = new PDCReceiptRepository(ctx);
            var pdc = Received(customerId, obId, 900);

            Assert.True(await cheques.AddAsync(pdc));
            Assert.StartsWith("PDCR-", pdc.FullVchNo);
            var je = await FinanceSetup.JournalAsync(ctx, "PDCReceipt", pdc.Id);
            // Worked: adding the cheque debits PDC receivable 900 and credits receivables 900. No
            // bank entry is made yet.
            Assert.Equal((900m, -900m), (je[FinanceSetup.PdcReceivable], je[StockSetup.Receivable]));
            // The full allocation marks the opening balance Paid as soon as the cheque is added,
            // before it clears.
            Assert.Equal((int)PaymentStatus.Paid, await ObStatusAsync("TblCustomerOpeningBalance", obId));

            // Clearing takes the bank account the cheque is paid into, the clearing date and the
            // user.
            Assert.True(await cheques.ClearAsync(pdc.Id, FinanceSetup.Bank, DateTime.Today, _t.Login.TenantAppUserId));

            je = await FinanceSetup.JournalAsync(ctx, "PDCReceipt", pdc.Id);
            // Worked: clearing posts under the same RefType and id. The bank is debited 900 and
            // PDC receivable is credited back to 900 − 900 = 0, while receivables stay at −900.
            Assert.Equal((900m, 0m, -900m), (je[FinanceSetup.Bank], je[FinanceSetup.PdcReceivable], je[StockSetup.Receivable]));
            Assert.Equal(PDCReceiptStatus.Cleared, (await cheques.GetByIdAsync(pdc.Id))!.Status);
        }

        [Fact]
        public async Task An_issued_cheque_moves_the_payable_to_pdc_and_clearing_it_pays_from_the_bank()
        {
            var ctx = _t.SignIn();
            var (vendorId, obId) = await FinanceSetup.VendorOwedAsync(ctx, 750);
            var cheques = new PDCPaymentRepository(ctx);
            var pdc = Issued(vendorId, obId, 750);

            Assert.True(await cheques.AddAsync(pdc));
            Assert.StartsWith("PDCP-", pdc.FullVchNo);
            var je = await FinanceSetup.JournalAsync(ctx, "PDCPayment", pdc.Id);
            // Worked: issuing debits payables 750 and credits PDC payable 750.
            Assert.Equal((750m, -750m), (je[FinanceSetup.Payable], je[FinanceSetup.PdcPayable]));
            Assert.Equal((int)PaymentStatus.Paid, await ObStatusAsync("TblVendorOpeningBalance", obId));

            Assert.True(await cheques.ClearAsync(pdc.Id, FinanceSetup.Bank, DateTime.Today, _t.Login.TenantAppUserId));

            je = await FinanceSetup.JournalAsync(ctx, "PDCPayment", pdc.Id);
            // After clearing, PDC payable nets to zero and the bank carries the 750 credit, while
            // payables keep their 750 debit.
            Assert.Equal((750m, 0m, -750m), (je[FinanceSetup.Payable], je[FinanceSetup.PdcPayable], je[FinanceSetup.Bank]));
            Assert.Equal(PDCPaymentStatus.Cleared, (await cheques.GetByIdAsync(pdc.Id))!.Status);
        }

        [Fact]
        public async Task A_bounced_cheque_reverses_its_posting_reopens_what_it_settled_and_cannot_be_cleared()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var (customerId, customerObId) = await FinanceSetup.CustomerOwingAsync(ctx, 500);
            var (vendorId, vendorObId) = await FinanceSetup.VendorOwedAsync(ctx, 300);
            var received = new PDCReceiptRepository(ctx);
            var issued = new PDCPaymentRepository(ctx);
            var receipt = Received(customerId, customerObId, 500);
            var payment = Issued(vendorId, vendorObId, 300);
            Assert.True(await received.AddAsync(receipt));
            Assert.True(await issued.AddAsync(payment));

            // Both cheques are bounced while still pending, before any clear.
            Assert.True(await received.BounceAsync(receipt.Id, "Insufficient funds", user));
            Assert.True(await issued.BounceAsync(payment.Id, "Stopped", user));

            // Each account in the bounced cheques' journals nets to zero.
            Assert.All(await FinanceSetup.JournalAsync(ctx, "PDCReceipt", receipt.Id), r => Assert.Equal(0m, r.Value));
            Assert.All(await FinanceSetup.JournalAsync(ctx, "PDCPayment", payment.Id), r => Assert.Equal(0m, r.Value));
            // Bouncing undoes the settlement, so both opening balances read Unpaid again.
            Assert.Equal((int)PaymentStatus.Unpaid, await ObStatusAsync("TblCustomerOpeningBalance", customerObId));
            Assert.Equal((int)PaymentStatus.Unpaid, await ObStatusAsync("TblVendorOpeningBalance", vendorObId));
            // A bounced receipt is no longer pending, and clearing it throws with a message that
            // only pending cheques may be cleared.
            var refused = await Assert.ThrowsAsync<Exception>(() => received.ClearAsync(receipt.Id, FinanceSetup.Bank, DateTime.Today, user));
            Assert.Contains("Only Pending", refused.Message);
        }
    }
}
