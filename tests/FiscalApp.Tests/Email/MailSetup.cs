using System.Diagnostics;
using System.Net.Sockets;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.UserModels;
using FiscalApp.Tests.Sales;
using FiscalApp.Tests.Stock;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using Xunit;

namespace FiscalApp.Tests.Email
{
    // The SMTP stand-in (stubs/SmtpStandIn) the mail tests send through, started here when it is not answering yet
    // (scripts/start-smtp-standin.sh starts the same one), and the messages it kept in its folder.
    public static class MailSetup
    {
        /// <summary>
        /// The saved SMTP account points at this host, user and password, so the mail tests connect
        /// to the local server with these credentials.
        /// </summary>
        public const string Host = "127.0.0.1", User = "fiscal", Password = "fiscal";
        /// <summary>
        /// Read on every call, so the environment can move the port. A value that is not a number
        /// makes int.Parse throw.
        /// </summary>
        public static int Port => int.Parse(Environment.GetEnvironmentVariable("SMTP_STANDIN_PORT") ?? "2525");
        public static string Folder => Environment.GetEnvironmentVariable("SMTP_STANDIN_DIR") ?? "/tmp/fiscalapp-smtp-standin";

        // One key ring for the run, as a host keeps one: what one test encrypts another can read.
        public static readonly EmailCredentialProtector Protector = new(new EphemeralDataProtectionProvider());

        /// <summary>
        /// Lets only one test start the server at a time, so parallel test classes do not each
        /// launch a process on the same port.
        /// </summary>
        private static readonly SemaphoreSlim _start = new(1, 1);

        public static async Task StartAsync()
        {
            await _start.WaitAsync();
            try
            {
                // The check runs inside the lock. A server that is already listening, whether from
                // the script or an earlier test, is reused.
                if (await AnswersAsync())
                    return;
                var script = Path.Combine(AppContext.BaseDirectory, "SmtpStandIn", "smtp_standin.py");
                // ArgumentList passes the script, port and folder as separate arguments without
                // shell quoting.
                Process.Start(new ProcessStartInfo("/usr/bin/python3") { ArgumentList = { script, Port.ToString(), Folder }, UseShellExecute = false });
                // Polls for at most 40 × 250 ms, about 10 seconds, for the port to accept a
                // connection.
                for (int i = 0; i < 40 && !await AnswersAsync(); i++)
                    await Task.Delay(250);
                // One more check after the loop, so a server that never came up fails the test
                // with a clear message.
                Assert.True(await AnswersAsync(), "The SMTP stand-in did not start.");
            }
            finally
            {
                _start.Release();
            }
        }

        private static async Task<bool> AnswersAsync()
        {
            try
            {
                using var client = new TcpClient();
                // Any accepted TCP connection counts as answering. A refused connect throws
                // SocketException, which reads as not answering.
                await client.ConnectAsync(Host, Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the shared Protector, so a password one test encrypts can be read back by another.
        /// </summary>
        public static TenantEmailAccountRepository Accounts(TenantContext ctx) => new(ctx, Protector);

        // The tenant's SMTP account pointed at the stand-in (the only row of TblTenantEmailAccount).
        public static async Task<TenantEmailAccountRepository> AccountAsync(TenantContext ctx, string password = Password)
        {
            await StartAsync();
            var accounts = Accounts(ctx);
            // SaveAsync is given the signed-in user's id. The `!.Value` throws if the context has
            // no authenticated user.
            Assert.True(await accounts.SaveAsync(new TenantEmailAccount
            {
                SmtpHost = Host, SmtpPort = Port, SmtpUsername = User, SmtpPassword = password, UseSsl = false,
                FromEmail = "accounts@gulftrading.test", FromDisplayName = "Gulf Trading Accounts", IsActive = true
            }, ctx.AuthenticatedUserId!.Value));
            return accounts;
        }

        // The request's services as a host registers them; TransactionEmailService resolves the document repositories
        // (here the invoice's and the receipt's) and the users from the container at run time.
        public static ServiceProvider Services(TenantContext ctx, IPdfGeneratorService? pdf = null) => new ServiceCollection()
            .AddSingleton<ITenantContext>(ctx)
            .AddSingleton<IEmailCredentialProtector>(Protector)
            .AddSingleton<IEmailSenderService, EmailSenderService>()
            .AddSingleton(pdf ?? new PdfGeneratorService())
            .AddScoped<ITenantCompanyRepository>(_ => new TenantCompanyRepository(ctx))
            .AddScoped<ITenantEmailAccountRepository>(_ => Accounts(ctx))
            .AddScoped<IEmailTemplateRepository>(_ => new EmailTemplateRepository(ctx))
            .AddScoped<IEmailLogRepository>(_ => new EmailLogRepository(ctx))
            .AddScoped<IActivityLogRepository>(_ => new ActivityLogRepository(ctx))
            .AddScoped<IVoucherTemplateRepository>(_ => new VoucherTemplateRepository(ctx))
            .AddScoped<IInvoiceRepository>(_ => StockSetup.Invoices(ctx))
            .AddScoped<ICustomerPaymentRepository>(_ => SalesSetup.Payments(ctx))
            .AddScoped<IMasterRepository<AppUser>>(_ => new AppUserRepository(ctx))
            .AddScoped<ITransactionEmailService, TransactionEmailService>()
            .BuildServiceProvider();

        // A recipient address no other test or run uses.
        public static string NewAddress(string name) => $"{name}.{Guid.NewGuid():N}@customer.test";

        // The message the stand-in kept for this recipient (waits a little for it to land).
        public static async Task<MimeMessage> ReceivedAsync(string recipient)
        {
            // Waits at most 40 × 250 ms, about 10 seconds, for the message file to appear.
            for (int i = 0; i < 40; i++)
            {
                // The folder may not exist before the first message arrives, so it is read as
                // empty until then.
                foreach (var file in Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.eml") : Array.Empty<string>())
                {
                    // Only the first line of each .eml file is matched. NewAddress makes every
                    // recipient unique, so the first match is the right message.
                    if (!File.ReadLines(file).First().Contains(recipient))
                        continue;
                    return await MimeMessage.LoadAsync(file);
                }
                await Task.Delay(250);
            }
            // Thrown as an xunit exception so it reports as a test failure rather than an error.
            throw new Xunit.Sdk.XunitException($"The SMTP stand-in received no message for {recipient}.");
        }
    }
}
