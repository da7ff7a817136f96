/*
 * Has its own TenantFixture through IClassFixture rather than the shared "tenant" collection. The
 * owner creates an invoice, a role that may only view invoices, and a clerk user. The clerk is
 * then linked to the company in the master database and authenticated, and a TenantContext is
 * built for him by hand from the tenant's settings. Checks run with RequestIdentity set to the
 * clerk, and it is switched to the owner only while a branch is granted.
 */
using System.Text;
using FiscalApp.Lib.Repositories.AttachmentRepo;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.DocumentRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.DocumentModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.UserModels;
using Xunit;

namespace FiscalApp.Tests.Documents
{
    // Its own company: a second user (a sales clerk whose role may only view invoices) is added to it.
    public class DocumentRightsTests : IClassFixture<TenantFixture>
    {
        /// <summary>
        /// The clerk's sign-in details, used both to create the user and to authenticate him
        /// through the master database.
        /// </summary>
        private const string ClerkEmail = "sales.clerk@gulftrading.test";
        private const string ClerkPassword = "Clerk#2026";
        private readonly TenantFixture _t;
        public DocumentRightsTests(TenantFixture t) => _t = t;

        [Fact]
        public async Task A_clerk_who_may_only_view_invoices_cannot_attach_to_them_nor_reach_hr_custody_expiries_or_documents_outside_his_branches()
        {
            var owner = _t.SignIn();
            var invoice = await DocumentSetup.InvoiceAsync(owner, "NR");
            var roles = new RoleRepository(owner);
            var role = new Role { RoleName = "Sales clerk", Rights = new List<RoleRight> { new() { Activity = AppActivity.Invoice, ViewRight = true } } };
            // role.Id is read after AddAsync, which fills it in for the new user's RoleId.
            await roles.AddAsync(role);
            var users = new AppUserRepository(owner);
            await users.AddAsync(new AppUser { Name = "Sales clerk", Email = ClerkEmail, Password = ClerkPassword, RoleId = role.Id, IsActive = true });
            // Links the clerk to the company with the fixture's secret code so that
            // AuthenticateTenantUserAsync finds him. The owner's id is passed as the one making
            // the change.
            await _t.Master.SaveUserDataAsync(new CompanyUser
            {
                CompanyId = _t.CompanyId, TenantAppUserId = (await users.GetByEmailForAuthAsync(ClerkEmail))!.Id, Email = ClerkEmail, secret_code = _t.SecretCode
            }, _t.Login.TenantAppUserId);
            var clerk = (await _t.Master.AuthenticateTenantUserAsync(ClerkEmail, ClerkPassword)).TenantAppUserId;
            // Built directly rather than through SignIn: it copies the tenant's connection string
            // and limits but names the clerk as the authenticated user.
            var ctx = new TenantContext
            {
                ConnectionString = _t.Tenant.ConnectionString, CompanyId = _t.CompanyId, AuthenticatedUserId = clerk, MaxBranchLimit = _t.Tenant.MaxBranchLimit,
                MaxUserLimit = _t.Tenant.MaxUserLimit, FixedAssetsEnabled = _t.Tenant.FixedAssetsEnabled, PayrollEnabled = _t.Tenant.PayrollEnabled
            };
            // RequestIdentity is set too, so it and the context both name the clerk.
            RequestIdentity.AuthenticatedUserId = clerk;

            // A view right alone does not allow attaching, so the upload throws
            // UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                new TransactionDocumentRepository(ctx).UploadAsync("Invoice", invoice.Id, "note.txt", "text/plain", Encoding.UTF8.GetBytes("x"), "", clerk));
            // An upload to a Payslip is refused as well; the role holds no right for it.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                new TransactionDocumentRepository(ctx).UploadAsync("Payslip", invoice.Id, "note.txt", "text/plain", Encoding.UTF8.GetBytes("x"), "", clerk));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new DocumentCustodyRepository(ctx).GetListAsync(new DocumentCustodyFilter(), clerk, DocumentSetup.Branches));
            // The overdue count gives 0 for him rather than throwing, as the list call does.
            Assert.Equal(0, await new DocumentCustodyRepository(ctx).GetOverdueCountAsync(clerk, DocumentSetup.Branches));
            var records = new DocumentRecordRepository(ctx);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => records.GetExpiringAsync(new DocumentExpiryFilter(), clerk, DocumentSetup.Branches));
            // The alert count likewise gives 0, where GetExpiringAsync throws.
            Assert.Equal(0, await records.GetAlertCountAsync(clerk, DocumentSetup.Branches));

            // no branch of his own yet: the invoice is not found for him until he is given its branch
            var locator = new DocumentLocatorRepository(ctx, new UserBranchAccessRepository(ctx));
            Assert.Null(await locator.LocateAsync("Invoice", invoice.Id, clerk));
            // The identity switches to the owner to grant branch 1, then back to the clerk.
            RequestIdentity.AuthenticatedUserId = _t.Login.TenantAppUserId;
            await new UserBranchAccessRepository(owner).SaveUserAccessConfigAsync(new UserBranchAccessConfig
            {
                UserId = clerk, BranchGrants = new List<UserBranchAccessRow> { new() { BranchId = 1, AllWarehouses = true, IsDefault = true } },
                WarehouseGrants = new List<UserWarehouseAccessRow>()
            });
            RequestIdentity.AuthenticatedUserId = clerk;
            // The same locator instance now finds the invoice, so the branch grant takes effect on
            // the next call.
            Assert.Equal(invoice.FullVchNo, (await locator.LocateAsync("Invoice", invoice.Id, clerk))!.FullVchNo);
        }
    }
}
