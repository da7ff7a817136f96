using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MobileRepo;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MobileModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Tests.Van;
using Xunit;

namespace FiscalApp.Tests.Mobile
{
    // The phone and counter tests share one company of their own: its devices, PINs and users touch nobody else.
    [CollectionDefinition("mobile")]
    public sealed class MobileCollection : ICollectionFixture<TenantFixture> { }

    public static class MobileSetup
    {
        public const string OwnerPin = "2468";

        // A phone paired to the user with a pairing code the owner made in Fiscal, as the phone app pairs.
        public static async Task<MobileSignInResult> PairPhoneAsync(TenantFixture t, int userId, string name, string pin = OwnerPin)
        {
            var code = await new MobileDeviceRepository(t.Tenant).CreatePairCodeAsync(t.CompanyId, userId, t.Login.TenantAppUserId);
            return await t.Master.PairMobileDeviceAsync(new MobilePairRequest { PairCode = code.Code, Pin = pin, DeviceName = name, AppVersion = "2.4.0" });
        }

        // Once per company: a sales clerk whose role has neither the mobile app nor the POS right, reaching every branch.
        public static async Task<int> ClerkAsync(TenantContext ctx)
        {
            var users = new AppUserRepository(ctx);
            if (await users.GetByEmailForAuthAsync("clerk@gulftrading.test") is { } clerk) return clerk.Id;
            var roles = new RoleRepository(ctx);
            await roles.AddAsync(new Role
            {
                RoleName = "Sales clerk", Description = "Sales clerk",
                Rights = new List<RoleRight> { new() { Activity = AppActivity.Invoice, ViewRight = true, CreateRight = true } }
            });
            return await VanSetup.UserAsync(ctx, "Sales clerk", "clerk@gulftrading.test", (await roles.GetAllAsync()).Single(r => r.RoleName == "Sales clerk").Id);
        }
    }
}
