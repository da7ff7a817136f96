using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EmailModels;
using FiscalApp.Tests.Documents;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // A document emailed with its print template as a PDF, through the tenant's SMTP account, and logged.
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
            var buyer = "Mail buyer " + Guid.NewGuid().ToString("N")[..6];
            var customerId = await StockSetup.NewClientAsync(ctx, 'C', buyer);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            await cn.ExecuteAsync("UPDATE TblClient SET VatRegNo = '100987654300003' WHERE Id = @customerId", new { customerId });
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "MAIL", customerId);
            // Today at 09:41, with whole minutes so it matches the dd/MM/yyyy HH:mm form the print
            // uses.
            var issued = DateTime.Today.AddHours(9).AddMinutes(41);
            await cn.ExecuteAsync("UPDATE TblInvoiceMaster SET VchDateTime = @issued WHERE Id = @Id", new { issued, invoice.Id });
            var to = MailSetup.NewAddress("buyer");
            var pdfs = new PrintedHtml();

            using var services = MailSetup.Services(ctx, pdfs);
            // SendCopyToSelf puts the sending user's address in Cc, which is why the log's CcEmail
            // is the owner's address.
            Assert.True(await services.GetRequiredService<ITransactionEmailService>().SendTransactionEmailAsync(new SendEmailRequest
            {
                RefType = "Invoice", RefTrId = invoice.Id, ToEmail = to, AdditionalMessage = "Thank you for your order.", SendCopyToSelf = true,
                UserId = _t.Login.TenantAppUserId
            }));

            var log = Assert.Single(await new EmailLogRepository(ctx).GetByRefAsync("Invoice", invoice.Id));
            var owner = (await new AppUserRepository(ctx).GetByIdAsync(_t.Login.TenantAppUserId))!;
            Assert.Equal((1, TenantFixture.OwnerEmail, owner.Name), (log.Status, log.CcEmail, log.SentByUserName));
            // The attachment is printed with voucher type 12's default print template.
            Assert.Equal((await new VoucherTemplateRepository(ctx).GetDefaultAsync(12))!.Id, log.AttachmentTemplateId);
            var fullVchNo = invoice.FullVchNo;
            Assert.Contains(fullVchNo, log.Subject);

            var mail = await MailSetup.ReceivedAsync(to);
            // The log subject is trimmed before the comparison, while the mail header carries it
            // without surrounding whitespace.
            Assert.Equal(log.Subject.Trim(), mail.Subject);
            Assert.Equal(TenantFixture.OwnerEmail, mail.Cc.ToString());
            Assert.Contains("Thank you for your order.", mail.HtmlBody);
            // The buyer block and the currency as the invoice is read back: name, TRN and code in the print, name and code in the mail.
            Assert.All(new[] { buyer, "100987654300003", "(AED)" }, s => Assert.Contains(s, pdfs.Html));
            // The title by the invoice's type and its issue date and time.
            Assert.All(new[] { "TAX INVOICE", "فاتورة ضريبية", issued.ToString("dd/MM/yyyy HH:mm") }, s => Assert.Contains(s, pdfs.Html));
            Assert.All(new[] { $"Dear {buyer},", " AED</b>" }, s => Assert.Contains(s, mail.HtmlBody));
            var pdf = (MimeKit.MimePart)mail.Attachments.Single();
            // The single attachment is named after the full voucher number.
            Assert.Equal((fullVchNo + ".pdf", "application/pdf"), (pdf.FileName, pdf.ContentType.MimeType));
            using var content = new MemoryStream();
            await pdf.Content.DecodeToAsync(content);
            // The first five decoded bytes must be the "%PDF-" header, which proves a real PDF and
            // not HTML was attached.
            Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(content.ToArray(), 0, 5));

            // The LIKE pattern wraps the address in %, so any description that contains it
            // matches; exactly one EmailSent entry is expected.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM TblActivityLog WHERE RefType = 'Invoice' AND RefTrId = @Id AND Action = 'EmailSent' AND Description LIKE @to",
                new { invoice.Id, to = "%" + to + "%" }));

            // A receipt against the invoice prints the payer and the invoice's line with what it paid.
            var receipt = SalesSetup.Receipt(ctx, customerId, 60, (invoice, 60));
            // A receipt of 60 against the invoice is saved first, so the email service can read it
            // back by id.
            Assert.True(await SalesSetup.Payments(ctx).AddAsync(receipt));
            Assert.True(await services.GetRequiredService<ITransactionEmailService>().SendTransactionEmailAsync(new SendEmailRequest
            {
                RefType = "CustomerPayment", RefTrId = receipt.Id, ToEmail = MailSetup.NewAddress("payer"), UserId = _t.Login.TenantAppUserId
            }));
            // Cuts from the first occurrence of the voucher number up to the next "</tr>", so both
            // amounts must sit in the invoice's own row.
            var line = pdfs.Html[pdfs.Html.IndexOf(fullVchNo)..];
            line = line[..line.IndexOf("</tr>")];
            Assert.Contains($">{buyer}<", pdfs.Html);
            Assert.All(new[] { "84.00", "60.00" }, s => Assert.Contains(s, line));
        }

        // The PDF generator, keeping the HTML it was handed.
        private sealed class PrintedHtml : IPdfGeneratorService
        {
            /// <summary>
            /// The real generator still runs, so the mail carries a genuine PDF.
            /// </summary>
            private readonly PdfGeneratorService _pdf = new();
            public string Html { get; private set; } = "";
            /// <summary>
            /// The assignment inside the argument records the HTML before delegating; PNG rendering
            /// doesn't change Html.
            /// </summary>
            public Task<byte[]> GeneratePdfFromHtmlAsync(string html) => _pdf.GeneratePdfFromHtmlAsync(Html = html);
            public Task<byte[]> GeneratePngFromHtmlAsync(string html, int widthPx) => _pdf.GeneratePngFromHtmlAsync(html, widthPx);
        }
    }
}
