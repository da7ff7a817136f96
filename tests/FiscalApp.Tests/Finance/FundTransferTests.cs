/*
 * Transfers 1500 from the bank to petty cash and checks the voucher prefix and the rise in petty
 * cash. It then edits the amount to 1200 and checks that the journal now shows only the new
 * amount. Finally it points the transfer at an expense account, which is refused because only cash
 * and bank accounts may take part.
 */
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models.TransModels.FinancialModels;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class FundTransferTests
    {
        private readonly TenantFixture _t;
        public FundTransferTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_fund_transfer_moves_money_between_cash_and_bank_and_an_edit_reposts_it()
        {
            var ctx = _t.SignIn();
            var transfers = new FundTransferRepository(ctx);
            // The balance is read first, so the check is relative to whatever petty cash already
            // held.
            var pettyCashBefore = await transfers.GetAccountBalanceAsync(FinanceSetup.PettyCash);
            var transfer = new FundTransferMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, FromAccId = FinanceSetup.Bank, ToAccId = FinanceSetup.PettyCash, Amount = 1500,
                RefNumber = "CHQ-7781", Note = "Petty cash float", UserIdAdd = _t.Login.TenantAppUserId
            };

            Assert.True(await transfers.AddAsync(transfer));
            Assert.StartsWith("TF-", transfer.FullVchNo);
            Assert.Equal(pettyCashBefore + 1500, await transfers.GetAccountBalanceAsync(FinanceSetup.PettyCash));

            transfer.Amount = 1200;
            transfer.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await transfers.UpdateAsync(transfer));
            var je = await FinanceSetup.JournalAsync(ctx, "FundTransfer", transfer.Id);
            // Only 1200 each way remains, not 1500 and 1200, so the update replaced the earlier
            // posting rather than adding to it.
            Assert.Equal((1200m, -1200m), (je[FinanceSetup.PettyCash], je[FinanceSetup.Bank]));

            // only cash and bank accounts take part in a transfer
            transfer.ToAccId = FinanceSetup.Rent;
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.UpdateAsync(transfer));
            // The refusal names Cash or Bank, as the rule on account types is stated.
            Assert.Contains("Cash or Bank", refused.Message);
        }
    }
}
