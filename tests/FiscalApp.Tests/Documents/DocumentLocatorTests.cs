/*
 * Locates an invoice through DocumentLocatorRepository, which is given a
 * UserBranchAccessRepository to limit results to the user's branches.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // A document found by its type and id, within the branches the user may open.
    [Collection("tenant")]
    public class DocumentLocatorTests
    {
        private readonly TenantFixture _t;
        public DocumentLocatorTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task An_invoice_is_located_by_its_id_and_an_unknown_type_or_id_finds_nothing()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var invoice = await DocumentSetup.InvoiceAsync(ctx, "LOCATE");
            var locator = new DocumentLocatorRepository(ctx, new UserBranchAccessRepository(ctx));

            // The type name matches regardless of case: "invoice" finds the document saved as
            // Invoice.
            var found = (await locator.LocateAsync("invoice", invoice.Id, user))!;
            Assert.Equal((invoice.FullVchNo, invoice.VchDateTime), (found.FullVchNo, found.VchDateTime));
            // An id 100000 past the invoice, or a Payslip lookup with the invoice's id, both give
            // null rather than throwing.
            Assert.Null(await locator.LocateAsync("Invoice", invoice.Id + 100000, user));
            Assert.Null(await locator.LocateAsync("Payslip", invoice.Id, user));
        }
    }
}
