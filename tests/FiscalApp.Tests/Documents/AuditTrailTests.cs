/*
 * Adds two log entries to a new invoice, one through ActivityLogRepository and one through
 * ActivityLogHelper.LogStandaloneAsync. It then reads the trail and the audit line back over a
 * plain MySqlConnection opened on the tenant's connection string.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // What happened to a document, by whom: the log its save wrote, entries the host adds, and its audit line.
    [Collection("tenant")]
    public class AuditTrailTests
    {
        private readonly TenantFixture _t;
        public AuditTrailTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_invoices_trail_shows_its_creation_and_later_entries_newest_first_with_who_made_and_changed_it()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "AUDIT");
            await new ActivityLogRepository(ctx).LogAsync("Invoice", invoice.Id, "Modified", $"Invoice {invoice.FullVchNo} was modified.", user);
            await ActivityLogHelper.LogStandaloneAsync(ctx, "Invoice", invoice.Id, "Printed", $"Invoice {invoice.FullVchNo} printed.", user);

            using var cn = new MySqlConnection(ctx.ConnectionString);
            var trail = await ActivityLogHelper.GetLogAsync(cn, "Invoice", invoice.Id);
            // The invoice's own save wrote "Created". Entries come back newest first, so Printed
            // comes before Modified.
            Assert.Equal(new[] { "Printed", "Modified", "Created" }, trail.Select(l => l.Action));
            var owner = (await new AppUserRepository(ctx).GetByIdAsync(user))!.Name;
            Assert.All(trail, l => Assert.Equal(owner, l.UserName));

            // The creator's name comes from UserIdAdd. ModifiedAt equals trail[1], the Modified
            // entry, not the newer Printed one.
            var audit = await ActivityLogHelper.GetAuditInfoAsync(cn, "Invoice", invoice.Id, invoice.UserIdAdd, null);
            Assert.Equal((owner, owner), (audit.CreatedByName, audit.ModifiedByName));
            Assert.NotNull(audit.CreatedAt);
            Assert.Equal(trail[1].CreatedAt, audit.ModifiedAt);
        }
    }
}
