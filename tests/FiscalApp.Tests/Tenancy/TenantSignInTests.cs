/*
 * Signs the fixture's owner in through the master repository and checks what the login carries and
 * what the tenant's login log records. The first test follows one session from sign-in to sign-out
 * by its LoginSessionId. The second checks that a bad password and an unknown email fail with the
 * same message. Both share the "tenant" collection's one company, so log rows from other tests can
 * sit beside theirs.
 */
using Dapper;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Tenancy
{
    [Collection("tenant")]
    public class TenantSignInTests
    {
        private readonly TenantFixture _t;
        public TenantSignInTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task Owner_signs_in_with_plan_rights_and_branches_and_the_session_is_logged_until_sign_out()
        {
            var login = await _t.Master.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, TenantFixture.OwnerPassword, "10.0.0.7", "xunit");
            Assert.Equal(_t.CompanyId, login.CompanyId);
            Assert.True(login.IsMaster && login.TenantAppUserId > 0);
            // The returned login blanks both the password and the hashed connection string, so
            // neither is handed back to the caller.
            Assert.Equal("", login.UserPassword);
            Assert.Equal("", login.HashedConnectionString);
            Assert.Equal("Business", login.SubscriptionPlanName);
            // These are the plan's figures as the fixture created them: two branches, three users
            // and POS on.
            Assert.Equal((2, 3, true), (login.PlanMaxBranchLimit, login.PlanMaxUserLimit, login.PlanPosEnabled));
            Assert.Contains(login.Rights, r => r.CreateRight);
            Assert.Contains(login.AllowedBranches, b => b.BranchName == "Dubai Branch" && b.IsAllowed);
            Assert.True(await _t.Master.VerifyTenantUserPasswordAsync(_t.CompanyId, login.TenantAppUserId, TenantFixture.OwnerPassword));

            // Sign-out stamps LogoutAt on the log row whose Id is the session id the login handed
            // out.
            await _t.Master.EndTenantLoginAsync(_t.CompanyId, login.SecretCode, login.TenantAppUserId, login.LoginSessionId);
            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            var row = await cn.QuerySingleAsync("SELECT Succeeded, IpAddress, LogoutAt FROM TblUserLoginLog WHERE Id = @Id", new { Id = login.LoginSessionId });
            Assert.Equal((true, "10.0.0.7"), (Convert.ToBoolean(row.Succeeded), (string)row.IpAddress));
            Assert.NotNull(row.LogoutAt);
        }

        [Fact]
        public async Task A_wrong_password_or_unknown_email_is_refused_and_the_failed_attempt_is_logged()
        {
            var wrong = await Assert.ThrowsAnyAsync<Exception>(() => _t.Master.AuthenticateTenantUserAsync(TenantFixture.OwnerEmail, "Not#thePassword"));
            Assert.Equal("Invalid email or password.", wrong.Message);
            // An unknown email gets the same message as a wrong password, so the reply does not
            // tell which part failed.
            var unknown = await Assert.ThrowsAnyAsync<Exception>(() => _t.Master.AuthenticateTenantUserAsync("nobody@gulftrading.test", TenantFixture.OwnerPassword));
            Assert.Equal("Invalid email or password.", unknown.Message);
            Assert.False(await _t.Master.VerifyTenantUserPasswordAsync(_t.CompanyId, _t.Login.TenantAppUserId, "Not#thePassword"));

            using var cn = new MySqlConnection(_t.Tenant.ConnectionString);
            // Only a positive count is checked, because the shared tenant log also holds rows from
            // other tests.
            Assert.True(await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM TblUserLoginLog WHERE Succeeded = 0") > 0);
        }
    }
}
