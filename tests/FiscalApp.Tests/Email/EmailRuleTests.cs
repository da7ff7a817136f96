/*
 * Exercises refusals. The first test sends through an SMTP account with a wrong password and sends
 * for an unsupported reference type. The second test checks the deletion guards on print templates
 * and the email-template check for a voucher type that can't be mailed. The first test breaks the
 * tenant's shared SMTP account and restores it at its end, so later tests in the "tenant"
 * collection find it working. The second copies a library template in beside the seeded
 * group-receipt one and then deletes that copy, leaving the company's templates as they were.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.EmailModels;
using FiscalApp.Tests.Documents;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // The error paths of sending, and the rules that keep every document type printable.
    [Collection("tenant")]
    public class EmailRuleTests
    {
        /// <summary>
        /// Voucher type ids: 50 has a seeded default print template, and 36 is the type whose email
        /// template is refused.
        /// </summary>
        private const int GroupReceipt = 50, DeliveryNote = 36;
        private readonly TenantFixture _t;
        public EmailRuleTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_refused_smtp_login_fails_the_send_with_a_plain_message_and_is_logged_and_an_unmailable_document_is_refused()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "MR");
            await MailSetup.AccountAsync(ctx, password: "not-the-password");
            using var services = MailSetup.Services(ctx);
            var mailer = services.GetRequiredService<ITransactionEmailService>();
            var to = MailSetup.NewAddress("buyer");

            // The message names the mail server's host, so the user sees which server refused the
            // login.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                mailer.SendTransactionEmailAsync(new SendEmailRequest { RefType = "Invoice", RefTrId = invoice.Id, ToEmail = to, UserId = user }));
            Assert.StartsWith("The mail server (127.0.0.1) rejected the SMTP username or password", refused.Message);
            // An invoice id sent as "Bill" is refused as well, and it leaves no log row for this
            // address, because the query below expects exactly one.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                mailer.SendTransactionEmailAsync(new SendEmailRequest { RefType = "Bill", RefTrId = invoice.Id, ToEmail = to, UserId = user }));

            using var cn = new MySqlConnection(ctx.ConnectionString);
            var logged = await cn.QuerySingleAsync<(string RefType, int Status, string ErrorMessage)>(
                "SELECT RefType, Status, ErrorMessage FROM TblEmailLog WHERE ToEmail = @to", new { to });
            // The logged row keeps status 2 and the exact text the caller got in the exception.
            Assert.Equal(("Invoice", 2, refused.Message), logged);
            // Puts the correct password back for the other tests in the collection.
            await MailSetup.AccountAsync(ctx);
        }

        [Fact]
        public async Task A_document_type_keeps_one_default_print_template_and_built_in_library_templates_stay()
        {
            var ctx = _t.SignIn();
            var master = _t.Master;
            var tag = Guid.NewGuid().ToString("N")[..6];
            var seeded = (await new VoucherTemplateRepository(ctx).GetDefaultAsync(GroupReceipt))!;

            // the only template of a type stays its default even when the form unticks it
            seeded.IsDefault = false;
            seeded.UserIdModify = _t.Login.TenantAppUserId;
            Assert.True(await new VoucherTemplateRepository(ctx).UpdateAsync(seeded));
            // Re-read through a fresh repository, the template is still flagged as default.
            Assert.True((await new VoucherTemplateRepository(ctx).GetByIdAsync(seeded.Id!.Value))!.IsDefault);
            // With no other template of the type, deletion is refused on the only-template rule
            // before the default rule is reached.
            var only = await Assert.ThrowsAsync<Exception>(() => master.DeleteTenantTemplateAsync(_t.CompanyId, seeded.Id!.Value, false));
            Assert.StartsWith("This is the only print template", only.Message);

            var libraryId = (await master.GetPrintTemplatesAsync(true)).First(t => t.VchTypeId == GroupReceipt).Id;
            await master.CopyTemplatesAsync(_t.CompanyId, new TemplateCopyRequest
            {
                Items = { new TemplateCopyItem { SourceTemplateId = libraryId, TargetVchTypeId = GroupReceipt, Name = "Second " + tag } }
            });
            var second = (await master.GetTenantTemplatesAsync(_t.CompanyId, false)).Single(t => t.Name == "Second " + tag);
            // The copy arrives non-default, so the seeded template stays the type's default.
            Assert.False(second.IsDefault);
            // Now that there are two templates, the seeded one is still refused, this time because
            // it is the default.
            var isDefault = await Assert.ThrowsAsync<Exception>(() => master.DeleteTenantTemplateAsync(_t.CompanyId, seeded.Id!.Value, false));
            Assert.StartsWith("This is the default template", isDefault.Message);
            // Deleting the non-default copy succeeds and brings back the single-template state.
            await master.DeleteTenantTemplateAsync(_t.CompanyId, second.Id, false);

            var builtIn = (await master.GetPrintTemplatesAsync(false)).First(t => t.IsBuiltIn);
            Assert.StartsWith("A built-in template can't be deleted", (await Assert.ThrowsAsync<Exception>(() => master.DeletePrintTemplateAsync(builtIn.Id))).Message);
            var unmailable = new LibEmailTemplate { VchTypeId = DeliveryNote, Name = "Delivery " + tag, Subject = "Delivery", BodyHtml = "<p>Sent</p>", IsActive = true };
            // Saving an email template for type 36 throws with this exact message, whatever the
            // rest of the template holds.
            Assert.Equal("Fiscal can't email this document type.", (await Assert.ThrowsAsync<Exception>(() => master.SaveEmailTemplateAsync(unmailable, 1))).Message);
        }
    }
}
