/*
 * Exercises the payment mode and payment term repositories against a signed-in company from the
 * shared tenant fixture. The first test takes each record through add, read back, edit, deactivate
 * and delete, and checks what the repositories normalize on save. The second checks what they
 * refuse with an InvalidOperationException: duplicate names, a mode with no account or with one
 * that does not exist, negative days, and flags other than Y or N.
 */
using FiscalApp.Lib.Repositories.AccountRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.MasterModels;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    /// <summary>
    /// Shares one company with the other tenant-collection tests, so the Single lookups by name
    /// depend on these names not being used elsewhere in that company.
    /// </summary>
    [Collection("tenant")]
    public class PaymentModeAndTermTests
    {
        private readonly TenantFixture _t;
        public PaymentModeAndTermTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_payment_mode_posts_to_its_account_and_a_payment_term_keeps_its_due_date_rule()
        {
            var ctx = _t.SignIn();
            var bank = (await new AccountRepository(ctx).GetAccountsAsync(new[] { 16 })).Single(a => a.AccNumber == "110003");
            var modes = new PayModeRepository(ctx);
            // The name is saved with surrounding spaces and found below without them, so AddAsync
            // is expected to trim it.
            Assert.True(await modes.AddAsync(new PaymentMode { ModeName = " Transfer to ENBD (ref) ", DefAccId = bank.Id, Active = true }));
            var transfer = (await modes.GetAllAsync()).Single(m => m.ModeName == "Transfer to ENBD (ref)");
            Assert.Equal(bank.Id, transfer.DefAccId);
            transfer.ModeName = "Transfer to ENBD";
            Assert.True(await modes.UpdateAsync(transfer));
            // After ToggleStatusAsync(false) the mode drops out of GetActiveAsync, but
            // GetByIdAsync still returns it with the new name and Active false.
            Assert.True(await modes.ToggleStatusAsync(transfer.Id, false));
            Assert.DoesNotContain(await modes.GetActiveAsync(), m => m.Id == transfer.Id);
            Assert.Equal(("Transfer to ENBD", false), ((await modes.GetByIdAsync(transfer.Id))!.ModeName, (await modes.GetByIdAsync(transfer.Id))!.Active));
            Assert.True(await modes.DeleteAsync(transfer.Id));

            var terms = new TermRepository(ctx);
            // EOM is sent as lower-case 'y' and read back as 'Y', so the flags are expected to be
            // upper-cased on save.
            Assert.True(await terms.AddAsync(new PaymentTerm { NAME = "Net 45 EOM", DESCR = "45 days after the end of the month", DAYS = 45, EOM = 'y', EOM_PLUS_EOM = 'N' }));
            var net45 = (await terms.GetAllAsync()).Single(t => t.NAME == "Net 45 EOM");
            Assert.Equal((45, 'Y', 'N'), (net45.DAYS, net45.EOM, net45.EOM_PLUS_EOM));
            net45.DAYS = 60;
            net45.NAME = "Net 60 EOM";
            Assert.True(await terms.UpdateAsync(net45));
            Assert.Equal(60, (await terms.GetByIdAsync(net45.ID)).DAYS);
            Assert.True(await terms.DeleteAsync(net45.ID));
        }

        [Fact]
        public async Task A_payment_mode_needs_a_real_account_and_a_unique_name_and_a_term_valid_days_and_flags()
        {
            var ctx = _t.SignIn();
            var cash = (await new AccountRepository(ctx).GetAccountsAsync(new[] { 16 })).Single(a => a.AccNumber == "110001");
            var modes = new PayModeRepository(ctx);
            Assert.True(await modes.AddAsync(new PaymentMode { ModeName = "Petty cash box", DefAccId = cash.Id, Active = true }));
            // A second add with the same name must throw, as must a mode with no DefAccId and one
            // whose account id is not in the chart.
            await Assert.ThrowsAsync<InvalidOperationException>(() => modes.AddAsync(new PaymentMode { ModeName = "Petty cash box", DefAccId = cash.Id, Active = true }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => modes.AddAsync(new PaymentMode { ModeName = "No account", Active = true }));
            Assert.Contains("does not exist", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                modes.AddAsync(new PaymentMode { ModeName = "Ghost account", DefAccId = 999999, Active = true }))).Message);

            var terms = new TermRepository(ctx);
            Assert.True(await terms.AddAsync(new PaymentTerm { NAME = "Net 7", DAYS = 7, EOM = 'N', EOM_PLUS_EOM = 'N' }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => terms.AddAsync(new PaymentTerm { NAME = "Net 7", DAYS = 7, EOM = 'N', EOM_PLUS_EOM = 'N' }));
            // A negative DAYS value is refused, while the 7 and 45 used elsewhere pass.
            await Assert.ThrowsAsync<InvalidOperationException>(() => terms.AddAsync(new PaymentTerm { NAME = "Backwards", DAYS = -1, EOM = 'N', EOM_PLUS_EOM = 'N' }));
            Assert.Contains("'Y' or 'N'", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
                terms.AddAsync(new PaymentTerm { NAME = "Maybe EOM", DAYS = 10, EOM = 'X', EOM_PLUS_EOM = 'N' }))).Message);
        }
    }
}
