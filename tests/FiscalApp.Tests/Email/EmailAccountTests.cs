using Dapper;
using FiscalApp.Lib.Services;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // The tenant's own SMTP account, its password kept encrypted, and a mail sent through it.
    [Collection("tenant")]
    public class EmailAccountTests
    {
        private readonly TenantFixture _t;
        public EmailAccountTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task The_smtp_account_keeps_its_password_encrypted_shows_it_masked_and_keeps_it_when_the_form_leaves_it_blank()
        {
            var ctx = _t.SignIn();
            var accounts = await MailSetup.AccountAsync(ctx);
            var shown = (await accounts.GetAsync())!;
            // GetAsync returns SmtpPassword as null, which is what the form shows masked.
            Assert.Equal((MailSetup.Host, MailSetup.Port, MailSetup.User, null, true), (shown.SmtpHost, shown.SmtpPort, shown.SmtpUsername, shown.SmtpPassword, shown.IsActive));
            using (var cn = new MySqlConnection(ctx.ConnectionString))
                Assert.NotEqual(MailSetup.Password, await cn.ExecuteScalarAsync<string>("SELECT SmtpPasswordEncrypted FROM TblTenantEmailAccount"));

            shown.FromDisplayName = "Gulf Trading Billing";
            // The saved object still has its password null, so the decrypted read below proves
            // that a blank password leaves the stored one unchanged.
            Assert.True(await accounts.SaveAsync(shown, _t.Login.TenantAppUserId));
            var account = (await accounts.GetWithDecryptedPasswordAsync())!;
            Assert.Equal((MailSetup.Password, "Gulf Trading Billing"), (account.SmtpPassword, account.FromDisplayName));

            var to = MailSetup.NewAddress("owner");
            await new EmailSenderService().SendAsync(account, to, null, null, null, "SMTP check", "<p>It works.</p>", new());
            var received = await MailSetup.ReceivedAsync(to);
            // The From header combines the newly saved display name with the account's FromEmail.
            Assert.Equal("\"Gulf Trading Billing\" <accounts@gulftrading.test>", received.From.ToString());
            Assert.Contains("It works.", received.HtmlBody);
        }
    }
}
