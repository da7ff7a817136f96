using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EmailModels;
using FiscalApp.Tests.Documents;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // M3: a document emailed with its print template as a PDF, through the tenant's SMTP account, and logged.
    [Collection("tenant")]
    public class TransactionEmailTests
    {
        private readonly TenantFixture _t;
        public TransactionEmailTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_invoice_is_emailed_with_its_pdf_on_the_default_templates_and_the_send_is_logged()
        {
            var ctx = _t.SignIn();
            await MailSetup.AccountAsync(ctx);
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "M3");
            var to = MailSetup.NewAddress("buyer");

            using var services = MailSetup.Services(ctx);
            Assert.True(await services.GetRequiredService<ITransactionEmailService>().SendTransactionEmailAsync(new SendEmailRequest
            {
                RefType = "Invoice", RefTrId = invoice.Id, ToEmail = to, AdditionalMessage = "Thank you for your order.", SendCopyToSelf = true,
                UserId = _t.Login.TenantAppUserId
            }));

            var log = Assert.Single(await new EmailLogRepository(ctx).GetByRefAsync("Invoice", invoice.Id));
            var owner = (await new AppUserRepository(ctx).GetByIdAsync(_t.Login.TenantAppUserId))!;
            Assert.Equal((1, TenantFixture.OwnerEmail, owner.Name), (log.Status, log.CcEmail, log.SentByUserName));
            Assert.Equal((await new VoucherTemplateRepository(ctx).GetDefaultAsync(12))!.Id, log.AttachmentTemplateId);
            var fullVchNo = invoice.FullVchNo;
            Assert.Contains(fullVchNo, log.Subject);

            var mail = await MailSetup.ReceivedAsync(to);
            Assert.Equal(log.Subject.Trim(), mail.Subject);
            Assert.Equal(TenantFixture.OwnerEmail, mail.Cc.ToString());
            Assert.Contains("Thank you for your order.", mail.HtmlBody);
            var pdf = (MimeKit.MimePart)mail.Attachments.Single();
            Assert.Equal((fullVchNo + ".pdf", "application/pdf"), (pdf.FileName, pdf.ContentType.MimeType));
            using var content = new MemoryStream();
            await pdf.Content.DecodeToAsync(content);
            Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(content.ToArray(), 0, 5));

            using var cn = new MySqlConnection(ctx.ConnectionString);
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM TblActivityLog WHERE RefType = 'Invoice' AND RefTrId = @Id AND Action = 'EmailSent' AND Description LIKE @to",
                new { invoice.Id, to = "%" + to + "%" }));
        }
    }
}
