/*
 * Posts two journal vouchers against the owner's current account, one before a date window and one
 * inside it. It then reads that account's ledger for the window and checks the opening balance,
 * the single line, that line's running balance and the closing balance. The same ledger is read
 * for branch 2, where nothing was posted. The as-of and current balances from the account
 * repository are then compared with the ones the journal voucher repository returns.
 */
using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Tests.Stock;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class AccountLedgerTests
    {
        private readonly TenantFixture _t;
        public AccountLedgerTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_account_ledger_carries_the_opening_balance_and_a_running_balance_and_balances_agree()
        {
            var ctx = _t.SignIn();
            var (day1, day2) = (new DateTime(2020, 2, 10), new DateTime(2020, 2, 20));
            await FinanceSetup.JournalVoucherAsync(ctx, day1, StockSetup.Cash, FinanceSetup.OwnerCurrent, 1000);   // the owner brings cash in
            await FinanceSetup.JournalVoucherAsync(ctx, day2, FinanceSetup.OwnerCurrent, StockSetup.Cash, 300);    // and draws some out

            var accounts = new AccountRepository(ctx);
            // The window starts on the 15th. The 1000 credit of the 10th therefore falls into the
            // opening balance, and only the 300 debit of the 20th lies inside the window. The
            // asserts show this account's balance counted as credit less debit: 1000 opening, then
            // 1000 − 300 = 700 running and closing.
            var ledger = await accounts.GetAccountLedgerAsync(FinanceSetup.OwnerCurrent, new DateTime(2020, 2, 15), new DateTime(2020, 2, 29));

            Assert.Equal((1000m, 700m), (ledger!.OpeningBalance, ledger.ClosingBalance));
            var line = Assert.Single(ledger.Lines);
            Assert.Equal(("JournalVoucher", 300m, -300m, 700m), (line.RefType, line.DrAmount, line.SignedDelta, line.RunningBalance));
            Assert.StartsWith("JV-", line.FullVchNo);
            // asked for another branch, which had none of it, the opening balance is filtered as the lines are
            var otherBranch = await accounts.GetAccountLedgerAsync(FinanceSetup.OwnerCurrent, new DateTime(2020, 2, 15), new DateTime(2020, 2, 29), branchId: 2);
            // Both vouchers were posted with BranchId 1, so on branch 2 the opening and closing
            // balances are zero and there are no lines.
            Assert.Equal((0m, 0m, 0), (otherBranch!.OpeningBalance, otherBranch.ClosingBalance, otherBranch.Lines.Count));
            // As of the 15th, only the voucher of the 10th counts.
            Assert.Equal(1000m, await accounts.GetBalanceAsOfAsync(FinanceSetup.OwnerCurrent, new DateTime(2020, 2, 15)));
            Assert.Equal(700m, await accounts.GetCurrentBalanceAsync(FinanceSetup.OwnerCurrent));
            // the same balances as every transaction repository reads them
            var vouchers = new JournalVoucherRepository(ctx);
            Assert.Equal(1000m, await vouchers.GetBalanceAsOfAsync(FinanceSetup.OwnerCurrent, new DateTime(2020, 2, 15)));
            Assert.Equal(700m, await vouchers.GetCurrentBalanceAsync(FinanceSetup.OwnerCurrent));
        }
    }
}
