/*
 * Records a confirmed customer receipt into undeposited funds, settling a new opening balance. It
 * then deposits that receipt to the bank and keeps part of it back as cash into petty cash. The
 * test checks that the receipt is listed as undeposited before the deposit and no longer listed
 * after it. It also checks the deposit's voucher prefix, its journal and its net deposited amount.
 */
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.TransModels.FinancialModels;
using FiscalApp.Models.TransModels.SalesModels;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class BankDepositTests
    {
        private readonly TenantFixture _t;
        public BankDepositTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_receipt_held_in_undeposited_funds_is_deposited_to_the_bank_less_cash_back()
        {
            var ctx = _t.SignIn();
            // The receipt below allocates its whole 2000 against this opening balance.
            var (customerId, openingBalanceId) = await FinanceSetup.CustomerOwingAsync(ctx, 2000);
            var units = new UnitRepository(ctx);
            var receipt = new CustomerPaymentMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, CustomerId = customerId, PayModeId = 1, DepositAccId = FinanceSetup.UndepositedFunds,
                CurrencyId = 5, ExchangeRate = 1, AmountReceived = 2000, Status = CustomerPaymentStatus.Confirmed, UserIdAdd = _t.Login.TenantAppUserId,
                Allocations = new List<CustomerPaymentDetail> { new() { OpeningBalanceId = openingBalanceId, PayAmount = 2000 } }
            };
            // The test relies on AddAsync setting receipt.Id, because both the undeposited-list
            // lookup and the deposit detail use it.
            Assert.True(await new CustomerPaymentRepository(ctx, new ItemRepository(ctx, units), units).AddAsync(receipt));

            var deposits = new BankDepositRepository(ctx);
            Assert.Contains(await deposits.GetUndepositedPaymentsAsync(), p => p.Id == receipt.Id && p.AmountReceived == 2000);
            var deposit = new BankDepositMaster
            {
                VchTypeId = 17, VchDateTime = DateTime.Today, BranchId = 1, ToBankAccId = FinanceSetup.Bank, CashBackAccId = FinanceSetup.PettyCash,
                CashBackAmount = 150, Status = BankDepositStatus.Posted, Note = "Daily banking", UserIdAdd = _t.Login.TenantAppUserId,
                Details = new List<BankDepositDetail> { new() { CustomerPaymentId = receipt.Id, Amount = 2000 } }
            };

            Assert.True(await deposits.AddAsync(deposit));

            Assert.StartsWith("BDEP-", deposit.FullVchNo);
            var je = await FinanceSetup.JournalAsync(ctx, "BankDeposit", deposit.Id);
            // Worked: the 2000 leaves undeposited funds as a credit. Of it, 150 goes to petty cash
            // as cash back, so the bank is debited 2000 − 150 = 1850. The debits 1850 + 150 match
            // the 2000 credit.
            Assert.Equal((-2000m, 1850m, 150m), (je[FinanceSetup.UndepositedFunds], je[FinanceSetup.Bank], je[FinanceSetup.PettyCash]));
            Assert.DoesNotContain(await deposits.GetUndepositedPaymentsAsync(), p => p.Id == receipt.Id);
            // The net deposited amount equals the bank debit: detail total 2000 less cash back
            // 150.
            Assert.Equal(1850m, (await deposits.GetByIdAsync(deposit.Id))!.NetDepositedAmount);
        }
    }
}
