/*
 * Runs the user lifecycle in a company of its own. It adds users up to the plan's limit, edits one
 * with a blank password, deactivates and deletes another, and guards the last master user. The
 * class fixture gives it a fresh company, so its user count starts from the owner alone.
 */
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Models.UserModels;
using Xunit;

namespace FiscalApp.Tests.Users
{
    // Own company: the plan allows 3 users and this test fills them.
    public class AppUserTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public AppUserTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Users_are_added_edited_deactivated_and_deleted_within_the_plan_user_limit()
        {
            var users = new AppUserRepository(_t.SignIn());
            var owner = (await users.GetByIdAsync(_t.Login.TenantAppUserId))!;

            // The name and email are given padded and in mixed case; the later lookup by the
            // lower-case email and the name check show what is stored.
            await users.AddAsync(new AppUser { Name = " Sara ", Email = " Sara@Gulf.test ", Password = "sara#2026", RoleId = owner.RoleId, IsActive = true });
            await users.AddAsync(new AppUser { Name = "Omar", Email = "omar@gulf.test", Password = "omar#2026", RoleId = owner.RoleId, IsActive = true });
            // The owner plus the two added users make 3, the plan's MaxUserLimit, so the next add
            // is refused.
            Assert.Equal(3, await users.CountLicensedUsersAsync());
            var full = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                users.AddAsync(new AppUser { Name = "Hadi", Email = "hadi@gulf.test", Password = "hadi#2026", RoleId = owner.RoleId, IsActive = true }));
            Assert.Contains("allows 3 user", full.Message);

            // The lookup by the trimmed, lower-case email finds the user added with padding and
            // capitals.
            var sara = (await users.GetByEmailForAuthAsync("sara@gulf.test"))!;
            Assert.Equal("Sara", sara.Name);
            sara.Name = "Sara Ali";
            sara.Password = "";
            await users.UpdateAsync(sara);
            sara = (await users.GetByEmailForAuthAsync("sara@gulf.test"))!;
            Assert.Equal("Sara Ali", sara.Name);
            Assert.True(BCrypt.Net.BCrypt.Verify("sara#2026", sara.Password));   // a blank password keeps the old one

            var omar = (await users.GetByEmailForAuthAsync("omar@gulf.test"))!;
            await users.ToggleStatusAsync(omar.Id, false);
            Assert.DoesNotContain(await users.GetActiveAsync(), u => u.Id == omar.Id);
            // A deactivated user no longer counts against the licence, so the count drops from 3
            // to 2.
            Assert.Equal(2, await users.CountLicensedUsersAsync());
            await users.DeleteAsync(omar.Id);
            // Delete removes the user outright, as the null lookup shows.
            Assert.Null(await users.GetByIdAsync(omar.Id));

            await Assert.ThrowsAsync<InvalidOperationException>(() => users.DeleteAsync(owner.Id));   // the last master stays
        }
    }
}
