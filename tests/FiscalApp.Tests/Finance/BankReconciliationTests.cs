/*
 * Posts a petty-cash-to-bank fund transfer and starts a reconciliation of the bank account. It
 * ticks the transfer's journal line, saves a draft with a statement balance and completes it. It
 * then checks that the journal line carries the reconciliation id. Editing the reconciled transfer
 * is refused, and its bank posting stays at 640.
 */
using FiscalApp.Lib.Repositories.FinancialRepo;
using FiscalApp.Models.TransModels.FinancialModels;
using Xunit;

namespace FiscalApp.Tests.Finance
{
    [Collection("tenant")]
    public class BankReconciliationTests
    {
        private readonly TenantFixture _t;
        public BankReconciliationTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_completed_reconciliation_marks_the_cleared_lines_and_the_reconciled_transfer_can_no_longer_be_edited()
        {
            var ctx = _t.SignIn();
            var user = _t.Login.TenantAppUserId;
            var transfers = new FundTransferRepository(ctx);
            var transfer = new FundTransferMaster
            {
                VchDateTime = DateTime.Today, BranchId = 1, FromAccId = FinanceSetup.PettyCash, ToAccId = FinanceSetup.Bank, Amount = 640,
                Note = "Cash banked", UserIdAdd = user
            };
            Assert.True(await transfers.AddAsync(transfer));

            var reconciliations = new BankReconciliationRepository(ctx);
            var rec = await reconciliations.StartOrResumeAsync(FinanceSetup.Bank, 1, DateTime.Today, 0, user);
            // The candidate lines of the bank account are searched for the one posted by this
            // transfer, matched by RefType and RefTrId.
            var line = rec.CandidateLines.Single(l => l.RefType == "FundTransfer" && l.RefTrId == transfer.Id);
            Assert.True(await reconciliations.ToggleLineAsync(rec.Id, line.JournalEntryId, true, user));
            // The statement balance is given as beginning + 640, so it matches what the cleared
            // balance becomes with only the transfer ticked. The next assert reads that cleared
            // balance back.
            Assert.True(await reconciliations.SaveDraftAsync(rec.Id, rec.BeginningBalance + 640, "Statement 1", user));
            Assert.Equal(rec.BeginningBalance + 640, (await reconciliations.GetByIdAsync(rec.Id)).ClearedBalance);

            Assert.True(await reconciliations.CompleteAsync(rec.Id, user));

            // After completion, the ticked journal entry holds the reconciliation's id.
            Assert.Equal(rec.Id, await FinanceSetup.ScalarAsync<int?>(ctx, "SELECT ReconciliationId FROM TblJournalEntry WHERE Id = @Id", new { Id = line.JournalEntryId }));
            transfer.Amount = 600;
            transfer.UserIdModify = user;
            // The update throws with a message naming Bank Reconciliation.
            var refused = await Assert.ThrowsAsync<Exception>(() => transfers.UpdateAsync(transfer));
            Assert.Contains("Bank Reconciliation", refused.Message);
            // The bank side of the transfer's journal is still 640, so the refused edit reposted
            // nothing.
            Assert.Equal(640m, (await FinanceSetup.JournalAsync(ctx, "FundTransfer", transfer.Id))[FinanceSetup.Bank]);
        }
    }
}
