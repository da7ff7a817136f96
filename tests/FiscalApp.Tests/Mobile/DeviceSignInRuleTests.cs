/*
 * Checks device sign-in rules on the "mobile" collection's tenant. A user without the mobile app
 * right cannot pair a phone. A user without the POS right is neither listed nor accepted at a
 * counter, even with a PIN set. Five wrong PINs in a row on a paired phone unpair it.
 */
using FiscalApp.Lib.Repositories.CompanyRep;
using FiscalApp.Lib.Repositories.CounterRepo;
using FiscalApp.Models.CounterModels;
using FiscalApp.Models.MobileModels;
using FiscalApp.Models.PosModels;
using Xunit;

namespace FiscalApp.Tests.Mobile
{
    [Collection("mobile")]
    public class DeviceSignInRuleTests
    {
        private readonly TenantFixture _t;
        public DeviceSignInRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_user_without_the_mobile_app_right_cannot_pair_a_phone_nor_without_the_pos_right_sign_in_at_a_counter()
        {
            var ctx = _t.SignIn();
            var clerk = await MobileSetup.ClerkAsync(ctx);

            var phone = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => MobileSetup.PairPhoneAsync(_t, clerk, "Clerk's phone"));
            Assert.Contains("does not have access to the Fiscal mobile app", phone.Message);

            var counters = new CounterRepository(ctx);
            await counters.SetPinAsync(clerk, "8642");
            // The owner pairs the counter, so the device is valid and only the clerk's rights are
            // under test.
            var pair = await counters.PairDeviceAsync(_t.Login.TenantAppUserId, new CounterPairRequest { BranchId = 1, DeviceName = "Back office PC" });
            // The clerk does not appear among the users the counter offers for sign-in.
            Assert.DoesNotContain(clerk, (await _t.Master.GetCounterDeviceInfoAsync(_t.CompanyId, _t.SecretCode, pair.DeviceToken)).Users.Select(u => u.UserId));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                _t.Master.AuthenticateCounterUserAsync(_t.CompanyId, _t.SecretCode, pair.DeviceToken, new PosPinLoginRequest { UserId = clerk, Pin = "8642" }));
        }

        [Fact]
        public async Task Wrong_pins_on_a_phone_count_down_and_the_fifth_in_a_row_unpairs_it()
        {
            _t.SignIn();
            var paired = await MobileSetup.PairPhoneAsync(_t, _t.Login.TenantAppUserId, "Owner's spare phone");
            Task<MobileSignInResult> SignIn(string pin) =>
                _t.Master.AuthenticateMobilePinAsync(_t.CompanyId, _t.SecretCode, paired.DeviceToken, new MobilePinLoginRequest { Pin = pin });

            // Wrong PINs one to four are refused, and each message gives what is left: 4, 3, 2,
            // then 1.
            for (var left = 4; left >= 1; left--)
                Assert.Contains($"{left} attempt(s) left", (await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SignIn("0000"))).Message);
            // The fifth wrong PIN raises MobileDeviceGoneException instead. After that even the
            // owner's correct PIN gets the same exception, so the phone stays unpaired.
            await Assert.ThrowsAsync<MobileDeviceGoneException>(() => SignIn("0000"));
            await Assert.ThrowsAsync<MobileDeviceGoneException>(() => SignIn(MobileSetup.OwnerPin));
        }
    }
}
