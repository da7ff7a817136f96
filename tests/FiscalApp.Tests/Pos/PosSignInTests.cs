/*
 * Checks how a paired device lists staff and signs them in by PIN. The first test asks the device
 * for its terminal and staff, signs the manager in and opens the till screen, then shows that a
 * staff member not on the terminal and an unpaired token are both refused. The second test lowers
 * the company's PIN lock attempts to two, locks the cashier on the device, and puts the setting
 * back afterwards, because the "pos" collection shares the company.
 */
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models.PosModels;
using Xunit;

namespace FiscalApp.Tests.Pos
{
    [Collection("pos")]
    public class PosSignInTests
    {
        private readonly TenantFixture _t;
        public PosSignInTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_paired_device_shows_its_staff_and_signs_them_in_by_pin_to_the_till_screen()
        {
            var owner = _t.SignIn();
            var till = await PosSetup.NewTillAsync(_t, await PosSetup.NewItemAsync(owner, "PAIR", 20));
            // The stranger has a PIN and the cashier's role but no TerminalIds, so the only
            // difference from the cashier is not being assigned to this terminal.
            var stranger = await new PosTerminalRepository(owner).SaveStaffAsync(new PosStaff
            {
                Name = "Stranger " + till.TerminalId, Pin = "5555", RoleId = (await new PosTerminalRepository(owner).GetStaffAsync()).Single(s => s.UserId == till.CashierId).RoleId,
                IsActive = true, HasAllBranchAccess = true
            });

            var info = await _t.Master.GetPosDeviceInfoAsync(_t.CompanyId, _t.SecretCode, till.Token);
            Assert.Equal(till.TerminalId, info.TerminalId);
            // Only the cashier and manager assigned to the terminal show up with a PIN; the
            // stranger is not listed among them.
            Assert.Equal(new[] { till.CashierId, till.ManagerId }.OrderBy(x => x), info.Staff.Where(s => s.HasPin).Select(s => s.UserId).OrderBy(x => x));

            var login = await _t.Master.AuthenticatePosUserAsync(_t.CompanyId, _t.SecretCode, till.Token, new PosPinLoginRequest { UserId = till.ManagerId, Pin = PosSetup.ManagerPin });
            Assert.Equal((till.ManagerId, _t.CompanyId), (login.TenantAppUserId, login.CompanyId));
            // The screen is opened under a context for the manager, because the sign-in's user
            // becomes the request's user.
            var screen = await PosSetup.Sales(till.As(login.TenantAppUserId)).GetScreenAsync(till.Token, login.TenantAppUserId);
            Assert.Equal(till.TerminalId, screen.Terminal.Id);
            // No shift has been opened on this till yet, so the screen has none.
            Assert.Null(screen.OpenShift);

            // A correct PIN still fails for the stranger, because sign-in is refused for staff not
            // assigned to the device's terminal.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _t.Master.AuthenticatePosUserAsync(_t.CompanyId, _t.SecretCode, till.Token, new PosPinLoginRequest { UserId = stranger, Pin = "5555" }));
            // A token that was never paired is refused even with the cashier's correct PIN.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _t.Master.AuthenticatePosUserAsync(_t.CompanyId, _t.SecretCode, "not-a-paired-token", new PosPinLoginRequest { UserId = till.CashierId, Pin = PosSetup.CashierPin }));
        }

        [Fact]
        public async Task Wrong_pins_lock_the_user_on_that_device_after_the_configured_attempts()
        {
            var owner = _t.SignIn();
            var till = await PosSetup.NewTillAsync(_t, await PosSetup.NewItemAsync(owner, "PIN", 20));
            var setup = new PosSetupRepository(owner);
            var setting = await setup.GetSettingAsync();
            var attempts = setting.PinLockAttempts;
            // Two attempts keep the test short: the first wrong PIN leaves one attempt, and the
            // second locks the user.
            setting.PinLockAttempts = 2;
            await setup.SaveSettingAsync(setting);
            // The setting belongs to the company shared across the "pos" collection, so the
            // finally block restores the old value even when an assertion fails.
            try
            {
                Task SignIn(int userId, string pin) => _t.Master.AuthenticatePosUserAsync(_t.CompanyId, _t.SecretCode, till.Token, new PosPinLoginRequest { UserId = userId, Pin = pin });

                Assert.Contains("1 attempt(s) left", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SignIn(till.CashierId, "0000"))).Message);
                Assert.Contains("Locked for 5 minute(s)", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SignIn(till.CashierId, "0001"))).Message);
                // While the lock lasts, even the correct PIN is refused with a wait message.
                Assert.Contains("Try again in", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SignIn(till.CashierId, PosSetup.CashierPin))).Message);
                await SignIn(till.ManagerId, PosSetup.ManagerPin);   // another user on the device is not locked
            }
            finally
            {
                setting.PinLockAttempts = attempts;
                await setup.SaveSettingAsync(setting);
            }
        }
    }
}
